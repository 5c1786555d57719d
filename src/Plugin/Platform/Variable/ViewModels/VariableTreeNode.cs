/*
 * Represents one row of the variable tree, either a group node that has no variable or a leaf that
 * wraps a VariableViewModel. Nodes are built only through CreateGroup and CreateVariable, as
 * RebuildVariableTree does. Cell properties read through to the wrapped variable, and a group gets
 * empty text.
 */
using System;
using System.Collections.ObjectModel;
using BRAVANIA.UI.Foundation.Mvvm;
using BRAVANIA.Variable.Models;

namespace Plugin.Platform.Variable.ViewModels;

public sealed class VariableTreeNode : ObservableObject
{
    private VariableTreeNode(string name, string path, VariableViewModel? variable)
    {
        Name = name;
        Path = path;
        Variable = variable;
    }

    public static VariableTreeNode CreateGroup(string name, string path)
        => new(name, path, null);

    public static VariableTreeNode CreateVariable(VariableViewModel variable, string leafName, bool useResolvedLeaf = false)
    {
        // DisplayName wins unless resolved names are requested, or it is blank, or it equals Path
        // ignoring case; then leafName is shown.
        var displayName = !useResolvedLeaf &&
            !string.IsNullOrWhiteSpace(variable.DisplayName) &&
            !string.Equals(variable.DisplayName, variable.Path, StringComparison.OrdinalIgnoreCase)
            ? variable.DisplayName
            : leafName;
        return new(displayName, variable.Path, variable);
    }

    public VariableViewModel? Variable { get; }
    public bool IsGroup => Variable is null;
    public bool IsVariable => Variable is not null;
    public string Name { get; }
    public string Path { get; }
    public string Type => Variable?.Type ?? string.Empty;
    public string DefaultValue
    {
        get => Variable?.DefaultValue ?? string.Empty;
        set
        {
            if (Variable is null)
                return;
            Variable.DefaultValue = value;
            // The wrapped row raises its own change, and this raises it on the node, which the
            // tree binds to.
            OnPropertyChanged();
        }
    }
    public string Value
    {
        get => Variable?.Value ?? string.Empty;
        set
        {
            if (Variable is null)
                return;
            Variable.Value = value;
            OnPropertyChanged();
        }
    }
    public string Source => Variable?.Source ?? string.Empty;
    public string Access => Variable?.Access ?? string.Empty;
    public bool IsPersistent => Variable is not null && !Variable.IsSystem;
    public string Group => Variable is not null
        ? VariablePath.ExtractGroupPath(Variable.Path) ?? string.Empty
        : string.Empty;
    public string Description => Variable?.Description ?? string.Empty;
    /// <summary>
    /// Groups are always read-only, so their cells cannot be edited.
    /// </summary>
    public bool IsReadOnly => IsGroup || Variable?.IsReadOnly == true;

    public ObservableCollection<VariableTreeNode> Children { get; } = new();

    /// <summary>
    /// The node does not listen to the wrapped row, so value changes reach the tree only through
    /// this call.
    /// </summary>
    public void NotifyValueChanged()
    {
        OnPropertyChanged(nameof(Value));
    }
}
