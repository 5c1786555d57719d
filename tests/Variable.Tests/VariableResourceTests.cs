/*
 * Checks how store variables are exposed as resources. The provider lists entries, names them and
 * checks whether they exist. The resolver maps a path or display path to a reference. The WPF
 * selection service builds a selection request from store variables plus caller-supplied extras,
 * filtered by type and access and with the extras cloned.
 */
using BRAVANIA.Core.Resources;
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Runtime;
using BRAVANIA.Variable.Services;
using Plugin.Platform.Variable.Services;

namespace Variable.Tests;

public class VariableResourceTests
{
    private static VariableStore Store()
    {
        var store = new VariableStore();
        // Only "axis/x" has a display name, "axis/y" is read-only, and "flag" is Bool.
        store.RegisterRange([
            new VariableDef { Path = "axis/x", DisplayName = "Speed", Type = VarType.Double },
            new VariableDef { Path = "axis/y", Type = VarType.Int, Access = VarAccess.ReadOnly, Unit = "mm" },
            new VariableDef { Path = "flag", Type = VarType.Bool }
        ]);
        return store;
    }

    [Fact]
    public void The_provider_lists_names_and_checks_variables()
    {
        var store = Store();
        var provider = new VariableResourceProvider(store);
        var speed = ResourceRef.Variable(store.GetDef("axis/x")!.Id);
        var unknown = ResourceRef.Variable(Guid.NewGuid());

        // With a null filter, all three variables are listed.
        Assert.Equal(3, provider.List(ResourceKind.Variable, null).Count);
        // A variable with a display name is shown as "Name (path)"; without one, it is shown as
        // the bare path.
        Assert.Equal("Speed (axis/x)", provider.GetDisplayName(speed));
        Assert.Equal("axis/y", provider.GetDisplayName(ResourceRef.Variable(store.GetDef("axis/y")!.Id)));
        // An unknown reference falls back to its own `ToString` text.
        Assert.Equal(unknown.ToString(), provider.GetDisplayName(unknown));
        Assert.True(provider.Exists(speed));
        Assert.False(provider.Exists(unknown));
    }

    [Fact]
    public void The_resolver_turns_a_path_or_display_path_into_the_variables_ref()
    {
        var store = Store();
        var resolver = new VariableResourceResolver(store);
        var expected = ResourceRef.Variable(store.GetDef("axis/x")!.Id);

        Assert.True(resolver.TryResolve(ResourceKind.Variable, "axis/x", out var byPath));
        // The display path "axis/Speed" resolves to the same reference as the real path.
        Assert.True(resolver.TryResolve(ResourceKind.Variable, "axis/Speed", out var byDisplay));
        Assert.Equal((expected, expected), (byPath, byDisplay));
        Assert.False(resolver.TryResolve(ResourceKind.Variable, "axis/z", out _));
        // The same path is refused under the cast kind value, which shows that the kind is checked
        // before the path.
        Assert.False(resolver.TryResolve((ResourceKind)1, "axis/x", out _));
    }

    [Fact]
    public void Select_filters_by_type_and_access_and_passes_extra_items_as_clones()
    {
        var recorder = new RecordingSelectionService();
        var service = new WpfVariableSelectionService(Store(), new VariableTypeRegistry(), recorder);
        var extraInt = new ResourceSelectionItem { Path = "run/count", TypeId = "int" };
        var extraText = new ResourceSelectionItem { Path = "run/name", TypeId = "String" };
        var extraReadOnly = new ResourceSelectionItem { Path = "run/limit", TypeId = "Double", IsReadOnly = true };

        service.Select(new VariableSelectionRequest
        {
            Title = "选择", AllowedTypes = [VarType.Int, VarType.Double], IncludeReadOnly = false,
            AdditionalItems = [extraInt, extraText, extraReadOnly], CurrentPaths = ["axis/x"]
        });

        var request = recorder.Request!;
        // "flag" is removed by type, "axis/y" and "run/limit" for being read-only, and "run/name"
        // as String. The lowercase type id "int" is still accepted.
        Assert.Equal(["axis/x", "run/count"], request.Items.Select(i => i.Path));
        // Store variables take their group from the parent path and their type id from the type
        // name.
        Assert.Equal(("Speed", "axis", "Double"), (request.Items[0].DisplayName, request.Items[0].GroupPath, request.Items[0].TypeId));
        // Extra items are passed as copies, not the caller's instances.
        Assert.NotSame(extraInt, request.Items[1]);
        Assert.Equal(("选择", "axis/x"), (request.Title, request.CurrentPaths.Single()));

        // Excluding global variables with no extras leaves the request empty.
        service.Select(new VariableSelectionRequest { IncludeGlobalVariables = false });
        Assert.Empty(recorder.Request!.Items);
        service.Select(new VariableSelectionRequest());
        // By default read-only variables are included, each labelled with an access display name.
        Assert.Equal("只读", recorder.Request!.Items.Single(i => i.Path == "axis/y").AccessDisplayName);
    }

    [Fact]
    public void Select_refuses_an_extra_item_with_a_blank_path()
    {
        var service = new WpfVariableSelectionService(Store(), new VariableTypeRegistry(), new RecordingSelectionService());

        // The blank path is refused even though its Int type would be filtered out anyway, so
        // validation happens before filtering.
        Assert.Throws<ArgumentException>(() => service.Select(new VariableSelectionRequest
        {
            AllowedTypes = [VarType.Bool], AdditionalItems = [new ResourceSelectionItem { Path = " ", TypeId = "Int" }]
        }));
    }
}
