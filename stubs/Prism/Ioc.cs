// Stand-in for Prism's container abstractions (Prism.Ioc), written from the plug-in's calls. The
// one container hands its work to Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Prism.Ioc;

public interface IContainerRegistry
{
    void Register(ServiceDescriptor descriptor);

    /// <summary>Registers the view for navigation under the name, and its view model.</summary>
    void RegisterForNavigation<TView, TViewModel>(string name) where TView : class where TViewModel : class;
}

public interface IContainerProvider
{
    /// <summary>Null when nothing is registered for T.</summary>
    T? Resolve<T>();

    /// <summary>Resolves what is registered under the name, such as a navigation view.</summary>
    object? Resolve(Type type, string name);
}

/// <summary>The registrations are collected first; the first Resolve builds the provider.</summary>
public sealed class ServiceProviderContainer : IContainerRegistry, IContainerProvider
{
    private readonly ServiceCollection _services = new();
    private ServiceProvider? _provider;

    public void Register(ServiceDescriptor descriptor) => _services.Add(descriptor);

    public void RegisterForNavigation<TView, TViewModel>(string name) where TView : class where TViewModel : class
    {
        _services.AddKeyedTransient<object, TView>(name);
        _services.TryAddTransient<TViewModel>();
    }

    public T? Resolve<T>() => (T?)Provider.GetService(typeof(T));

    public object? Resolve(Type type, string name) => Provider.GetKeyedService(type, name);

    private ServiceProvider Provider => _provider ??= _services.BuildServiceProvider();
}
