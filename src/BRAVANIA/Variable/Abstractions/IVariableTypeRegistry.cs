using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Abstractions;

/// <summary>变量类型注册表：类型标识、分类与显示名称。</summary>
public interface IVariableTypeRegistry
{
    string FromVarType(VarType type);

    /// <summary>Unknown ids give String.</summary>
    VarType ToVarType(string? typeId);

    bool TryGet(string? typeId, out VariableTypeDescriptor descriptor);

    /// <summary>Gives a category and type id that belong together, whatever is passed.</summary>
    VariableTypeSelection NormalizeSelection(string? categoryId, string? typeId);

    string ResolveCategoryId(string? typeId);

    IReadOnlyList<VariableTypeCategoryInfo> GetCategories();

    IReadOnlyList<VariableTypeListItem> GetTypeItemsByCategory(string? categoryId);
}
