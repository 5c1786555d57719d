// Stand-in for the host platform's plug-in SDK (BRAVANIA.Plugin.*): runtime participants,
// registration helpers and attributes, and workspace task definitions.
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;

namespace BRAVANIA.Plugin.SDK
{
    public enum RuntimeCriticality
    {
        Optional
    }

    /// <summary>DependsOn names the participants that must be initialized first.</summary>
    public sealed record RuntimeParticipantDescriptor(
        string Id,
        string DisplayName,
        RuntimeCriticality Criticality,
        IReadOnlyList<string> DependsOn);

    /// <summary>The host calls each participant through start-up, and StopAsync at shut-down.</summary>
    public interface IBravaniaRuntimeParticipant
    {
        RuntimeParticipantDescriptor Descriptor { get; }
        Task InitializeAsync(CancellationToken ct);
        Task StartAsync(CancellationToken ct);
        Task OnApplicationReadyAsync(CancellationToken ct);
        Task StopAsync(CancellationToken ct);
    }

    public static class RegistrationExtensions
    {
        /// <summary>Registers TAlias as the same singleton instance that TImpl resolves to.</summary>
        public static IServiceCollection AddSingletonAlias<TAlias, TImpl>(this IServiceCollection services)
            where TAlias : class where TImpl : class, TAlias
        {
            return services.AddSingleton<TAlias>(provider => provider.GetRequiredService<TImpl>());
        }

        /// <summary>Copies every registration of the collection into the container.</summary>
        public static void Populate(this IContainerRegistry containerRegistry, IServiceCollection services)
        {
            foreach (var descriptor in services)
            {
                containerRegistry.Register(descriptor);
            }
        }
    }
}

namespace BRAVANIA.Plugin.SDK.Registration
{
    /// <summary>The host registers the class as a singleton of T when its module is [AutoRegister].</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class SingletonAttribute<T> : Attribute where T : class
    {
    }
}

namespace BRAVANIA.Plugin.SDK.Navigation
{
    /// <summary>A task of a workspace; ViewId names the view registered for navigation.</summary>
    public sealed class WorkspaceTaskDefinition
    {
        public string TaskId { get; init; } = string.Empty;
        public string WorkspaceId { get; init; } = string.Empty;
        public string ViewId { get; init; } = string.Empty;
        public string DefaultIntent { get; init; } = string.Empty;
        public string TextKey { get; init; } = string.Empty;
        public string Icon { get; init; } = string.Empty;
        public int Order { get; init; }
    }
}

namespace BRAVANIA.Plugin.Abstractions
{
    /// <summary>Marks a module whose assembly's [Singleton&lt;T&gt;] classes the host registers.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute
    {
    }
}
