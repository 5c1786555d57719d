/*
 * Checks how the variable store tracks getter and setter bindings. It covers which bindings are
 * pollable, how binding health is reported, and how `NotePollFailure` suppresses repeats of the
 * same message until `NotePollSuccess` clears the failing state.
 */
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Runtime;

namespace Variable.Tests;

public class VariableBindingTests
{
    [Fact]
    public void Bind_makes_a_pollable_binding_with_health()
    {
        var store = new VariableStore();
        // "plain" never gets a binding, so only "di" shows up as pollable.
        store.RegisterRange([new VariableDef { Path = "di" }, new VariableDef { Path = "plain" }]);

        store.Bind("di", new VariableBinding { Getter = () => true, PollIntervalMs = 50 });

        var pollable = store.GetPollableBindings().Single();
        Assert.Equal(("di", 50, (object?)true), (pollable.Path, pollable.PollIntervalMs, pollable.Getter()));
        var health = store.GetBindingHealth().Single();
        Assert.Equal(("di", true, false), (health.Path, health.HasGetter, health.HasSetter));

        // Rebinding with an empty binding takes "di" out of the health report entirely.
        store.Bind("di", new VariableBinding());
        Assert.Empty(store.GetBindingHealth());
    }

    [Fact]
    public void NotePollFailure_counts_a_repeated_message_and_success_clears_it()
    {
        var store = new VariableStore();
        store.Register(new VariableDef { Path = "di" }, new VariableBinding { Getter = () => 1, PollIntervalMs = 10 });
        var when = new DateTime(2026, 1, 1, 8, 0, 0);

        // Only the first failure and a change of message return true. For "timeout", "timeout",
        // "timeout", "offline", the results are true, false, false, true.
        Assert.True(store.NotePollFailure("di", when, "timeout"));
        Assert.False(store.NotePollFailure("di", when, "timeout"));
        Assert.False(store.NotePollFailure("di", when, "timeout"));
        Assert.True(store.NotePollFailure("di", when, "offline"));
        // An unknown path is not recorded and returns false.
        Assert.False(store.NotePollFailure("missing", when, "timeout"));

        var health = store.GetBindingHealth().Single();
        // The two repeated "timeout" calls give a suppressed count of 2. The count is not reset by
        // the later "offline" message, and the failure time is reported as the last poll time.
        Assert.Equal((true, 2, "offline", when), (health.GetterFailing, health.SuppressedFailureCount, health.LastFailureMessage, health.LastPollTime));
        store.NotePollSuccess("di", when);
        Assert.False(store.GetBindingHealth().Single().GetterFailing);
    }
}
