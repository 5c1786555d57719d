/*
 * Backs the resource selection dialog. The tree is built once from the request's items, and an
 * item node matching the first current path is preselected. Each change of SelectedNode also
 * raises a change for CanConfirm. CreateResult always reports a confirmed result, holding the
 * selected item or nothing.
 */
using System.Collections.ObjectModel;
using BRAVANIA.Core.Resources;
using BRAVANIA.UI.Foundation.Mvvm;

namespace Plugin.Platform.Variable.ViewModels;

/// <summary>
/// 资源选择对话框的视图模型：资源树、当前选中节点与确认结果。
/// </summary>
public sealed class ResourceSelectionViewModel : ObservableObject
{
    private readonly ResourceSelectionRequest _request;
    private ResourceSelectionNode? _selectedNode;

    public ResourceSelectionViewModel(ResourceSelectionRequest request)
    {
        _request = request ?? throw new ArgumentNullException(nameof(request));
        Roots = new ObservableCollection<ResourceSelectionNode>(ResourceSelectionTreeBuilder.Build(request.Items));
        // The first current path that names an item in the tree is preselected.
        var currentPath = request.CurrentPaths.FirstOrDefault();
        // Written to the field rather than the property, so the constructor raises no change
        // notifications.
        _selectedNode = currentPath is null ? null : FindItemNode(Roots, currentPath);
    }

    public ObservableCollection<ResourceSelectionNode> Roots { get; }

    public ResourceSelectionNode? SelectedNode
    {
        get => _selectedNode;
        set
        {
            if (SetProperty(ref _selectedNode, value))
            {
                OnPropertyChanged(nameof(CanConfirm));
            }
        }
    }

    /// <summary>A selectable node can be confirmed, and so can nothing at all when the request allows it.</summary>
    public bool CanConfirm => SelectedNode is null ? _request.AllowEmpty : SelectedNode.IsSelectable;

    public void ClearSelection() => SelectedNode = null;

    /// <summary>
    /// A node that isn't selectable or has no item gives an empty list, the same as having no
    /// selection.
    /// </summary>
    public ResourceSelectionResult CreateResult()
        => new(true, SelectedNode is { IsSelectable: true, Item: { } item } ? [item] : []);

    private static ResourceSelectionNode? FindItemNode(IEnumerable<ResourceSelectionNode> nodes, string path)
    {
        foreach (var node in nodes)
        {
            // The match ignores case and skips group nodes even when their path matches. The
            // search goes depth first, so the first match in tree order wins.
            if (!node.IsGroup && string.Equals(node.Path, path, StringComparison.OrdinalIgnoreCase))
            {
                return node;
            }

            if (FindItemNode(node.Children, path) is { } match)
            {
                return match;
            }
        }

        return null;
    }
}
