using BRAVANIA.Core.Resources;

namespace BRAVANIA.Variable.Models;

/// <summary>变量选择请求：可选的变量范围与附加条目。</summary>
public sealed class VariableSelectionRequest
{
    public string Title { get; init; } = string.Empty;
    public bool AllowEmpty { get; init; }
    /// <summary>The types that may be chosen; empty means any type.</summary>
    public IReadOnlyCollection<VarType> AllowedTypes { get; init; } = [];
    public bool IncludeGlobalVariables { get; init; } = true;
    public bool IncludeReadOnly { get; init; } = true;
    /// <summary>Items offered beside the global variables; their TypeId names a variable type.</summary>
    public IReadOnlyList<ResourceSelectionItem> AdditionalItems { get; init; } = [];
    public IReadOnlyList<string> CurrentPaths { get; init; } = [];
}
