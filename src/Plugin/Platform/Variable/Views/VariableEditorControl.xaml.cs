/*
 * Hosts the variable editor view and connects its view model to the variable service, diagnostics
 * and event bus. The view model's add and edit requests open modal dialogs. Runtime value changes
 * from the service are queued under a lock and flushed once per dispatcher pass into view models
 * found through a case-insensitive path index. Structure change sets are applied on the UI thread.
 * A 500 ms timer refreshes the tracking panel while a variable is selected and diagnostics exist.
 * Subscriptions and view-model handlers are attached on Loaded and released on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Plugin.Platform.Variable.ViewModels;
using Prism.Dialogs;
using Prism.Events;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.UI.Foundation;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Events;
using BRAVANIA.Variable.Models;
using Syncfusion.UI.Xaml.TreeGrid;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Threading;

namespace Plugin.Platform.Variable.Views;

/// <summary>
/// 变量编辑器控件。
/// </summary>
public partial class VariableEditorControl : ThemedUserControl
{
    /// <summary>
    /// Same instance as DataContext; every handler below reads and mutates it directly.
    /// </summary>
    private readonly VariableEditorViewModel _vm;
    private readonly ILogService? _logger;
    private readonly IVariableService? _variableService;
    private readonly IDialogService? _dialogService;
    private readonly IVariableTypeRegistry? _variableTypeRegistry;
    private readonly ILocalizationService? _localizationService;
    private readonly IEventAggregator? _eventBus;
    private readonly IVariableDiagnostics? _diagnostics;
    private readonly DispatcherTimer _trackTimer;
    /// <summary>
    /// 当前追踪面板绑定的变量路径。
    /// </summary>
    private string? _trackedPath;
    /// <summary>
    /// Created on Loaded and disposed and nulled on Unloaded, so the ??= in
    /// SubscribeVariableChanges creates them again on the next Loaded.
    /// </summary>
    private IDisposable? _runtimeSubscription;
    private IDisposable? _structureSubscription;
    /// <summary>
    /// 是否已安排下一次批处理刷新。
    /// </summary>
    private bool _flushScheduled;
    /// <summary>
    /// 是否已挂载 ViewModel 与集合事件。
    /// </summary>
    private bool _viewEventsAttached;
    /// <summary>
    /// Filled by the runtime subscription callback and drained by FlushPendingVarUpdates; it and
    /// _flushScheduled are only touched under _pendingLock.
    /// </summary>
    private readonly List<VariableEdge> _pendingVarUpdates = new();
    private readonly object _pendingLock = new();
    /// <summary>
    /// Maps Path to view model for flush lookups; paths differing only in case share one entry, and
    /// empty paths are never stored.
    /// </summary>
    private readonly Dictionary<string, VariableViewModel> _vmIndexByPath =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 初始化变量编辑器控件。
    /// </summary>
    public VariableEditorControl()
        : this(new VariableEditorViewModel(null, null, null))
    {
    }

    /// <summary>
    /// 使用外部依赖初始化变量编辑器控件。
    /// </summary>
    /// <param name="viewModel">视图模型。</param>
    /// <param name="logger">日志服务。</param>
    /// <param name="variableService">变量服务。</param>
    /// <param name="localizationService">本地化服务。</param>
    /// <param name="dialogService">Prism 对话框服务。</param>
    /// <param name="variableTypeRegistry">变量类型注册表。</param>
    /// <param name="eventBus">事件聚合器。</param>
    /// <param name="diagnostics">变量诊断服务。</param>
    public VariableEditorControl(
        VariableEditorViewModel viewModel,
        ILogService logger,
        IVariableService variableService,
        ILocalizationService? localizationService = null,
        IDialogService? dialogService = null,
        IVariableTypeRegistry? variableTypeRegistry = null,
        IEventAggregator? eventBus = null,
        IVariableDiagnostics? diagnostics = null)
        : this(viewModel)
    {
        _logger = logger;
        _variableService = variableService;
        _localizationService = localizationService;
        _dialogService = dialogService;
        _variableTypeRegistry = variableTypeRegistry;
        _eventBus = eventBus;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// The parameterless constructor reaches here with every service left null, so no runtime
    /// subscription is created and the track timer never starts.
    /// </summary>
    private VariableEditorControl(VariableEditorViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        DataContext = _vm;

        // DispatcherPriority.Background：追踪面板刷新跑在 UI 线程，不能压过
        // Input/Layout 优先级、导致用户编辑值的下拉关不掉；
        // 0.5s 周期下帧级时延不可感知。
        _trackTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };

        // Attached once here rather than in OnLoaded, so these handlers stay in place across
        // Unloaded and Loaded cycles.
        _vm.AddRequested += async (_, _) => await OpenAddDialogAsync();
        _vm.EditRequested += async (_, variable) => await OpenEditDialogAsync(variable);
        _trackTimer.Tick += (_, _) => RefreshTrackPanel();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The flag keeps a second Loaded without an intervening Unloaded from attaching the same
        // handlers twice.
        if (!_viewEventsAttached)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.Variables.CollectionChanged += OnVariablesCollectionChanged;
            _vm.VariableTree.CollectionChanged += OnVariableTreeCollectionChanged;
            _viewEventsAttached = true;
        }

        // The collection may have changed while unloaded with its handlers detached, so the index
        // is rebuilt rather than trusted.
        RebuildVariableIndex();
        SubscribeVariableChanges();
        variableTree.ExpandAllNodes();
        // A synthetic notification syncs the timer and tracking panel with whatever node is
        // already selected.
        OnVmPropertyChanged(this, new PropertyChangedEventArgs(nameof(VariableEditorViewModel.SelectedTreeNode)));
    }

    private void OnVariableTreeCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // 等渲染树落定后再展开，避免全部折叠。
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() => variableTree.ExpandAllNodes()));
        }
    }

    private void RebuildVariableIndex()
    {
        _vmIndexByPath.Clear();
        foreach (var vm in _vm.Variables)
        {
            if (!string.IsNullOrEmpty(vm.Path))
                _vmIndexByPath[vm.Path] = vm;
        }
    }

    private void OnVariablesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
            case NotifyCollectionChangedAction.Replace:
                // For Add, OldItems is null and RemoveFromIndex returns at once; for Replace, old
                // entries go before new ones are added.
                RemoveFromIndex(e.OldItems);
                AddToIndex(e.NewItems);
                break;
            case NotifyCollectionChangedAction.Remove:
                RemoveFromIndex(e.OldItems);
                break;
            case NotifyCollectionChangedAction.Move:
                // 索引仅以 path → vm 映射维护，Move 无需变更。
                break;
            case NotifyCollectionChangedAction.Reset:
                RebuildVariableIndex();
                break;
        }
    }

    private void AddToIndex(System.Collections.IList? items)
    {
        if (items is null)
            return;

        // Every item is cast to VariableViewModel; a later item with the same path overwrites the
        // earlier entry.
        foreach (VariableViewModel vm in items)
        {
            if (!string.IsNullOrEmpty(vm.Path))
                _vmIndexByPath[vm.Path] = vm;
        }
    }

    private void RemoveFromIndex(System.Collections.IList? items)
    {
        if (items is null)
            return;

        foreach (VariableViewModel vm in items)
        {
            if (string.IsNullOrEmpty(vm.Path))
                continue;
            // Removes the entry only if it still points at this instance, e.g. if X and Y both
            // have path "A" and the index holds Y, removing X leaves "A"→Y intact.
            if (_vmIndexByPath.TryGetValue(vm.Path, out var existing) && ReferenceEquals(existing, vm))
                _vmIndexByPath.Remove(vm.Path);
        }
    }

    private async Task OpenAddDialogAsync()
    {
        var dialog = new AddVariableDialog(
            _variableTypeRegistry,
            _localizationService)
        {
            Owner = Window.GetWindow(this)
        };

        // ShowDialog blocks modally; the add is completed only when the dialog returns true, never
        // on cancel or close.
        if (dialog.ShowDialog() == true)
        {
            await _vm.CompleteAddAsync(dialog.VariableName, dialog.SelectedVarType);
        }
    }

    private Task OpenEditDialogAsync(VariableDef variable)
    {
        // The service is passed only if it also implements IVariableEditor, otherwise null; the
        // type registry is passed as null explicitly.
        var dialog = new VariableEditDialog(
            variable,
            _variableService as IVariableEditor,
            _dialogService,
            variableTypeRegistry: null)
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() == true)
        {
            _vm.CompleteEdit(variable.Path);
        }

        // All work is synchronous; the Task only satisfies the async handler signature.
        return Task.CompletedTask;
    }

    private void FlushPendingVarUpdates()
    {
        List<VariableEdge> batch;
        // Clearing the flag inside the lock, before processing, means updates arriving during the
        // loop below schedule a fresh flush instead of being stranded.
        lock (_pendingLock)
        {
            _flushScheduled = false;
            batch = new List<VariableEdge>(_pendingVarUpdates);
            _pendingVarUpdates.Clear();
        }

        if (batch.Count == 0)
            return;

        foreach (var change in batch)
        {
            // Changes for paths with no view model in the index are dropped.
            if (!_vmIndexByPath.TryGetValue(change.Path, out var matchingVm))
                continue;
            // The value is formatted by the definition's type, falling back to Int when the
            // service or definition is missing.
            var type = _variableService?.GetDef(change.Path)?.Type ?? VarType.Int;
            matchingVm.Value = VariableValueFormatter.Format(type, change.Value);
            _vm.NotifyVariableValueChanged(matchingVm.Path);
        }
    }

    private void SubscribeVariableChanges()
    {
        // The ??= makes repeated Loaded calls reuse live subscriptions; with no event bus the
        // structure subscription stays null.
        _runtimeSubscription ??= CreateRuntimeSubscription();
        _structureSubscription ??= _eventBus?
            .GetEvent<PubSubEvent<VariableStructureChangedEvent>>()
            .Subscribe(changedEvent => OnStructureChanged(changedEvent.ChangeSet));
    }

    private IDisposable? CreateRuntimeSubscription()
    {
        if (_variableService is null)
            return null;

        // The callback may run off the UI thread, so it only appends under the lock; the first
        // batch in a window schedules a flush, e.g. three batches before the dispatcher runs
        // produce one BeginInvoke that applies all three.
        return _variableService.SubscribeConflated(
            string.Empty,
            batch =>
            {
                lock (_pendingLock)
                {
                    _pendingVarUpdates.AddRange(batch.Changes);
                    if (_flushScheduled)
                        return;
                    _flushScheduled = true;
                    Dispatcher.BeginInvoke(DispatcherPriority.DataBind, (Action)FlushPendingVarUpdates);
                }
            });
    }

    private void OnStructureChanged(VariableStructureChangeSet changeSet)
    {
        // Marshalled to the UI thread; a reset change set reloads the whole list and skips
        // per-change handling, sorting and the status update.
        Dispatcher.BeginInvoke(DispatcherPriority.DataBind, (Action)(() =>
        {
            if (changeSet.IsReset)
            {
                _vm.LoadVariables();
                return;
            }

            foreach (var change in changeSet.Changes)
            {
                // Removals go by path only; any other kind with a null Def is skipped.
                if (change.Kind == VariableStructureChangeKind.Removed)
                {
                    _vm.RemoveVariable(change.Path);
                    continue;
                }

                if (change.Def is null)
                    continue;
                
                _vm.UpsertVariable(change.Def);
            }

            // Sorting and status update run once after the whole change set, not per change.
            _vm.SortVariables();
            _vm.UpdateStatus();
        }));
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Disposing both subscriptions stops further callbacks; nulling them lets the next Loaded
        // create new ones.
        _runtimeSubscription?.Dispose();
        _runtimeSubscription = null;
        _structureSubscription?.Dispose();
        _structureSubscription = null;
        _trackTimer.Stop();

        if (_viewEventsAttached)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.Variables.CollectionChanged -= OnVariablesCollectionChanged;
            _vm.VariableTree.CollectionChanged -= OnVariableTreeCollectionChanged;
            _viewEventsAttached = false;
        }
    }

    /// <summary>
    /// 追踪节点切换时启停诊断定时器。
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection changes matter; every other property change is ignored.
        if (e.PropertyName != nameof(VariableEditorViewModel.SelectedTreeNode))
            return;

        _trackedPath = _vm.SelectedTreeNode?.Variable?.Path;
        // The timer runs only while both a tracked path and diagnostics exist; Start is skipped if
        // it is already running.
        if (string.IsNullOrEmpty(_trackedPath) || _diagnostics is null)
            _trackTimer.Stop();
        else if (!_trackTimer.IsEnabled)
            _trackTimer.Start();

        // Refreshes immediately so the panel updates without waiting for the first 500 ms tick.
        RefreshTrackPanel();
    }

    /// <summary>
    /// 刷新追踪面板：绑定健康统计 + 判决保留的轨迹。
    /// </summary>
    private void RefreshTrackPanel()
    {
        // Skips everything when the panel root element is absent.
        if (trackPanelRoot is null)
            return;

        if (_diagnostics is null || string.IsNullOrEmpty(_trackedPath))
        {
            trackHeaderText.Text = GetTrackText("VarEditor.TrackNoSelection", "（未选择变量）");
            trackHealthText.Text = string.Empty;
            trackTraceList.ItemsSource = null;
            return;
        }

        trackHeaderText.Text = _trackedPath;

        // When no entry matches, FirstOrDefault yields the default value, whose null Path is
        // checked below to show the no-binding text.
        var health = _diagnostics
            .GetBindingHealth()
            .FirstOrDefault(h => string.Equals(h.Path, _trackedPath, StringComparison.OrdinalIgnoreCase));

        trackHealthText.Text = health.Path is null
            ? GetTrackText("VarEditor.TrackNoBinding", "无硬件绑定")
            : $"Getter={health.HasGetter} Setter={health.HasSetter} " +
              $"失败={health.GetterFailing} 抑制={health.SuppressedFailureCount} " +
              $"末次轮询={health.LastPollTime:HH:mm:ss}";

        // 每次新建行记录，整体替换列表数据源。
        trackTraceList.ItemsSource = _diagnostics
            .GetTrace(_trackedPath)
            .Reverse()
            .Select(t => new TrackTraceRow(
                t.Timestamp.ToString("HH:mm:ss.fff"),
                t.Source,
                t.Verdict.ToString(),
                t.Value?.ToString() ?? "null"))
            .ToList();
    }
    /// <summary>
    /// 获取追踪面板文本。
    /// </summary>
    /// <param name="key">本地化键。</param>
    /// <param name="fallback">回退文本。</param>
    /// <returns>本地化拼接文案。</returns>
    private string GetTrackText(string key, string fallback)
        => _localizationService?.GetText(key, fallback) ?? fallback;
    #region Event Handlers

    /// <summary>
    /// Checks the selected item rather than the edited record: if nothing with a variable is
    /// selected, the edit is cancelled.
    /// </summary>
    private void VariableTree_CurrentCellBeginEdit(object? sender, TreeGridCurrentCellBeginEditEventArgs e)
    {
        if (variableTree.SelectedItem is not VariableTreeNode { Variable: not null } node)
        {
            e.Cancel = true;
            return;
        }

        // 默认值列与值列可编辑；其他列一律阻断，保证列名即权限边界
        var columnName = e.Column?.MappingName;
        // Any column other than DefaultValue or Value, including a missing column, cancels the
        // edit.
        if (!string.Equals(columnName, nameof(VariableViewModel.DefaultValue), StringComparison.Ordinal)
            && !string.Equals(columnName, nameof(VariableViewModel.Value), StringComparison.Ordinal))
        {
            e.Cancel = true;
        }
    }

    private void VariableTree_CurrentCellValueChanged(object? sender, TreeGridCurrentCellValueChangedEventArgs e)
    {
        // Only records whose node carries a variable are committed.
        if (e.Record is not VariableTreeNode { Variable: { } vm })
            return;

        // 视觉反馈确定性：编辑统计要等 Syncfusion 写入值之后才算，用 Dispatcher 排到其后执行
        Dispatcher.BeginInvoke((Action)(() =>
        {
            try
            {
                var columnName = e.Column?.MappingName;
                if (string.Equals(columnName, nameof(VariableViewModel.DefaultValue), StringComparison.Ordinal))
                    _vm.CommitDefaultValueEdit(vm);
                else if (string.Equals(columnName, nameof(VariableViewModel.Value), StringComparison.Ordinal))
                    _vm.CommitValueEdit(vm);

                // Runs after either commit, and also when the column matched neither name.
                _vm.NotifyCellEditCommitted(vm.Path);
            }
            catch (Exception ex)
            {
                // An exception from commit is reported by message, and the committed notification
                // is skipped.
                _vm.NotifyCellEditFailed(ex.Message);
            }
        }), DispatcherPriority.Background);
    }

    private void VariableTree_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // 右键命中行时切换选中，
        // 使右键菜单操作的目标始终等于当前编辑/追踪变量。
        var hit = System.Windows.Media.VisualTreeHelper.HitTest(variableTree, e.GetPosition(variableTree));
        var element = hit?.VisualHit;

        // Walks up from the hit element until one has a tree-node DataContext; a click over empty
        // space leaves the selection unchanged.
        while (element is not null)
        {
            if (element is FrameworkElement fe && fe.DataContext is VariableTreeNode node)
            {
                _vm.SelectedTreeNode = node;
                return;
            }

            element = System.Windows.Media.VisualTreeHelper.GetParent(element);
        }
    }

    #endregion

    /// <summary>
    /// 追踪面板的单行投影：预格式化，绑定层不再触发值转换。
    /// </summary>
    public sealed record TrackTraceRow(string Time, string Source, string Verdict, string Value);

}
