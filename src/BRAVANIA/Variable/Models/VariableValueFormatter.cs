using System.Globalization;

namespace BRAVANIA.Variable.Models;

/// <summary>变量值与界面文本之间的转换。</summary>
public static class VariableValueFormatter
{
    /// <summary>
    /// Gives the invariant text of the value as the type's CLR value; a value that doesn't convert
    /// is shown as it is.
    /// </summary>
    public static string Format(VarType type, object? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        try
        {
            return Convert.ToString(VariableValueConverter.ConvertValue(type, value), CultureInfo.InvariantCulture) ?? string.Empty;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return value.ToString() ?? string.Empty;
        }
    }

    /// <summary>Returns the text converted to the type, or the fallback when it doesn't parse.</summary>
    public static object? ParseOrPreserve(VarType type, string? text, object? fallback)
    {
        if (text is null)
        {
            return fallback;
        }

        try
        {
            return VariableValueConverter.ConvertValue(type, text);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return fallback;
        }
    }
}
