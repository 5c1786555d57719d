namespace BRAVANIA.Variable.Models;

/// <summary>变量路径工具：段以 / 分隔，\ 视同 /。</summary>
public static class VariablePath
{
    /// <summary>Trims the path, turns backslashes into slashes and drops leading and trailing slashes.</summary>
    public static string Normalize(string? path)
    {
        return (path ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
    }

    /// <summary>Empty segments are dropped; with trim, blanks around each segment are removed too.</summary>
    public static string[] Segments(string? path, bool trim = false)
    {
        var options = trim
            ? StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries
            : StringSplitOptions.RemoveEmptyEntries;
        return Normalize(path).Split('/', options);
    }

    public static string ExtractLeaf(string? path)
    {
        var segments = Segments(path);
        return segments.Length == 0 ? string.Empty : segments[^1];
    }

    /// <summary>Every segment but the leaf; empty for a single-segment path.</summary>
    public static string ExtractGroupPath(string? path)
    {
        var segments = Segments(path);
        return segments.Length < 2 ? string.Empty : string.Join('/', segments, 0, segments.Length - 1);
    }
}
