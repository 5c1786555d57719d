// Stand-in for the host's localization (BRAVANIA.UI.Foundation.Localization): texts come from
// the .resources that plug-ins register; a missing text gives the caller's fallback.
using System.Reflection;
using System.Resources;

namespace BRAVANIA.UI.Foundation.Localization;

public interface ILocalizationService
{
    /// <summary>Adds the assembly's embedded .resources under the module name.</summary>
    void RegisterResourceProviders(string moduleName, Assembly assembly);

    string GetText(string key, string fallback);
}

public sealed class LocalizationService : ILocalizationService
{
    private readonly List<ResourceManager> _managers = new();

    public void RegisterResourceProviders(string moduleName, Assembly assembly)
    {
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".resources", StringComparison.Ordinal)))
        {
            lock (_managers)
            {
                _managers.Add(new ResourceManager(name[..^".resources".Length], assembly));
            }
        }
    }

    public string GetText(string key, string fallback)
    {
        lock (_managers)
        {
            return _managers.Select(m => m.GetString(key)).FirstOrDefault(text => text is not null) ?? fallback;
        }
    }
}

/// <summary>Texts for code without an injected service: the host's text, else the fallback.</summary>
public static class Loc
{
    /// <summary>Set by the host at start.</summary>
    public static ILocalizationService? Service { get; set; }

    public static string T(string key, string fallback) => Service?.GetText(key, fallback) ?? fallback;
}
