/*
 * Drives the variable editor screen. It reads definitions and live values from IVariableService,
 * keeps those that pass the type filter and the applied search as VariableViewModel rows in
 * Variables, and mirrors the rows into the VariableTree hierarchy. Loading runs UpsertVariable for
 * each definition and then SortVariables, which reorders the rows and calls RebuildVariableTree.
 * SelectedVariable and SelectedTreeNode are two views of one selection, kept in step through
 * _syncingSelection. For dialogs, the view model raises AddRequested or EditRequested, and the
 * view shows the dialog and then calls CompleteAddAsync or CompleteEdit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Prism.Navigation.Regions;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;
using Plugin.Platform.Variable.Services;
using Plugin.Platform.Variable.Views;
using BRAVANIA.Core.Abstractions;
using Prism.Dialogs;
using BRAVANIA.UI.Foundation.Dialogs;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.UI.Foundation.Mvvm;
using RelayCommand = BRAVANIA.UI.Foundation.Mvvm.RelayCommand;

namespace Plugin.Platform.Variable.ViewModels
{
    /// <summary>变量编辑器ViewModel（纯MVVM，无UI依赖）。通过事件通知View执行对话框等UI操作。</summary>
    public sealed class VariableEditorViewModel : ObservableObject, INavigationAware
    {
        /// <summary>
        /// TypeFilter value that means every type; it is also the Id of the first entry in
        /// TypeFilterOptions.
        /// </summary>
        public const string AllTypeFilterValue = "";
        private readonly ILogService _logger;
        private readonly IVariableService _variableService;
        private readonly IVariableEditor _variableEditor;
        private readonly IDialogService? _dialogService;
        private VariableViewModel? _selectedVariable;
        private VariableTreeNode? _selectedTreeNode;
        /// <summary>
        /// Re-entrancy flag for the two selection setters, which would otherwise each push the
        /// change into the other.
        /// </summary>
        private bool _syncingSelection;
        /// <summary>
        /// Path index over Variables, compared case-insensitively; UpsertVariable, RemoveVariable
        /// and ApplyVariableOrder use it to tell listed rows from rows hidden by the filter.
        /// </summary>
        private readonly Dictionary<string, VariableViewModel> _vmByPath = new(StringComparer.OrdinalIgnoreCase);
        private string _searchText = string.Empty;
        /// <summary>
        /// The search text actually used by MatchesFilter; it changes only when SearchCommand runs,
        /// so typing alone does not filter.
        /// </summary>
        private string _appliedSearchText = string.Empty;
        private string _typeFilter = AllTypeFilterValue;
        private string _statusText = string.Empty;
        private string _countText = string.Empty;

        /// <summary>变量列表集合。</summary>
        public ObservableCollection<VariableViewModel> Variables { get; } = new();
        /// <summary>
        /// Hierarchical copy of Variables grouped by path segments; it is discarded and rebuilt by
        /// RebuildVariableTree rather than edited in place.
        /// </summary>
        public ObservableCollection<VariableTreeNode> VariableTree { get; } = new();

        /// <summary>类型筛选选项：全部类型与每个变量类型，Id 即 TypeFilter 的取值。</summary>
        public IReadOnlyList<SelectionFilterOption> TypeFilterOptions { get; } =
        [
            new(AllTypeFilterValue, Loc.T("VarEditor.TypeFilterAll", "全部类型")),
            .. Enum.GetNames<VarType>().Select(name => new SelectionFilterOption(name, name))
        ];

        /// <summary>初始化ViewModel的依赖与命令。</summary>
        public VariableEditorViewModel(ILogService logger, IVariableService variableService, IDialogService? dialogService = null)
        {
            _logger = logger;
            _variableService = variableService;
            // The cast yields null when the service cannot edit; AddCommand then cannot execute,
            // and the Register, Remove and Save calls below are skipped through the
            // null-conditional operator.
            _variableEditor = variableService as IVariableEditor;
            _dialogService = dialogService;

            AddCommand = new RelayCommand(_ => AddRequested?.Invoke(this, EventArgs.Empty), _ => _variableEditor != null);
            // The parameter may be a row, a tree node or something else; if it resolves to no
            // variable, the can-execute check falls back to the current selection.
            EditCommand = new AsyncRelayCommand<object?>(param => RequestEditAsync(ResolveVariable(param)), param => CanEditVariable(ResolveVariable(param) ?? SelectedVariable));
            DeleteCommand = new AsyncRelayCommand(() => DeleteVariableAsync(SelectedVariable), () => CanEditVariable(SelectedVariable));
            RefreshCommand = new RelayCommand(_ => LoadVariables(), _ => _variableService != null);
            SaveCommand = new AsyncRelayCommand(SaveAsync);
            MoveUpCommand = new RelayCommand(_ => MoveSelectedVariable(-1), _ => CanMoveSelectedVariable(-1));
            MoveDownCommand = new RelayCommand(_ => MoveSelectedVariable(1), _ => CanMoveSelectedVariable(1));
            // int.MinValue and int.MaxValue act as sentinels that CanMoveSelectedVariable and
            // MoveSelectedVariable map to the first and the last index.
            MoveTopCommand = new RelayCommand(_ => MoveSelectedVariable(int.MinValue), _ => CanMoveSelectedVariable(int.MinValue));
            MoveBottomCommand = new RelayCommand(_ => MoveSelectedVariable(int.MaxValue), _ => CanMoveSelectedVariable(int.MaxValue));
            SearchCommand = new RelayCommand(_ => ApplySearch());

        }

        /// <summary>请求添加变量时触发，由View显示AddVariableDialog。</summary>
        public event EventHandler? AddRequested;

        /// <summary>请求编辑变量时触发，由View显示VariableEditDialog。</summary>
        public event EventHandler<VariableDef>? EditRequested;

        /// <summary>添加变量命令。</summary>
        public ICommand AddCommand { get; }

        /// <summary>编辑变量命令。</summary>
        public ICommand EditCommand { get; }

        /// <summary>删除变量命令。</summary>
        public ICommand DeleteCommand { get; }

        /// <summary>刷新列表命令。</summary>
        public ICommand RefreshCommand { get; }

        /// <summary>保存配置命令。</summary>
        public ICommand SaveCommand { get; }

        public ICommand MoveUpCommand { get; }

        public ICommand MoveDownCommand { get; }

        public ICommand MoveTopCommand { get; }

        public ICommand MoveBottomCommand { get; }

        public ICommand SearchCommand { get; }

        /// <summary>
        /// Every navigation to the view rebuilds the list from the service.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext) => LoadVariables();

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>当前搜索文本（用户输入草稿）。</summary>
        public string SearchText
        {
            get => _searchText;
            set => SetProperty(ref _searchText, value ?? string.Empty);
        }

        /// <summary>触发查询按钮：把 SearchText 固化为应用条件并刷新。</summary>
        private void ApplySearch()
        {
            _appliedSearchText = _searchText;
            ApplyFilter();
        }

        /// <summary>变量类型筛选条件；AllTypeFilterValue 表示不限类型。</summary>
        public string TypeFilter
        {
            get => _typeFilter;
            set { if (SetProperty(ref _typeFilter, value)) ApplyFilter(); }
        }

        /// <summary>当前选中的变量。</summary>
        public VariableViewModel? SelectedVariable
        {
            get => _selectedVariable;
            set
            {
                // SetProperty returns false when the value is unchanged, so a repeated assignment
                // neither re-syncs nor requeries commands.
                if (!SetProperty(ref _selectedVariable, value))
                    return;

                if (!_syncingSelection)
                {
                    // Without the flag, the tree setter would write SelectedVariable back; for a
                    // variable with no tree node, that would clear the selection just made.
                    _syncingSelection = true;
                    SelectedTreeNode = value is null ? null : FindTreeNode(value.Path);
                    _syncingSelection = false;
                }

                (DeleteCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
                (EditCommand as AsyncRelayCommand<object?>)?.NotifyCanExecuteChanged();
                // The toolkit async commands above are notified explicitly; this asks WPF to
                // requery the commands that listen to CommandManager.RequerySuggested.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public VariableTreeNode? SelectedTreeNode
        {
            get => _selectedTreeNode;
            set
            {
                if (!SetProperty(ref _selectedTreeNode, value))
                    return;

                if (!_syncingSelection)
                {
                    _syncingSelection = true;
                    SelectedVariable = value?.Variable;
                    _syncingSelection = false;
                }

                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>状态栏消息。</summary>
        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        /// <summary>计数文本（如"共15个变量"）。</summary>
        public string CountText
        {
            get => _countText;
            private set => SetProperty(ref _countText, value);
        }

        /// <summary>从IVariableService加载变量列表并更新到Variables集合。</summary>
        public void LoadVariables()
        {
            // Clearing the selection first also clears the tree selection through the sync, before
            // the rows it points at are removed.
            SelectedVariable = null;
            Variables.Clear();
            _vmByPath.Clear();

            if (_variableService is null) return;

            try
            {
                // GetAll supplies paths, and each definition is fetched separately; paths without
                // a definition are skipped.
                foreach (var snapshot in _variableService.GetAll())
                {
                    var v = _variableService.GetDef(snapshot.Path);
                    if (v is null) continue;
                    if (!MatchesFilter(v)) continue;

                    UpsertVariable(v);
                }

                // New rows are only appended by UpsertVariable, so this call puts them in order
                // and builds the tree.
                SortVariables();
                UpdateStatus();
                _logger?.Debug($"加载变量: {Variables.Count} 个");
            }
            catch (Exception ex)
            {
                // Load failures are only logged; no dialog is shown.
                _logger?.Error("加载变量失败: " + ex.Message);
            }
        }

        /// <summary>检查VariableDef是否匹配当前搜索和类型过滤。</summary>
        public bool MatchesFilter(VariableDef v)
        {
            // Type Ids come from Enum.GetNames, so they compare exactly with the VarType name
            // produced by ToString.
            if (!string.IsNullOrEmpty(_typeFilter) && v.Type.ToString() != _typeFilter)
                return false;

            // Case-insensitive substring search over Path, DisplayName and Remarks; a null field
            // makes its lifted comparison false, so it never matches. For example, "mot" matches
            // the DisplayName "Motor speed".
            if (!string.IsNullOrEmpty(_appliedSearchText) &&
                !(v.Path?.IndexOf(_appliedSearchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                  v.DisplayName?.IndexOf(_appliedSearchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                  v.Remarks?.IndexOf(_appliedSearchText, StringComparison.OrdinalIgnoreCase) >= 0))
                return false;

            return true;
        }

        /// <summary>根据VariableDef创建或更新VariableViewModel。</summary>
        public void UpsertVariable(VariableDef variable)
        {
            // Rows are keyed by path, so a definition without one cannot be listed.
            if (string.IsNullOrWhiteSpace(variable.Path))
                return;

            // A definition that no longer passes the filter is dropped, so this method also serves
            // for changes that take a row out of view.
            if (!MatchesFilter(variable))
            {
                RemoveVariable(variable.Path);
                return;
            }

            // The live value is preferred; the definition's default stands in when the service has
            // no current value.
            var value = _variableService?.Get(variable.Path)?.Value ?? variable.DefaultValue;

            if (_vmByPath.TryGetValue(variable.Path, out var vm))
            {
                // The existing row is updated in place, so bindings and the selection that hold
                // this instance stay valid.
                vm.Path = variable.Path;
                vm.DisplayName = variable.DisplayName;
                vm.Type = variable.Type.ToString();
                vm.DefaultValue = VariableValueFormatter.Format(variable.Type, variable.DefaultValue);
                vm.Value = VariableValueFormatter.Format(variable.Type, value);
                vm.Source = variable.Source.ToString();
                vm.Access = variable.Access.ToString();
                vm.Description = variable.Remarks;
                vm.IsReadOnly = variable.Access == VarAccess.ReadOnly;
                vm.IsSystem = variable.Kind == VariableKind.System;
                vm.Order = variable.Order;
            }
            else
            {
                var newVm = new VariableViewModel
                {
                    Path = variable.Path,
                    DisplayName = variable.DisplayName,
                    Type = variable.Type.ToString(),
                    DefaultValue = VariableValueFormatter.Format(variable.Type, variable.DefaultValue),
                    Value = VariableValueFormatter.Format(variable.Type, value),
                    Source = variable.Source.ToString(),
                    Access = variable.Access.ToString(),
                    Description = variable.Remarks,
                    IsReadOnly = variable.Access == VarAccess.ReadOnly,
                    IsSystem = variable.Kind == VariableKind.System,
                    Order = variable.Order,
                };
                // Appended unsorted and without a tree rebuild; callers run SortVariables
                // afterwards, as LoadVariables does.
                Variables.Add(newVm);
                _vmByPath[variable.Path] = newVm;
            }
        }

        /// <summary>从列表中移除指定路径的变量。</summary>
        public void RemoveVariable(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !_vmByPath.TryGetValue(path, out var vm))
                return;

            _vmByPath.Remove(path);
            // The selection is cleared after removal, and the setter then also clears the tree
            // node.
            Variables.Remove(vm);

            if (SelectedVariable == vm)
            {
                SelectedVariable = null;
            }

            // Removal rebuilds the tree at once, because no SortVariables call follows.
            RebuildVariableTree();
        }

        /// <summary>按路径排序变量。</summary>
        public void SortVariables()
        {
            // A negative Order sorts last and ties are broken by path, so Orders 2, -1 and 0 give
            // 0, 2, then -1.
            var ordered = Variables
                .OrderBy(v => v.Order < 0 ? int.MaxValue : v.Order)
                .ThenBy(v => v.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (int i = 0; i < ordered.Count; i++)
            {
                var current = Variables.IndexOf(ordered[i]);
                if (current >= 0 && current != i)
                {
                    // Moving the rows rather than clearing and re-adding them keeps the row
                    // instances and raises Move notifications; after step i, positions 0 to i hold
                    // their final rows.
                    Variables.Move(current, i);
                }
            }

            RebuildVariableTree();
        }

        /// <summary>当搜索条件或筛选器改变时重新加载列表。</summary>
        private void ApplyFilter() => LoadVariables();

        /// <summary>更新状态栏文本。</summary>
        public void UpdateStatus()
        {
            CountText = FormatText("VarEditor.CountFormat", "{0} 个变量", Variables.Count);
            StatusText = Loc.T("VarEditor.StatusReady", "就绪");
        }

        /// <summary>
        /// System variables can be neither edited nor deleted; EditCommand, DeleteCommand and the
        /// two request methods all check this.
        /// </summary>
        private static bool CanEditVariable(VariableViewModel? vm) => vm is not null && !vm.IsSystem;

        /// <summary>View显示添加对话框后回调，创建变量并注册。</summary>
        public async Task CompleteAddAsync(string name, VarType varType)
        {
            try
            {
                // Order is the number of rows now listed; with 5 listed, the new variable gets
                // Order 5 and sorts after them.
                var variable = new VariableDef
                {
                    Path = name,
                    DisplayName = name,
                    Type = varType,
                    DefaultValue = VariableValueConverter.GetDefaultValue(varType),
                    Source = VarSource.User,
                    Access = VarAccess.ReadWrite,
                    Order = Variables.Count,
                };

                _variableEditor?.Register(variable);
                // Selection succeeds only if the new path is already among the listed rows;
                // otherwise nothing is selected.
                SelectVariable(name);
                _logger?.Info("添加变量: " + name);
                StatusText = FormatText("VarEditor.StatusAddedFormat", "已添加变量 {0}", name);
            }
            catch (Exception ex)
            {
                _logger?.Error("添加变量失败: " + ex.Message);
                if (_dialogService is not null)
                    await _dialogService.ShowErrorAsync(FormatText("VarEditor.AddFailedFormat", "添加变量失败: {0}", ex.Message), Loc.T("VarEditor.ErrorTitle", "错误"));
            }
        }

        /// <summary>确认后删除变量。</summary>
        private async Task DeleteVariableAsync(VariableViewModel? vm)
        {
            if (vm is null)
                return;
            if (vm.IsSystem)
            {
                if (_dialogService is not null)
                    await _dialogService.ShowErrorAsync(FormatText("VarEditor.DeleteSystemBlockedFormat", "系统变量 '{0}' 由板卡/插件自动维护，不允许删除", vm.Path), Loc.T("VarEditor.ErrorTitle", "错误"));
                return;
            }

            // With no dialog service, confirmation is impossible, so confirmed stays false and
            // nothing is deleted.
            bool confirmed = _dialogService is not null && (await _dialogService.ShowConfirmAsync(FormatText("VarEditor.DeleteConfirmFormat", "确定删除变量 '{0}'?", vm.Path), Loc.T("VarEditor.ConfirmTitle", "确认"))).Result == ButtonResult.OK;
            if (confirmed)
            {
                _variableEditor?.Remove(vm.Path);
                UpdateStatus();
                _logger?.Info("删除变量: " + vm.Path);
                StatusText = FormatText("VarEditor.StatusDeletedFormat", "已删除变量 {0}", vm.Path);
            }
        }

        /// <summary>请求编辑变量，触发EditRequested事件让View显示对话框。</summary>
        private async Task RequestEditAsync(VariableViewModel? vm)
        {
            // A call without a row, for example from a command parameter that resolves to nothing,
            // acts on the current selection.
            vm ??= SelectedVariable;
            if (vm is null || _variableService is null) return;
            if (vm.IsSystem)
            {
                if (_dialogService is not null)
                    await _dialogService.ShowErrorAsync(FormatText("VarEditor.EditSystemBlockedFormat", "系统变量 '{0}' 由板卡/插件自动维护，不允许编辑", vm.Path), Loc.T("VarEditor.ErrorTitle", "错误"));
                return;
            }
            // The view receives the service's definition, not the row, so the dialog edits the
            // stored fields.
            VariableDef? definition = _variableService.GetDef(vm.Path);
            if (definition is null) return;
            EditRequested?.Invoke(this, definition);
        }

        /// <summary>View显示编辑对话框后回调，更新变量并刷新。</summary>
        public void CompleteEdit(string path)
        {
            // Runs after the dialog has committed its change; this method only reselects, logs and
            // reports.
            SelectVariable(path);
            _logger?.Info("编辑变量: " + path);
            StatusText = FormatText("VarEditor.StatusUpdatedFormat", "已更新 {0}", path);
        }

        /// <summary>保存变量配置，更新全局持久化存储。</summary>
        private async Task SaveAsync()
        {
            try
            {
                // Errors from Save land in the catch block, which logs them and shows them in an
                // error dialog.
                _variableEditor?.Save();
                _logger?.Info("保存变量配置");
                StatusText = Loc.T("VarEditor.StatusConfigSaved", "配置已保存");
                if (_dialogService is not null)
                    await _dialogService.ShowMessageAsync(Loc.T("VarEditor.SaveSucceeded", "保存成功"), Loc.T("VarEditor.InfoTitle", "提示"));
            }
            catch (Exception ex)
            {
                _logger?.Error("保存失败: " + ex.Message);
                if (_dialogService is not null)
                    await _dialogService.ShowErrorAsync(FormatText("VarEditor.SaveFailedFormat", "保存失败: {0}", ex.Message), Loc.T("VarEditor.ErrorTitle", "错误"));
            }
        }

        private bool CanMoveSelectedVariable(int delta)
        {
            var vm = SelectedVariable;
            if (vm is null)
                return false;

            int current = Variables.IndexOf(vm);
            if (current < 0)
                return false;

            // Must match the target computation in MoveSelectedVariable. With 5 rows and the
            // selection at 0, MoveUp targets -1 and MoveTop targets 0; both fail the check below.
            int target = delta switch
            {
                int.MinValue => 0,
                int.MaxValue => Variables.Count - 1,
                _ => current + delta,
            };

            return target >= 0 && target < Variables.Count && target != current;
        }

        private void MoveSelectedVariable(int delta)
        {
            var vm = SelectedVariable;
            if (vm is null)
                return;

            int current = Variables.IndexOf(vm);
            if (current < 0)
                return;

            int target = delta switch
            {
                int.MinValue => 0,
                int.MaxValue => Variables.Count - 1,
                _ => current + delta,
            };

            if (target < 0 || target >= Variables.Count || target == current)
                return;

            // Moves only the listed row; the tree is rebuilt from the new order, then the order is
            // persisted and the moved variable is selected again.
            Variables.Move(current, target);
            RebuildVariableTree();
            ApplyVariableOrder();
            // Reselecting restores the tree node for the moved variable after the rebuild.
            SelectVariable(vm.Path);
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Renumbers every variable to its position 0..n-1 and saves at once, so reordering is
        /// persisted without pressing Save. Variables hidden by the current filter keep their
        /// places: the listed ones, in list order, fill the places that listed ones held.
        /// </summary>
        private void ApplyVariableOrder()
        {
            if (_variableEditor is null)
                return;

            var listed = new Queue<VariableViewModel>(Variables);
            // Walks the full service order. Each listed path is replaced by the next row in list
            // order, and hidden paths stay put. For example, with service order A, B, C, D, only B
            // and D listed, and D moved up, the listed order is D, B and the paths become A, D, C,
            // B.
            var paths = _variableService.GetAll()
                .Select(s => _vmByPath.ContainsKey(s.Path) ? listed.Dequeue().Path : s.Path)
                .ToList();
            for (int i = 0; i < paths.Count; i++)
            {
                var def = _variableEditor.GetDef(paths[i]);
                if (def is null)
                    continue;

                // The new index is written to the definition and passed back through Register;
                // listed rows get the same value so a later SortVariables keeps this order.
                def.Order = i;
                _variableEditor.Register(def);
                if (_vmByPath.TryGetValue(paths[i], out var vm))
                    vm.Order = i;
            }

            _variableEditor.Save();
            StatusText = Loc.T("VarEditor.StatusConfigSaved", "配置已保存");
        }

        /// <summary>应用变量默认值编辑结果。</summary>
        public void CommitDefaultValueEdit(VariableViewModel vm)
        {
            if (_variableEditor is null) return;
            VariableDef? def = _variableEditor.GetDef(vm.Path);
            if (def is null) return;

            // The text is parsed for the definition's type, with the old default passed as the
            // value to keep, and saved at once.
            def.DefaultValue = VariableValueFormatter.ParseOrPreserve(def.Type, vm.DefaultValue, def.DefaultValue);
            _variableEditor.Register(def);
            _variableEditor.Save();
        }

        /// <summary>应用变量当前值编辑结果，并写入变量服务。</summary>
        public void CommitValueEdit(VariableViewModel vm)
        {
            var def = _variableService?.GetDef(vm.Path);
            // If the definition is missing, the raw text is written unparsed.
            object parsedValue = vm.Value;
            if (def is not null)
            {
                // The fallback passed to ParseOrPreserve is the live value, or else the default.
                object? current = _variableService?.Get(vm.Path)?.Value ?? def.DefaultValue;
                parsedValue = VariableValueFormatter.ParseOrPreserve(def.Type, vm.Value, current);
            }
            // The WriteOrigin marks the write as coming from this editor.
            _variableService?.Set(vm.Path, parsedValue, new WriteOrigin("UI:变量管理器"));
        }

        /// <summary>记录编辑成功。</summary>
        public void NotifyCellEditCommitted(string path)
        {
            _logger?.Debug("更新变量: " + path);
            StatusText = FormatText("VarEditor.StatusUpdatedFormat", "已更新 {0}", path);
        }

        /// <summary>记录编辑失败。</summary>
        public void NotifyCellEditFailed(string message) => _logger?.Warn("更新变量失败: " + message);

        /// <summary>通过路径选中变量，更新SelectedVariable。</summary>
        public void SelectVariable(string path)
        {
            // Same case-insensitive match as _vmByPath; unknown paths leave the selection
            // unchanged.
            var vm = Variables.FirstOrDefault(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
            if (vm is not null)
            {
                SelectedVariable = vm;
                // Set explicitly because the SelectedVariable setter does not sync when the row
                // was already selected, for example after a tree rebuild.
                SelectedTreeNode = FindTreeNode(path);
            }
        }

        public void NotifyVariableValueChanged(string path)
        {
            // Raises Value change only on the tree node; the row's Value text is not updated here.
            FindTreeNode(path)?.NotifyValueChanged();
        }

        /// <summary>
        /// Lets commands accept either a list row or a tree node as the parameter.
        /// </summary>
        private static VariableViewModel? ResolveVariable(object? parameter)
            => parameter switch
            {
                VariableViewModel variable => variable,
                VariableTreeNode node => node.Variable,
                _ => null,
            };

        private void RebuildVariableTree()
        {
            // The path is captured before clearing, because the old nodes are discarded and the
            // selection has to be found again in the new tree.
            var selectedPath = SelectedVariable?.Path;
            VariableTree.Clear();

            // Groups are keyed by their joined path, compared case-insensitively, so variables
            // that share leading segments share group nodes; the first variable to reach a group
            // sets its place and display name.
            var groups = new Dictionary<string, VariableTreeNode>(StringComparer.OrdinalIgnoreCase);
            foreach (var variable in Variables)
            {
                var segments = VariablePath.Segments(variable.Path);
                if (segments.Length == 0)
                    continue;

                // Custom display names replace the path segments when TryResolve finds them;
                // segments still decide grouping.
                var displaySegments = VariableTreeDisplayNames.TryResolve(
                    variable.Path,
                    variable.DisplayName,
                    out var customDisplaySegments)
                    ? customDisplaySegments
                    : segments;

                var children = VariableTree;
                string currentPath = string.Empty;
                // Every segment except the last becomes a group. For example, segments [Line1,
                // Motor, Speed] and [Line1, Temp] give group "Line1" holding group "Line1/Motor"
                // with the leaf Speed, plus the leaf Temp.
                for (int i = 0; i < segments.Length - 1; i++)
                {
                    currentPath = string.IsNullOrEmpty(currentPath) ? segments[i] : currentPath + '/' + segments[i];
                    if (!groups.TryGetValue(currentPath, out var group))
                    {
                        group = VariableTreeNode.CreateGroup(displaySegments[i], currentPath);
                        groups[currentPath] = group;
                        children.Add(group);
                    }
                    children = group.Children;
                }

                // The last flag is true only when custom names were resolved, so CreateVariable
                // then uses that resolved leaf name instead of DisplayName.
                children.Add(VariableTreeNode.CreateVariable(variable, displaySegments[^1], !ReferenceEquals(displaySegments, segments)));
            }

            // Guarded so restoring the tree node does not write SelectedVariable; if the path is
            // no longer in the tree, only the tree selection becomes null.
            _syncingSelection = true;
            SelectedTreeNode = selectedPath is null ? null : FindTreeNode(selectedPath);
            _syncingSelection = false;
        }

        private VariableTreeNode? FindTreeNode(string path)
        {
            foreach (var child in VariableTree)
            {
                var match = FindTreeNode(child, path);
                if (match is not null)
                    return match;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that returns the first variable node whose path matches, ignoring
        /// case; group nodes never match because they hold no variable.
        /// </summary>
        private static VariableTreeNode? FindTreeNode(VariableTreeNode node, string path)
        {
            if (node.Variable is not null &&
                string.Equals(node.Variable.Path, path, StringComparison.OrdinalIgnoreCase))
            {
                return node;
            }

            foreach (var child in node.Children)
            {
                var match = FindTreeNode(child, path);
                if (match is not null)
                    return match;
            }

            return null;
        }

        /// <summary>
        /// The localized format from Loc.T is used, with the given default format as its fallback,
        /// and is then filled with args.
        /// </summary>
        private static string FormatText(string key, string defaultFormat, params object?[] args)
            => string.Format(Loc.T(key, defaultFormat), args);
    }
}
