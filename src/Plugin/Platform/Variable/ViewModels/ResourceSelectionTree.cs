/*
 * Builds the tree shown in a resource picker from a flat list of resource items. Build makes one
 * root per source. AddSourceItems splits each item's group path into nested group nodes, reusing
 * one node per path, and hangs the item as a leaf under the deepest group. Every insertion goes
 * through InsertSorted, so each child list keeps groups ahead of items, with both in natural name
 * order. NaturalStringComparer gives that order by comparing keys in which digit runs are
 * zero-padded, so numbers sort by value.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using BRAVANIA.Core.Resources;
using BRAVANIA.UI.Foundation.Localization;
using Plugin.Platform.Variable.Services;

namespace Plugin.Platform.Variable.ViewModels;

/// <summary>
/// A node is a group when it has no Item and a leaf otherwise; the column properties read through
/// to the item and are empty for groups.
/// </summary>
public sealed class ResourceSelectionNode
{
    private ResourceSelectionNode(string name, string path, ResourceSelectionItem? item)
    {
        Name = name;
        Path = path;
        Item = item;
    }

    public static ResourceSelectionNode CreateGroup(string name, string path)
        => new(name, path, null);

    /// <summary>
    /// A non-blank leaf name replaces the item's display name. A missing item gets a localized
    /// suffix and stays unselectable, and Path is the item's path either way.
    /// </summary>
    public static ResourceSelectionNode CreateItem(ResourceSelectionItem item, string? leafName = null)
    {
        var displayName = string.IsNullOrWhiteSpace(leafName) ? item.DisplayName : leafName;
        var text = item.IsMissing ? $"{displayName} ({Loc.T("VarEditor.Picker.Missing", "未找到")})" : displayName;
        return new ResourceSelectionNode(text, item.Path, item);
    }

    public ObservableCollection<ResourceSelectionNode> Children { get; } = new();
    public ResourceSelectionItem? Item { get; }
    public bool IsGroup => Item is null;
    public bool IsSelectable => Item is { IsMissing: false };
    public string Name { get; }
    public string Path { get; }
    public string Type => Item?.TypeDisplayName ?? string.Empty;
    public string Access => Item?.AccessDisplayName ?? string.Empty;
    public string Value => Item?.ValueText ?? string.Empty;
    public string Unit => Item?.Unit ?? string.Empty;
}

internal static class ResourceSelectionTreeBuilder
{
    /// <summary>
    /// Sources are matched case-insensitively, so "PLC1" and "plc1" share one root, whose Path is
    /// the group key taken from the first such item.
    /// </summary>
    public static IReadOnlyList<ResourceSelectionNode> Build(IEnumerable<ResourceSelectionItem> items)
    {
        var roots = new List<ResourceSelectionNode>();
        var sourceGroups = items
            .GroupBy(item => item.SourceId, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => ResolveSourceDisplayName(group), NaturalStringComparer.Instance);
        foreach (var sourceGroup in sourceGroups)
        {
            var sourceName = ResolveSourceDisplayName(sourceGroup);
            var sourceNode = ResourceSelectionNode.CreateGroup(sourceName, sourceGroup.Key);
            AddSourceItems(sourceNode, sourceGroup);
            roots.Add(sourceNode);
        }

        return roots;
    }

    /// <summary>
    /// Group nodes are cached by slash-joined path, case-insensitively, for this source only, so
    /// items with equal group paths share nodes and different sources never do.
    /// </summary>
    private static void AddSourceItems(ResourceSelectionNode sourceNode, IEnumerable<ResourceSelectionItem> items)
    {
        var groups = new Dictionary<string, ResourceSelectionNode>(StringComparer.OrdinalIgnoreCase);
        // Items are sorted first, so a group's name comes from the first item in this order that
        // creates it; sibling order is still set by InsertSorted.
        var orderedItems = items
            .OrderBy(item => item.GroupPath, NaturalStringComparer.Instance)
            .ThenBy(item => item.DisplayName, NaturalStringComparer.Instance)
            .ThenBy(item => item.Path, NaturalStringComparer.Instance);

        foreach (var item in orderedItems)
        {
            var parentNodes = sourceNode.Children;
            var groupPath = string.Empty;
            var hasReadableSegments = VariableTreeDisplayNames.TryResolve(
                item.Path,
                item.DisplayName,
                out var readableSegments);
            var groupSegments = SplitPath(item.GroupPath).ToArray();
            for (var index = 0; index < groupSegments.Length; index++)
            {
                var segment = groupSegments[index];
                groupPath = groupPath.Length == 0 ? segment : groupPath + "/" + segment;
                if (!groups.TryGetValue(groupPath, out var group))
                {
                    // A group takes a readable name only at depths below the last readable
                    // segment, which is kept for the leaf. For example, three readable segments
                    // can rename at most the first two groups; other depths show the raw segment.
                    var name = hasReadableSegments && index < readableSegments.Length - 1
                        ? readableSegments[index]
                        : segment;
                    group = ResourceSelectionNode.CreateGroup(name, groupPath);
                    groups[groupPath] = group;
                    InsertSorted(parentNodes, group);
                }
                parentNodes = group.Children;
            }

            var leafName = hasReadableSegments ? readableSegments[^1] : null;
            InsertSorted(parentNodes, ResourceSelectionNode.CreateItem(item, leafName));
        }
    }

    /// <summary>
    /// The scan moves past every node that compares less or equal, so a new node lands after
    /// equal-named siblings and ties keep insertion order.
    /// </summary>
    private static void InsertSorted(ObservableCollection<ResourceSelectionNode> nodes, ResourceSelectionNode node)
    {
        var index = 0;
        while (index < nodes.Count && CompareNodes(nodes[index], node) <= 0)
        {
            index++;
        }
        nodes.Insert(index, node);
    }

    private static int CompareNodes(ResourceSelectionNode left, ResourceSelectionNode right)
    {
        if (left.IsGroup != right.IsGroup)
        {
            return left.IsGroup ? -1 : 1;
        }

        return NaturalStringComparer.Instance.Compare(left.Name, right.Name);
    }

    /// <summary>
    /// GroupBy never yields an empty group, so the fallback First always finds an item whose
    /// SourceId can stand in for a blank display name.
    /// </summary>
    private static string ResolveSourceDisplayName(IEnumerable<ResourceSelectionItem> items)
        => items.Select(item => item.SourceDisplayName).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
            ?? items.First().SourceId;

    /// <summary>
    /// Backslashes count as separators and blank segments are dropped, so "A\ B//C" yields A, B, C;
    /// null gives no segments.
    /// </summary>
    private static IEnumerable<string> SplitPath(string path)
        => (path ?? string.Empty)
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

}

internal sealed class NaturalStringComparer : IComparer<string>
{
    public static readonly NaturalStringComparer Instance = new();

    public int Compare(string? x, string? y)
        => StringComparer.OrdinalIgnoreCase.Compare(CreateKey(x), CreateKey(y));

    private static string CreateKey(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var key = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            var current = value[index];
            if (!char.IsDigit(current))
            {
                key.Append(char.ToUpperInvariant(current));
                continue;
            }

            var start = index;
            while (index < value.Length && char.IsDigit(value[index]))
            {
                index++;
            }

            var digits = value[start..index];
            if (long.TryParse(digits, out var number))
            {
                // Widening to 19 digits turns "Item2" into ITEM0000000000000000002 and "Item10"
                // into ITEM0000000000000000010, so ordinal comparison follows numeric value.
                key.Append(number.ToString("D19", CultureInfo.InvariantCulture));
            }
            else
            {
                key.Append(digits.PadLeft(32, '0'));
            }
            // The inner loop already stopped on the first non-digit, so stepping back keeps the
            // for increment from skipping it.
            index--;
        }
        return key.ToString();
    }
}
