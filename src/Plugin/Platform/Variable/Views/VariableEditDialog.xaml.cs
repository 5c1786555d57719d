/*
 * Hosts the create/edit form for a single variable, with a new VariableEditDialogViewModel as its
 * data context.
 */
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;
using BRAVANIA.UI.Foundation;
using Plugin.Platform.Variable.ViewModels;
using Prism.Dialogs;

namespace Plugin.Platform.Variable.Views;

/// <summary>
/// 变量创建/编辑对话框。
/// </summary>
public partial class VariableEditDialog : ThemedWindow
{
    public VariableEditDialog()
    {
        InitializeComponent();
    }

    public VariableEditDialog(VariableDef variable, IVariableEditor editor, IDialogService? dialogService = null, IVariableTypeRegistry? variableTypeRegistry = null)
        : this()
    {
        var vm = new VariableEditDialogViewModel(variable, editor, dialogService, variableTypeRegistry);
        // The view model closes the window through this callback; setting DialogResult only works
        // when the window was opened with ShowDialog.
        vm.RequestClose = result =>
        {
            DialogResult = result;
            Close();
        };
        DataContext = vm;
    }
}
