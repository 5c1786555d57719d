using System.Windows;
using BRAVANIA.Variable.Abstractions;
using Plugin.Platform.Variable.Views;
using Prism.Dialogs;

namespace Plugin.Platform.Variable.Services;

/// <summary>
/// 按路径打开变量编辑对话框。
/// </summary>
public sealed class VariableDetailEditorService : IVariableDetailEditorService
{
    private readonly IVariableEditor _editor;
    private readonly IVariableTypeRegistry _typeRegistry;
    private readonly IDialogService? _dialogService;

    public VariableDetailEditorService(IVariableEditor editor, IVariableTypeRegistry typeRegistry,
        IDialogService? dialogService = null)
    {
        _editor = editor;
        _typeRegistry = typeRegistry;
        _dialogService = dialogService;
    }

    public bool Edit(string path)
    {
        var definition = _editor.GetDef(path);
        if (definition is null)
        {
            // An unknown path shows no dialog.
            return false;
        }

        var dialog = new VariableEditDialog(definition, _editor, _dialogService, _typeRegistry);
        // WPF throws when Owner is set to a window that has never been shown, so only a visible
        // main window becomes the owner.
        if (Application.Current?.MainWindow is { IsVisible: true } owner)
        {
            dialog.Owner = owner;
        }

        // Cancel or close gives false or null. Only true counts as saved.
        return dialog.ShowDialog() == true;
    }
}
