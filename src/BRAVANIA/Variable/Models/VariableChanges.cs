namespace BRAVANIA.Variable.Models;

/// <summary>合并订阅一次通知的内容：每个变量最多一条边沿。</summary>
public sealed class VariableBatch
{
    public long Version { get; init; }
    public IReadOnlyList<VariableEdge> Changes { get; init; } = [];
}

/// <summary>Def is a copy of the definition for Added and Updated, and null for Removed and Reset.</summary>
public sealed class VariableStructureChange
{
    public VariableStructureChangeKind Kind { get; init; }
    public string Path { get; init; } = string.Empty;
    public VariableDef? Def { get; init; }
}

/// <summary>一次结构编辑产生的全部变更。</summary>
public sealed class VariableStructureChangeSet
{
    public long Version { get; init; }
    public IReadOnlyList<VariableStructureChange> Changes { get; init; } = [];

    /// <summary>True when the store was reset, so listeners reload everything.</summary>
    public bool IsReset => Changes.Any(c => c.Kind == VariableStructureChangeKind.Reset);
}

/// <summary>
/// 变量与硬件的绑定。Getter 由消费者按 PollIntervalMs 轮询；Setter 收到逆向换算后的值，返回 false 表示拒绝写入。
/// </summary>
public sealed class VariableBinding
{
    public Func<object?>? Getter { get; init; }
    public Func<object?, bool>? Setter { get; init; }
    public int PollIntervalMs { get; init; }
}
