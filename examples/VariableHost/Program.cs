// The host's part, and no more: registers the host services with the stand-ins, loads the
// variable module, runs its runtime participants and shows the variable editor in a window.
using System.IO;
using System.Reflection;
using System.Windows;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Plugin.Abstractions;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Navigation;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.UI.Foundation.Dialogs;
using BRAVANIA.UI.Foundation.Localization;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Variable;
using Prism.Dialogs;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;

namespace VariableHost;

internal static class Program
{
    /// <summary>The first argument is the config folder; the default is cfg in the working directory.</summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // A relative argument, or the default cfg, is resolved against the working directory at
        // startup.
        var cfgRootPath = Path.GetFullPath(args.Length > 0 ? args[0] : "cfg");
        var localization = new LocalizationService();
        Loc.Service = localization;
        var hostServices = new ServiceCollection()
            .AddSingleton<ILogService>(new TextWriterLogService(Console.Out))
            .AddSingleton<IStoragePathService>(new StoragePathService(cfgRootPath))
            .AddSingleton<ILocalizationService>(localization)
            .AddSingleton<IEventAggregator, EventAggregator>()
            .AddSingleton<IDialogService, MessageBoxDialogService>();

        // An [AutoRegister] module's [Singleton<T>] classes become singletons of T.
        var module = new VariableModule();
        // The module's assembly is scanned only when the module class carries [AutoRegister].
        if (module.GetType().GetCustomAttribute<AutoRegisterAttribute>() is not null)
        {
            foreach (var type in module.GetType().Assembly.GetTypes())
            {
                foreach (var attribute in type.GetCustomAttributes())
                {
                    // Only closed SingletonAttribute<T> counts. T is the service type and the
                    // annotated class is its implementation.
                    if (attribute.GetType() is { IsGenericType: true } attributeType &&
                        attributeType.GetGenericTypeDefinition() == typeof(SingletonAttribute<>))
                    {
                        // Each registration gets its own instance. A class carrying two such
                        // attributes becomes two separate singletons.
                        hostServices.AddSingleton(attributeType.GetGenericArguments()[0], type);
                    }
                }
            }
        }

        var container = new ServiceProviderContainer();
        container.Populate(hostServices);
        module.RegisterTypes(container);
        module.OnInitialized(container);

        // The participants are resolved once into a list, so every phase below runs on the same
        // instances in the same order.
        var participants = container.Resolve<IEnumerable<IBravaniaRuntimeParticipant>>()!.ToList();
        foreach (var participant in participants)
        {
            participant.InitializeAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        // Starting waits until every participant has been initialized.
        foreach (var participant in participants)
        {
            participant.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        var application = new Application();
        // The task with the lowest Order is shown. First throws when no task is registered.
        var task = container.Resolve<IEnumerable<WorkspaceTaskDefinition>>()!.OrderBy(t => t.Order).First();
        // The view is resolved by the task's ViewId. The cast throws if the view is not a
        // FrameworkElement.
        var view = (FrameworkElement)container.Resolve(typeof(object), task.ViewId)!;
        (view.DataContext as INavigationAware)?.OnNavigatedTo(new NavigationContext());
        var window = new Window { Title = localization.GetText(task.TextKey, "变量"), Content = view, Width = 1200, Height = 720 };
        window.Loaded += (_, _) =>
        {
            foreach (var participant in participants)
            {
                participant.OnApplicationReadyAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
        };
        window.Closed += (_, _) =>
        {
            foreach (var participant in participants)
            {
                // Stopping runs after the window has closed, in the same order as starting.
                participant.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
        };
        application.Run(window);
    }
}
