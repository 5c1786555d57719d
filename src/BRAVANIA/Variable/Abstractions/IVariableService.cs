using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Abstractions;

/// <summary>变量服务：按路径读写变量，并订阅合并后的值变化。</summary>
public interface IVariableService
{
    /// <summary>Looks the variable up by path or by display path; null when it doesn't exist.</summary>
    VariableSnapshot? Get(string path);

    VariableSnapshot? GetById(Guid id);

    /// <summary>All variables by Order (unordered last), then by path.</summary>
    IReadOnlyList<VariableSnapshot> GetAll();

    VariableDef? GetDef(string path);

    WriteResult Set(string path, object? value, WriteOrigin origin);

    /// <summary>
    /// A path ending in / subscribes to the prefix, a blank path to every variable. The callback
    /// gets at most one edge per variable each time the store is flushed.
    /// </summary>
    IDisposable SubscribeConflated(string pathOrPrefix, Action<VariableBatch> callback);
}
