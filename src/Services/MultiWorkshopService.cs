/*
 * Coordinates multi-screen confirmation of kitchen items at one production place. An item there in
 * the rule's source status moves to the rule's target status once enough participating screens
 * have confirmed it, or at once when an override screen bumps it. Each bump is recorded as an
 * action with per-item effects, and the actions and per-item states are persisted as JSON through
 * the store, so a bump can be resumed, repeated by operation id, or undone. Every public entry
 * point takes the same lock and calls SynchronizeSettings first. Reconcile then matches stored
 * state against live order revisions before any status change is made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.WebKDS.Extensions;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Requests;
using Brarovo.Front.Api.WebKDS.Infrastructure.Http.Responses;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services.Balancing;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public sealed class MultiWorkshopService
    {
        /// <summary>
        /// Guards all state below; every public method takes this lock before calling
        /// SynchronizeSettings, and no private helper locks on its own.
        /// </summary>
        private readonly object _sync = new object();
        private readonly IMultiWorkshopStore _store;
        private readonly TerminalSettings _settings;
        private readonly IScreenActivityService _activity;
        private readonly IKitchenOperationDispatcher _operations;
        private readonly OrderBalancerService _balancer;
        /// <summary>
        /// Ids of orders whose displayed multi-workshop state changed; filled by nearly every
        /// mutating path and handed out and cleared by DrainChangedOrders.
        /// </summary>
        private readonly HashSet<Guid> _changedOrders = new HashSet<Guid>();
        /// <summary>
        /// Orders seen as missing, closed or deleted by Reconcile; kept only in memory, so it
        /// starts empty after a restart.
        /// </summary>
        private readonly HashSet<Guid> _closedOrders = new HashSet<Guid>();
        private MultiWorkshopState _state;
        /// <summary>
        /// JSON of the last successful save; Save restores _state from it when a write fails.
        /// </summary>
        private string _lastSaved;
        private MultiWorkshopRule _rule;
        /// <summary>
        /// Set when the rule was disabled but the stored state could not be cleared, so the next
        /// enabled sync wipes it instead.
        /// </summary>
        private bool _clearOnEnable;

        /// <summary>
        /// A null balancer means queue assignment is never checked and every entry counts as
        /// assigned to every screen.
        /// </summary>
        public MultiWorkshopService(IMultiWorkshopStore store, TerminalSettings settings, IScreenActivityService activity, IKitchenOperationDispatcher operations, OrderBalancerService balancer = null)
        {
            _store = store;
            _settings = settings;
            _activity = activity;
            _operations = operations;
            _balancer = balancer;
        }

        /// <summary>
        /// Uniform view of either a cooking item or a separate modifier together with its parent
        /// item. Deleted reads as the item's flag for items, and for modifiers as the modifier's or
        /// the parent's flag, because ?? binds looser than ||.
        /// </summary>
        private sealed class Entry
        {
            public IKitchenOrderCookingItem Item;
            public IKitchenOrderModifierItem Modifier;
            public IKitchenOrderCookingItem Parent;
            public bool IsModifier => Modifier != null;
            public Guid Id => Item?.Id ?? Modifier.Id;
            public Guid? KitchenId => Item?.Kitchen?.Id ?? Modifier?.Kitchen?.Id;
            public bool Deleted => Item?.Deleted ?? Modifier.Deleted || Parent.Deleted;
            public KitchenOrderItemProcessingStatus Status => Item?.ProcessingStatus ?? Modifier.ProcessingStatus;
            public WebKitchenStatus WebStatus => Item == null ? MultiWorkshopService.WebStatus(Modifier) : MultiWorkshopService.WebStatus(Item);
        }

        /// <summary>
        /// Overload for callers that do not need to know whether any status effect was recorded.
        /// </summary>
        public bool TryBump(Guid orderId, string screenCode, string kind, Guid? itemId, int? course, Guid? operationId, KitchenOrder cachedOrder, ICredentials credentials)
        {
            bool changed;
            return TryBump(orderId, screenCode, kind, itemId, course, operationId, cachedOrder, credentials, out changed);
        }

        /// <summary>
        /// Applies a bump from one screen to an order, a course, an item or a modifier. It returns
        /// false when the rule is off, the order has no live entry at the rule's production place,
        /// the order is closed, or the bump is delegated. Otherwise it records an action, saves it,
        /// and then executes it. The changed flag is true only when the action has at least one
        /// effect.
        /// </summary>
        public bool TryBump(Guid orderId, string screenCode, string kind, Guid? itemId, int? course, Guid? operationId, KitchenOrder cachedOrder, ICredentials credentials, out bool changed)
        {
            changed = false;
            lock (_sync)
            {
                // False here means the rule is off or unlicensed, so no multi-workshop handling
                // applies.
                if (!SynchronizeSettings()) return false;
                var order = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                if (order == null) return false;
                var entries = Entries(order).ToArray();
                if (!entries.Any(e => e.KitchenId == _rule.ProductionPlace && !e.Deleted)) return false;
                var screen = _settings.Data.Screens.FirstOrDefault(s => s.Code == screenCode);
                if (screen == null || !_activity.IsScreenActive(screenCode))
                    throw new MultiWorkshopException("MULTI_WORKSHOP_SCREEN_INACTIVE");
                // A screen configured with order status predicates takes part only in whole-order
                // bumps.
                if (screen.HasOrderStatusPredicates && kind != "order") return false;
                // Recover mode finishes any transition left pending before the new bump is
                // evaluated.
                Reconcile(order, orderId, true);
                if (_closedOrders.Contains(orderId)) return false;
                // Identifies what was bumped, for example "course//2" for course 2 or "item/<id>/"
                // for an item with no course, so a repeated request finds the same open action.
                var requestKey = $"{kind}/{itemId}/{course}";
                // With an operation id this is idempotent lookup of that exact action. Without
                // one, it is the newest action for the same order, screen and request key that is
                // still open.
                var action = operationId.HasValue ? _state.Actions.FirstOrDefault(a => a.Id == operationId.Value) : _state.Actions.LastOrDefault(a => a.OrderId == orderId && a.ScreenCode == screenCode && a.RequestKey == requestKey && !a.Completed && !a.Undone && !a.Delegated);
                if (action != null)
                {
                    if (action.OrderId != orderId || action.ScreenCode != screenCode || action.RequestKey != requestKey) throw new MultiWorkshopException("MULTI_WORKSHOP_OPERATION_MISMATCH");
                    if (action.Delegated) return false;
                    // A completed or undone action is reported as success again without re-running
                    // it.
                    if (action.Undone || action.Completed) return true;
                    changed = true;
                    ResumeAction(order, action, credentials);
                    return true;
                }
                // Selects non-deleted, not-yet-served entries that the bump targets. For "item" a
                // separate modifier also matches through its parent's id, and for "modifier" a
                // modifier matches by its own id or its BaseOrderModifierId.
                var matching = entries.Where(e => !e.Deleted && e.Status != KitchenOrderItemProcessingStatus.Served && (kind == "order" || kind == "course" && (int)(e.Item ?? e.Parent).Course == course || kind == "item" && (e.Item?.Id == itemId || e.Parent?.Id == itemId) || kind == "modifier" && ((e.Modifier?.Id == itemId) || e.Modifier?.BaseOrderModifierId == itemId))).ToArray();
                // When this screen's own predicate already bumps a rule entry from source to
                // target, the bump is recorded as delegated with its intended transitions and
                // false is returned without changing any status. Reconcile later uses these
                // effects to recognise the resulting status change.
                if (matching.Any(e => e.KitchenId == _rule.ProductionPlace && e.WebStatus == _rule.SourceStatus && screen.MainItemPredicates?.Any(p => p.ProductionPlace == e.KitchenId && p.ShowStatus == _rule.SourceStatus && p.BumpToStatus == _rule.TargetStatus) == true))
                {
                    var delegated = new MultiWorkshopActionRecord { Id = operationId ?? Guid.NewGuid(), OrderId = orderId, ScreenCode = screenCode, RequestKey = requestKey, Delegated = true };
                    foreach (var entry in matching)
                    {
                        var predicate = screen.MainItemPredicates?.FirstOrDefault(p => p.ProductionPlace == entry.KitchenId && p.ShowStatus == entry.WebStatus);
                        if (predicate?.BumpToStatus.HasValue == true) delegated.Effects.Add(new MultiWorkshopEffect { ItemId = entry.Id, IsModifier = entry.IsModifier, FromStatus = entry.Status, ToStatus = predicate.BumpToStatus.Value.MapToProcessingStatus() });
                    }
                    _state.Actions.Add(delegated);
                    Save();
                    return false;
                }
                // A rule entry in source status that the balancer did not assign to one of this
                // screen's queues makes a single-position bump fail.
                if (kind == "item" || kind == "modifier")
                    if (matching.Any(e => e.KitchenId == _rule.ProductionPlace && e.WebStatus == _rule.SourceStatus && !IsAssignedToScreen(orderId, e, screen)))
                        throw new MultiWorkshopException("MULTI_WORKSHOP_POSITION_UNAVAILABLE");
                // A single-position bump must hit at least one entry that this screen can
                // currently see.
                if (kind == "item" || kind == "modifier")
                    if (!matching.Any(e => IsAvailableOnScreen(orderId, e, screenCode, cachedOrder)))
                        throw new MultiWorkshopException("MULTI_WORKSHOP_POSITION_UNAVAILABLE");
                // The action is added before its effects are built, and Save follows later, so the
                // record survives even if execution fails part-way.
                action = new MultiWorkshopActionRecord { Id = operationId ?? Guid.NewGuid(), OrderId = orderId, ScreenCode = screenCode, RequestKey = requestKey };
                _state.Actions.Add(action);
                foreach (var entry in matching)
                {
                    var predicate = screen.MainItemPredicates?.FirstOrDefault(p => p.ProductionPlace == entry.KitchenId && p.ShowStatus == entry.WebStatus);
                    if (predicate?.BumpToStatus == null) continue;
                    var target = predicate.BumpToStatus.Value.MapToProcessingStatus();
                    // Entries outside this screen's balancer queues are skipped silently in
                    // multi-entry bumps.
                    if (!IsAssignedToScreen(orderId, entry, screen)) continue;
                    // Order and course bumps, modifiers and rule entries must also be visible on
                    // this screen; other entries matched by an item bump are not checked.
                    if ((kind == "order" || kind == "course" || entry.IsModifier || entry.KitchenId == _rule.ProductionPlace && entry.WebStatus == _rule.SourceStatus) && !IsAvailableOnScreen(orderId, entry, screenCode, cachedOrder)) continue;
                    var key = Key(orderId, entry.Id, entry.IsModifier);
                    if (entry.KitchenId == _rule.ProductionPlace && entry.WebStatus == _rule.SourceStatus && predicate.BumpToStatus == _rule.TargetStatus)
                    {
                        // A missing or invalidated state starts fresh, expecting the entry's
                        // current status and remembering the order revision it was seen at.
                        if (!_state.Items.TryGetValue(key, out var multiWorkshopItem) || multiWorkshopItem.Invalidated)
                        {
                            multiWorkshopItem = new MultiWorkshopItemState { OrderId = orderId, ItemId = entry.Id, IsModifier = entry.IsModifier, ExpectedStatus = entry.Status, LastObservedRevision = order.Revision };
                            _state.Items[key] = multiWorkshopItem;
                        }
                        // An override screen claims the item once, and a second override bump adds
                        // no effect. A normal screen adds one confirmation, and a repeat from the
                        // same screen adds no effect because the set add fails.
                        if (screen.MultiWorkshopOverride)
                        {
                            if (multiWorkshopItem.OverrideScreen != null) continue;
                            multiWorkshopItem.OverrideScreen = screenCode;
                        }
                        else if (!multiWorkshopItem.Screens.Add(screenCode)) continue;
                        // Keyed effects carry the state's generation so ResumeAction and TryUndo
                        // can reject a state that has since been replaced.
                        action.Effects.Add(new MultiWorkshopEffect { ItemKey = key, Generation = multiWorkshopItem.Generation, ItemId = entry.Id, IsModifier = entry.IsModifier, Confirmation = !screen.MultiWorkshopOverride, Override = screen.MultiWorkshopOverride, FromStatus = entry.Status, ToStatus = target });
                    }
                    else action.Effects.Add(new MultiWorkshopEffect { ItemId = entry.Id, IsModifier = entry.IsModifier, FromStatus = entry.Status, ToStatus = target });
                }
                // A separate modifier bump also starts an idle, unstarted parent first, unless
                // that parent is itself a rule item whose rule already goes from Idle to
                // Processing1.
                if (kind == "modifier" && action.Effects.Count > 0)
                {
                    var item = matching.FirstOrDefault()?.Parent;
                    if (item != null && !item.IsCookingStarted && item.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle && (item.Kitchen?.Id != _rule.ProductionPlace || SourceStatus != KitchenOrderItemProcessingStatus.Idle || TargetStatus != KitchenOrderItemProcessingStatus.Processing1))
                        action.Effects.Insert(0, new MultiWorkshopEffect { ItemId = item.Id, FromStatus = item.ProcessingStatus, ToStatus = KitchenOrderItemProcessingStatus.Processing1 });
                }
                // Saved before executing, so an interrupted execution is picked up by
                // RecoverActions on a later Refresh or ReconcileOrders.
                Save();
                changed = action.Effects.Count > 0;
                ResumeAction(order, action, credentials);
                _changedOrders.Add(orderId);
                return true;
            }
        }

        /// <summary>
        /// Balancer check: true when balancing is off, when the screen maps to no known queue code,
        /// or when the item has no assigned queues. Otherwise the assigned and required codes must
        /// share at least one code. Modifiers use their parent's assignment.
        /// </summary>
        private bool IsAssignedToScreen(Guid orderId, Entry entry, KdsScreenDto screen)
        {
            if (_balancer == null || !_balancer.IsEnabled) return true;
            var lookup = _settings.Data.BuildQueueCodeLookup();
            var required = new HashSet<string>((screen.QueuesGuids ?? new List<Guid>()).Where(lookup.ContainsKey).Select(id => lookup[id]), StringComparer.Ordinal);
            if (required.Count == 0) return true;
            var assigned = _balancer.GetAssignedQueueCodes(orderId, (entry.Item ?? entry.Parent).Id);
            return assigned == null || assigned.Count == 0 || assigned.Overlaps(required);
        }

        /// <summary>
        /// True when there is no cached order, or when the cached order still lists the entry (a
        /// modifier by its id or its source modifier id, an item only if not read-only).
        /// </summary>
        private bool IsAvailableOnScreen(Guid orderId, Entry entry, string screenCode, KitchenOrder cachedOrder)
        {
            if (cachedOrder == null || cachedOrder.Items?.Any(i => entry.IsModifier ? i.Modifiers?.Any(m => m.Id == entry.Id || m.SourceModifierItem?.Id == entry.Id) == true : i.Id == entry.Id && !i.IsReadOnly) == true) return true;
            // Fallback for a rule item this screen has already confirmed. Project drops such items
            // from the screen's view when KeepVisibleAfterBump is off, yet they stay bumpable
            // here.
            return entry.KitchenId == _rule.ProductionPlace && entry.WebStatus == _rule.SourceStatus && _state.Items.TryGetValue(Key(orderId, entry.Id, entry.IsModifier), out var item) && !item.Invalidated && item.Screens.Contains(screenCode);
        }

        /// <summary>
        /// Executes an action's effects in order, re-reading the order before each one because
        /// earlier changes alter it. Effects already at their target are skipped, so a resumed
        /// action only performs what is left.
        /// </summary>
        private void ResumeAction(IKitchenOrder order, MultiWorkshopActionRecord action, ICredentials credentials)
        {
            foreach (var effect in action.Effects)
            {
                order = PluginContext.Operations.TryGetKitchenOrderById(action.OrderId) ?? order;
                var entry = Entries(order).FirstOrDefault(e => e.Id == effect.ItemId && e.IsModifier == effect.IsModifier);
                if (entry == null || entry.Deleted) throw new MultiWorkshopException("MULTI_WORKSHOP_STALE_ACTION");
                if (effect.ItemKey != null)
                {
                    if (!_state.Items.TryGetValue(effect.ItemKey, out var item) || item.Generation != effect.Generation || item.Invalidated) throw new MultiWorkshopException("MULTI_WORKSHOP_STALE_ACTION");
                    // A keyed effect changes status only once the item is not yet closed and
                    // either has an override or has reached the required confirmations. For
                    // example, with Confirmations = 2 the first screen's action completes without
                    // a status change, and the second one moves the item to target.
                    if (!item.Closed && (item.OverrideScreen != null || item.Screens.Count >= _rule.Confirmations)) Transition(order, entry, item, TargetStatus, credentials);
                }
                else if (entry.Status != effect.ToStatus)
                {
                    // The entry must still be at its recorded FromStatus, or already beyond
                    // ToStatus because it is a modifier that moved together with its parent in
                    // this same action.
                    if (entry.Status != effect.FromStatus && !(entry.Status > effect.ToStatus && IsCascadedWithParent(entry, action))) throw new MultiWorkshopException("MULTI_WORKSHOP_STALE_ACTION");
                    if (!ChangeStatus(order, entry, effect.ToStatus, credentials)) throw new MultiWorkshopException("MULTI_WORKSHOP_STATUS_CONFLICT");
                    // A plain change to an entry that also has multi-workshop state invalidates
                    // that state. Actions that confirmed it switch to ordinary undo, and ToStatus
                    // is recorded as this service's own status so Reconcile does not treat it as
                    // external.
                    if (_state.Items.TryGetValue(Key(order.Id, entry.Id, entry.IsModifier), out var old))
                    {
                        old.ExpectedStatus = effect.ToStatus; old.Invalidated = true; old.OwnStatuses.Add(effect.ToStatus);
                        var oldKey = Key(order.Id, entry.Id, entry.IsModifier);
                        foreach (var old_action in _state.Actions.Where(a => a.OrderId == order.Id && a.Effects.Any(e => e.ItemKey == oldKey && e.Generation == old.Generation))) old_action.UseOrdinaryUndo = true;
                    }
                }
            }
            action.Completed = true;
            Save();
        }

        /// <summary>
        /// A modifier counts as cascaded when it shares its parent's status and the same action
        /// also changes that parent item.
        /// </summary>
        private static bool IsCascadedWithParent(Entry entry, MultiWorkshopActionRecord action) => entry.IsModifier && entry.Status == entry.Parent.ProcessingStatus && action.Effects.Any(e => !e.IsModifier && e.ItemId == entry.Parent.Id);

        /// <summary>
        /// True for a modifier's keyed effect whose state is gone, replaced or invalidated while
        /// the modifier has moved past source together with its parent; TryUndo then falls back to
        /// ordinary undo.
        /// </summary>
        private bool IsResetByParentCascade(MultiWorkshopEffect effect, MultiWorkshopActionRecord action, Entry[] entries)
        {
            if (effect.ItemKey == null || !effect.IsModifier || _state.Items.TryGetValue(effect.ItemKey, out var item) && item.Generation == effect.Generation && !item.Invalidated) return false;
            var current = entries.FirstOrDefault(e => e.IsModifier && e.Id == effect.ItemId);
            return current != null && !current.Deleted && current.Status > SourceStatus && IsCascadedWithParent(current, action);
        }

        private Guid[] TrackedOrderIds() => _state.Items.Values.Select(i => i.OrderId).Concat(_state.Actions.Select(a => a.OrderId)).Distinct().ToArray();

        /// <summary>
        /// Resumes open actions whose keyed states are all still valid, with no credentials. A
        /// stale action is switched to ordinary undo; any other failure propagates to the caller.
        /// </summary>
        private void RecoverActions()
        {
            foreach (var action in _state.Actions.Where(a => !a.Completed && !a.Undone && !a.UndoPending && !a.Delegated && !a.UseOrdinaryUndo).ToArray())
            {
                var order = PluginContext.Operations.TryGetKitchenOrderById(action.OrderId);
                if (order != null && !action.Effects.Any(e => e.ItemKey != null && (!_state.Items.TryGetValue(e.ItemKey, out var item) || item.Generation != e.Generation || item.Invalidated)))
                {
                    // An action that can no longer be resumed falls back to ordinary undo.
                    try { ResumeAction(order, action, null); }
                    catch (MultiWorkshopException e) when (e.Message == "MULTI_WORKSHOP_STALE_ACTION") { action.UseOrdinaryUndo = true; Save(); }
                    _changedOrders.Add(action.OrderId);
                }
            }
            // Undos that had begun but not finished are retried; they are re-validated from
            // scratch and may accept entries still at FromStatus.
            foreach (var action in _state.Actions.Where(a => a.UndoPending && !a.Undone).ToArray())
                TryUndo(new UndoRequest { OrderId = action.OrderId, ScreenCode = action.ScreenCode, OperationId = action.Id }, null, out _);
        }

        /// <summary>
        /// Reverses one recorded action. False means the caller should fall back to its ordinary
        /// undo: the rule is off, there is no action, or the action is delegated or marked for
        /// ordinary undo. Every effect is validated before anything changes, and the confirmation
        /// is withdrawn and saved before statuses are reverted.
        /// </summary>
        public bool TryUndo(UndoRequest request, ICredentials credentials, out UndoResponse response)
        {
            response = null;
            lock (_sync)
            {
                if (!SynchronizeSettings()) return false;
                var action = request.OperationId.HasValue ? _state.Actions.FirstOrDefault(a => a.Id == request.OperationId.Value) : _state.Actions.LastOrDefault(a => a.OrderId == request.OrderId && a.ScreenCode == request.ScreenCode && !a.Undone);
                var order = PluginContext.Operations.TryGetKitchenOrderById(request.OrderId);
                if (action == null)
                {
                    // Without a matching action, an order that still has rule entries at or below
                    // target status is reported as stale rather than declined.
                    if (order != null && Entries(order).Any(e => e.KitchenId == _rule.ProductionPlace && e.Status <= TargetStatus)) throw new MultiWorkshopException("MULTI_WORKSHOP_STALE_ACTION");
                    return false;
                }
                if (action.OrderId != request.OrderId || action.ScreenCode != request.ScreenCode) throw new MultiWorkshopException("MULTI_WORKSHOP_OPERATION_MISMATCH");
                if (order != null) Reconcile(order, order.Id, false);
                // Checked after Reconcile because Reconcile can itself mark the action for
                // ordinary undo.
                if (action.Delegated || action.UseOrdinaryUndo) return false;
                // Undo is idempotent: an already undone action reports success again.
                if (action.Undone) { response = new UndoResponse { OrderId = request.OrderId, Success = true }; return true; }
                if (order == null) throw new MultiWorkshopException("MULTI_WORKSHOP_STALE_ACTION");
                var entries = Entries(order).ToArray();
                // A confirmed item that has moved past target cannot be pulled back by this path.
                if (action.Effects.Any(e => e.ItemKey != null && entries.Any(entry => entry.Id == e.ItemId && entry.IsModifier == e.IsModifier && entry.Status > TargetStatus))) { action.UseOrdinaryUndo = true; Save(); return false; }
                if (action.Effects.Any(e => IsResetByParentCascade(e, action, entries))) { action.UseOrdinaryUndo = true; Save(); return false; }
                foreach (var effect in action.Effects)
                {
                    var entry = entries.FirstOrDefault(e => e.Id == effect.ItemId && e.IsModifier == effect.IsModifier);
                    if (entry == null || entry.Deleted) throw new MultiWorkshopException("MULTI_WORKSHOP_STALE_ACTION");
                    if (effect.ItemKey != null)
                    {
                        if (!_state.Items.TryGetValue(effect.ItemKey, out var item) || item.Generation != effect.Generation || item.Invalidated || entry.Status != SourceStatus && entry.Status != TargetStatus) throw new MultiWorkshopException("MULTI_WORKSHOP_STALE_ACTION");
                    }
                    else if (entry.Status != effect.ToStatus && (!action.UndoPending || entry.Status != effect.FromStatus)) throw new MultiWorkshopException("MULTI_WORKSHOP_STALE_ACTION");
                }
                // Write-ahead marker: once saved, a crash mid-revert is finished by
                // RecoverActions, and the validation above then accepts entries already back at
                // FromStatus.
                action.UndoPending = true;
                foreach (var effect in action.Effects.Where(e => e.ItemKey != null))
                {
                    var item = _state.Items[effect.ItemKey];
                    if (effect.Confirmation) item.Screens.Remove(request.ScreenCode);
                    if (effect.Override && item.OverrideScreen == request.ScreenCode) item.OverrideScreen = null;
                }
                Save();
                // A keyed item returns to source only if the remaining confirmations fall below
                // the threshold. For example, with Confirmations = 2 and screens {A, B}, undo from
                // A leaves {B}, count 1, so the item goes back to source.
                foreach (var effect in action.Effects)
                {
                    order = PluginContext.Operations.TryGetKitchenOrderById(request.OrderId) ?? order;
                    var entry = Entries(order).First(e => e.Id == effect.ItemId && e.IsModifier == effect.IsModifier);
                    if (effect.ItemKey != null)
                    {
                        var item = _state.Items[effect.ItemKey];
                        // Another screen's override or remaining confirmations keep the item at
                        // target after this screen withdraws.
                        var status = item.OverrideScreen != null || item.Screens.Count >= _rule.Confirmations ? TargetStatus : SourceStatus;
                        if (entry.Status != status) Transition(order, entry, item, status, credentials);
                        else { item.ExpectedStatus = status; item.PendingStatus = null; item.Closed = status == TargetStatus; }
                    }
                    else if (entry.Status != effect.FromStatus && !ChangeStatus(order, entry, effect.FromStatus, credentials))
                        throw new MultiWorkshopException("MULTI_WORKSHOP_STATUS_CONFLICT");
                }
                action.Undone = true; action.UndoPending = false; _changedOrders.Add(order.Id); Save();
                response = new UndoResponse { OrderId = request.OrderId, Success = true };
                return true;
            }
        }

        /// <summary>
        /// Marks a delegated or ordinary-undo action as undone after the caller's own undo, so it
        /// is not picked up again; other actions are left untouched.
        /// </summary>
        public void CompleteDelegatedUndo(UndoRequest request)
        {
            lock (_sync)
            {
                if (!SynchronizeSettings()) return;
                var action = request.OperationId.HasValue ? _state.Actions.FirstOrDefault(a => a.Id == request.OperationId.Value) : _state.Actions.LastOrDefault(a => a.OrderId == request.OrderId && a.ScreenCode == request.ScreenCode && !a.Undone);
                if (action == null || !action.Delegated && !action.UseOrdinaryUndo) return;
                action.Undone = true;
                Save();
            }
        }
        /// <summary>
        /// Builds the state dictionary key as order id and entry id in 32-digit "N" format, split
        /// by "i" or "m" so an item and a modifier with the same id never collide.
        /// </summary>
        private static string Key(Guid orderId, Guid itemId, bool modifier) => $"{orderId:N}/{(modifier ? "m" : "i")}/{itemId:N}";

        /// <summary>
        /// Loads once per service lifetime. An empty stored value starts a fresh state. Any failure
        /// leaves _state null so the next call tries again, and it surfaces as
        /// MULTI_WORKSHOP_STORAGE_UNAVAILABLE.
        /// </summary>
        private void Load()
        {
            if (_state != null) return;
            try
            {
                _lastSaved = _store.LoadMultiWorkshopState();
                _state = string.IsNullOrEmpty(_lastSaved) ? new MultiWorkshopState() : JsonConvert.DeserializeObject<MultiWorkshopState>(_lastSaved);
                if (_state == null || _state.Items == null || _state.Actions == null) throw new InvalidOperationException("Invalid multi-workshop state");
            }
            catch (Exception e) { _state = null; throw new MultiWorkshopException("MULTI_WORKSHOP_STORAGE_UNAVAILABLE", e); }
        }

        /// <summary>
        /// On a failed write, _state is rebuilt from the last saved JSON, discarding every
        /// in-memory change since then. Objects the current call still holds no longer belong to
        /// _state, and the exception aborts that call.
        /// </summary>
        private void Save()
        {
            try { var json = JsonConvert.SerializeObject(_state); _store.SaveMultiWorkshopState(json); _lastSaved = json; }
            catch (Exception e) { _state = string.IsNullOrEmpty(_lastSaved) ? new MultiWorkshopState() : JsonConvert.DeserializeObject<MultiWorkshopState>(_lastSaved); throw new MultiWorkshopException("MULTI_WORKSHOP_STORAGE_UNAVAILABLE", e); }
        }
        /// <summary>
        /// Rebuilds the rule from current settings and aligns stored state with it. Returns false
        /// when the rule is missing or unlicensed; otherwise _rule is set and the stored state
        /// matches the rule's boundary.
        /// </summary>
        private bool SynchronizeSettings()
        {
            var rule = MultiWorkshopRule.FromSettings(_settings.Data);
            if (rule != null)
            {
                // A failed license check is treated as disabled and only logged.
                try { if (!PluginContext.Licensing.IsEnabled(21130901)) rule = null; }
                catch (Exception e) { PluginContext.Log.Warn("[MultiWorkshop] License check failed: " + e.Message); rule = null; }
            }
            if (rule == null)
            {
                _rule = null;
                // State written under an enabled rule, which has a Boundary, is wiped when the
                // rule turns off. If storage fails, the wipe is deferred to the next enable
                // through _clearOnEnable.
                try { Load(); if (_state.Boundary != null) { foreach (var item in _state.Items.Values) _changedOrders.Add(item.OrderId); _state = new MultiWorkshopState(); Save(); } }
                catch (MultiWorkshopException e) { _clearOnEnable = true; PluginContext.Log.Warn("[MultiWorkshop] Could not clear disabled state: " + e.Message); }
                return false;
            }
            Load();
            // A changed boundary resets all item states and actions, and every previously tracked
            // order is reported as changed.
            if (_clearOnEnable || _state.Boundary != rule.Boundary)
            {
                foreach (var item in _state.Items.Values) _changedOrders.Add(item.OrderId);
                _state = new MultiWorkshopState { Boundary = rule.Boundary }; Save(); _clearOnEnable = false;
            }
            _rule = rule;
            // Confirmations from screens that no longer participate are dropped. For example,
            // Screens {A, B} with B removed becomes {A} and may fall below the threshold again.
            var participants = new HashSet<string>((_settings.Data.Screens ?? new List<KdsScreenDto>()).Where(rule.Participates).Select(s => s.Code), StringComparer.Ordinal);
            var changed = false;
            foreach (var item in _state.Items.Values)
                if (item.Screens.RemoveWhere(code => !participants.Contains(code)) > 0) { changed = true; _changedOrders.Add(item.OrderId); }
            if (changed) Save();
            return true;
        }

        /// <summary>
        /// Returns the accumulated changed order ids and clears them, so each id is returned once
        /// per change batch.
        /// </summary>
        public IReadOnlyList<Guid> DrainChangedOrders() { lock (_sync) { var result = _changedOrders.ToArray(); _changedOrders.Clear(); return result; } }

        /// <summary>
        /// Full pass over every tracked order in recover mode, then resumes interrupted actions and
        /// pending undos.
        /// </summary>
        public void Refresh()
        {
            lock (_sync)
            {
                if (!SynchronizeSettings()) return;
                foreach (var id in TrackedOrderIds()) Reconcile(PluginContext.Operations.TryGetKitchenOrderById(id), id, true);
                RecoverActions();
            }
        }

        /// <summary>
        /// Event-driven path: a removed order drops its state, and any other event reconciles
        /// without recovery, so only new revisions are examined.
        /// </summary>
        public void Observe(IKitchenOrder order, EntityEventType eventType)
        {
            if (order == null) return;
            lock (_sync)
            {
                if (!SynchronizeSettings()) return;
                if (eventType == EntityEventType.Removed) RemoveOrder(order.Id);
                else Reconcile(order, order.Id, false);
            }
        }
        /// <summary>
        /// Treats the given orders as the complete live set: closed marks for absent orders are
        /// forgotten, and tracked orders missing from the set reconcile as null and are removed.
        /// </summary>
        public void ReconcileOrders(IEnumerable<IKitchenOrder> orders)
        {
            lock (_sync)
            {
                if (!SynchronizeSettings()) return;
                var byId = orders.ToDictionary(o => o.Id);
                // Only ids present in this batch keep their closed mark; absent ones are
                // forgotten.
                _closedOrders.RemoveWhere(id => !byId.ContainsKey(id));
                foreach (var id in TrackedOrderIds().Union(byId.Keys).ToArray()) { byId.TryGetValue(id, out var order); Reconcile(order, id, true); }
                RecoverActions();
            }
        }
        /// <summary>
        /// Returns before saving when nothing is tracked for the order, so repeated removals do not
        /// write storage.
        /// </summary>
        private void RemoveOrder(Guid id)
        {
            if (!_state.Items.Values.Any(i => i.OrderId == id) && !_state.Actions.Any(a => a.OrderId == id)) return;
            foreach (var key in _state.Items.Where(p => p.Value.OrderId == id).Select(p => p.Key).ToArray()) _state.Items.Remove(key);
            _state.Actions.RemoveAll(a => a.OrderId == id); _changedOrders.Add(id); Save();
        }

        /// <summary>
        /// Matches each stored item state of one order against the live entries. States whose entry
        /// vanished, was deleted, moved to another place or changed status externally are dropped.
        /// In recover mode a pending or due transition is also completed.
        /// </summary>
        private void Reconcile(IKitchenOrder order, Guid id, bool recover)
        {
            var baseOrder = order == null ? null : PluginContext.Operations.TryGetOrderById(order.BaseOrderId);
            // A missing order, or one whose base order is closed or deleted, loses all its state
            // and is remembered as closed.
            if (order == null || baseOrder?.Status == OrderStatus.Closed || baseOrder?.Status == OrderStatus.Deleted) { _closedOrders.Add(id); RemoveOrder(id); return; }
            _closedOrders.Remove(id);
            var entries = Entries(order).ToDictionary(e => Key(id, e.Id, e.IsModifier));
            var changed = false;
            foreach (var pair in _state.Items.Where(p => p.Value.OrderId == id).ToArray())
            {
                var item = pair.Value;
                // Older revisions are ignored. Without recover, the already-seen revision is
                // skipped too, so repeated events for one revision are cheap.
                if (order.Revision < item.LastObservedRevision) continue;
                if (!recover && order.Revision == item.LastObservedRevision) continue;
                if (!entries.TryGetValue(pair.Key, out var entry) || entry.Deleted || entry.KitchenId != _rule.ProductionPlace) { _state.Items.Remove(pair.Key); changed = true; continue; }
                item.LastObservedRevision = order.Revision;
                // OwnStatuses lists statuses this service set itself; finding the current status
                // there means the change is its own echo, not an outside edit.
                var index = item.OwnStatuses.IndexOf(entry.Status);
                // An own status that is no longer expected is consumed up to that point and
                // otherwise ignored instead of being treated as external.
                if (entry.Status != item.ExpectedStatus && index >= 0 && !recover) { item.OwnStatuses.RemoveRange(0, index + 1); changed = true; continue; }
                if (!recover && index >= 0 && entry.Status == item.ExpectedStatus) { item.OwnStatuses.RemoveRange(0, index + 1); changed = true; }
                // A transition left pending is committed once the entry shows the pending status.
                if (item.PendingStatus.HasValue && entry.Status == item.PendingStatus.Value) { item.ExpectedStatus = entry.Status; item.Closed = entry.Status == TargetStatus; item.PendingStatus = null; changed = true; }
                else if (entry.Status != item.ExpectedStatus)
                {
                    // An unexpected status on a closed item that a delegated action explains
                    // switches that item's confirming actions to ordinary undo before the state is
                    // dropped.
                    if (item.Closed && _state.Actions.Any(a => a.OrderId == id && a.Delegated && a.Effects.Any(e => e.ItemId == entry.Id && e.IsModifier == entry.IsModifier && e.FromStatus == item.ExpectedStatus && e.ToStatus == entry.Status)))
                        foreach (var action in _state.Actions.Where(a => a.OrderId == id && a.Effects.Any(e => e.ItemKey == pair.Key && e.Generation == item.Generation))) action.UseOrdinaryUndo = true;
                    _state.Items.Remove(pair.Key); changed = true; continue;
                }
                // Recovery completes a saved PendingStatus, or moves to target an item that met
                // its threshold but was never closed.
                if (recover && !item.Invalidated)
                {
                    var status = item.OverrideScreen != null || item.Screens.Count >= _rule.Confirmations ? TargetStatus : SourceStatus;
                    if (item.PendingStatus.HasValue || !item.Closed && status == TargetStatus) Transition(order, entry, item, item.PendingStatus ?? status, null);
                }
            }
            if (changed) { _changedOrders.Add(id); Save(); }
        }
        private KitchenOrderItemProcessingStatus SourceStatus => _rule.SourceStatus.MapToProcessingStatus();
        private KitchenOrderItemProcessingStatus TargetStatus => _rule.TargetStatus.MapToProcessingStatus();

        /// <summary>
        /// Changes one rule entry's status with write-ahead bookkeeping. PendingStatus and the own
        /// status are saved before the call, so an interruption is finished by Reconcile in recover
        /// mode. A failed change throws MULTI_WORKSHOP_STATUS_CONFLICT with PendingStatus still
        /// set.
        /// </summary>
        private void Transition(IKitchenOrder order, Entry entry, MultiWorkshopItemState state, KitchenOrderItemProcessingStatus target, ICredentials credentials)
        {
            state.PendingStatus = target;
            if (!state.OwnStatuses.Contains(target)) state.OwnStatuses.Add(target);
            Save();
            if (!ChangeStatus(order, entry, target, credentials)) throw new MultiWorkshopException("MULTI_WORKSHOP_STATUS_CONFLICT");
            state.ExpectedStatus = target; state.Closed = target == TargetStatus; state.PendingStatus = null;
            var fresh = PluginContext.Operations.TryGetKitchenOrderById(order.Id);
            // If the fresh order already shows the target, its revision is recorded so the
            // matching event is skipped, and the own-status list is no longer needed.
            if (fresh != null && Entries(fresh).Any(e => e.Id == entry.Id && e.IsModifier == entry.IsModifier && e.Status == target)) { state.LastObservedRevision = Math.Max(state.LastObservedRevision, fresh.Revision); state.OwnStatuses.Clear(); }
            _changedOrders.Add(order.Id);
            Save();
        }

        /// <summary>
        /// Sends exactly one item or one modifier to the dispatcher, with the other array empty.
        /// </summary>
        private bool ChangeStatus(IKitchenOrder order, Entry entry, KitchenOrderItemProcessingStatus status, ICredentials credentials)
            => _operations.ChangeItemsStatus(order, entry.Item == null ? Array.Empty<IKitchenOrderCookingItem>() : new[] { entry.Item }, entry.Modifier == null ? Array.Empty<IKitchenOrderModifierItem>() : new[] { entry.Modifier }, status, credentials);


        /// <summary>
        /// Adapts a screen's copy of an order: attaches confirmation progress, and removes items
        /// and modifiers this screen already confirmed unless the rule keeps them visible. Progress
        /// is cleared first so nothing stale is shown when the rule is off or the order is closed.
        /// </summary>
        public void Project(KitchenOrder order, KdsScreenDto screen)
        {
            lock (_sync)
            {
                if (order?.Items == null) return;
                foreach (var item in order.Items)
                {
                    item.MultiWorkshopProgress = null;
                    foreach (var modifier in item.Modifiers ?? new List<KitchenOrderModifier>()) modifier.MultiWorkshopProgress = null;
                }
                if (!SynchronizeSettings() || _closedOrders.Contains(order.Id)) return;
                var items = new List<KitchenOrderItem>();
                foreach (var item in order.Items)
                {
                    item.MultiWorkshopProgress = Progress(order.Id, item.Id, false, item.KitchenId, item.SourceCookingItem == null ? (WebKitchenStatus?)null : WebStatus(item.SourceCookingItem), item.Deleted, screen);
                    var itemHide = Hide(item.MultiWorkshopProgress);
                    item.Modifiers = item.Modifiers?.Where(m =>
                    {
                        // Only separate modifiers get progress; a hidden modifier is filtered out
                        // of the item's list.
                        m.MultiWorkshopProgress = !m.IsSeparate ? null : Progress(order.Id, m.SourceModifierItem?.Id ?? m.Id, true, m.KitchenId, m.SourceModifierItem == null ? (WebKitchenStatus?)null : WebStatus(m.SourceModifierItem), m.Deleted, screen);
                        return !Hide(m.MultiWorkshopProgress);
                    }).ToList();
                    if (!itemHide) { items.Add(item); continue; }
                    // A hidden item that still has visible separate modifiers stays as a read-only
                    // separate container without progress; IsAvailableOnScreen ignores read-only
                    // items.
                    if (item.Modifiers?.Any(m => m.IsSeparate) == true) { item.IsSeparate = true; item.IsReadOnly = true; item.MultiWorkshopProgress = null; items.Add(item); }
                }
                order.Items = items.ToArray();
            }
        }

        /// <summary>
        /// Hides only what this screen itself confirmed, and only when the rule does not keep
        /// bumped items visible.
        /// </summary>
        private bool Hide(MultiWorkshopProgress progress) => progress?.ConfirmedByThisScreen == true && !_rule.KeepVisibleAfterBump;
        /// <summary>
        /// Progress exists only for non-deleted rule-place entries still in source status whose
        /// threshold is not yet met. For example, Confirmations = 3 and Screens {A} give 1 of 3,
        /// with ConfirmedByThisScreen true on screen A. With no stored state the count is 0.
        /// </summary>
        private MultiWorkshopProgress Progress(Guid orderId, Guid itemId, bool modifier, Guid? place, WebKitchenStatus? status, bool deleted, KdsScreenDto screen)
        {
            if (deleted || place != _rule.ProductionPlace || status != _rule.SourceStatus) return null;
            _state.Items.TryGetValue(Key(orderId, itemId, modifier), out var item);
            if (item?.Closed == true || item?.Invalidated == true || item?.Screens.Count >= _rule.Confirmations) return null;
            return new MultiWorkshopProgress { RequiredConfirmations = _rule.Confirmations, ConfirmedCount = item?.Screens.Count ?? 0, ConfirmedByThisScreen = item?.Screens.Contains(screen.Code) ?? false };
        }

        /// <summary>
        /// Web statuses depend on the processing status and on whether an estimated cooking start
        /// time is set.
        /// </summary>
        private static WebKitchenStatus WebStatus(IKitchenOrderCookingItem item) => item.ProcessingStatus.MapToWebKitchenStatus(item.EstimatedCookingBeginTime.HasValue);
        private static WebKitchenStatus WebStatus(IKitchenOrderModifierItem modifier) => modifier.ProcessingStatus.MapToWebKitchenStatus(modifier.EstimatedCookingBeginTime.HasValue);

        /// <summary>
        /// Yields each cooking item, followed by its separate modifiers. For compound items these
        /// are the common modifiers, then the primary and secondary component modifiers.
        /// Non-separate modifiers are never yielded.
        /// </summary>
        private static IEnumerable<Entry> Entries(IKitchenOrder order)
        {
            foreach (var item in order.Items ?? Array.Empty<IKitchenOrderCookingItem>())
            {
                yield return new Entry { Item = item };
                var modifiers = item is IKitchenOrderProductItem product ? product.Modifiers : item is IKitchenOrderCompoundItem compound ? (compound.CommonModifiers ?? Array.Empty<IKitchenOrderModifierItem>()).Concat(compound.PrimaryComponent?.Modifiers ?? Array.Empty<IKitchenOrderModifierItem>()).Concat(compound.SecondaryComponent?.Modifiers ?? Array.Empty<IKitchenOrderModifierItem>()) : Array.Empty<IKitchenOrderModifierItem>();
                foreach (var modifier in modifiers ?? Array.Empty<IKitchenOrderModifierItem>()) if (modifier.IsSeparate) yield return new Entry { Modifier = modifier, Parent = item };
            }
        }
    }
}
