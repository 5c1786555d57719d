namespace BRAVANIA.Variable.Models;

/// <summary>变量类型分类。</summary>
public sealed record VariableTypeCategoryInfo(string Id, string DisplayName);

/// <summary>类型列表中的一项；VarType 为 null 的类型不对应内置变量类型。</summary>
public sealed record VariableTypeListItem(string TypeId, string DisplayName, VarType? VarType);

/// <summary>类型注册表中的类型描述。</summary>
public sealed record VariableTypeDescriptor(string TypeId, string DisplayName, string CategoryId, VarType? VarType)
{
    /// <summary>A blank display name falls back to the type id.</summary>
    public string ResolveDisplayName() => string.IsNullOrWhiteSpace(DisplayName) ? TypeId : DisplayName;
}

/// <summary>归一化后的分类与类型选择，二者总是一致。</summary>
public readonly record struct VariableTypeSelection(string CategoryId, string VariableTypeId);
