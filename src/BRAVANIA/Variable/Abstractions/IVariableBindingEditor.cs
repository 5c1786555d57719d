using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Abstractions;

/// <summary>把变量绑定到硬件读写。</summary>
public interface IVariableBindingEditor
{
    /// <summary>A null binding, or one with neither Getter nor Setter, removes the binding.</summary>
    void Bind(string path, VariableBinding? binding);
}
