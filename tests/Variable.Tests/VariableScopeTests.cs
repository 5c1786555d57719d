/*
 * Tests variable scopes created from a store. Seeded names live under "Run/<name>/" and shadow
 * globals, while other names pass through to the globals. Bound handles report `NotFound` once
 * their variable is gone, `ImportFrom` copies a sibling's variables, and disposing a scope removes
 * its variables without raising `StructureChanged`.
 */
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Runtime;

namespace Variable.Tests;

public class VariableScopeTests
{
    private static VariableStore GlobalStore()
    {
        var store = new VariableStore();
        store.RegisterRange([
            new VariableDef { Path = "speed", Type = VarType.Int, DefaultValue = 1 },
            new VariableDef { Path = "other", Type = VarType.Int }
        ]);
        return store;
    }

    [Fact]
    public void A_seeded_name_shadows_the_global_and_other_names_reach_the_globals()
    {
        var store = GlobalStore();
        using var scope = store.CreateScope("r1");

        // Seeding creates a scope-local "speed" with an initial value of 5, hiding the global one.
        scope.Seed(new VariableDef { Path = "speed", Type = VarType.Int }, 5);
        scope.Set("speed", 6);
        // "other" is not seeded, so this write lands on the global variable.
        scope.Set("other", 7);

        // The scoped name resolves to "Run/r1/speed".
        Assert.Equal("Run/r1/speed", scope.Resolve("speed"));
        Assert.Equal(6, scope.Get("speed")!.Value.Value);
        // The global "speed" keeps its default of 1.
        Assert.Equal(1, store.Get("speed")!.Value.Value);
        Assert.Equal(7, store.Get("other")!.Value.Value);
        Assert.Equal(VariableKind.Runtime, store.GetDef("Run/r1/speed")!.Kind);
    }

    [Fact]
    public void A_handle_writes_its_variable_and_gets_NotFound_once_it_is_removed()
    {
        var store = GlobalStore();
        // A scope can be created without a name.
        using var scope = store.CreateScope();
        var handle = scope.Bind("other")!;

        Assert.Equal(WriteVerdict.Applied, handle.Set(3).Verdict);
        Assert.Equal(3, handle.Value);
        store.Remove("other");

        // Writing through a handle to a removed variable returns a `NotFound` verdict rather than
        // throwing.
        Assert.Equal(WriteVerdict.NotFound, handle.Set(4).Verdict);
        // Binding a name that exists nowhere returns null.
        Assert.Null(scope.Bind("missing"));
    }

    [Fact]
    public void ImportFrom_copies_the_source_scopes_variables_and_values()
    {
        var store = GlobalStore();
        using var source = store.CreateScope("src");
        using var target = source.CreateSibling("dst");
        source.Seed(new VariableDef { Path = "count", Type = VarType.Int }, 2);
        source.Seed(new VariableDef { Path = "name", Type = VarType.String }, "n");
        target.Seed(new VariableDef { Path = "count", Type = VarType.Int }, 9);

        // The source's values overwrite the target's own "count" (9 becomes 2) and add "name".
        target.ImportFrom(source);

        var values = target.SnapshotScoped();
        Assert.Equal(2, values["count"]);
        // Snapshot keys are matched without regard to case.
        Assert.Equal("n", values["NAME"]);
        // The snapshot holds only scoped variables, not the globals.
        Assert.Equal(2, values.Count);
    }

    [Fact]
    public void Dispose_removes_the_runs_variables_without_StructureChanged()
    {
        var store = GlobalStore();
        var sets = 0;
        // The counter is attached before `Seed`, so a count of zero also shows that seeding raises
        // no event.
        store.StructureChanged += _ => sets++;
        var scope = store.CreateScope("r2");
        scope.Seed(new VariableDef { Path = "tmp", Type = VarType.Int }, 1);
        Assert.NotNull(store.Get("Run/r2/tmp"));

        scope.Dispose();

        Assert.Null(store.Get("Run/r2/tmp"));
        // Only the two globals remain after disposal.
        Assert.Equal(2, store.GetAll().Count);
        Assert.Equal(0, sets);
    }
}
