using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Abstractions;

/// <summary>变量定义的编辑与持久化。</summary>
public interface IVariableEditor : IVariableService
{
    /// <summary>Adds the variable, or updates the one with the same path.</summary>
    void Register(VariableDef definition);

    void Remove(string path);

    /// <summary>Persists the user variables.</summary>
    void Save();
}
