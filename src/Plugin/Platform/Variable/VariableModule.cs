/*
 * Registers the variable plugin's services, view models and navigation into the Prism container,
 * and hooks up its localized resources once the module is initialized. RegisterTypes collects
 * every registration in a ServiceCollection: first the managers and selection services, then the
 * manual entries from ConfigureManual. It then transfers them into the container, and only after
 * that registers the editor view for navigation. Both workspace task definitions point at the
 * navigation key that ConfigurePrism registers, so that key must match in both methods.
 */
namespace Plugin.Platform.Variable;

using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Variable.Services;
using Plugin.Platform.Variable.ViewModels;
using Plugin.Platform.Variable.Views;
using Prism.Ioc;
using Prism.Modularity;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Resources;
using BRAVANIA.Plugin.Abstractions;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Navigation;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Runtime;
using BRAVANIA.Variable.Services;

/// <summary>
/// 变量插件模块，注册服务和导航项。
/// </summary>
[AutoRegister]
public class VariableModule : IModule
{
    /// <summary>
    /// Lists the two services that the editor view model resolves with GetRequiredService in
    /// ConfigureManual.
    /// </summary>
    private static readonly Type[] __BravaniaRequiredServiceTypes =
    [
        typeof(ILogService),
        typeof(IVariableService),
    ];

    public void OnInitialized(IContainerProvider containerProvider)
    {
        var localizationService = containerProvider.Resolve<ILocalizationService>();
        // Without a localization service the module skips resource registration instead of failing
        // initialization.
        if (localizationService is null) return;
        localizationService.RegisterResourceProviders("Variable", typeof(VariableModule).Assembly);
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        var services = new ServiceCollection();
        services.AddSingleton<VariableDetailEditorService>();
        // Each alias line maps an interface onto the concrete singleton registered just before it,
        // so VariableManager alone stands behind the service, editor and binding-editor
        // interfaces.
        services.AddSingletonAlias<IVariableDetailEditorService, VariableDetailEditorService>();
        services.AddSingleton<VariableManager>();
        services.AddSingletonAlias<IVariableService, VariableManager>();
        services.AddSingletonAlias<IVariableEditor, VariableManager>();
        services.AddSingletonAlias<IVariableBindingEditor, VariableManager>();
        services.AddSingleton<VariableResourceResolver>();
        services.AddSingletonAlias<IResourceResolver, VariableResourceResolver>();
        services.AddSingleton<WpfResourceSelectionService>();
        services.AddSingletonAlias<IResourceSelectionService, WpfResourceSelectionService>();
        services.AddSingleton<WpfVariableSelectionService>();
        services.AddSingletonAlias<IVariableSelectionService, WpfVariableSelectionService>();

        // Manual entries must be added before Populate, because only what is in the collection at
        // that point reaches the container.
        ConfigureManual(services);
        containerRegistry.Populate(services);
        ConfigurePrism(containerRegistry);
    }

    /// <summary>
    /// 手动配置项：View-ViewModel 注入映射。
    /// 导航项通过 WorkspaceTaskDefinition 声明式定义。
    /// </summary>
    private void ConfigureManual(IServiceCollection services)
    {
        // Built by hand so the dialog service can be optional: GetService yields null when none is
        // registered, while the log and variable services must exist.
        services.AddTransient<VariableEditorViewModel>(ctx => new VariableEditorViewModel(
            ctx.GetRequiredService<ILogService>(),
            ctx.GetRequiredService<IVariableService>(),
            ctx.GetService<Prism.Dialogs.IDialogService>()));

        services.AddSingleton<VariableStore>();
        services.AddSingletonAlias<IVariableDiagnostics, VariableStore>();
        services.AddSingleton<VariableTypeRegistry>();
        services.AddSingletonAlias<IVariableTypeRegistry, VariableTypeRegistry>();

        // 变量启动诊断参与者
        services.AddSingleton<VariableRuntimeParticipant>();
        services.AddSingletonAlias<IBravaniaRuntimeParticipant, VariableRuntimeParticipant>();

        // Workspace/Task 声明式定义：附属于供应商和设备工作台
        services.AddSingleton(new WorkspaceTaskDefinition
        {
            TaskId = "Vendor.VariableMapping",
            WorkspaceId = "Workspace.Vendor",
            ViewId = "Variable.Editor",
            DefaultIntent = "Configure",
            TextKey = "Main.NavVendorVariableMapping",
            Icon = "Data",
            Order = 40,
        });

        // A second entry point to the same editor view, placed in the device workspace; Order 110
        // here against 40 in the vendor entry sets its position among the workspace tasks.
        services.AddSingleton(new WorkspaceTaskDefinition
        {
            TaskId = "Device.Data",
            WorkspaceId = "Workspace.Device",
            ViewId = "Variable.Editor",
            DefaultIntent = "Configure",
            TextKey = "Equipment.MaintenanceCategory.Data",
            Icon = "Data",
            Order = 110,
        });
    }

    private void ConfigurePrism(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<VariableEditorControl, VariableEditorViewModel>("Variable.Editor");
    }
}
