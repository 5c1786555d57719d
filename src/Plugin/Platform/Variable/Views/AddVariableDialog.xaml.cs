/*
 * Asks for a new variable's name and type. The type list holds each category's type items that
 * have a VarType, with the first one preselected. OK closes with a true DialogResult only for a
 * non-blank name, and callers then read VariableName and SelectedVarType.
 */
using System.Windows;
using BRAVANIA.UI.Foundation;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Services;

namespace Plugin.Platform.Variable.Views;

/// <summary>
/// 添加变量对话框：输入变量名称并选择类型。
/// </summary>
public partial class AddVariableDialog : ThemedWindow
{
    public AddVariableDialog(IVariableTypeRegistry? variableTypeRegistry, ILocalizationService? localizationService)
    {
        InitializeComponent();
        // Without a registry the built-in types are offered, as in the edit dialog.
        var registry = variableTypeRegistry ?? new VariableTypeRegistry();
        Title = localizationService?.GetText("VarEditor.AddTitle", "添加变量") ?? "添加变量";
        TypeList.ItemsSource = registry.GetCategories()
            .SelectMany(category => registry.GetTypeItemsByCategory(category.Id))
            .Where(item => item.VarType is not null)
            .ToList();
        TypeList.SelectedIndex = 0;
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>
    /// Trimmed, so surrounding spaces never reach the caller.
    /// </summary>
    public string VariableName => NameBox.Text.Trim();

    /// <summary>
    /// With nothing selected, for example when the list is empty, the type falls back to String.
    /// </summary>
    public VarType SelectedVarType => (TypeList.SelectedItem as VariableTypeListItem)?.VarType ?? VarType.String;

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // A blank name keeps the dialog open.
        if (string.IsNullOrWhiteSpace(VariableName))
        {
            NameBox.Focus();
            return;
        }

        DialogResult = true;
        Close();
    }
}
