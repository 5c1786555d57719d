/*
 * Modal window for picking a resource from a tree bound to ResourceSelectionViewModel. Confirming
 * copies the view model's result into Result and closes with a true dialog result; cancelling
 * closes with false.
 */
using System.Windows;
using System.Windows.Input;
using Plugin.Platform.Variable.ViewModels;
using BRAVANIA.Core.Resources;
using BRAVANIA.UI.Foundation;
using Syncfusion.UI.Xaml.TreeGrid;

namespace Plugin.Platform.Variable.Views;

public partial class ResourceSelectionDialog : ThemedWindow
{
    private readonly ResourceSelectionViewModel _viewModel;

    public ResourceSelectionDialog(ResourceSelectionViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        _viewModel.Roots.CollectionChanged += OnRootsCollectionChanged;
        // Unsubscribes on close so the view model's collection does not keep this window alive.
        Closed += (_, _) => _viewModel.Roots.CollectionChanged -= OnRootsCollectionChanged;
    }

    private void OnRootsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            // Expanding is queued at Loaded priority so the tree has built nodes for the replaced
            // roots before ExpandAllNodes runs.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => ResourceTree.ExpandAllNodes()));
        }
    }

    public ResourceSelectionResult? Result { get; private set; }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanConfirm)
        {
            return;
        }

        // Result is set before DialogResult so the caller can read it once ShowDialog returns.
        Result = _viewModel.CreateResult();
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        ResourceTree.SelectedItem = null;
        _viewModel.ClearSelection();
    }

    private void OnTreeDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking a node that is not selectable does nothing; OnOk still applies its own
        // CanConfirm check.
        if (_viewModel.SelectedNode?.IsSelectable == true)
        {
            OnOk(sender, e);
        }
    }
}
