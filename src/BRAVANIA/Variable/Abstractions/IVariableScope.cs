using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Abstractions;

/// <summary>
///     运行作用域。影子约定：
///     1) Seed 声明的名称存放在 "Run/&lt;runId&gt;/名称" 下，作为运行变量，不发出结构变更；
///     2) 已声明的名称遮蔽同名全局变量，读、写和绑定都落到局部变量；
///     3) 未声明的名称直接按全局路径解析；
///     4) Dispose 删除该作用域拥有（Owner 为 "Run:&lt;runId&gt;"）的全部变量。
/// </summary>
public interface IVariableScope : IDisposable
{
    /// <summary>"Run:&lt;runId&gt;", the owner of every variable the scope seeds.</summary>
    string Owner { get; }

    /// <summary>The store path a name stands for: the local path when seeded, else the name.</summary>
    string Resolve(string? name);

    VariableSnapshot? Get(string? name);

    WriteResult Set(string? name, object? value);

    /// <summary>A handle to the local variable of that name, else to the global one; null if neither exists.</summary>
    IVariableHandle? Bind(string? name);

    IVariableHandle? BindGlobal(string? path);

    /// <summary>Declares a local variable from the definition (its Path is the name) and writes the initial value.</summary>
    void Seed(VariableDef definition, object? initial);

    IVariableScope CreateSibling(string? runId = null);

    /// <summary>Copies the source scope's local variables and their values into this scope.</summary>
    void ImportFrom(IVariableScope source);

    /// <summary>The current values of the local variables by declared name.</summary>
    IReadOnlyDictionary<string, object?> SnapshotScoped();
}
