namespace BRAVANIA.Variable.Runtime;

/// <summary>
/// Consumer 가 직접 주기 polling 할 때 사용하는 binding 입니다.
/// Variable 경로, 값을 읽는 Getter, polling 주기(ms)를 가집니다.
/// </summary>
public readonly record struct PollableBinding(
    string Path,
    Func<object?> Getter,
    int PollIntervalMs);
