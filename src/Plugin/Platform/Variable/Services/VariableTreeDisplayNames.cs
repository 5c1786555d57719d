using BRAVANIA.Variable.Models;

namespace Plugin.Platform.Variable.Services;

/// <summary>
/// 树形显示名称：当显示名称按 / 分段后与路径段数一致时，各段即为可读的分组名与变量名。
/// </summary>
public static class VariableTreeDisplayNames
{
    /// <summary>
    /// Callers index the segments by the path's segments, so a display name with another number of
    /// segments gives false.
    /// </summary>
    public static bool TryResolve(string? path, string? displayName, out string[] segments)
    {
        segments = (displayName ?? string.Empty).Split('/',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length > 0 && segments.Length == VariablePath.Segments(path).Length)
        {
            return true;
        }

        segments = [];
        return false;
    }
}
