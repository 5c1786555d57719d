/*
 * Tests store subscriptions. Edge subscribers receive every change, but only when `PumpEdges` is
 * called. Conflated subscribers receive the last value per variable when `FlushConflated` is
 * called. Subscriptions filter by exact path or by a trailing-slash prefix, a throwing callback is
 * isolated, and disposing a subscription stops delivery and removes its stats.
 */
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Runtime;

namespace Variable.Tests;

public class VariableStoreSubscriptionTests
{
    private static readonly WriteOrigin Origin = new("test");

    private static VariableStore Store()
    {
        var store = new VariableStore();
        store.RegisterRange([
            new VariableDef { Path = "a/x", Type = VarType.Int },
            new VariableDef { Path = "a/y", Type = VarType.Int },
            new VariableDef { Path = "ab", Type = VarType.Int }
        ]);
        return store;
    }

    [Fact]
    public void Edges_wait_until_PumpEdges()
    {
        var store = Store();
        var edges = new List<VariableEdge>();
        store.SubscribeEdges("a/x", edges.Add);

        store.Set("a/x", 1, Origin);
        // The edge stays queued until it is pumped.
        Assert.Empty(edges);
        store.PumpEdges();

        Assert.Equal(1, edges.Single().Value);
    }

    [Fact]
    public void A_trailing_slash_matches_the_prefix_and_a_path_matches_exactly()
    {
        var store = Store();
        var prefix = new List<string>();
        var exact = new List<string>();
        // A trailing slash makes this a case-insensitive prefix, while "a/x" matches only itself.
        store.SubscribeEdges("A/", e => prefix.Add(e.Path));
        store.SubscribeEdges("a/x", e => exact.Add(e.Path));

        store.Set("a/x", 1, Origin);
        store.Set("a/y", 1, Origin);
        store.Set("ab", 1, Origin);
        store.PumpEdges();

        // Edges arrive in the order the writes happened.
        Assert.Equal(["a/x", "a/y"], prefix);
        Assert.Equal(["a/x"], exact);
    }

    [Fact]
    public void A_throwing_callback_is_reported_and_the_next_edge_still_arrives()
    {
        var store = Store();
        var faults = new List<string>();
        var values = new List<object?>();
        store.FaultLog += faults.Add;
        store.SubscribeEdges("a/x", e =>
        {
            values.Add(e.Value);
            if (values.Count == 1) throw new InvalidOperationException("boom");
        });

        store.Set("a/x", 1, Origin);
        store.Set("a/x", 2, Origin);
        store.PumpEdges();

        Assert.Equal([1, 2], values);
        Assert.Contains("boom", Assert.Single(faults));
    }

    [Fact]
    public void Conflated_keeps_the_last_value_per_variable_until_FlushConflated()
    {
        var store = Store();
        var batches = new List<VariableBatch>();
        // An empty prefix subscribes to every variable.
        store.SubscribeConflated("", batches.Add);

        store.Set("a/x", 1, Origin);
        store.Set("a/x", 2, Origin);
        store.Set("a/y", 3, Origin);
        Assert.Empty(batches);
        store.FlushConflated();
        // The second flush has nothing pending, so it produces no empty batch.
        store.FlushConflated();

        var batch = Assert.Single(batches);
        // Only the last value of "a/x" is kept. The order within a batch is not relied on, hence
        // the sort.
        Assert.Equal([("a/x", 2), ("a/y", 3)],
            batch.Changes.OrderBy(c => c.Path).Select(c => (c.Path, (int)c.Value!)));
    }

    [Fact]
    public void Disposing_a_subscription_stops_delivery()
    {
        var store = Store();
        var edges = 0;
        var batches = 0;
        var edgeSub = store.SubscribeEdges("a/x", _ => edges++);
        var conflatedSub = store.SubscribeConflated("a/x", _ => batches++);

        store.Set("a/x", 1, Origin);
        // Disposing before the pump and flush drops the change already pending from the first
        // `Set`.
        edgeSub.Dispose();
        conflatedSub.Dispose();
        store.Set("a/x", 2, Origin);
        store.PumpEdges();
        store.FlushConflated();

        Assert.Equal(0, edges + batches);
        // Disposed subscriptions also leave no entries in the stats.
        Assert.Empty(store.GetSubscriptionStats());
    }
}
