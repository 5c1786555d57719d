namespace BRAVANIA.Variable.Models;

/// <summary>
/// 变量定义。VariableStore 保存它的副本；调用方修改自己的实例不会影响已注册的定义。
/// </summary>
public sealed class VariableDef
{
    /// <summary>Guid.Empty lets the store derive a stable id from the path.</summary>
    public Guid Id { get; set; }
    public string Path { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public VarType Type { get; set; }
    /// <summary>Converted to <see cref="Type" /> when the store registers the definition.</summary>
    public object? DefaultValue { get; set; }
    public VarSource Source { get; set; }
    public VarAccess Access { get; set; }
    public string Formula { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    /// <summary>Formula on x applied to raw device values before they are stored.</summary>
    public string ScaleForward { get; set; } = string.Empty;
    /// <summary>Formula on x applied to engineering values before the binding Setter sees them.</summary>
    public string ScaleInverse { get; set; } = string.Empty;
    public int IoChannel { get; set; }
    public int PollIntervalMs { get; set; }
    /// <summary>Raw writes whose scaled change is smaller than this are suppressed; 0 turns it off.</summary>
    public double Deadband { get; set; }
    public string Remarks { get; set; } = string.Empty;
    /// <summary>A negative order means unordered; such variables sort after the ordered ones.</summary>
    public int Order { get; set; } = -1;
    public VariableKind Kind { get; set; }
    /// <summary>Inferred from the registered path prefixes when left empty.</summary>
    public string Owner { get; set; } = string.Empty;
}
