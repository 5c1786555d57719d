using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Abstractions;

/// <summary>
/// 绑定到单个变量的句柄。变量被删除或重命名后，写入返回 NotFound。
/// </summary>
public interface IVariableHandle
{
    Guid Id { get; }
    string Path { get; }
    VarType Type { get; }
    VariableSnapshot Snapshot { get; }
    object? Value { get; }

    /// <summary>
    /// The outcome is reported in the returned WriteResult, such as NotFound.
    /// </summary>
    WriteResult Set(object? value);
}
