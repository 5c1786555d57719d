/*
 * Takes part in application startup and shutdown for the variable service: it loads the variable
 * manager from the storage configuration root during initialization and disposes it when stopped,
 * logging each step.
 */
namespace Plugin.Platform.Variable;

using Plugin.Platform.Variable.Services;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Plugin.SDK;

/// <summary>
/// 变量启动诊断参与者。
/// 负责加载变量服务并报告初始化状态。
/// </summary>
internal sealed class VariableRuntimeParticipant : IBravaniaRuntimeParticipant
{
    private readonly VariableManager _manager;
    private readonly IStoragePathService _storagePathService;
    private readonly ILogService _logger;

    public VariableRuntimeParticipant(VariableManager manager,
        IStoragePathService storagePathService,
        ILogService logger)
    {
        _manager = manager;
        _storagePathService = storagePathService;
        _logger = logger;
        // Marked optional and listing the storage participant as a dependency, since loading reads
        // from the path that the storage path service supplies.
        Descriptor = new RuntimeParticipantDescriptor(
            "Plugin.Platform.Variable", "变量服务", RuntimeCriticality.Optional,
            ["Plugin.Platform.Storage"]);
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public Task InitializeAsync(System.Threading.CancellationToken ct)
    {
        _manager.Load(_storagePathService.GetCfgRootPath());
        _logger.Info("变量服务初始化完成");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The start and ready phases need no work; everything happens at initialize and stop.
    /// </summary>
    public Task StartAsync(System.Threading.CancellationToken ct) => Task.CompletedTask;

    public Task OnApplicationReadyAsync(System.Threading.CancellationToken ct) => Task.CompletedTask;

    public Task StopAsync(System.Threading.CancellationToken ct)
    {
        _manager.Dispose();
        _logger.Info("变量服务已停止");
        return Task.CompletedTask;
    }
}
