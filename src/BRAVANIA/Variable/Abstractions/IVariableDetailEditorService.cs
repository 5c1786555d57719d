namespace BRAVANIA.Variable.Abstractions;

/// <summary>打开变量的编辑对话框。</summary>
public interface IVariableDetailEditorService
{
    /// <summary>True when the user saved the variable.</summary>
    bool Edit(string path);
}
