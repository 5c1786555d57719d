/*
 * Tests the variable manager and its runtime participant against a real store and a Prism event
 * aggregator. Initialization loads "variables.json" from the storage folder, and stopping cuts the
 * link to store events. A save and load round trip keeps only user variables, with typed defaults.
 * Structure changes are republished as aggregator events, and a `Set` reaches conflated
 * subscribers without the caller flushing.
 */
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Variable.Events;
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Runtime;
using Plugin.Platform.Variable;
using Plugin.Platform.Variable.Services;
using Prism.Events;

namespace Variable.Tests;

public sealed class VariableManagerTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("variables-");
    /// <summary>
    /// Each test instance gets its own aggregator, shared by the managers it creates and by
    /// `RecordStructureEvents`.
    /// </summary>
    private readonly EventAggregator _events = new();

    public void Dispose() => _folder.Delete(true);

    private (VariableManager Manager, VariableStore Store) NewManager()
    {
        var store = new VariableStore();
        return (new VariableManager(store, _events, new ListLog()), store);
    }

    private List<VariableStructureChangeSet> RecordStructureEvents()
    {
        var sets = new List<VariableStructureChangeSet>();
        // Captures the change set from each structure event the manager publishes on the
        // aggregator.
        _events.GetEvent<PubSubEvent<VariableStructureChangedEvent>>().Subscribe(e => sets.Add(e.ChangeSet));
        return sets;
    }

    [Fact]
    public async Task The_participant_loads_variables_json_from_the_storage_folder_and_stops_the_manager()
    {
        // Enum fields are written as names, and the second entry has no display name.
        File.WriteAllText(Path.Combine(_folder.FullName, "variables.json"), """
            [
              { "Path": "axis/speed", "DisplayName": "Speed", "Type": "Double", "DefaultValue": 1.5 },
              { "Path": "axis/ready", "Type": "Bool", "Access": "ReadOnly", "DefaultValue": true }
            ]
            """);
        var (manager, store) = NewManager();
        IBravaniaRuntimeParticipant participant = new VariableRuntimeParticipant(manager, new StoragePathService(_folder.FullName), new ListLog());

        await participant.InitializeAsync(CancellationToken.None);

        // "axis/Speed" is a display path; the lookup resolves it to "axis/speed".
        Assert.Equal(1.5, manager.Get("axis/Speed")!.Value.Value);
        Assert.Equal(true, manager.Get("axis/ready")!.Value.Value);
        Assert.Equal(VarAccess.ReadOnly, manager.GetDef("axis/ready")!.Access);

        var sets = RecordStructureEvents();
        // After the participant stops, a registration made directly on the store produces no
        // aggregator event.
        await participant.StopAsync(CancellationToken.None);
        store.Register(new VariableDef { Path = "late" });
        Assert.Empty(sets);
    }

    [Fact]
    public async Task A_folder_without_the_file_gives_no_variables()
    {
        var (manager, store) = NewManager();
        // A variable already in the store is cleared when initialization finds no file.
        store.Register(new VariableDef { Path = "stale" });
        var participant = new VariableRuntimeParticipant(manager, new StoragePathService(_folder.FullName), new ListLog());

        await participant.InitializeAsync(CancellationToken.None);

        Assert.Empty(manager.GetAll());
    }

    [Fact]
    public void Save_and_Load_round_trip_the_user_variables_with_typed_defaults()
    {
        var (manager, store) = NewManager();
        manager.Load(_folder.FullName);
        manager.Register(new VariableDef { Path = "a/int", Type = VarType.Int, DefaultValue = 3, Order = 0 });
        manager.Register(new VariableDef { Path = "a/dec", Type = VarType.Decimal, DefaultValue = 1.25m, Unit = "mm" });
        manager.Register(new VariableDef { Path = "a/text", Type = VarType.String, DefaultValue = "12", Remarks = "中文" });
        // A System variable and a scoped run variable are both expected to be left out of the
        // save.
        manager.Register(new VariableDef { Path = "sys", Kind = VariableKind.System });
        store.CreateScope("r").Seed(new VariableDef { Path = "tmp" }, "x");

        manager.Save();
        var (reloaded, _) = NewManager();
        reloaded.Load(_folder.FullName);

        // "a/int" has `Order` 0 and comes first, then the unordered entries follow by path.
        Assert.Equal(["a/int", "a/dec", "a/text"], reloaded.GetAll().Select(s => s.Path));
        Assert.Equal(3, reloaded.GetDef("a/int")!.DefaultValue);
        Assert.Equal(1.25m, reloaded.GetDef("a/dec")!.DefaultValue);
        // The string "12" stays a string rather than being read back as a number.
        Assert.Equal("12", reloaded.GetDef("a/text")!.DefaultValue);
        Assert.Equal(("mm", "中文"), (reloaded.GetDef("a/dec")!.Unit, reloaded.GetDef("a/text")!.Remarks));
        // The id is the same after reloading because it is derived from the path.
        Assert.Equal(manager.GetDef("a/int")!.Id, reloaded.GetDef("a/int")!.Id);
    }

    [Fact]
    public void Register_publishes_the_structure_change()
    {
        var (manager, _) = NewManager();
        var sets = RecordStructureEvents();

        manager.Register(new VariableDef { Path = "a" });
        manager.Remove("a");

        // `Register` and `Remove` each publish their own set containing one change.
        Assert.Equal([VariableStructureChangeKind.Added, VariableStructureChangeKind.Removed],
            sets.Select(s => s.Changes.Single().Kind));
    }

    [Fact]
    public void A_Set_reaches_a_conflated_subscriber_without_a_flush_from_the_caller()
    {
        var (manager, _) = NewManager();
        manager.Register(new VariableDef { Path = "a", Type = VarType.Int });
        using var arrived = new ManualResetEventSlim();
        object? value = null;
        using var subscription = manager.SubscribeConflated("a", batch =>
        {
            value = batch.Changes.Single().Value;
            arrived.Set();
        });

        Assert.Equal(WriteVerdict.Applied, manager.Set("a", 8, new WriteOrigin("test")).Verdict);

        // The manager is expected to flush conflated changes itself within this timeout.
        Assert.True(arrived.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal(8, value);
        manager.Dispose();
    }
}
