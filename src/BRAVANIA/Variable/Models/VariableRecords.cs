namespace BRAVANIA.Variable.Models;

/// <summary>变量在某一版本的只读快照。</summary>
public readonly record struct VariableSnapshot(
    Guid Id,
    string Path,
    object? Value,
    VarQuality Quality,
    DateTime Timestamp,
    long Version);

/// <summary>一次已提交写入的边沿，投递给边沿订阅和合并订阅。</summary>
public readonly record struct VariableEdge(
    string Path,
    object? Value,
    VarQuality Quality,
    DateTime Timestamp,
    long Version);

/// <summary>写入轨迹的一条记录，含被拒绝的写入。</summary>
public readonly record struct VariableWriteTrace(
    DateTime Timestamp,
    string Source,
    object? Value,
    WriteVerdict Verdict,
    long Version);

/// <summary>写入来源，记入写入轨迹。</summary>
public readonly record struct WriteOrigin(string Source);

/// <summary>Version is the committed version, or the current one when nothing was committed.</summary>
public readonly record struct WriteResult(WriteVerdict Verdict, long Version);

/// <summary>A default value has a null Path, which readers use to tell "no binding".</summary>
public readonly record struct BindingHealth(
    string Path,
    bool HasGetter,
    bool HasSetter,
    bool GetterFailing,
    DateTime LastPollTime,
    int SuppressedFailureCount,
    string? LastFailureMessage);

public readonly record struct SubscriptionStats(string Match, int QueueLength, long Overflow);
