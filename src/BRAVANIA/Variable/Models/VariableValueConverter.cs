using System.Globalization;

namespace BRAVANIA.Variable.Models;

/// <summary>
/// 把任意输入转换为变量类型对应的 CLR 值（int、double、decimal、bool、string），使用不变区域性。
/// 无法转换的输入抛出异常，写入端据此判定 ConvertFailed。
/// </summary>
public static class VariableValueConverter
{
    public static object? ConvertValue(VarType type, object? value)
    {
        // A null value stands for "no value", which is the type's default.
        if (value is null)
        {
            return GetDefaultValue(type);
        }

        var culture = CultureInfo.InvariantCulture;
        // Strings go through the type's own Parse, so "1.5" for Int throws. Other values go
        // through Convert, which rounds half to even: 2.5 becomes 2.
        var text = value as string;
        return type switch
        {
            VarType.Int => text is null ? Convert.ToInt32(value, culture) : int.Parse(text, NumberStyles.Integer, culture),
            VarType.Double => text is null ? Convert.ToDouble(value, culture) : double.Parse(text, NumberStyles.Float, culture),
            VarType.Decimal => text is null ? Convert.ToDecimal(value, culture) : decimal.Parse(text, NumberStyles.Float, culture),
            VarType.Bool => text is null ? Convert.ToBoolean(value, culture) : bool.Parse(text.Trim()),
            _ => Convert.ToString(value, culture) ?? string.Empty
        };
    }

    public static object GetDefaultValue(VarType type)
    {
        return type switch
        {
            VarType.Int => 0,
            VarType.Double => 0d,
            VarType.Decimal => 0m,
            VarType.Bool => false,
            _ => string.Empty
        };
    }
}
