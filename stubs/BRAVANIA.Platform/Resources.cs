// Stand-in for the host platform's resource model (BRAVANIA.Core.Resources): references to
// resources of a kind, their providers and resolvers, and the shared selection dialog contract.
namespace BRAVANIA.Core.Resources;

public enum ResourceKind
{
    Variable
}

public readonly record struct ResourceRef(ResourceKind Kind, Guid Id)
{
    public static ResourceRef Variable(Guid id) => new(ResourceKind.Variable, id);

    public override string ToString() => $"{Kind}:{Id:D}";
}

/// <summary>Narrows a listing; the plug-in's provider lists everything whatever the scope.</summary>
public sealed class ResourceScope
{
}

public interface IResourceProvider
{
    bool Handles(ResourceKind kind);
    IReadOnlyList<ResourceRef> List(ResourceKind kind, ResourceScope? scope);
    string GetDisplayName(in ResourceRef r);
    bool Exists(in ResourceRef r);
}

public interface IResourceResolver
{
    /// <summary>Resolves a key of the kind, such as a variable path, to its reference.</summary>
    bool TryResolve(ResourceKind kind, string key, out ResourceRef resourceRef);
}

public interface IResourceSelectionService
{
    ResourceSelectionResult Select(ResourceSelectionRequest request);
}

public sealed class ResourceSelectionRequest
{
    public string Title { get; init; } = string.Empty;
    /// <summary>Whether confirming with nothing selected is allowed.</summary>
    public bool AllowEmpty { get; init; }
    public IReadOnlyList<ResourceSelectionItem> Items { get; init; } = [];
    /// <summary>The paths selected now; the first is preselected.</summary>
    public IReadOnlyList<string> CurrentPaths { get; init; } = [];
}

/// <summary>One selectable resource, placed in the tree by source and group path.</summary>
public sealed class ResourceSelectionItem
{
    public string Path { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string SourceDisplayName { get; set; } = string.Empty;
    public string GroupPath { get; set; } = string.Empty;
    public string TypeId { get; set; } = string.Empty;
    public string TypeDisplayName { get; set; } = string.Empty;
    public string AccessDisplayName { get; set; } = string.Empty;
    public bool IsReadOnly { get; set; }
    public string Unit { get; set; } = string.Empty;
    public string ValueText { get; set; } = string.Empty;
    /// <summary>A current path whose resource no longer exists; shown but not selectable.</summary>
    public bool IsMissing { get; set; }

    public ResourceSelectionItem Clone() => (ResourceSelectionItem)MemberwiseClone();
}

/// <summary>Whether the user confirmed, and the chosen items (none for an empty selection).</summary>
public sealed record ResourceSelectionResult(bool IsConfirmed, IReadOnlyList<ResourceSelectionItem> Items)
{
    public static ResourceSelectionResult Cancelled { get; } = new(false, []);
}
