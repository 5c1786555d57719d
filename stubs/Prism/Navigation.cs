// Stand-in for Prism's region navigation contract (Prism.Navigation.Regions).
namespace Prism.Navigation.Regions;

/// <summary>What a navigation passes to its target; the plug-in reads nothing from it.</summary>
public sealed class NavigationContext
{
}

public interface INavigationAware
{
    void OnNavigatedTo(NavigationContext navigationContext);

    bool IsNavigationTarget(NavigationContext navigationContext);

    void OnNavigatedFrom(NavigationContext navigationContext);
}
