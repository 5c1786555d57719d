/*
 * Exercises the resource selection view model, which turns a flat list of selection items into a
 * tree of source roots and path groups. The tests check how sources and groups are named and
 * ordered, and when a node can be picked. They also check how `CanConfirm` depends on
 * `AllowEmpty`, and how current paths preselect a node that `CreateResult` then returns.
 */
using BRAVANIA.Core.Resources;
using Plugin.Platform.Variable.ViewModels;

namespace Variable.Tests;

public class ResourceSelectionViewModelTests
{
    /// <summary>
    /// Splits the path on '/' so the last segment becomes the default display name and the rest
    /// becomes `GroupPath`. For example, "io/in" gives the group "io" and the name "in". The
    /// lowercase "plc" source gets an empty source display name.
    /// </summary>
    private static ResourceSelectionItem Item(string source, string path, string? displayName = null, bool missing = false)
    {
        var segments = path.Split('/');
        return new ResourceSelectionItem
        {
            SourceId = source, SourceDisplayName = source == "plc" ? "" : source, Path = path,
            DisplayName = displayName ?? segments[^1], GroupPath = string.Join('/', segments[..^1]), IsMissing = missing
        };
    }

    /// <summary>
    /// The fixture has two sources spelled "PLC" and "plc" that differ only by case. It also has a
    /// display name that itself contains a slash, and one item flagged as missing.
    /// </summary>
    private static ResourceSelectionViewModel ViewModel(bool allowEmpty = false, params string[] currentPaths)
        => new(new ResourceSelectionRequest
        {
            AllowEmpty = allowEmpty,
            CurrentPaths = currentPaths,
            Items =
            [
                Item("PLC", "Tag10"), Item("plc", "Tag2"), Item("PLC", "io/in"),
                Item("Global", "axis/x", "轴/速度"), Item("Global", "gone", missing: true)
            ]
        });

    [Fact]
    public void The_tree_groups_sources_sorts_naturally_and_uses_readable_names()
    {
        var vm = ViewModel();

        // The test expects "PLC" and "plc" to merge into one root, with the roots sorted by name.
        Assert.Equal(["Global", "PLC"], vm.Roots.Select(r => r.Name));
        var plc = vm.Roots[1];
        // A natural sort puts "Tag2" before "Tag10"; a plain ordinal sort would reverse them.
        Assert.Equal(["io", "Tag2", "Tag10"], plc.Children.Select(c => c.Name));
        Assert.True(plc.Children[0].IsGroup);
        var global = vm.Roots[0];
        var axis = global.Children[0];
        // The slash inside the display name is split into its own group and leaf, while the leaf's
        // `Path` stays the real path.
        Assert.Equal(("轴", "速度"), (axis.Name, axis.Children.Single().Name));
        Assert.Equal("axis/x", axis.Children.Single().Path);
        var gone = global.Children[1];
        // A missing item gets a marker suffix on its name and cannot be selected.
        Assert.Equal(("gone (未找到)", false), (gone.Name, gone.IsSelectable));
    }

    [Fact]
    public void CanConfirm_needs_a_selectable_node_or_an_allowed_empty_selection()
    {
        var strict = ViewModel();
        Assert.False(strict.CanConfirm);
        strict.SelectedNode = strict.Roots[1];
        Assert.False(strict.CanConfirm);
        // Index 1 is "Tag2", because the "io" group sorts first.
        strict.SelectedNode = strict.Roots[1].Children[1];
        Assert.True(strict.CanConfirm);

        var lenient = ViewModel(allowEmpty: true);
        Assert.True(lenient.CanConfirm);
        // Picking the missing item makes confirming impossible, even though an empty selection is
        // allowed.
        lenient.SelectedNode = lenient.Roots[0].Children[1];
        Assert.False(lenient.CanConfirm);
    }

    [Fact]
    public void The_current_path_is_preselected_and_CreateResult_returns_it_or_nothing()
    {
        // "AXIS/X" matches "axis/x" without regard to case, and only this first matching current
        // path is preselected.
        var vm = ViewModel(false, "AXIS/X", "Tag2");

        Assert.Equal("axis/x", vm.SelectedNode!.Path);
        var result = vm.CreateResult();
        Assert.True(result.IsConfirmed);
        Assert.Equal("axis/x", result.Items.Single().Path);

        vm.ClearSelection();
        Assert.Null(vm.SelectedNode);
        Assert.Empty(vm.CreateResult().Items);
    }
}
