using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Services;

/// <summary>
/// 内置变量类型注册表：每个 VarType 一个描述，类型标识即枚举名（查找时不区分大小写），
/// 分为数值、布尔、文本三类。未知标识回退到 String 及其分类。
/// </summary>
public sealed class VariableTypeRegistry : IVariableTypeRegistry
{
    public const string NumericCategoryId = "Numeric";
    public const string BooleanCategoryId = "Boolean";
    public const string TextCategoryId = "Text";

    private static readonly VariableTypeCategoryInfo[] Categories =
    [
        new(NumericCategoryId, "数值"),
        new(BooleanCategoryId, "布尔"),
        new(TextCategoryId, "文本")
    ];

    private static readonly VariableTypeDescriptor[] Descriptors =
    [
        new(nameof(VarType.Int), "整数", NumericCategoryId, VarType.Int),
        new(nameof(VarType.Double), "浮点数", NumericCategoryId, VarType.Double),
        new(nameof(VarType.Decimal), "小数", NumericCategoryId, VarType.Decimal),
        new(nameof(VarType.Bool), "布尔", BooleanCategoryId, VarType.Bool),
        new(nameof(VarType.String), "字符串", TextCategoryId, VarType.String)
    ];

    /// <summary>
    /// The fallback is the last descriptor, so String must stay last.
    /// </summary>
    private static readonly VariableTypeDescriptor Fallback = Descriptors[^1];

    /// <summary>
    /// This equals the TypeId because the descriptors use nameof. An undefined enum value gives a
    /// number string that Find never matches.
    /// </summary>
    public string FromVarType(VarType type) => type.ToString();

    public VarType ToVarType(string? typeId) => Find(typeId)?.VarType ?? VarType.String;

    public bool TryGet(string? typeId, out VariableTypeDescriptor descriptor)
    {
        var found = Find(typeId);
        // An unknown id still yields the String descriptor; only the return value tells the two
        // cases apart.
        descriptor = found ?? Fallback;
        return found is not null;
    }

    public VariableTypeSelection NormalizeSelection(string? categoryId, string? typeId)
    {
        // A known type decides the category; otherwise the first type of a known category is
        // taken, and else String.
        var descriptor = Find(typeId)
                         ?? Descriptors.FirstOrDefault(d => string.Equals(d.CategoryId, categoryId, StringComparison.OrdinalIgnoreCase))
                         ?? Fallback;
        return new VariableTypeSelection(descriptor.CategoryId, descriptor.TypeId);
    }

    public string ResolveCategoryId(string? typeId) => (Find(typeId) ?? Fallback).CategoryId;

    public IReadOnlyList<VariableTypeCategoryInfo> GetCategories() => Categories;

    public IReadOnlyList<VariableTypeListItem> GetTypeItemsByCategory(string? categoryId)
    {
        // A null or unknown category gives an empty list.
        return Descriptors
            .Where(d => string.Equals(d.CategoryId, categoryId, StringComparison.OrdinalIgnoreCase))
            .Select(d => new VariableTypeListItem(d.TypeId, d.ResolveDisplayName(), d.VarType))
            .ToArray();
    }

    private static VariableTypeDescriptor? Find(string? typeId)
    {
        // Ids are trimmed and compared ignoring case, so " int " finds Int. A null id matches
        // nothing.
        return Descriptors.FirstOrDefault(d => string.Equals(d.TypeId, typeId?.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
