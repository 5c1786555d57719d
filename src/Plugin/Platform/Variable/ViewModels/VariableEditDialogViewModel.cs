/*
 * Backs the dialog that edits one variable definition and its current value. The constructor
 * copies the definition and a one-time editor snapshot into text and enum properties. The Type and
 * TypeCategoryId setters keep the category, its type options and the chosen type consistent.
 * Changing Source or Access raises change events for the flags derived from them. SaveCommand
 * validates the inputs, derives type and access from the source, and parses the value texts. It
 * then registers the new definition, writes the value when writable and saves, reporting success
 * through RequestClose(true); CancelCommand reports false.
 */
using System.Windows.Input;

using CommunityToolkit.Mvvm.Input;
using BRAVANIA.UI.Foundation.Localization;

using Prism.Dialogs;

using BRAVANIA.UI.Foundation.Dialogs;
using BRAVANIA.UI.Foundation.Mvvm;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Evaluation;
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Services;
using Plugin.Platform.Variable.Views;

using System.ComponentModel;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.Platform.Variable.ViewModels;

public sealed class VariableEditDialogViewModel : INotifyPropertyChanged
{
    private readonly IVariableEditor? _editor;
    private readonly VariableDef _variable;
    private readonly object? _currentValue;
    private readonly IDialogService? _dialogService;
    private readonly IVariableTypeRegistry _registry;
    private string _typeCategoryId;
    private VarType _type;
    private VarSource _source;
    private VarAccess _access;

    public VariableEditDialogViewModel(VariableDef variable, IVariableEditor editor,
        IDialogService? dialogService = null, IVariableTypeRegistry? variableTypeRegistry = null)
    {
        _variable = variable;
        _editor = editor;
        _dialogService = dialogService;
        _registry = variableTypeRegistry ?? new VariableTypeRegistry();
        // With a null editor there is no snapshot, so Value formats a null value and Quality falls
        // back to Uncertain.
        var snapshot = editor?.Get(variable.Path);
        _currentValue = snapshot?.Value;

        Path = variable.Path ?? string.Empty;
        DisplayName = variable.DisplayName ?? string.Empty;
        // Category and type come from one registry-normalized selection and are written to fields
        // directly, so the setters' syncing logic does not run before options are loaded.
        var selection = _registry.NormalizeSelection(null, _registry.FromVarType(variable.Type));
        _typeCategoryId = selection.CategoryId;
        _type = _registry.ToVarType(selection.VariableTypeId);
        DefaultValue = VariableValueFormatter.Format(variable.Type, variable.DefaultValue);
        _source = variable.Source;
        Access = variable.Access;
        Remarks = variable.Remarks ?? string.Empty;
        Formula = variable.Formula ?? string.Empty;
        Unit = variable.Unit ?? string.Empty;
        ScaleForward = variable.ScaleForward ?? string.Empty;
        ScaleInverse = variable.ScaleInverse ?? string.Empty;
        IoChannel = variable.IoChannel;
        // Non-positive intervals fall back to 100 ms; SaveAsync applies the same rule.
        PollIntervalMs = variable.PollIntervalMs > 0 ? variable.PollIntervalMs : 100;
        // The text is formatted with the invariant culture, and TryParseDeadband also accepts
        // invariant text, so an unedited value parses back.
        Deadband = variable.Deadband.ToString("G15", CultureInfo.InvariantCulture);
        Value = VariableValueFormatter.Format(variable.Type, _currentValue);
        Quality = (snapshot?.Quality ?? VarQuality.Uncertain).ToString();
        // A default timestamp means none was recorded and is shown blank.
        Timestamp = snapshot?.Timestamp is { } timestamp && timestamp != default
            ? timestamp.ToString("yyyy-MM-dd HH:mm:ss")
            : string.Empty;
        TypeCategories = _registry.GetCategories();
        // This must run after _typeCategoryId is assigned, because it reads TypeCategoryId.
        RefreshTypeOptionsInCategory();
        SourceOptions = Enum.GetValues<VarSource>();
        AccessOptions = Enum.GetValues<VarAccess>();

        SaveCommand = new AsyncRelayCommand(SaveAsync);
        CancelCommand = new BRAVANIA.UI.Foundation.Mvvm.RelayCommand(_ => Cancel());
    }

    public Action<bool>? RequestClose { get; set; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    public string DisplayName { get; set; }
    public string Path { get; }
    public IReadOnlyList<VariableTypeCategoryInfo> TypeCategories { get; }
    public string TypeCategoryId
    {
        get => _typeCategoryId;
        set
        {
            if (string.Equals(_typeCategoryId, value, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _typeCategoryId = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TypeCategoryId)));
            RefreshTypeOptionsInCategory();
            // If the current type is not offered in the new category, the first option is taken.
            // An empty category leaves Type as it was. Setting Type re-resolves the category, but
            // that matches the value just set, so nothing loops.
            if (_typeOptionsInCategory.Length > 0 && !_typeOptionsInCategory.Any(i => i.VarType == Type))
            {
                Type = _typeOptionsInCategory[0].VarType ?? VarType.String;
            }
        }
    }
    private VariableTypeListItem[] _typeOptionsInCategory = Array.Empty<VariableTypeListItem>();
    public VariableTypeListItem[] TypeOptionsInCategory => _typeOptionsInCategory;

    public VarType Type
    {
        get => _type;
        set
        {
            if (_type == value)
            {
                return;
            }

            _type = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Type)));
            // The category follows the new type. It is written to the field, not the property, so
            // TypeCategoryId's fallback to the first option does not run.
            var category = _registry.ResolveCategoryId(_registry.FromVarType(value));
            if (!string.Equals(_typeCategoryId, category, StringComparison.OrdinalIgnoreCase))
            {
                _typeCategoryId = category;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TypeCategoryId)));
                RefreshTypeOptionsInCategory();
            }
        }
    }

    private void RefreshTypeOptionsInCategory()
    {
        // Entries without a VarType are dropped, so any option can be assigned to Type.
        _typeOptionsInCategory = _registry.GetTypeItemsByCategory(TypeCategoryId)
            .Where(i => i.VarType is not null)
            .ToArray();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TypeOptionsInCategory)));
    }

    public VarSource Source
    {
        get => _source;
        set
        {
            if (_source == value)
                return;

            // Every flag computed from the source is announced so that bound visibility updates.
            _source = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Source)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFormulaSource)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAnalogInputSource)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsIoSource)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAnalogSource)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowFormulaGuide)));
        }
    }

    public bool ShowFormulaGuide => IsAnalogSource || IsFormulaSource;
    public bool IsFormulaSource => _source == VarSource.Formula;

    public bool IsAnalogInputSource => _source == VarSource.AnalogInput;

    public bool IsIoSource => _source is VarSource.BitInput or VarSource.BitOutput or VarSource.AnalogInput or VarSource.AnalogOutput;

    public bool IsAnalogSource => _source is VarSource.AnalogInput or VarSource.AnalogOutput;

    /// <summary>
    /// This follows the selected Access, not the access SaveAsync forces for IO sources.
    /// </summary>
    public bool CanEditCurrentValue => Access != VarAccess.ReadOnly;
    public VarAccess Access
    {
        get => _access;
        set
        {
            if (_access == value)
                return;

            _access = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Access)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanEditCurrentValue)));
        }
    }

    public string DefaultValue { get; set; }
    public string Remarks { get; set; }
    public string Formula { get; set; }
    public string Unit { get; set; }
    public string ScaleForward { get; set; }
    public string ScaleInverse { get; set; }
    public int IoChannel { get; set; }
    public int PollIntervalMs { get; set; }
    public string Deadband { get; set; }
    public string Value { get; set; }
    public string Quality { get; }
    public string Timestamp { get; }

    public VarSource[] SourceOptions { get; }
    public VarAccess[] AccessOptions { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private async Task SaveAsync()
    {
        // The checks below run in order. The first failure shows a warning and returns before the
        // editor is touched. Without a dialog service, the warning is skipped but the save still
        // stops.
        if (_editor is null) return;

        if (string.IsNullOrWhiteSpace(_variable.Path))
        {
            await ShowWarningAsync(Loc.T("VarEditor.ValidationPathRequired", "变量路径不能为空"));
            return;
        }

        if (IsIoSource && IoChannel < 0)
        {
            await ShowWarningAsync(Loc.T("VarEditor.ValidationIoChannel", "IO 通道编号不能小于 0"));
            return;
        }

        if (!ScaleFormulaEvaluator.TryValidate(ScaleForward, out var forwardError))
        {
            await ShowWarningAsync(string.Format(Loc.T("VarEditor.ValidationForwardFormulaFormat", "正向公式无效: {0}"), forwardError));
            return;
        }
        if (!ScaleFormulaEvaluator.TryValidate(ScaleInverse, out var inverseError))
        {
            await ShowWarningAsync(string.Format(Loc.T("VarEditor.ValidationInverseFormulaFormat", "逆向公式无效: {0}"), inverseError));
            return;
        }

        // Non-analog sources keep the stored deadband, so edits to the Deadband text only apply to
        // analog sources.
        var deadband = _variable.Deadband;
        if (IsAnalogSource && !TryParseDeadband(Deadband, out deadband))
        {
            await ShowWarningAsync(Loc.T("VarEditor.ValidationDeadband", "死区必须是大于等于 0 的数字"));
            return;
        }

        // IO sources override the picked type and access. For example, AnalogInput always saves as
        // a read-only Double, whatever Type and Access show.
        var (type, access) = Source switch
        {
            VarSource.BitInput => (VarType.Bool, VarAccess.ReadOnly),
            VarSource.BitOutput => (VarType.Bool, VarAccess.ReadWrite),
            VarSource.AnalogInput => (VarType.Double, VarAccess.ReadOnly),
            VarSource.AnalogOutput => (VarType.Double, VarAccess.ReadWrite),
            _ => (Type, Access)
        };

        object? convertedDefaultValue;
        object? convertedValue;
        try
        {
            // The stored default and the snapshot value are passed as fallbacks. Any exception
            // while parsing becomes a warning instead of a save.
            convertedDefaultValue = VariableValueFormatter.ParseOrPreserve(type, DefaultValue, _variable.DefaultValue);
            convertedValue = VariableValueFormatter.ParseOrPreserve(type, Value, _currentValue);
        }
        catch (Exception ex)
        {
            await ShowWarningAsync(string.Format(Loc.T("VarEditor.ValidationValueInvalidFormat", "变量值无效: {0}"), ex.Message));
            return;
        }

        // Path and Order are copied from the original, so this dialog cannot change them. Text
        // fields are trimmed, except Remarks, which is kept as typed.
        var updated = new VariableDef
        {
            Path = _variable.Path,
            DisplayName = DisplayName?.Trim() ?? string.Empty,
            Type = type,
            DefaultValue = convertedDefaultValue,
            Source = Source,
            Access = access,
            Formula = Formula?.Trim() ?? string.Empty,
            Unit = Unit?.Trim() ?? string.Empty,
            ScaleForward = ScaleForward?.Trim() ?? string.Empty,
            ScaleInverse = ScaleInverse?.Trim() ?? string.Empty,
            IoChannel = IoChannel,
            PollIntervalMs = PollIntervalMs > 0 ? PollIntervalMs : 100,
            Deadband = deadband,
            Remarks = Remarks ?? string.Empty,
            Order = _variable.Order
        };

        _editor.Register(updated);
        // The check uses the derived access, so inputs such as BitInput never write the edited
        // Value, even if Access was set to writable.
        if (access != VarAccess.ReadOnly)
        {
            _editor.Set(updated.Path, convertedValue, new WriteOrigin("UI:变量管理器"));
        }
        // Save runs after Register and any value write, and the dialog closes with true only once
        // all of them have returned.
        _editor.Save();

        RequestClose?.Invoke(true);
    }

    private Task ShowWarningAsync(string message)
        => _dialogService is null
            ? Task.CompletedTask
            : _dialogService.ShowWarningAsync(message, Loc.T("VarEditor.ValidationTitle", "验证"));

    private void Cancel()
    {
        RequestClose?.Invoke(false);
    }

    /// <summary>
    /// Blank text means a deadband of 0. The current culture is tried first, then the invariant
    /// one. In a comma-decimal culture "0,5" parses directly, while "0.5" fails there (Float has no
    /// thousands separators) and then succeeds invariantly; both give 0.5.
    /// </summary>
    private static bool TryParseDeadband(string? text, out double value)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            value = 0d;
            return true;
        }
        if (TryParseNonNegativeFiniteDouble(text, CultureInfo.CurrentCulture, out value) ||
            TryParseNonNegativeFiniteDouble(text, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }
        value = 0d;
        return false;
    }

    /// <summary>
    /// NaN, infinities and negatives are rejected with value 0, so "-1" fails. NumberStyles.Float
    /// allows surrounding whitespace, a leading sign and an exponent such as "1e-3".
    /// </summary>
    private static bool TryParseNonNegativeFiniteDouble(string text, CultureInfo cultureInfo, out double value)
    {
        if (double.TryParse(text, NumberStyles.Float, cultureInfo, out var parsed) &&
            double.IsFinite(parsed) &&
            parsed >= 0)
        {
            value = parsed;
            return true;
        }
        value = 0d;
        return false;
    }
}
