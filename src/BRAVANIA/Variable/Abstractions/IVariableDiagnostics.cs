using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Abstractions;

/// <summary>变量诊断：绑定健康度与写入轨迹。</summary>
public interface IVariableDiagnostics
{
    IReadOnlyList<BindingHealth> GetBindingHealth();

    /// <summary>The last writes of the variable, oldest first.</summary>
    IReadOnlyList<VariableWriteTrace> GetTrace(string path);
}
