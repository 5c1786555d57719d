using System.Windows;
using BRAVANIA.Core.Resources;
using Plugin.Platform.Variable.ViewModels;
using Plugin.Platform.Variable.Views;

namespace Plugin.Platform.Variable.Services;

/// <summary>
/// 以模态对话框实现统一资源选择。
/// </summary>
public sealed class WpfResourceSelectionService : IResourceSelectionService
{
    public ResourceSelectionResult Select(ResourceSelectionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var dialog = new ResourceSelectionDialog(new ResourceSelectionViewModel(request))
        {
            Title = request.Title
        };
        // An owner must already be shown, so a main window that isn't yet stays unused.
        if (Application.Current?.MainWindow is { IsVisible: true } owner)
        {
            dialog.Owner = owner;
        }

        return dialog.ShowDialog() == true && dialog.Result is { } result
            ? result
            : ResourceSelectionResult.Cancelled;
    }
}
