/*
 * Holds an in-memory set of typed variables keyed by path. Each variable lives in a Slot whose
 * current snapshot is swapped whole, so reads take no lock. A write resolves the slot by canonical
 * or display path and, under that slot's Gate, runs conversion, scaling, the deadband, the change
 * check and an optional binding setter. It then commits a snapshot with a store-wide version and
 * publishes an edge after the lock is released. Structural changes run under _defLock and are
 * reported to StructureChanged afterwards. Run scopes layer prefixed transient variables over the
 * global ones and remove them by owner when disposed.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Evaluation;
using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Runtime;

/// <summary>
///     所有权与不变量（见 VARIABLE_SUBSYSTEM.md）：
///     1) 槽位的变更与实时值提交由槽位锁串行化，说明变量模型可被多写入线程安全修改；
///        初始化 / 编辑器 / attach 热插拔仍应在非关键阶段进行。
///     2) 边沿订阅在写入端入队，“消费”必须显式 PumpEdges，消费者一定知情。
///     3) 合并订阅由 FlushConflated 触发，每变量最多通知一次，供 UI 与慢速消费者使用。
///     4) 回调异常隔离，损坏的订阅者不能破坏写入路径。
/// </summary>
public sealed class VariableStore : IVariableService, IVariableDiagnostics
{
    /// <summary>
    /// Size of each slot's ring buffer of write traces; only the 32 most recent attempts are kept
    /// per variable.
    /// </summary>
    private const int TraceCapacity = 32;
    /// <summary>
    /// Bound for each edge subscriber's queue; when it is full the oldest edge is dropped and
    /// counted as overflow.
    /// </summary>
    private const int DefaultEdgeQueueCapacity = 1024;
    /// <summary>
    /// Primary index by canonical path, compared case-insensitively, so "A/b" and "a/B" name the
    /// same slot.
    /// </summary>
    private readonly ConcurrentDictionary<string, Slot> _slots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Index by definition Id; every register, detach, rename and reset path updates it together
    /// with _slots.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Slot> _byId = new();
    /// <summary>
    /// Exclusive path prefixes mapped to the owner that registered them first; used to fill in a
    /// missing Owner at registration.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _prefixOwners = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Index from display path (group path plus display name) to slots. It is a plain Dictionary,
    /// so every read and write of it happens under _defLock, and several slots may share one key.
    /// </summary>
    private readonly Dictionary<string, List<Slot>> _byDisplayPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes structural changes to the indexes; value writes use the per-slot Gate instead.
    /// </summary>
    private readonly object _defLock = new();
    /// <summary>
    /// Guards the copy-on-write replacement of both subscriber arrays.
    /// </summary>
    private readonly object _subLock = new();
    /// <summary>
    /// Replaced as a whole on subscribe and dispose, so Publish and PumpEdges iterate a stable
    /// array without locking.
    /// </summary>
    private volatile EdgeSubscription[] _edgeSubs = [];
    private volatile ConflatedSubscription[] _conflatedSubs = [];
    /// <summary>
    /// Store-wide counter: each committed snapshot, including the first one of a new slot, takes
    /// the next value, so versions rise across all variables rather than per variable.
    /// </summary>
    private long _version;
    private long _batchVersion;
    /// <summary>
    /// Numbers the change sets handed to StructureChanged.
    /// </summary>
    private long _structureVersion;
    /// <summary>
    /// Set to 1 while a FlushConflated pass runs; a second caller, including a callback that calls
    /// FlushConflated again, returns at once instead of waiting.
    /// </summary>
    private int _flushGuard;

    public event Action<VariableStructureChangeSet>? StructureChanged;

    /// <summary>
    /// Receives diagnostic text for refused or failed writes, formula errors, callback exceptions
    /// and prefix conflicts, on whichever thread hit the problem, sometimes while a slot lock is
    /// held.
    /// </summary>
    public event Action<string>? FaultLog;

    // ---------------------------------------------------------------
    //  读
    // ---------------------------------------------------------------

    public VariableSnapshot? Get(string path)
    {
        // A blank path returns null without a lookup; otherwise the path is tried as a canonical
        // path first and then as a display path.
        return string.IsNullOrWhiteSpace(path)
            ? null
            : TryResolveSlot(path, out var slot) ? slot.Current : null;
    }

    public VariableSnapshot? GetById(Guid id)
    {
        // Guid.Empty returns null without touching the index.
        return id == Guid.Empty
            ? null
            : _byId.TryGetValue(id, out var slot) ? slot.Current : null;
    }

    public IReadOnlyList<VariableSnapshot> Find(string pathPrefix)
    {
        // A blank prefix returns everything, sorted as in GetAll.
        if (string.IsNullOrWhiteSpace(pathPrefix))
        {
            return GetAll();
        }

        List<VariableSnapshot> result = [];
        foreach (var slot in _slots.Values)
        {
            // This is a plain case-insensitive string prefix, not segment-aware and not resolved
            // through display names, so "Dev" also matches "Dev2/x". Results come out in
            // dictionary order, unsorted.
            if (slot.Def.Path.StartsWith(pathPrefix, StringComparison.OrdinalIgnoreCase))
            {
                result.Add(slot.Current);
            }
        }

        return result;
    }

    public IReadOnlyList<VariableSnapshot> GetAll()
    {
        // Variables with a negative Order sort after all ordered ones, and ties are broken by
        // path. Example: Orders 2, -1 and 0 come out as 0, 2, -1.
        return _slots.Values
            .OrderBy(s => s.Def.Order < 0 ? int.MaxValue : s.Def.Order)
            .ThenBy(s => s.Def.Path, StringComparer.OrdinalIgnoreCase)
            .Select(s => s.Current).ToList();
    }

    public VariableDef? GetDef(string path)
    {
        // Returns the slot's own definition instance, whereas SnapshotDefinitions hands out
        // clones.
        return TryResolveSlot(path, out var slot) ? slot.Def : null;
    }

    // ---------------------------------------------------------------
    //  写
    // ---------------------------------------------------------------

    public WriteResult Set(string path, object? value, WriteOrigin origin)
    {
        // Engineering-side write: it enforces ReadOnly access, forces quality Good and passes the
        // value through the binding setter, if there is one, before committing.
        return Write(path, value, VarQuality.Good, origin, false);
    }

    public WriteResult SetRaw(string path, object? raw, VarQuality quality, WriteOrigin origin)
    {
        // Source-side write: it skips the access check and the setter, applies ScaleForward and
        // the deadband, and stores the caller's quality.
        return Write(path, raw, quality, origin, true);
    }
    #region 核心写入流水线

    private WriteResult Write(string path, object? value, VarQuality quality, WriteOrigin origin, bool isRaw)
    {
        // An unknown path returns NotFound with version 0 and leaves no trace, because there is no
        // slot to record it on.
        if (!TryResolveSlot(path, out var slot))
        {
            return new WriteResult(WriteVerdict.NotFound, 0);
        }

        return Write(slot, value, quality, origin, isRaw);
    }

    /// <summary>
    /// Every outcome except NotFound is recorded in the slot's trace. Only an Applied write commits
    /// a snapshot and reaches Publish; every other return leaves from inside the lock, so no edge
    /// is published for it.
    /// </summary>
    private WriteResult Write(Slot slot, object? value, VarQuality quality, WriteOrigin origin, bool isRaw)
    {
        var edge = default(VariableEdge);
        WriteResult result;
        VariableDef def;
        VariableSnapshot currentSnapshot;
        object? converted;
        object? stored;
        Func<object?, bool>? setter = null;
        // The whole pipeline, the setter call included, runs under this slot's Gate, so writes to
        // one variable are serialized while other variables proceed in parallel.
        lock (slot.Gate)
        {
            // A slot detached by Remove, rename or reset can still be reached through a
            // VariableHandle; writes through it are refused here.
            if (!slot.IsAttached)
            {
                return new WriteResult(WriteVerdict.NotFound, 0);
            }

            def = slot.Def;
            currentSnapshot = slot.Current;

            // ReadOnly only blocks Set, and SetRaw still updates such a variable. A refusal
            // reports the current snapshot's version.
            if (!isRaw && def.Access == VarAccess.ReadOnly) return Trace(slot, origin, value, WriteVerdict.ForbiddenByAccess, currentSnapshot.Version);

            try
            {
                // Conversion to the declared type comes first, so scaling, the deadband and the
                // equality check all see the typed value. A failure is logged and traced with the
                // original input.
                converted = VariableValueConverter.ConvertValue(def.Type, value);
            }
            catch (Exception ex)
            {
                FaultLog?.Invoke($"变量 {def.Path} 值转换失败，拒绝写入: {ex.Message}");
                return Trace(slot, origin, value, WriteVerdict.ConvertFailed, currentSnapshot.Version);
            }

            stored = converted;
            if (isRaw)
            {
                // ScaleForward turns the raw reading into engineering units. If the formula is
                // absent, the type is not numeric or evaluation fails, the converted raw value is
                // kept.
                stored = ApplyForwardScale(def, converted);
                // The deadband compares the scaled value with the current value and drops changes
                // strictly smaller than Deadband. With Deadband 0.5 and current 10.0, a write of
                // 10.4 is suppressed and 10.5 is applied. The check is skipped when Deadband is 0
                // or negative, when the quality changes, or when either side is not numeric.
                if (def.Deadband > 0 && currentSnapshot.Quality == quality && IsNumeric(def.Type) &&
                    TryToDouble(currentSnapshot.Value, out var oldD) &&
                    TryToDouble(stored, out var newD) && Math.Abs(newD - oldD) < def.Deadband)
                    return Trace(slot, origin, stored, WriteVerdict.SuppressedDeadband, currentSnapshot.Version);
            }

            // Numeric values are compared as doubles, so an int 5 and a double 5.0 count as equal
            // and produce NoChange when the quality is unchanged too. The version and timestamp
            // then stay as they are.
            if (currentSnapshot.Quality == (isRaw ? quality : VarQuality.Good) &&
                ValuesEqual(def.Type, currentSnapshot.Value, stored))
                return Trace(slot, origin, stored, WriteVerdict.NoChange, currentSnapshot.Version);

            // The setter receives the value mapped back through ScaleInverse, so the device side
            // gets raw units while the store keeps engineering units. A false return or an
            // exception leaves the snapshot untouched.
            if (!isRaw && (setter = slot.Binding?.Setter) != null)
            {
                var engineering = ApplyInverseScale(def, stored);
                try
                {
                    if (!setter(engineering))
                    {
                        FaultLog?.Invoke($"变量 {def.Path} Setter 拒绝写入");
                        return Trace(slot, origin, engineering, WriteVerdict.SetterRejected, currentSnapshot.Version);
                    }
                }
                catch (Exception ex)
                {
                    FaultLog?.Invoke($"变量 {def.Path} Setter 执行失败: {ex.Message}");
                    return Trace(slot, origin, engineering, WriteVerdict.SetterFailed, currentSnapshot.Version);
                }
            }

            // The version is taken only after the setter has succeeded, so a rejected write never
            // uses up a version number.
            var version = Interlocked.Increment(ref _version);
            var snapshot = new VariableSnapshot(def.Id, def.Path, stored,
                isRaw ? quality : VarQuality.Good, DateTime.Now, version);
            // Commit swaps the snapshot reference, so readers on other threads see either the old
            // snapshot or the new one, never a mix.
            slot.Commit(snapshot);
            result = Trace(slot, origin, stored, WriteVerdict.Applied, version);
            // The edge is built inside the lock from the committed values but published after
            // release, so subscriber queues are filled without holding the slot.
            edge = new VariableEdge(def.Path, stored, snapshot.Quality, snapshot.Timestamp, version);
        }

        Publish(edge);
        return result;
    }

    /// <summary>
    /// Records the attempt in the slot's ring buffer and builds the result. Every call here happens
    /// while the slot's Gate is held, and RecordTrace, which has no lock of its own, depends on
    /// that.
    /// </summary>
    private static WriteResult Trace(Slot slot, WriteOrigin origin, object? value, WriteVerdict verdict,
        long version)
    {
        slot.RecordTrace(new VariableWriteTrace(DateTime.Now, origin.Source, value, verdict, version));
        return new WriteResult(verdict, version);
    }
    #endregion

    #region 订阅

    /// <summary>
    /// The returned object is the subscription itself, and disposing it unsubscribes. Its callback
    /// runs only when some thread calls PumpEdges.
    /// </summary>
    public IDisposable SubscribeEdges(string pathOrPrefix, Action<VariableEdge> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        var subscription = new EdgeSubscription(ResolveSubscriptionPath(pathOrPrefix), callback,
            DefaultEdgeQueueCapacity, this);
        lock (_subLock)
        {
            // Copy-on-write under _subLock: a Publish already iterating the old array is
            // unaffected, and the new subscriber sees only edges published after this assignment.
            _edgeSubs = Append(_edgeSubs, subscription);
        }

        return subscription;
    }

    public IDisposable SubscribeConflated(string pathOrPrefix, Action<VariableBatch> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        var subscription = new ConflatedSubscription(ResolveSubscriptionPath(pathOrPrefix), callback, this);
        lock (_subLock)
        {
            _conflatedSubs = Append(_conflatedSubs, subscription);
        }

        return subscription;
    }

    private void Publish(VariableEdge edge)
    {
        // Each array field is read once, so a concurrent subscribe or dispose cannot change the
        // set partway through the loop.
        var eSubs = _edgeSubs;
        foreach (var sub in eSubs)
        {
            if (sub.Matches(edge.Path))
            {
                // Enqueue only queues the edge; no subscriber callback runs on the writer's
                // thread.
                sub.Enqueue(edge);
            }
        }

        var cSubs = _conflatedSubs;
        foreach (var sub in cSubs)
        {
            if (sub.Matches(edge.Path))
            {
                // Conflated subscribers keep only the newest edge per path until the next
                // FlushConflated.
                sub.Record(edge);
            }
        }
    }

    /// <summary>排空所有边沿订阅队列。由消费者在安全时机调用，不依赖写入线程分发。</summary>
    public void PumpEdges()
    {
        // Callbacks run on the calling thread, one subscriber after another. Edges that arrive
        // while a queue is being drained are delivered in the same pass.
        foreach (var sub in _edgeSubs)
        {
            sub.Drain(FaultLog);
        }
    }

    /// <summary>合并并通知所有合并订阅。由消费者在需要时调用（见类注释不变量 3），不依赖写入线程分发。</summary>
    public void FlushConflated()
    {
        // A non-blocking guard: if a flush is already running on any thread, this call does
        // nothing, and the pending edges wait for the next flush.
        if (Interlocked.CompareExchange(ref _flushGuard, 1, 0) != 0)
        {
            return;
        }

        try
        {
            foreach (var sub in _conflatedSubs)
            {
                sub.Flush(this, FaultLog);
            }
        }
        finally
        {
            // The guard is reset in finally so that an exception cannot leave flushing disabled.
            Interlocked.Exchange(ref _flushGuard, 0);
        }
    }

    /// <summary>
    /// A store-wide batch counter shared by all conflated subscriptions.
    /// </summary>
    internal long NextBatchVersion()
    {
        return Interlocked.Increment(ref _batchVersion);
    }

    private void Remove(EdgeSubscription sub)
    {
        lock (_subLock)
        {
            _edgeSubs = Remove(_edgeSubs, sub);
        }
    }

    private void Remove(ConflatedSubscription sub)
    {
        lock (_subLock)
        {
            _conflatedSubs = Remove(_conflatedSubs, sub);
        }
    }

    /// <summary>
    /// Builds a new array one element longer; the source array is never modified, because
    /// publishers may still be iterating it.
    /// </summary>
    private static T[] Append<T>(T[] source, T item)
    {
        var result = new T[source.Length + 1];
        Array.Copy(source, result, source.Length);
        result[^1] = item;
        return result;
    }

    /// <summary>
    /// Finds the item with Array.IndexOf; a missing item gives back the same array. Example:
    /// removing b from [a, b, c] copies a, then c, giving [a, c].
    /// </summary>
    private static T[] Remove<T>(T[] source, T item)
    {
        var index = Array.IndexOf(source, item);
        if (index < 0)
        {
            return source;
        }

        var result = new T[source.Length - 1];
        Array.Copy(source, 0, result, 0, index);
        Array.Copy(source, index + 1, result, index, source.Length - index - 1);
        return result;
    }
    #endregion

    #region 定义与生命周期

    public void Register(VariableDef definition, VariableBinding? binding = null)
    {
        RegisterInternal(definition, binding, false, true);
    }

    /// <summary>
    /// A null input is ignored; all resulting changes are published together as one change set.
    /// </summary>
    public void RegisterRange(IEnumerable<VariableDef> definitions)
    {
        if (definitions is null)
        {
            return;
        }

        List<VariableStructureChange> changes = [];
        foreach (var definition in definitions)
        {
            var change = RegisterInternal(definition, null, false, false);
            if (change is not null)
            {
                changes.Add(change);
            }
        }

        PublishStructure(changes);
    }

    /// <summary>
    /// Blank or null definitions return null. Transient registrations, used by run scopes, are
    /// never published and also return null. Otherwise the Added or Updated change is returned and,
    /// when notify is set, published after the lock is released.
    /// </summary>
    private VariableStructureChange? RegisterInternal(VariableDef definition, VariableBinding? binding,
        bool transient, bool notify)
    {
        if (definition is null || string.IsNullOrWhiteSpace(definition.Path))
        {
            return null;
        }

        // The caller's definition object is modified: a missing Owner is filled from the longest
        // registered prefix, and EnsureId below writes a path-derived Id into it.
        if (string.IsNullOrEmpty(definition.Owner))
        {
            definition.Owner = InferOwnerFromPath(definition.Path) ?? string.Empty;
        }

        VariableStructureChange result;
        lock (_defLock)
        {
            EnsureId(definition);
            // An existing path keeps its slot, Id and live value; in that case the incoming Id is
            // ignored.
            if (_slots.TryGetValue(definition.Path, out var existing))
            {
                result = UpdateExisting(existing, definition);
            }
            else
            {
                var newSlot = CreateSlot(definition, transient);
                // All three indexes are filled together under _defLock.
                _slots[definition.Path] = newSlot;
                _byId[definition.Id] = newSlot;
                AddDisplayIndex(newSlot);
                result = new VariableStructureChange
                {
                    Kind = VariableStructureChangeKind.Added,
                    Path = definition.Path,
                    Def = Clone(definition)
                };
            }

            // A binding with neither a getter nor a setter is ignored, so any existing binding
            // stays in place.
            if (binding is not null && (binding.Getter is not null || binding.Setter is not null) &&
                _slots.TryGetValue(definition.Path, out var bound))
            {
                bound.Binding = binding;
            }
        }

        if (notify && result is not null && !transient)
        {
            PublishStructure([result]);
        }

        return transient ? null : result;
    }

    /// <summary>已存在定义的原子合并。保持身份、注册顺序与实时值，但显示/业务定义必须立即生效。</summary>
    private VariableStructureChange UpdateExisting(Slot slot, VariableDef incoming)
    {
        // Nullable text fields and scale formulas keep their old value when the incoming one is
        // null. Type, Source, Access, IoChannel, Deadband, Kind and Owner always take the incoming
        // value. PollIntervalMs changes only when the new value is positive, and Order only when
        // it is non-negative.
        var old = slot.Def;
        var current = slot.Current;
        var updated = Clone(old);
        updated.DisplayName = incoming.DisplayName ?? old.DisplayName;
        updated.Type = incoming.Type;
        updated.Source = incoming.Source;
        updated.Access = incoming.Access;
        updated.Formula = incoming.Formula ?? old.Formula;
        updated.Unit = incoming.Unit ?? old.Unit;
        updated.ScaleForward = incoming.ScaleForward ?? old.ScaleForward;
        updated.ScaleInverse = incoming.ScaleInverse ?? old.ScaleInverse;
        updated.IoChannel = incoming.IoChannel;
        updated.PollIntervalMs = incoming.PollIntervalMs > 0 ? incoming.PollIntervalMs : old.PollIntervalMs;
        updated.Deadband = incoming.Deadband;
        updated.Remarks = incoming.Remarks ?? old.Remarks;
        updated.Order = incoming.Order >= 0 ? incoming.Order : old.Order;
        updated.Kind = incoming.Kind;
        updated.Owner = incoming.Owner ?? string.Empty;
        // DefaultValue is converted to the incoming type, or set to that type's default when none
        // is given.
        updated.DefaultValue = incoming.DefaultValue is not null
            ? VariableValueConverter.ConvertValue(incoming.Type, incoming.DefaultValue)
            : VariableValueConverter.GetDefaultValue(incoming.Type);
        // The display key is recomputed from the old definition so the old entry is removed before
        // the new name is indexed.
        var oldDisplayPath = CreateDisplayPath(old.Path, old.DisplayName);
        RemoveDisplayIndex(slot, oldDisplayPath);
        slot.Def = updated;
        AddDisplayIndex(slot);
        // The live value is converted to the new type while quality, timestamp and version stay as
        // they were. No version is used up and no edge is published for a definition update.
        var converted = VariableValueConverter.ConvertValue(updated.Type, current.Value);
        slot.Commit(current with
        {
            Id = updated.Id, Path = updated.Path, Value = converted
        });
        return new VariableStructureChange
        {
            Kind = VariableStructureChangeKind.Updated, Path = updated.Path, Def = Clone(updated)
        };
    }

    /// <summary>
    /// A new slot starts as Uninitialized holding the converted default. Because Write also
    /// compares quality, a first Set equal to the default is still Applied: it changes the quality
    /// from Uninitialized to Good.
    /// </summary>
    private Slot CreateSlot(VariableDef definition, bool transient)
    {
        var defaultValue = definition.DefaultValue is not null
            ? VariableValueConverter.ConvertValue(definition.Type, definition.DefaultValue)
            : VariableValueConverter.GetDefaultValue(definition.Type);
        var snapshot = new VariableSnapshot(definition.Id, definition.Path, defaultValue,
            VarQuality.Uninitialized, DateTime.Now, Interlocked.Increment(ref _version));
        // The slot holds a clone, so later changes to the caller's definition object do not reach
        // the store.
        return new Slot(Clone(definition), snapshot) { Transient = transient };
    }

    public void Remove(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        VariableStructureChange? change = null;
        var transient = false;
        lock (_defLock)
        {
            if (!_slots.TryGetValue(path, out var slot))
            {
                return;
            }

            // Remove refuses System variables; RemoveByPrefix takes them only when includeSystem
            // is set.
            if (slot.Def.Kind == VariableKind.System)
            {
                FaultLog?.Invoke("拒绝删除系统变量: " + path);
                return;
            }

            DetachSlot(slot);
            // Transient slots are removed silently; only persistent ones produce a Removed change.
            transient = slot.Transient;
            change = new VariableStructureChange { Kind = VariableStructureChangeKind.Removed, Path = path };
        }

        if (change is not null && !transient)
        {
            PublishStructure([change]);
        }
    }

    public void RemoveByPrefix(string pathPrefix, bool includeSystem = false)
    {
        if (string.IsNullOrWhiteSpace(pathPrefix))
        {
            return;
        }

        // The prefix is matched on whole segments, so removing "Dev" takes "Dev" and "Dev/x" but
        // not the sibling "Dev2/x".
        var prefix = NormalizePrefix(pathPrefix);
        List<VariableStructureChange> changes = [];
        lock (_defLock)
        {
            // System variables are kept unless includeSystem is set. Transient victims are
            // detached but not reported.
            var victims = _slots.Values.Where(s =>
                (s.Def.Path.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                 s.Def.Path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)) &&
                (includeSystem || s.Def.Kind != VariableKind.System)).ToList();
            foreach (var slot in victims)
            {
                DetachSlot(slot);
                if (!slot.Transient)
                {
                    changes.Add(new VariableStructureChange
                    {
                        Kind = VariableStructureChangeKind.Removed, Path = slot.Def.Path
                    });
                }
            }
        }

        PublishStructure(changes);
    }

    /// <summary>
    ///     原子重命名前缀子树：<paramref name="oldPrefix" /> — 含其下所有变量 — 一次性迁移到
    ///     <paramref name="newPrefix" />。 所有受影响变量保持原 Id：已有引用/绑定/标签映射即时恢复。
    ///     冲突时（新前缀下的变量与任一迁移变量同名）整次操作回滚，变量树原封不动。
    /// </summary>
    /// <returns>是否执行了迁移。</returns>
    public bool RenameByPrefix(string oldPrefix, string newPrefix)
    {
        // Both prefixes are trimmed of spaces and slashes. A blank prefix, or two prefixes equal
        // ignoring case, does nothing and returns false.
        var oldNorm = NormalizePrefix(oldPrefix);
        var newNorm = NormalizePrefix(newPrefix);
        if (string.IsNullOrWhiteSpace(oldNorm) || string.IsNullOrWhiteSpace(newNorm) ||
            string.Equals(oldNorm, newNorm, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var oldWithSlash = oldNorm + "/";

        List<VariableStructureChange> changes = [];
        lock (_defLock)
        {
            // Only variables strictly below the old prefix move; a variable whose path equals the
            // prefix itself is not matched.
            var victims = _slots.Values.Where(s => s.Def.Path.StartsWith(oldWithSlash, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (victims.Count == 0)
            {
                return false;
            }

            var oldPaths = victims.Select(s => s.Def.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The new path is the new prefix plus the tail of the old path after the prefix.
            // Example: renaming "Dev" to "Line/Dev" turns "Dev/Axis/Pos" into "Line/Dev" +
            // "/Axis/Pos".
            var moves = victims.Select(s => (Slot: s, NewPath: newNorm + s.Def.Path[oldNorm.Length..])).ToList();
            // A target path that is already taken counts as a conflict unless it belongs to one of
            // the variables being moved. Any conflict returns false before anything is detached.
            if (moves.Any(m => _slots.ContainsKey(m.NewPath) && !oldPaths.Contains(m.NewPath)))
            {
                return false;
            }

            foreach (var move in moves)
            {
                var victim = move.Slot;
                var newPath = move.NewPath;
                // The old slot is detached, so handles bound to it stop accepting writes. The
                // replacement slot carries the cloned definition with the new path, the current
                // snapshot, the binding and the transient flag, but starts with an empty trace and
                // fresh poll health.
                DetachSlot(victim);
                // Each move is reported as a Removed change for the old path followed by an Added
                // change for the new one.
                changes.Add(new VariableStructureChange
                {
                    Kind = VariableStructureChangeKind.Removed, Path = victim.Def.Path
                });
                var newDef = Clone(victim.Def);
                newDef.Path = newPath;
                var moved = new Slot(newDef, victim.Current with
                {
                    Id = newDef.Id, Path = newPath
                })
                {
                    Transient = victim.Transient, Binding = victim.Binding
                };
                _slots[newPath] = moved;
                _byId[newDef.Id] = moved;
                AddDisplayIndex(moved);
                changes.Add(new VariableStructureChange
                {
                    Kind = VariableStructureChangeKind.Added, Path = newPath, Def = Clone(newDef)
                });
            }
        }

        PublishStructure(changes);
        return true;
    }

    /// <summary>按变量宿主批量销毁；用于运行实例 / 策略上下文的标准生命周期收口。</summary>
    public int RemoveByOwner(string owner)
    {
        if (string.IsNullOrEmpty(owner))
        {
            return 0;
        }

        List<VariableStructureChange> changes = [];
        int removed = 0;
        lock (_defLock)
        {
            // The owner comparison is ordinal and case-sensitive, and Kind is not checked. The
            // return value counts transient slots too, though only persistent ones are reported.
            var victims = _slots.Values.Where(s => string.Equals(s.Def.Owner ?? string.Empty, owner, StringComparison.Ordinal)).ToList();
            foreach (var slot in victims)
            {
                DetachSlot(slot);
                removed++;
                if (
                    !slot.Transient)
                {
                    changes.Add(new VariableStructureChange
                    {
                        Kind = VariableStructureChangeKind.Removed, Path = slot.Def.Path
                    });
                }
            }
        }

        PublishStructure(changes);
        return removed;
    }

    /// <summary>登记一个独占路径前缀及其归属插件；跨插件重复登记写入诊断日志（先到先得）。</summary>
    public void RegisterPrefix(string prefix, string owner)
    {
        if (string.IsNullOrWhiteSpace(prefix) || string.IsNullOrWhiteSpace(owner)) return;
        var normalized = NormalizePrefix(prefix);
        if (normalized.Length == 0) return;
        // A repeat registration by the same owner is silent. The comparison is ordinal, so owner
        // names that differ only in case count as different owners.
        _prefixOwners.AddOrUpdate(normalized, owner, (_, existing) =>
        {
            if (!string.Equals(existing, owner, StringComparison.Ordinal))
                FaultLog?.Invoke($"路径前缀冲突: '{normalized}' 已由 '{existing}' 登记，'{owner}' 重复登记被忽略");
            return existing;
        });
    }

    public void ResetTo(IEnumerable<VariableDef> definitions)
    {
        lock (_defLock)
        {
            // Detaching first makes existing handles refuse writes before the indexes are cleared.
            foreach (var slot in _slots.Values)
            {
                slot.Detach();
            }

            _slots.Clear();
            _byId.Clear();
            _byDisplayPath.Clear();
            // Definitions are added without owner inference and without bindings, so all previous
            // bindings are dropped; prefix registrations are kept.
            foreach (var definition in definitions ?? [])
            {
                if (definition is null || string.IsNullOrWhiteSpace(definition.Path))
                {
                    continue;
                }

                EnsureId(definition);
                var slot = CreateSlot(definition, false);
                _slots[definition.Path] = slot;
                _byId[definition.Id] = slot;
                AddDisplayIndex(slot);
            }
        }

        // A single Reset change is published even when the new set of definitions is empty.
        PublishStructure([
            new VariableStructureChange
            {
                Kind = VariableStructureChangeKind.Reset, Path = string.Empty
            }
        ]);
    }

    /// <summary>
    /// Every definition is cloned, so callers get copies they can change freely; the order is the
    /// dictionary's.
    /// </summary>
    public IReadOnlyList<VariableDef> SnapshotDefinitions()
    {
        return _slots.Values.Select(s => Clone(s.Def)).ToList();
    }
    #endregion

    #region 作用域 seam（预留平面，内部扩展点，非 IVariableService 公共契约）

    /// <summary>
    ///     创建一个运行作用域（预留 seam，仅框架内部扩展点使用，插件勿用）。 名称解析顺序：局部 seed 的声明名 ->
    ///     共享成员（全局）。影子约定请见 IVariableScope 类型注释。
    /// </summary>
    public IVariableScope CreateScope(string? runId = null)
    {
        // A blank runId gets a fresh Guid in 32-digit hex form, so each such scope has its own
        // prefix and owner.
        return new VariableScope(this, string.IsNullOrWhiteSpace(runId) ? Guid.NewGuid().ToString("N") : runId);
    }

    /// <summary>
    /// The caller must hold _defLock. Detach waits on the slot's Gate, so a write in progress
    /// finishes first and later writes see the slot as detached.
    /// </summary>
    private void DetachSlot(Slot slot)
    {
        slot.Detach();
        _slots.TryRemove(slot.Def.Path, out _);
        if (slot.Def.Id != Guid.Empty)
        {
            _byId.TryRemove(slot.Def.Id, out _);
        }

        RemoveDisplayIndex(slot, CreateDisplayPath(slot.Def.Path, slot.Def.DisplayName));
    }

    private void PublishStructure(IReadOnlyList<VariableStructureChange>? changes)
    {
        if (changes is null || changes.Count == 0)
        {
            return;
        }

        // With no handlers the structure version is not advanced, so versions count only the
        // change sets actually delivered.
        var handlers = StructureChanged;
        if (handlers is null)
        {
            return;
        }

        var set = new VariableStructureChangeSet
        {
            Version = Interlocked.Increment(ref _structureVersion), Changes = changes
        };
        try
        {
            // Runs on the thread that made the change; every caller in this class reaches it after
            // releasing _defLock.
            handlers(set);
        }
        catch (Exception ex)
        {
            FaultLog?.Invoke("StructureChanged 钩子异常: " + ex.Message);
        }
    }
    #endregion

    #region 诊断接口

    /// <summary>
    /// Unlike Register, a binding with neither a getter nor a setter here clears the existing
    /// binding.
    /// </summary>
    public void Bind(string path, VariableBinding? binding)
    {
        if (string.IsNullOrWhiteSpace(path) || !TryResolveSlot(path, out var slot))
        {
            return;
        }

        slot.Binding = binding is not null && (binding.Getter is not null || binding.Setter is not null)
            ? binding
            : null;
    }

    /// <summary>
    /// Only bindings with a getter and a positive interval are returned. The interval comes from
    /// the binding, not from the definition's PollIntervalMs.
    /// </summary>
    public IReadOnlyList<PollableBinding> GetPollableBindings()
    {
        List<PollableBinding> result = [];
        foreach (var slot in _slots.Values)
        {
            var binding = slot.Binding;
            if (binding?.Getter is not null && binding.PollIntervalMs > 0)
            {
                result.Add(new PollableBinding(slot.Def.Path, binding.Getter, binding.PollIntervalMs));
            }
        }

        return result;
    }

    /// <summary>
    /// Changes only the quality and keeps the value; there is no access check and no setter. An
    /// unchanged quality gives NoChange without a new version; otherwise a new version and an edge
    /// are produced, as for an applied write.
    /// </summary>
    public WriteResult MarkQuality(string path, VarQuality quality, WriteOrigin origin)
    {
        if (!TryResolveSlot(path, out var slot))
        {
            return new WriteResult(WriteVerdict.NotFound, 0);
        }

        VariableEdge edge;
        WriteResult result;
        lock (slot.Gate)
        {
            var old = slot.Current;
            if (old.Quality == quality)
            {
                return Trace(slot, origin, old.Value, WriteVerdict.NoChange, old.Version);
            }

            var version = Interlocked.Increment(ref _version);
            var snapshot = old with
            {
                Quality = quality, Timestamp = DateTime.Now, Version = version
            };
            slot.Commit(snapshot);
            result = Trace(slot, origin, old.Value, WriteVerdict.Applied, version);
            edge = new VariableEdge(slot.Def.Path, snapshot.Value, quality, snapshot.Timestamp, version);
        }

        Publish(edge);
        return result;
    }

    public IReadOnlyList<VariableWriteTrace> GetTrace(string path)
    {
        return TryResolveSlot(path, out var slot) ? slot.SnapshotTrace() : [];
    }

    /// <summary>绑定健康度。</summary>
    public IReadOnlyList<BindingHealth> GetBindingHealth()
    {
        // Lists every bound variable with its poll health fields, which NotePollSuccess and
        // NotePollFailure maintain.
        List<BindingHealth> result = [];
        foreach (var slot in _slots.Values)
        {
            if (slot.Binding is null)
            {
                continue;
            }

            result.Add(new BindingHealth(slot.Def.Path, slot.Binding.Getter is not null,
                slot.Binding.Setter is not null, slot.GetterFailing, slot.LastPollTime, slot.SuppressedFailureCount,
                slot.LastFailureMessage));
        }

        return result;
    }

    public IReadOnlyList<SubscriptionStats> GetSubscriptionStats()
    {
        // Only edge subscriptions are reported; conflated ones have no queue to measure.
        return _edgeSubs.Select(s => s.Stats()).ToList();
    }

    /// <summary>
    /// A success clears the failing state, the last message and the suppression count.
    /// </summary>
    public void NotePollSuccess(string path, DateTime when)
    {
        if (TryResolveSlot(path, out var slot))
        {
            slot.LastPollTime = when;
            slot.GetterFailing = false;
            slot.SuppressedFailureCount = 0;
            slot.LastFailureMessage = null;
        }
    }

    /// <summary>
    /// Returns true when a failure should be reported: the first one after a success, or one with a
    /// new message. Example: the messages timeout, timeout, refused return true, false, true, and
    /// SuppressedFailureCount stays at 1 because a new message does not reset it.
    /// </summary>
    public bool NotePollFailure(string path, DateTime when, string message)
    {
        if (!TryResolveSlot(path, out var slot))
        {
            return false;
        }

        slot.LastPollTime = when;
        var isNewDistinctFailure = !slot.GetterFailing ||
                                   !string.Equals(slot.LastFailureMessage, message, StringComparison.Ordinal);
        if (!isNewDistinctFailure)
        {
            slot.SuppressedFailureCount++;
        }

        slot.GetterFailing = true;
        slot.LastFailureMessage = message;
        return isNewDistinctFailure;
    }
    #endregion

    #region 私有工具

    /// <summary>
    /// The canonical path lookup is lock-free. The display-path fallback takes _defLock because
    /// that index is a plain Dictionary, and when several slots share a display path the first one
    /// indexed wins.
    /// </summary>
    private bool TryResolveSlot(string? path, out Slot slot)
    {
        slot = null!;
        var normalized = VariablePath.Normalize(path);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        if (_slots.TryGetValue(normalized, out var found))
        {
            slot = found;
            return true;
        }

        lock (_defLock)
        {
            if (_byDisplayPath.TryGetValue(normalized, out var matches) && matches.Count > 0)
            {
                slot = matches[0];
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A blank input subscribes to everything, and a trailing slash keeps prefix matching.
    /// Otherwise a name that resolves to a slot, also by display path, is replaced by its canonical
    /// path, because edges carry Def.Path. The match string is fixed here, so a later rename is not
    /// followed.
    /// </summary>
    private string ResolveSubscriptionPath(string? pathOrPrefix)
    {
        var input = pathOrPrefix ?? string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        if (input.EndsWith("/", StringComparison.Ordinal))
        {
            return VariablePath.Normalize(input) + "/";
        }

        return TryResolveSlot(input, out var slot) ? slot.Def.Path : VariablePath.Normalize(input);
    }

    /// <summary>
    /// The scaled result is converted back to the declared type. On any evaluation error the
    /// unscaled value is kept and the error is logged.
    /// </summary>
    private object? ApplyForwardScale(VariableDef def, object? rawValue)
    {
        if (string.IsNullOrWhiteSpace(def.ScaleForward) || !IsNumeric(def.Type) ||
            !TryToDouble(rawValue, out var raw))
        {
            return rawValue;
        }

        try
        {
            return VariableValueConverter.ConvertValue(def.Type, ScaleFormulaEvaluator.EvaluateForward(def.ScaleForward, raw));
        }
        catch (Exception ex)
        {
            FaultLog?.Invoke("变量 " + def.Path + " 正向公式求值失败，使用原始值: " + ex.Message);
            return rawValue;
        }
    }

    /// <summary>
    /// The mirror of ApplyForwardScale on the setter path; on failure the unscaled engineering
    /// value is sent to the setter.
    /// </summary>
    private object? ApplyInverseScale(VariableDef def, object? engValue)
    {
        if (string.IsNullOrWhiteSpace(def.ScaleInverse) || !IsNumeric(def.Type) ||
            !TryToDouble(engValue, out var eng))
        {
            return engValue;
        }

        try
        {
            return VariableValueConverter.ConvertValue(def.Type, ScaleFormulaEvaluator.EvaluateInverse(def.ScaleInverse, eng));
        }
        catch (Exception ex)
        {
            FaultLog?.Invoke("变量 " + def.Path + " 逆向公式求值失败，使用原值下发: " + ex.Message);
            return engValue;
        }
    }

    private static bool IsNumeric(VarType type)
    {
        return type is VarType.Int or VarType.Double or VarType.Decimal;
    }

    /// <summary>
    /// Common numeric types convert directly. Anything else, decimal included, goes through
    /// ToString and double.TryParse with the current culture, so a non-numeric string gives false.
    /// </summary>
    private static bool TryToDouble(object? value, out double result)
    {
        result = 0.0;
        switch (value)
        {
            case null:
                return false;
            case double d:
                result = d;
                return true;
            case float f:
                result = f;
                return true;
            case int i:
                result = i;
                return true;
            case long l:
                result = l;
                return true;
        }

        return double.TryParse(value.ToString(), out result);
    }

    /// <summary>
    /// For numeric types, a value that cannot be read as a double makes the pair unequal, so the
    /// write goes ahead. Other types use object.Equals.
    /// </summary>
    private static bool ValuesEqual(VarType type, object? oldValue, object? newValue)
    {
        if (!IsNumeric(type))
        {
            return Equals(oldValue, newValue);
        }

        return TryToDouble(oldValue, out var o) &&
               TryToDouble(newValue, out var n) && o.Equals(n);
    }

    /// <summary>
    /// Example: " /Dev/Axis/ " becomes "Dev/Axis".
    /// </summary>
    private static string NormalizePrefix(string? prefix)
    {
        return (prefix ?? string.Empty).Trim().Trim('/');
    }

    private string? InferOwnerFromPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || _prefixOwners.IsEmpty)
        {
            return null;
        }

        // Example: if the segments are Dev, Axis and Pos, the keys "Dev/Axis/Pos", "Dev/Axis" and
        // "Dev" are tried in that order.
        var segments = VariablePath.Segments(path);
        if (segments.Length == 0)
        {
            return null;
        }

        // A prefix may hold several segments, so every leading part of the path is looked up,
        // longest first.
        for (var count = segments.Length; count > 0; count--)
        {
            if (_prefixOwners.TryGetValue(string.Join('/', segments, 0, count), out var owner))
            {
                return owner;
            }
        }

        return null;
    }

    /// <summary>
    /// Only fills an empty Id; a supplied Id is kept.
    /// </summary>
    private static void EnsureId(VariableDef definition)
    {
        if (definition.Id == Guid.Empty)
        {
            definition.Id = CreateStableId(definition.Path);
        }
    }

    /// <summary>
    /// The same path in any letter case yields the same Id in every run, because the Id is taken
    /// from a SHA-256 hash of a fixed tag plus the upper-cased normalized path. The first 16 hash
    /// bytes form the Guid after bits in bytes 7 and 8 are forced. A blank path gets a random Guid
    /// instead.
    /// </summary>
    private static Guid CreateStableId(string path)
    {
        var normalized = VariablePath.Normalize(path ?? string.Empty);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return Guid.NewGuid();
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("BRAVANIA.Variable:" + normalized.ToUpperInvariant()));
        var guidBytes = hash.Take(16).ToArray();
        guidBytes[7] = (byte)((guidBytes[7] & 0x0F) | 0x50);
        guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);
        return new Guid(guidBytes);
    }

    /// <summary>
    /// With both a group and a display name, the key is group plus "/" plus the trimmed name. With
    /// only a name, it is the name alone. Without a name, it is the path's leaf.
    /// </summary>
    private static string CreateDisplayPath(string path, string? name)
    {
        var display = name?.Trim() ?? string.Empty;
        var group = VariablePath.ExtractGroupPath(path);
        if (!string.IsNullOrWhiteSpace(group) && !string.IsNullOrWhiteSpace(display))
        {
            return group + "/" + display;
        }

        return !string.IsNullOrWhiteSpace(display) ? display : VariablePath.ExtractLeaf(path);
    }

    /// <summary>
    /// The caller must hold _defLock. Adding the same slot twice has no effect, while different
    /// slots may share one key.
    /// </summary>
    private void AddDisplayIndex(Slot slot)
    {
        var key = CreateDisplayPath(slot.Def.Path, slot.Def.DisplayName);
        if (!_byDisplayPath.TryGetValue(key, out var list))
        {
            list = new List<Slot>(1);
            _byDisplayPath[key] = list;
        }

        if (!list.Contains(slot))
        {
            list.Add(slot);
        }
    }

    /// <summary>
    /// A list that becomes empty is removed, so the index keeps only keys that still have slots.
    /// </summary>
    private void RemoveDisplayIndex(Slot slot, string key)
    {
        if (!_byDisplayPath.TryGetValue(key, out var list))
        {
            return;
        }

        list.Remove(slot);
        if (list.Count == 0)
        {
            _byDisplayPath.Remove(key);
        }
    }

    /// <summary>
    /// A field-by-field copy: DefaultValue is copied by reference, and a null Owner becomes empty.
    /// </summary>
    private static VariableDef Clone(VariableDef source)
    {
        return new VariableDef
        {
            Id = source.Id,
            Path = source.Path,
            DisplayName = source.DisplayName,
            Type = source.Type,
            DefaultValue = source.DefaultValue,
            Source = source.Source,
            Access = source.Access,
            Formula = source.Formula,
            Unit = source.Unit,
            ScaleForward = source.ScaleForward,
            ScaleInverse = source.ScaleInverse,
            IoChannel = source.IoChannel,
            PollIntervalMs = source.PollIntervalMs,
            Deadband = source.Deadband,
            Remarks = source.Remarks,
            Order = source.Order,
            Kind = source.Kind,
            Owner = source.Owner ?? string.Empty
        };
    }
    #endregion

    #region Slot 与订阅

    /// <summary>
    ///     单个变量的独占状态。当前快照使用带版本发布，阅读无需锁；写入的逐变量串行化由
    ///     <see cref="Gate" />
    ///     完成。因此锁之内包含 Setter 执行是刻意设计的：不同变量并发写入，同一变量在 Sink
    ///     回报期间队列等待（微秒级本地写入，读路径始终无锁且可并发）。
    /// </summary>
    private sealed class Slot
    {
        /// <summary>
        /// Serializes writes, detach and trace snapshots for this one variable.
        /// </summary>
        public readonly object Gate = new();
        /// <summary>
        /// Swapped whole by Commit and read through Current without a lock.
        /// </summary>
        private volatile object _snapshot;
        /// <summary>
        /// Set to 1 while the slot is reachable from the store; Detach sets it to 0 once, and it is
        /// never set back.
        /// </summary>
        private int _attached = 1;
        private int _traceCount;
        private int _traceHead;
        private readonly VariableWriteTrace[] _trace = new VariableWriteTrace[TraceCapacity];

        public Slot(VariableDef definition, VariableSnapshot snapshot)
        {
            Def = definition;
            _snapshot = snapshot;
        }

        /// <summary>
        /// Replaced under _defLock by UpdateExisting; readers get whichever instance is current.
        /// </summary>
        public VariableDef Def { get; set; }

        // <remarks>以下挂在同一变量上。各模块使用方式请看文件顶部不变量注释。</remarks>
        public VariableBinding? Binding { get; set; }

        /// <summary>瞬态槽位不进入构建器拓扑与导出（运行实例变量）。</summary>
        public bool Transient { init; get; }

        public bool GetterFailing { get; set; }

        public int SuppressedFailureCount { get; set; }
        public DateTime LastPollTime { get; set; }
        public string? LastFailureMessage { get; set; }
        public VariableSnapshot Current => (VariableSnapshot)_snapshot;
        public bool IsAttached => Volatile.Read(ref _attached) != 0;

        public void Commit(VariableSnapshot snapshot) => _snapshot = snapshot;

        public void Detach()
        {
            lock (Gate)
            {
                Interlocked.Exchange(ref _attached, 0);
            }
        }

        /// <summary>
        /// A circular write in which _traceHead points at the next entry to overwrite. It has no
        /// lock of its own; Trace calls it under Gate.
        /// </summary>
        public void RecordTrace(VariableWriteTrace trace)
        {
            _trace[_traceHead] = trace;
            _traceHead = (_traceHead + 1) % TraceCapacity;
            if (_traceCount < TraceCapacity)
            {
                _traceCount++;
            }
        }

        public IReadOnlyList<VariableWriteTrace> SnapshotTrace()
        {
            lock (Gate)
            {
                var copy = new VariableWriteTrace[_traceCount];
                // The index of the oldest entry. Example: after 35 writes _traceHead is 3 and
                // _traceCount is 32, so start is (3 - 32 + 32) % 32 = 3 and the copy runs from 3
                // to 31, then 0 to 2, oldest first.
                var start = (_traceHead - _traceCount + TraceCapacity) % TraceCapacity;
                for (var i = 0; i < _traceCount; i++)
                {
                    copy[i] = _trace[(start + i) % TraceCapacity];
                }

                return copy;
            }
        }
    }

    /// <summary>订阅匹配规则：末尾为 / 时为前缀匹配，否则精确匹配（大小写不敏感）。</summary>
    private abstract class SubscriptionBase(string match)
    {
        protected readonly string _match = match;

        /// <summary>
        /// An empty match accepts every non-blank path.
        /// </summary>
        public bool Matches(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            if (_match.Length == 0)
            {
                return true;
            }

            return _match.EndsWith("/", StringComparison.Ordinal)
                ? path.StartsWith(_match, StringComparison.OrdinalIgnoreCase)
                : string.Equals(path, _match, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class EdgeSubscription(string match, Action<VariableEdge> callback, int capacity, VariableStore owner)
        : SubscriptionBase(match), IDisposable
    {
        /// <summary>
        /// Writer threads fill this queue and PumpEdges empties it; Enqueue keeps it near capacity.
        /// </summary>
        private readonly ConcurrentQueue<VariableEdge> _queue = new();
        /// <summary>
        /// Counts the edges dropped to make room; Stats reads it atomically.
        /// </summary>
        private long _overflow;
        private volatile bool _disposed;

        public void Enqueue(VariableEdge edge)
        {
            if (_disposed)
            {
                return;
            }

            // 有界队列：超限丢弃最旧项并计数 —— 取证用订阅绝不反压写入线程。
            while (_queue.Count >= capacity && _queue.TryDequeue(out _))
            {
                Interlocked.Increment(ref _overflow);
            }

            _queue.Enqueue(edge);
        }

        /// <summary>
        /// A throwing callback loses only that edge, and draining continues with the next one.
        /// </summary>
        public void Drain(Action<string>? faultLog)
        {
            while (_queue.TryDequeue(out var edge))
            {
                try
                {
                    callback(edge);
                }
                catch (Exception ex)
                {
                    faultLog?.Invoke("边沿订阅回调异常 (变量 " + edge.Path + "): " + ex.Message);
                }
            }
        }

        public SubscriptionStats Stats()
        {
            return new SubscriptionStats(_match, _queue.Count, Interlocked.Read(ref _overflow));
        }

        /// <summary>
        /// After dispose, new edges are ignored and the subscription leaves the store's array, so
        /// edges still queued are never pumped.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            owner.Remove(this);
        }
    }

    private sealed class ConflatedSubscription(string match, Action<VariableBatch> callback, VariableStore owner)
        : SubscriptionBase(match), IDisposable
    {
        /// <summary>
        /// Guards both maps: writers record under it, and Flush takes out the pending set under it.
        /// </summary>
        private readonly object _gate = new();
        private readonly Dictionary<string, VariableEdge> _pending =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The highest version seen per path, kept across flushes so that late, older edges are
        /// rejected.
        /// </summary>
        private readonly Dictionary<string, long> _recordedVersions = new(StringComparer.OrdinalIgnoreCase);

        private volatile bool _disposed;

        /// <summary>
        ///     记录该变量的最新边沿；同一变量在两次合并之间多次写入时只保留最后一次（合并语义即每变量最多通知一次）。
        /// </summary>
        public void Record(VariableEdge edge)
        {
            if (_disposed)
            {
                return;
            }

            lock (_gate)
            {
                // Each variable keeps only its last edge between flushes, keyed
                // case-insensitively. Edges are published outside the slot gate, so two writers
                // can publish out of order; an edge no newer than one already recorded, even in
                // an earlier flush, is dropped.
                if (_recordedVersions.TryGetValue(edge.Path, out var recorded) && recorded >= edge.Version)
                {
                    return;
                }

                _recordedVersions[edge.Path] = edge.Version;
                _pending[edge.Path] = edge;
            }
        }

        /// <summary>
        /// Pending edges are copied and cleared under the lock, and the callback runs after
        /// release, so a slow consumer does not block writers; the order within a batch is the
        /// dictionary's.
        /// </summary>
        public void Flush(VariableStore store, Action<string>? faultLog)
        {
            List<VariableEdge> batch;
            lock (_gate)
            {
                if (_pending.Count == 0)
                {
                    return;
                }

                batch = _pending.Values.ToList();
                _pending.Clear();
            }

            try
            {
                // A throwing callback loses that batch; its edges are not queued again.
                callback(new VariableBatch { Version = store.NextBatchVersion(), Changes = batch });
            }
            catch (Exception ex)
            {
                faultLog?.Invoke("合并订阅回调异常: " + ex.Message);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            owner.Remove(this);
        }
    }
    #endregion

    #region VariableScope (IVariableScope seam) — IVariableScope 类型注释完整描述了影子约定。

    private sealed class VariableScope : IVariableScope
    {
        private readonly VariableStore _store;
        private readonly string _prefix;
        /// <summary>
        /// The declared names seeded into this scope. Only these redirect in Resolve and are copied
        /// by ImportFrom and SnapshotScoped.
        /// </summary>
        private readonly HashSet<string> _seeded = new(StringComparer.OrdinalIgnoreCase);
        private readonly string _runId;
        private bool _disposed;

        public VariableScope(VariableStore store, string runId)
        {
            _store = store;
            _runId = runId;
            Owner = "Run:" + runId;
            // Local variables live under Run/<runId>/ and are owned by Run:<runId>, which Dispose
            // removes with one RemoveByOwner call.
            _prefix = "Run/" + runId + "/";
        }

        public string Owner { get; }

        public string Resolve(string? name)
        {
            // Seeded names map to the local path and anything else passes through unchanged, so a
            // write to an unseeded name goes to the global variable.
            return string.IsNullOrWhiteSpace(name) ? name! : _seeded.Contains(name) ? _prefix + name : name;
        }

        public VariableSnapshot? Get(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // Reads look under the scope prefix first, even for names never seeded here, and then
            // fall back to the global path.
            var local = _store.Get(_prefix + name);
            return local is not null ? local : _store.Get(name);
        }

        public WriteResult Set(string? name, object? value)
        {
            return _store.Set(Resolve(name), value, new WriteOrigin(Owner));
        }

        public IVariableHandle? Bind(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // 局部优先，否则回退到全局解析。
            var trimmed = name.Trim();
            if (_store.TryResolveSlot(_prefix + trimmed, out var local))
            {
                return new VariableHandle(_store, local, new WriteOrigin(Owner));
            }

            return BindGlobal(trimmed);
        }

        public IVariableHandle? BindGlobal(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            // A global handle still writes with this scope's owner as the trace source.
            return _store.TryResolveSlot(path.Trim(), out var slot) ? new VariableHandle(_store, slot, new WriteOrigin(Owner)) : null;
        }

        public void Seed(VariableDef definition, object? initial)
        {
            if (definition is null || string.IsNullOrWhiteSpace(definition.Path))
            {
                return;
            }

            var declared = definition.Path;
            var local = Clone(definition);
            local.Path = _prefix + declared;
            local.Owner = Owner;
            local.Kind = VariableKind.Runtime;
            // Clearing the Id makes EnsureId derive one from the prefixed path, so the local copy
            // never shares the global variable's Id.
            local.Id = Guid.Empty;
            // Registered as transient and without notification, so it appears in no structure
            // change set. Seeding a name that already exists merges into that slot through
            // UpdateExisting.
            _store.RegisterInternal(local, null, true, false);
            _seeded.Add(declared);
            // The initial value goes through Set, so it is converted and access-checked; a
            // ReadOnly declaration leaves the slot at its Uninitialized default.
            _store.Set(local.Path, initial, new WriteOrigin("Seed"));
        }

        public IVariableScope CreateSibling(string? runId = null)
        {
            return _store.CreateScope(runId);
        }

        public void ImportFrom(IVariableScope source)
        {
            // Anything other than another VariableScope is ignored, and so is importing from
            // itself.
            if (source is not VariableScope s || s == this)
            {
                return;
            }

            foreach (var name in s._seeded)
            {
                // The value comes through the source's Get, so it falls back to a global value
                // when the source has no local slot.
                var value = s.Get(name);
                // Names already seeded here only receive the value. New names are seeded with a
                // copy of the source definition, or with a String definition when none is found.
                if (_seeded.Contains(name))
                {
                    _store.Set(_prefix + name, value?.Value, new WriteOrigin(Owner));
                    continue;
                }

                var def = _store.GetDef(s._prefix + name);
                var seedDef = def is null ? new VariableDef { Type = VarType.String } : Clone(def);
                seedDef.Path = name;
                Seed(seedDef, value?.Value);
            }
        }

        public IReadOnlyDictionary<string, object?> SnapshotScoped()
        {
            var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var declared in _seeded)
            {
                // A name whose local slot is gone maps to null.
                result[declared] = _store.Get(_prefix + declared)?.Value;
            }

            return result;
        }

        /// <summary>
        /// Safe to call twice. It removes every variable owned by this scope, the seeded ones
        /// included; since they are transient, no structure change is published.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _store.RemoveByOwner(Owner);
        }
    }

    /// <summary>
    /// Holds the slot itself, so reads and writes skip path resolution. Once that slot is detached,
    /// Set returns NotFound and Snapshot keeps returning the last committed value.
    /// </summary>
    private sealed class VariableHandle(VariableStore store, Slot slot, WriteOrigin origin) : IVariableHandle
    {
        public Guid Id => Snapshot.Id;
        public string Path => Snapshot.Path;
        public VarType Type => slot.Def.Type;
        public VariableSnapshot Snapshot => slot.Current;
        public object? Value => Snapshot.Value;

        public WriteResult Set(object? value)
        {
            // Goes straight to the slot-level Write, so it behaves like Set: access check, quality
            // Good and setter.
            return store.Write(slot, value, VarQuality.Good, origin, false);
        }
    }
    #endregion
}
