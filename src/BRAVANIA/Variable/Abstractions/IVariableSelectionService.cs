using BRAVANIA.Core.Resources;
using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Abstractions;

/// <summary>让用户选择一个变量。</summary>
public interface IVariableSelectionService
{
    /// <summary>
    /// The result can report a cancelled choice.
    /// </summary>
    ResourceSelectionResult Select(VariableSelectionRequest request);
}
