/*
 * Drives the variable edit dialog view model against a real manager that saves into a temporary
 * folder. The tests cover a successful save that trims, converts and persists the fields, then
 * closes with true. They also cover invalid fields, which show a warning and leave both the
 * definition and the disk untouched, and an IO source, which overrides type and access.
 */
using CommunityToolkit.Mvvm.Input;
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Runtime;
using Plugin.Platform.Variable.Services;
using Plugin.Platform.Variable.ViewModels;
using Prism.Events;

namespace Variable.Tests;

public sealed class VariableEditDialogViewModelTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder, which
    /// `Dispose` deletes.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("variables-");
    private readonly VariableManager _manager;
    private readonly RecordingDialogService _dialogs = new();
    private readonly List<bool> _closed = [];

    public VariableEditDialogViewModelTests()
    {
        _manager = new VariableManager(new VariableStore(), new EventAggregator(), new ListLog());
        // Loading the folder first is what points `Save` at this folder.
        _manager.Load(_folder.FullName);
        // `Order` is set to 2 so a save can be checked for keeping it.
        _manager.Register(new VariableDef { Path = "axis/x", DisplayName = "X", Type = VarType.Int, DefaultValue = 1, Order = 2 });
    }

    public void Dispose()
    {
        _manager.Dispose();
        _folder.Delete(true);
    }

    private VariableEditDialogViewModel Open()
    {
        var vm = new VariableEditDialogViewModel(_manager.GetDef("axis/x")!, _manager, _dialogs);
        // Each close request is recorded with its result flag.
        vm.RequestClose = _closed.Add;
        return vm;
    }

    /// <summary>
    /// Executing the command asynchronously lets the test await the whole save before asserting.
    /// </summary>
    private static Task Save(VariableEditDialogViewModel vm) => ((IAsyncRelayCommand)vm.SaveCommand).ExecuteAsync(null);

    private string SavedFile => Path.Combine(_folder.FullName, VariableManager.FileName);

    [Fact]
    public async Task Save_registers_writes_the_value_and_saves_through_the_manager()
    {
        var vm = Open();
        // The surrounding spaces are expected to be trimmed away on save.
        vm.DisplayName = " Speed ";
        vm.Type = VarType.Double;
        // Both strings are parsed according to the newly chosen Double type.
        vm.DefaultValue = "2.5";
        vm.Value = "7.25";

        await Save(vm);

        var def = _manager.GetDef("axis/x")!;
        Assert.Equal(("Speed", VarType.Double, (object?)2.5, 2), (def.DisplayName, def.Type, def.DefaultValue, def.Order));
        Assert.Equal(7.25, _manager.Get("axis/x")!.Value.Value);
        Assert.Contains("\"Speed\"", File.ReadAllText(SavedFile));
        // A single close with true marks a successful save; no warning dialog is shown.
        Assert.Equal([true], _closed);
        Assert.Empty(_dialogs.Shown);
    }

    [Fact]
    public async Task Invalid_fields_warn_and_save_nothing()
    {
        var badChannel = Open();
        // Each view model carries exactly one invalid field: a negative channel, an incomplete
        // formula, or a negative deadband.
        badChannel.Source = VarSource.BitInput;
        badChannel.IoChannel = -1;
        var badFormula = Open();
        badFormula.ScaleForward = "x*";
        var badDeadband = Open();
        badDeadband.Source = VarSource.AnalogInput;
        badDeadband.Deadband = "-0.5";

        foreach (var vm in new[] { badChannel, badFormula, badDeadband })
        {
            vm.DisplayName = "changed";
            await Save(vm);
        }

        Assert.Equal(3, _dialogs.Shown.Count);
        Assert.All(_dialogs.Shown, shown => Assert.Equal("Warning", shown.Name));
        // The second warning belongs to the bad formula and quotes its text.
        Assert.Contains("x*", _dialogs.Shown[1].Message);
        Assert.Equal("X", _manager.GetDef("axis/x")!.DisplayName);
        // No file is written when every save is rejected.
        Assert.False(File.Exists(SavedFile));
        Assert.Empty(_closed);
    }

    [Fact]
    public async Task An_IO_source_forces_its_type_and_access()
    {
        var vm = Open();
        // The analog input source forces Double and ReadOnly, so the ReadWrite access and the
        // typed value "9" are overridden.
        vm.Source = VarSource.AnalogInput;
        vm.Access = VarAccess.ReadWrite;
        vm.IoChannel = 3;
        vm.Deadband = "0.5";
        vm.Value = "9";

        await Save(vm);

        var def = _manager.GetDef("axis/x")!;
        Assert.Equal((VarType.Double, VarAccess.ReadOnly, 3, 0.5), (def.Type, def.Access, def.IoChannel, def.Deadband));
        // The value stays at the default 1, now held as a double.
        Assert.Equal(1.0, _manager.Get("axis/x")!.Value.Value);
    }
}
