using BRAVANIA.Core.Resources;
using BRAVANIA.Variable.Abstractions;

namespace Plugin.Platform.Variable.Services;

/// <summary>
/// 把变量路径（或显示路径）解析为变量资源引用。
/// </summary>
public sealed class VariableResourceResolver : IResourceResolver
{
    private readonly IVariableService _variableService;

    public VariableResourceResolver(IVariableService variableService)
    {
        _variableService = variableService ?? throw new ArgumentNullException(nameof(variableService));
    }

    public bool TryResolve(ResourceKind kind, string key, out ResourceRef resourceRef)
    {
        resourceRef = default;
        // The variable service looks the key up as a path first and then as a display path.
        if (kind != ResourceKind.Variable || _variableService.Get(key) is not { } snapshot)
        {
            return false;
        }

        resourceRef = ResourceRef.Variable(snapshot.Id);
        return true;
    }
}
