/*
 * Tests the store operations that change structure: removing by path, by prefix and by owner, and
 * renaming by prefix. It covers the protection of System variables and prefix matching on whole
 * segments. It also checks that a rename keeps ids and values and moves all or nothing, and that
 * each operation raises at most one change set.
 */
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Runtime;

namespace Variable.Tests;

public class VariableStoreStructureTests
{
    private static (VariableStore Store, List<VariableStructureChangeSet> Sets) Store(params VariableDef[] defs)
    {
        var store = new VariableStore();
        store.RegisterRange(defs);
        var sets = new List<VariableStructureChangeSet>();
        // The handler is attached after registration, so only the changes made by the test are
        // recorded.
        store.StructureChanged += sets.Add;
        return (store, sets);
    }

    [Fact]
    public void Remove_refuses_a_System_variable()
    {
        var (store, sets) = Store(new VariableDef { Path = "sys", Kind = VariableKind.System }, new VariableDef { Path = "user" });

        // Removing a System variable is ignored silently, with no change recorded.
        store.Remove("sys");
        store.Remove("user");

        Assert.NotNull(store.Get("sys"));
        Assert.Null(store.Get("user"));
        var change = sets.Single().Changes.Single();
        Assert.Equal((VariableStructureChangeKind.Removed, "user"), (change.Kind, change.Path));
    }

    [Fact]
    public void RemoveByPrefix_keeps_System_variables_unless_asked()
    {
        var (store, sets) = Store(new VariableDef { Path = "p/a" }, new VariableDef { Path = "p/sys", Kind = VariableKind.System },
            new VariableDef { Path = "q/a" }, new VariableDef { Path = "pq/a" });

        // "p" matches whole segments, so "pq/a" stays, and without `includeSystem` so does
        // "p/sys".
        store.RemoveByPrefix("p");
        Assert.Equal(["p/sys", "pq/a", "q/a"], store.GetAll().Select(s => s.Path));
        // A trailing slash names the same prefix as without one.
        store.RemoveByPrefix("p/", includeSystem: true);

        Assert.Equal(["pq/a", "q/a"], store.GetAll().Select(s => s.Path));
        // Each call contributes only what it actually removed.
        Assert.Equal(["p/a", "p/sys"], sets.SelectMany(s => s.Changes).Select(c => c.Path));
    }

    [Fact]
    public void RenameByPrefix_moves_the_subtree_and_keeps_ids()
    {
        // "AB/x" sits outside the whole-segment prefix "A".
        var (store, sets) = Store(new VariableDef { Path = "A/x", Type = VarType.Int }, new VariableDef { Path = "AB/x" });
        store.Set("A/x", 4, new WriteOrigin("test"));
        var id = store.GetDef("A/x")!.Id;

        Assert.True(store.RenameByPrefix("A", "B"));

        Assert.Null(store.Get("A/x"));
        Assert.NotNull(store.Get("AB/x"));
        // The moved variable keeps both its id and its value of 4.
        Assert.Equal((id, 4), (store.Get("B/x")!.Value.Id, (int)store.Get("B/x")!.Value.Value!));
        Assert.Equal("B/x", store.GetById(id)!.Value.Path);
        // A rename is published as one set: a Removed change followed by an Added change.
        Assert.Equal([VariableStructureChangeKind.Removed, VariableStructureChangeKind.Added],
            sets.Single().Changes.Select(c => c.Kind));
    }

    [Fact]
    public void RenameByPrefix_on_a_conflict_moves_nothing()
    {
        var (store, sets) = Store(new VariableDef { Path = "A/x" }, new VariableDef { Path = "A/y" }, new VariableDef { Path = "B/y" });

        // "A/y" would collide with the existing "B/y", so nothing is moved and no set is raised.
        Assert.False(store.RenameByPrefix("A", "B"));

        Assert.Equal(["A/x", "A/y", "B/y"], store.GetAll().Select(s => s.Path));
        Assert.Empty(sets);
    }

    [Fact]
    public void RemoveByOwner_removes_only_that_owners_variables()
    {
        // Owner matching is case-sensitive, so "p1" is not matched by "P1".
        var (store, sets) = Store(new VariableDef { Path = "a", Owner = "P1" }, new VariableDef { Path = "b", Owner = "p1" },
            new VariableDef { Path = "c", Owner = "P1" });

        Assert.Equal(2, store.RemoveByOwner("P1"));

        Assert.Equal(["b"], store.GetAll().Select(s => s.Path));
        // Both removals arrive in one set.
        Assert.Equal(2, sets.Single().Changes.Count);
    }
}
