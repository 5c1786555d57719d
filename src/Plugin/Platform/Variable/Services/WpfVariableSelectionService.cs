/*
 * Builds the list of entries for a variable picker and passes it to the general resource selection
 * service, returning that service's result as is. Select first collects global variables from the
 * variable service, then adds the request's extra items, applying the same type and read-only
 * filters to both. Globals are checked against their stored definitions. Extra items carry their
 * type as text, so it is turned into a VarType through the type registry or by enum parsing before
 * the check. Global entries are added to the list before the extra items.
 */
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using BRAVANIA.Core.Resources;

namespace Plugin.Platform.Variable.Services
{
    /// <summary>
    /// 基于统一资源选择服务构建的 WPF 变量选择服务。
    /// </summary>
    [Singleton<IVariableSelectionService>]
    public sealed class WpfVariableSelectionService : IVariableSelectionService
    {
        /// <summary>
        /// Source id set on every entry built from the variable service's global variables.
        /// </summary>
        private const string GlobalSourceId = "Global";

        private readonly IVariableService _variableService;
        private readonly IVariableTypeRegistry _typeRegistry;
        private readonly IResourceSelectionService _resourceSelectionService;

        public WpfVariableSelectionService(
            IVariableService variableService,
            IVariableTypeRegistry typeRegistry,
            IResourceSelectionService resourceSelectionService)
        {
            _variableService = variableService;
            _typeRegistry = typeRegistry;
            _resourceSelectionService = resourceSelectionService;
        }

        /// <inheritdoc />
        public ResourceSelectionResult Select(VariableSelectionRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            // An empty AllowedTypes list means no type restriction. The null set turns off the
            // type check for both globals and extra items.
            var allowed = request.AllowedTypes.Count == 0
                ? null
                : request.AllowedTypes.ToHashSet();

            var items = new List<ResourceSelectionItem>();

            if (request.IncludeGlobalVariables)
                items.AddRange(BuildGlobalItems(allowed, request.IncludeReadOnly));

            foreach (var extra in request.AdditionalItems)
            {
                // A blank path throws instead of being skipped, so one bad extra item stops the
                // whole selection before the picker is shown.
                if (string.IsNullOrWhiteSpace(extra.Path))
                {
                    throw new ArgumentException(
                        "变量选择器不接受空路径条目。", nameof(request));
                }
                // Without a type restriction, the TypeId of an extra item is never parsed, so
                // unknown type ids pass through.
                if (allowed is not null)
                {
                    // 附加条目用 TypeId 文本表示变量类型；解析失败或类型不在允许集内即过滤。
                    if (!TryParseVarType(extra.TypeId, out var extraType) || !allowed.Contains(extraType))
                        continue;
                }
                // An extra item's read-only state comes from its own IsReadOnly flag, while
                // globals use the Access value of their definition.
                if (!request.IncludeReadOnly && extra.IsReadOnly)
                    continue;
                items.Add(extra.Clone());
            }

            return _resourceSelectionService.Select(new ResourceSelectionRequest
            {
                Title = request.Title,
                AllowEmpty = request.AllowEmpty,
                Items = items,
                CurrentPaths = request.CurrentPaths
            });
        }

        private IEnumerable<ResourceSelectionItem> BuildGlobalItems(
            IReadOnlySet<VarType>? allowedTypes,
            bool includeReadOnly)
        {
            foreach (var snapshot in _variableService.GetAll())
            {
                // A snapshot with no definition is skipped. The definition, not the snapshot,
                // supplies the type, access, unit and display name.
                var definition = _variableService.GetDef(snapshot.Path);
                if (definition is null
                    || (allowedTypes is not null && !allowedTypes.Contains(definition.Type))
                    || (!includeReadOnly && definition.Access == VarAccess.ReadOnly))
                {
                    continue;
                }

                var typeId = _typeRegistry.FromVarType(definition.Type);
                // If the registry has no descriptor for the type id, the VarType enum name is
                // shown instead.
                var typeDisplayName = _typeRegistry.TryGet(typeId, out var descriptor)
                    ? descriptor.ResolveDisplayName()
                    : definition.Type.ToString();

                yield return new ResourceSelectionItem
                {
                    Path = snapshot.Path,
                    DisplayName = ResolveDisplayName(definition),
                    SourceId = GlobalSourceId,
                    SourceDisplayName = Loc.T("VarEditor.Picker.SourceGlobal", "全局变量"),
                    GroupPath = ResolveGroupPath(snapshot.Path),
                    TypeId = typeId,
                    TypeDisplayName = typeDisplayName,
                    AccessDisplayName = ResolveAccessDisplayName(definition.Access),
                    IsReadOnly = definition.Access == VarAccess.ReadOnly,
                    Unit = definition.Unit,
                    ValueText = snapshot.Value?.ToString() ?? string.Empty
                };
            }
        }

        private static string ResolveDisplayName(VariableDef definition)
        {
            // A blank display name falls back to the path's leaf segment. A non-blank one is
            // trimmed.
            return string.IsNullOrWhiteSpace(definition.DisplayName)
                ? VariablePath.ExtractLeaf(definition.Path)
                : definition.DisplayName.Trim();
        }

        /// <summary>按变量路径层级推导分组（末级为变量名，分组取前序层级）。</summary>
        private static string ResolveGroupPath(string path)
        {
            var segments = VariablePath.Segments(path, trim: true).ToArray();
            // For example, segments Motor, Axis1, Speed give the group "Motor/Axis1". A single
            // segment gives an empty group, so top-level variables have no group. The parts are
            // always joined with '/'.
            return segments.Length > 1 ? string.Join('/', segments.Take(segments.Length - 1)) : string.Empty;
        }

        private static string ResolveAccessDisplayName(VarAccess access)
            => access == VarAccess.ReadOnly
                ? Loc.T("VarEditor.Picker.AccessReadOnly", "只读")
                : Loc.T("VarEditor.Picker.AccessReadWrite", "读写");

        private bool TryParseVarType(string typeId, out VarType type)
        {
            // A registry descriptor takes priority, but only if it maps to a VarType. Otherwise
            // the text is parsed as a VarType name, ignoring case, and the method returns false if
            // that also fails.
            if (_typeRegistry.TryGet(typeId, out var descriptor) && descriptor.VarType.HasValue)
            {
                type = descriptor.VarType.Value;
                return true;
            }

            return Enum.TryParse(typeId, ignoreCase: true, out type);
        }
    }
}
