/*
 * Tests how the store registers and reads variables. It covers lookup by path or display path and
 * ids derived from the path. It also covers batched and reset structure events, re-registration
 * that keeps id and order, prefix search, ordering, defensive copies of definitions, and inferring
 * an owner from registered prefixes.
 */
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Runtime;

namespace Variable.Tests;

public class VariableStoreReadTests
{
    [Fact]
    public void Register_then_Get_by_path_and_by_display_path()
    {
        var store = new VariableStore();
        // The string default "3" is converted to the Int type.
        store.Register(new VariableDef { Path = "axis/x", DisplayName = "Speed", Type = VarType.Int, DefaultValue = "3" });

        Assert.Equal(3, store.Get("axis/x")!.Value.Value);
        // No write has happened yet, so the quality is `Uninitialized`.
        Assert.Equal(VarQuality.Uninitialized, store.Get("axis/x")!.Value.Quality);
        // The lookup ignores case and accepts a backslash separator and a trailing slash.
        Assert.Equal("axis/x", store.Get("AXIS\\Speed/")!.Value.Path);
        Assert.Null(store.Get("axis/y"));
    }

    [Fact]
    public void GetById_uses_an_id_derived_from_the_path_whatever_the_case()
    {
        var first = new VariableStore();
        var def = new VariableDef { Path = "Axis/X" };
        first.Register(def);
        var second = new VariableStore();
        second.Register(new VariableDef { Path = "axis/x" });

        // Registering fills in the id on the caller's own definition.
        Assert.NotEqual(Guid.Empty, def.Id);
        // Two stores give the same id to "Axis/X" and "axis/x", so the id ignores case.
        Assert.Equal(def.Id, second.GetDef("axis/x")!.Id);
        // The returned path keeps the casing it was registered with.
        Assert.Equal("Axis/X", first.GetById(def.Id)!.Value.Path);
        Assert.Null(first.GetById(Guid.NewGuid()));
    }

    [Fact]
    public void RegisterRange_raises_one_set_and_ResetTo_replaces_everything()
    {
        var store = new VariableStore();
        store.Register(new VariableDef { Path = "old" });
        var sets = new List<VariableStructureChangeSet>();
        // The handler is attached after "old" is registered, so that registration is not recorded.
        store.StructureChanged += sets.Add;

        store.RegisterRange([new VariableDef { Path = "a" }, new VariableDef { Path = "b" }]);
        store.ResetTo([new VariableDef { Path = "c" }]);

        // `RegisterRange` raises a single set for both additions, and `ResetTo` raises one more.
        Assert.Equal(2, sets.Count);
        Assert.Equal(["a", "b"], sets[0].Changes.Select(c => c.Path));
        Assert.All(sets[0].Changes, c => Assert.Equal(VariableStructureChangeKind.Added, c.Kind));
        Assert.False(sets[0].IsReset);
        Assert.True(sets[1].IsReset);
        Assert.True(sets[1].Version > sets[0].Version);
        // `ResetTo` also drops "old", "a" and "b".
        Assert.Equal(["c"], store.GetAll().Select(s => s.Path));
    }

    [Fact]
    public void Register_of_an_existing_path_updates_it_and_keeps_id_and_order()
    {
        var store = new VariableStore();
        store.Register(new VariableDef { Path = "a", Type = VarType.String, Order = 4 });
        store.Set("a", "12", new WriteOrigin("test"));
        var sets = new List<VariableStructureChangeSet>();
        store.StructureChanged += sets.Add;

        // The new definition leaves out `Order` and changes the type to Int.
        store.Register(new VariableDef { Path = "a", Type = VarType.Int, DisplayName = "A" });

        var def = store.GetDef("a")!;
        Assert.Equal(VariableStructureChangeKind.Updated, sets.Single().Changes.Single().Kind);
        Assert.Equal(4, def.Order);
        // The default becomes the Int default, 0.
        Assert.Equal(0, def.DefaultValue);
        // The stored "12" is converted to the new type.
        Assert.Equal(12, store.Get("a")!.Value.Value);
    }

    [Fact]
    public void Find_returns_the_variables_under_a_prefix()
    {
        var store = new VariableStore();
        store.RegisterRange([new VariableDef { Path = "a/x" }, new VariableDef { Path = "a/y" }, new VariableDef { Path = "b/x" }]);

        // The prefix ignores case. The order of `Find` results is not relied on, hence the sort.
        Assert.Equal(["a/x", "a/y"], store.Find("A/").Select(s => s.Path).Order());
        // An empty prefix matches every variable.
        Assert.Equal(3, store.Find("").Count);
    }

    [Fact]
    public void GetAll_orders_by_Order_then_unordered_by_path()
    {
        var store = new VariableStore();
        store.RegisterRange([
            new VariableDef { Path = "b" },
            new VariableDef { Path = "second", Order = 1 },
            new VariableDef { Path = "a" },
            new VariableDef { Path = "first", Order = 0 }
        ]);

        // Entries with an `Order` come first in that order; the rest follow by path.
        Assert.Equal(["first", "second", "a", "b"], store.GetAll().Select(s => s.Path));
    }

    [Fact]
    public void SnapshotDefinitions_hands_out_copies()
    {
        var store = new VariableStore();
        var original = new VariableDef { Path = "a", Remarks = "kept" };
        store.Register(original);
        // Changing the caller's object after `Register` does not reach the store, so the store
        // keeps its own copy.
        original.Remarks = "changed by caller";

        var copy = store.SnapshotDefinitions().Single();
        // Snapshots are copies too, so editing one leaves the store alone.
        copy.Remarks = "changed by reader";

        Assert.Equal("kept", store.GetDef("a")!.Remarks);
    }

    [Fact]
    public void Owner_is_inferred_from_the_first_registered_prefix()
    {
        var store = new VariableStore();
        var faults = new List<string>();
        store.FaultLog += faults.Add;
        store.RegisterPrefix("/Plc/", "PluginA");
        // "/Plc/" and "plc" are treated as the same prefix, so PluginA's claim stands.
        store.RegisterPrefix("plc", "PluginB");

        store.Register(new VariableDef { Path = "PLC/x" });
        store.Register(new VariableDef { Path = "other/x", Owner = "Me" });

        Assert.Equal("PluginA", store.GetDef("plc/x")!.Owner);
        Assert.Equal("Me", store.GetDef("other/x")!.Owner);
        // One fault is expected for this sequence, and an explicit `Owner` is never overridden.
        Assert.Single(faults);
    }
}
