/*
 * Subscribes to Front API notifications and to a kitchen-order stream. Each event becomes a
 * per-order or full-refresh request on a batching queue, and each batch the queue emits is applied
 * to the screens through ScreenUpdateService. NotifiersService owns the queue, the subscriptions
 * and a dedup gate. The gate uses OrderChangeSignature to fingerprint an order and
 * OrderChangeDeduplicator to remember the last fingerprint per order id, so OrderChanged events
 * that repeat an unchanged order are dropped before they reach the queue. The file also holds undo
 * records for order bumps and a per-order, per-screen registry that keeps the latest five of them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.WebKDS.Resources;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.WebKDS.Settings;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// The only exception type OnKitchenOrderChanged absorbs from the multi-workshop observer while
    /// still enqueuing the event; any other exception type skips the enqueue.
    /// </summary>
    public sealed class MultiWorkshopException : Exception
    {
        public MultiWorkshopException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Сервис подписки на события Front API.
    /// Использует KitchenOrderProcessingQueue для пакетной обработки событий.
    /// </summary>
    class NotifiersService : IDisposable
    {
        private readonly ScreenUpdateService _screenUpdateService;
        /// <summary>
        /// Collects every subscription made in Subscribe, including the periodic multi-workshop
        /// timer, so Dispose ends them all in one call.
        /// </summary>
        private readonly CompositeDisposable _disposableObjects;
        private readonly bool _extendedLogging;
        private readonly SettingsService _settingsService;
        private readonly RestaurantCacheService _restaurantCache;
        private readonly KdsLocalizationProvider _localizationProvider;
        private readonly KitchenOrderProcessingQueue _processingQueue;
        private readonly IObservable<EntityChangedEventArgs<IKitchenOrder>> _kitchenOrderChanged;
        /// <summary>
        /// Optional; when null, multi-workshop observation, refresh and the five-second timer are
        /// all skipped.
        /// </summary>
        private readonly MultiWorkshopService _multiWorkshop;
        
        // Dedup for repeated OrderChanged events without real order changes.
        private readonly OrderChangedEventGate _orderChangedGate = new OrderChangedEventGate();

        public NotifiersService(
            ScreenUpdateService screenUpdateService,
            SettingsService settingsService,
            AppSettings appSettings,
            RestaurantCacheService restaurantCache,
            KdsLocalizationProvider localizationProvider,
            IObservable<EntityChangedEventArgs<IKitchenOrder>> kitchenOrderChanged,
            MultiWorkshopService multiWorkshop = null)
        {
            _screenUpdateService = screenUpdateService ?? throw new ArgumentNullException(nameof(screenUpdateService));
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _restaurantCache = restaurantCache ?? throw new ArgumentNullException(nameof(restaurantCache));
            _localizationProvider = localizationProvider ?? throw new ArgumentNullException(nameof(localizationProvider));
            _kitchenOrderChanged = kitchenOrderChanged ?? throw new ArgumentNullException(nameof(kitchenOrderChanged));
            _disposableObjects = new CompositeDisposable();
            _multiWorkshop = multiWorkshop;
            // A null AppSettings turns extended logging off instead of throwing.
            _extendedLogging = appSettings?.ExtendedLogging ?? false;

            // The cache is initialised before the queue starts and before the first full screen
            // update below reads from it.
            _restaurantCache.Initialize();

            // Инициализация очереди обработки
            _processingQueue = new KitchenOrderProcessingQueue(ProcessBatch, 50);
            // The queue hands each batch it builds to ProcessBatch; it is started here so it is
            // running before Subscribe attaches any event source.
            _processingQueue.Start();

            // Регистрируем обработчик изменения настроек
            _settingsService.SettingsApplied += OnSettingsApplied;

            // При инициализации обновляем экран перед подпиской на события
            _screenUpdateService.UpdateFull("NotifiersService");
        }

        /// <summary>
        /// Runs directly on the caller's thread rather than through the queue: cache refresh first,
        /// then multi-workshop refresh, then a full screen update, so the screen is drawn from
        /// refreshed data. The force flag changes only the reason text.
        /// </summary>
        private void OnSettingsApplied(bool force)
        {
            try
            {
                var reason = force ? "SettingsService:force" : "SettingsService";
                
                _restaurantCache.Refresh();
                
                // Refresh multi-workshop cache on settings apply
                RefreshMultiWorkshop();
                
                _screenUpdateService.UpdateFull(reason);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"OnSettingsApplied: {ex}");
            }
        }

        /// <summary>
        /// Refresh MultiWorkshopService cache and enqueue changed orders.
        /// </summary>
        private void RefreshMultiWorkshop()
        {
            // Without a MultiWorkshopService there is nothing to refresh, which makes both the
            // timer tick and the settings path no-ops here.
            if (_multiWorkshop == null) return;
            try
            {
                _multiWorkshop.Refresh();
                // Each order id returned after the refresh is queued as a single-order change, so
                // affected orders are redrawn individually rather than forcing a full refresh.
                foreach (var toId in _multiWorkshop.DrainChangedOrders())
                {
                    _processingQueue.EnqueueOrderChanged(toId, "MultiWorkshop");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the timer subscription keeps ticking and
                // OnSettingsApplied still goes on to its full update.
                PluginContext.Log.Error("[MultiWorkshop] Refresh failed", ex);
            }
        }

        /// <summary>
        /// Подписка на события Front API.
        /// Каждое событие добавляется в очередь обработки.
        /// </summary>
        public void Subscribe()
        {
            // Periodic multi-workshop refresh.
            if (_multiWorkshop != null)
            {
                // Interval ticks on a background scheduler, so RefreshMultiWorkshop can run
                // alongside event handlers; it only enqueues, leaving screen work to the queue.
                _disposableObjects.Add(
                    Observable.Interval(TimeSpan.FromSeconds(5))
                        .Subscribe(_ => RefreshMultiWorkshop()));
            }

            _disposableObjects.Add(
                _kitchenOrderChanged.Subscribe(OnKitchenOrderChanged));

            _disposableObjects.Add(
                PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged));

            _disposableObjects.Add(
                PluginContext.Notifications.DeliveryOrderChanged.Subscribe(OnDeliveryOrderChanged));

            _disposableObjects.Add(
                PluginContext.Notifications.RestaurantSectionChanged.Subscribe(RestaurantSectionChanged));

            _disposableObjects.Add(PluginContext.Notifications.CurrentCultureChanged
                .Subscribe(args =>
                {
                    OnCultureChanged(args);
                }));
        }

        private void RestaurantSectionChanged(EntityChangedEventArgs<IRestaurantSection> args)
        {
            try
            {
                PluginContext.Log.Info($"RestaurantSectionChanged {args.Entity?.Name}");
                // Any section change is answered with a full refresh; a null entity only affects
                // the log text.
                _processingQueue.EnqueueFullRefresh("RestaurantSectionChanged");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"RestaurantSectionChanged: {ex}");
            }
        }

        private void OnCultureChanged((CultureInfo Culture, CultureInfo UiCulture) args)
        {
            try
            {
                // Resource strings follow the UI culture while the localization provider gets the
                // formatting culture; the full refresh queued afterwards redraws every screen with
                // both applied.
                PluginLocalResources.Culture = args.UiCulture;
                PluginContext.Log.Info($"[Localization] Culture changed to {args.Culture?.Name}, UI culture={args.UiCulture?.Name}");
                _localizationProvider.SetCulture(args.Culture);
                _processingQueue.EnqueueFullRefresh("OnCultureChanged");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"OnCultureChanged: {ex}");
            }
        }

        private void OnKitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
        {
            // The multi-workshop observer sees every event first, even ones without an id. Only
            // MultiWorkshopException is absorbed there; any other exception falls through to the
            // outer catch and the order is not enqueued.
            try
            {
                // Feed multi-workshop observer.
                try { _multiWorkshop?.Observe(args.Entity, args.EventType); }
                catch (MultiWorkshopException ex)
                {
                    PluginContext.Log.Warn($"[MultiWorkshop] Observe failed: {ex.Message}");
                }
                

                if (_extendedLogging)
                {
                    // Reference loops are ignored so entities with back-references serialise
                    // instead of throwing; since this runs per event, it is done only with
                    // extended logging on.
                    var json = JsonConvert.SerializeObject(args.Entity, new JsonSerializerSettings
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    });
                    PluginContext.Log.Info("[ExtLog] KitchenOrder: " + json);
                }

                // An event with no entity or no id cannot be targeted, so it falls back to a full
                // refresh; otherwise the queue gets a single-order change that can be batched with
                // others.
                var orderId = args.Entity?.Id;
                if (orderId != null)
                {
                    _processingQueue.EnqueueOrderChanged(orderId.Value, nameof(OnKitchenOrderChanged));
                }
                else
                {
                    _processingQueue.EnqueueFullRefresh(nameof(OnKitchenOrderChanged));
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{nameof(OnKitchenOrderChanged)}: {ex}");
            }
        }

        private void OnOrderChanged(EntityChangedEventArgs<IOrder> args)
        {
            try
            {
                const string source = nameof(OnOrderChanged);
                var order = args.Entity;

                // The gate returns a reason for null, deleted and unchanged orders; any non-null
                // reason ends the handler without touching the queue.
                var skipReason = _orderChangedGate.GetSkipReason(order);
                if (skipReason != null)
                {
                    if (_extendedLogging)
                    {
                        PluginContext.Log.Info($"[OrderChangeDedup] Skip OrderChanged: OrderId={order?.Id}, reason={skipReason.Value.ToLogValue()}");
                    }

                    return;
                }

                // order is non-null here because the gate reports NullOrder for a null entity.
                PluginContext.Log.Info($"{source} (payment update): OrderId={order.Id}, " +
                                       $"ProcessedPaymentsSum={order.ProcessedPaymentsSum}, ResultSum={order.ResultSum}");

                // Accepted OrderChanged events always cause a full refresh, never a single-order
                // update.
                _processingQueue.EnqueueFullRefresh(source);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{nameof(OnOrderChanged)}: {ex}");
            }
        }

        private void OnDeliveryOrderChanged(EntityChangedEventArgs<IDeliveryOrder> args)
        {
            try
            {
                var deliveryOrder = args.Entity;
                if (deliveryOrder == null) return;

                var status = deliveryOrder.DeliveryStatus;
                PluginContext.Log.Info($"OnDeliveryOrderChanged: OrderId={deliveryOrder.Id}, DeliveryStatus={status}");

                // Only the PickedUp and Delivered statuses lead to a full refresh; every other
                // status change is just logged.
                if (status == DeliveryStatus.PickedUp || status == DeliveryStatus.Delivered)
                {
                    _processingQueue.EnqueueFullRefresh(nameof(OnDeliveryOrderChanged));
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{nameof(OnDeliveryOrderChanged)}: {ex}");
            }
        }

        /// <summary>
        /// Обработка батча задач (вызывается из очереди обработки).
        /// При полном обновлении остальные изменения в батче не обрабатываются по отдельности.
        /// </summary>
        private void ProcessBatch(ProcessingBatch batch)
        {
            // A full refresh replaces the per-order paths entirely. Otherwise one changed order
            // goes through UpdateFast, two or more through a single UpdateBatch, and none skips
            // this step. The per-screen updates in ScreenOrderUpdates are applied afterwards in
            // every case.
            try
            {
                // Latency is measured from the earliest event merged into the batch: events at 0
                // ms and 40 ms handled at 120 ms log latency=120ms.
                var processingDelay = (DateTime.UtcNow - batch.EarliestEventTime).TotalMilliseconds;

                PluginContext.Log.Info(
                    $"[ProcessBatch] Processing batch: {batch.CoalescedCount} events coalesced, " +
                    $"fullRefresh={batch.RequiresFullRefresh}, changedOrders={batch.ChangedOrderIds.Count}, " +
                    $"screenUpdates={batch.ScreenOrderUpdates.Count}, latency={processingDelay:F0}ms, " +
                    $"source={batch.Source}" +
                    (batch.CollapsedFullRefreshSources.Count > 0
                        ? $", collapsedFullRefreshSources=[{string.Join(", ", batch.CollapsedFullRefreshSources)}]"
                        : string.Empty));

                // The cache is refreshed before UpdateFull so the full redraw reads current data,
                // the same order used by OnSettingsApplied.
                if (batch.RequiresFullRefresh)
                {
                    // Преобладает полное обновление - сбрасываем кэш и обновляем
                    _restaurantCache.Refresh();
                    _screenUpdateService.UpdateFull($"Batch:{batch.Source}");
                }
                else if (batch.ChangedOrderIds.Count == 1)
                {
                    // Одна заявка - используем точечное обновление через кэш (FAST)
                    var orderId = batch.ChangedOrderIds.First();
                    _screenUpdateService.UpdateFast($"Batch:{batch.Source}", orderId);
                }
                else if (batch.ChangedOrderIds.Count > 1)
                {
                    // Несколько заявок — одно обновление на batch
                    _screenUpdateService.UpdateBatch($"Batch:{batch.Source}", batch.ChangedOrderIds);
                }

                // Точечные обновления по экранам
                foreach (var (orderId, screenCode) in batch.ScreenOrderUpdates)
                {
                    // These run even after a full refresh, each addressed to one order on one
                    // screen.
                    _screenUpdateService.UpdateScreen($"Batch:{batch.Source}", orderId, screenCode);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[ProcessBatch] Error: {ex}");

                // Reset the dedup gate on full-refresh failure so normal events can be processed again.
                if (batch.RequiresFullRefresh)
                {
                    // A failed full refresh clears every remembered signature, so the next
                    // OrderChanged for any order is accepted as new and queues another full
                    // refresh instead of being dropped as a duplicate.
                    _orderChangedGate.Reset();
                }
            }
        }

        /// <summary>
        /// Detaches the settings handler first, so a later settings change no longer triggers
        /// refreshes, then stops the queue, ends all subscriptions and disposes the cache.
        /// </summary>
        public void Dispose()
        {
            _settingsService.SettingsApplied -= OnSettingsApplied;
            _processingQueue?.Dispose();
            _disposableObjects.Dispose();
            _restaurantCache?.Dispose();
        }
    }
    /// <summary>
    /// One screen's order status before and after a bump; PreviousStatus is nullable while
    /// AppliedStatus is always set.
    /// </summary>
    public sealed class PropagatedStatusRestore
    {
        public string ScreenCode { get; set; }
        public KitchenOrderProcessingStatus? PreviousStatus { get; set; }
        public KitchenOrderProcessingStatus AppliedStatus { get; set; }
    }

    /// <summary>
    /// One item or modifier status transition made by a bump, identified by Id.
    /// </summary>
    public sealed class AutoBumpChange
    {
        public Guid Id { get; set; }
        public KitchenOrderItemProcessingStatus FromStatus { get; set; }
        public KitchenOrderItemProcessingStatus ToStatus { get; set; }
    }

    /// <summary>
    /// Everything one bump changed on one order: the manual status before and after, statuses
    /// copied to screens, and item and modifier transitions. CreatedUtc is set when the record is
    /// built and is what the registry's two-hour expiry compares against.
    /// </summary>
    public sealed class OrderBumpUndoRecord
    {
        public KitchenOrderProcessingStatus? ManualStatusBefore { get; set; }
        public KitchenOrderProcessingStatus? ManualStatusAfter { get; set; }
        public List<PropagatedStatusRestore> PropagatedStatuses { get; } = new List<PropagatedStatusRestore>();
        public List<AutoBumpChange> Items { get; } = new List<AutoBumpChange>();
        public List<AutoBumpChange> Modifiers { get; } = new List<AutoBumpChange>();
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Keeps bump undo records per order and screen as a bounded stack under one lock: Register
    /// pushes, TakeLast pops the newest, and expired stacks are pruned on each Register.
    /// </summary>
    public sealed class OrderBumpUndoRegistry
    {
        private const int MaxRecordsPerOrderScreen = 5;
        private static readonly TimeSpan RecordTtl = TimeSpan.FromHours(2);
        private readonly object _sync = new object();
        private readonly Dictionary<(Guid OrderId, string ScreenCode), LinkedList<OrderBumpUndoRecord>> _records =
            new Dictionary<(Guid OrderId, string ScreenCode), LinkedList<OrderBumpUndoRecord>>();

        public void Register(Guid orderId, string screenCode, OrderBumpUndoRecord record)
        {
            // A record without a screen code, or a null record, is ignored, since the key needs
            // both order and screen.
            if (string.IsNullOrEmpty(screenCode) || record == null)
            {
                return;
            }

            lock (_sync)
            {
                // Expiry is checked only here, not in TakeLast, so an expired stack can still be
                // popped until the next Register.
                PruneExpired();
                if (!_records.TryGetValue((orderId, screenCode), out var stack))
                {
                    stack = new LinkedList<OrderBumpUndoRecord>();
                    _records[(orderId, screenCode)] = stack;
                }

                stack.AddLast(record);
                // Caps each stack at five by dropping the oldest: after a sixth Register for the
                // same order and screen, the first record is gone and only the last five can be
                // undone.
                while (stack.Count > MaxRecordsPerOrderScreen)
                {
                    stack.RemoveFirst();
                }
            }
        }

        public OrderBumpUndoRecord TakeLast(Guid orderId, string screenCode)
        {
            if (string.IsNullOrEmpty(screenCode))
            {
                return null;
            }

            lock (_sync)
            {
                // Pops newest first; the key is removed once its stack empties, so empty stacks do
                // not accumulate.
                if (!_records.TryGetValue((orderId, screenCode), out var stack) || stack.Last == null)
                {
                    return null;
                }

                var record = stack.Last.Value;
                stack.RemoveLast();
                if (stack.Count == 0)
                {
                    _records.Remove((orderId, screenCode));
                }
                return record;
            }
        }

        private void PruneExpired()
        {
            // A stack expires when its newest record is older than two hours, so one recent record
            // keeps older ones in the same stack alive. ToList collects the keys first because the
            // dictionary cannot be changed while it is being enumerated.
            foreach (var key in _records
                .Where(kvp => kvp.Value.Last == null || DateTime.UtcNow - kvp.Value.Last.Value.CreatedUtc > RecordTtl)
                .Select(kvp => kvp.Key)
                .ToList())
            {
                _records.Remove(key);
            }
        }
    }
    /// <summary>
    /// Deduplicates repeated OrderChanged events whose order content did not change.
    /// </summary>
    internal sealed class OrderChangeDeduplicator
    {
        /// <summary>
        /// Pruning starts once more than 4096 orders are tracked, and entries untouched for 30
        /// minutes are the first to go.
        /// </summary>
        internal const int DefaultMaxEntries = 4096;
        internal static readonly TimeSpan DefaultEntryTtl = TimeSpan.FromMinutes(30);

        private sealed class Entry
        {
            /// <summary>
            /// Stored as ticks so Interlocked can read and replace the timestamp atomically when
            /// Touch and pruning run on different threads.
            /// </summary>
            private long _lastSeenTicks;

            public Entry(string signature, DateTime lastSeenUtc)
            {
                Signature = signature;
                _lastSeenTicks = lastSeenUtc.Ticks;
            }

            public string Signature { get; }

            public DateTime LastSeenUtc =>
                new DateTime(Interlocked.Read(ref _lastSeenTicks), DateTimeKind.Utc);

            public void Touch(DateTime now)
            {
                Interlocked.Exchange(ref _lastSeenTicks, now.Ticks);
            }
        }

        private readonly int _maxEntries;
        private readonly TimeSpan _entryTtl;
        private readonly ConcurrentDictionary<Guid, Entry> _entries =
            new ConcurrentDictionary<Guid, Entry>();

        public OrderChangeDeduplicator(
            int maxEntries = DefaultMaxEntries,
            TimeSpan? entryTtl = null)
        {
            if (maxEntries <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxEntries));
            }

            _maxEntries = maxEntries;
            _entryTtl = entryTtl ?? DefaultEntryTtl;
        }

        /// <summary>
        /// Number of tracked orders (including expired ones awaiting prune).
        /// </summary>
        public int Count => _entries.Count;

        /// <summary>
        /// Determines whether the signature represents a new state.
        /// </summary>
        /// <returns><c>true</c> when the event should trigger refresh; <c>false</c> for duplicates.</returns>
        public bool TryAccept(Guid orderId, string signature)
        {
            // An empty signature cannot be compared, so it always counts as a change and nothing
            // is recorded.
            if (string.IsNullOrEmpty(signature))
            {
                return true;
            }

            var now = DateTime.UtcNow;

            // A match refreshes the last-seen time, which keeps a frequently repeated order from
            // being pruned as stale.
            if (_entries.TryGetValue(orderId, out var existing)
                && string.Equals(existing.Signature, signature, StringComparison.Ordinal))
            {
                existing.Touch(now);
                return false;
            }

            // New order or signature changed — реальное изменение состояния заказа.
            _entries[orderId] = new Entry(signature, now);
            // The assignment above replaces any older signature for the order; pruning runs only
            // on this path, after an insert or a change.
            PruneIfNeeded(now);
            return true;
        }

        public void Forget(Guid orderId)
        {
            _entries.TryRemove(orderId, out _);
        }

        public void Clear()
        {
            _entries.Clear();
        }

        private void PruneIfNeeded(DateTime now)
        {
            if (_entries.Count <= _maxEntries)
            {
                return;
            }

            // First pass drops entries not seen within the TTL; removing while enumerating a
            // ConcurrentDictionary is permitted.
            var ttlThreshold = now - _entryTtl;
            foreach (var kvp in _entries)
            {
                if (kvp.Value.LastSeenUtc < ttlThreshold)
                {
                    _entries.TryRemove(kvp.Key, out _);
                }
            }

            if (_entries.Count <= _maxEntries)
            {
                return;
            }

            // Hard cap: drop oldest entries down to half of the cap.
            var dropTarget = Math.Max(1, _maxEntries / 2);
            // If the count is still over the cap, the least recently seen entries are removed
            // until half the cap remains. With the default 4096 and 4097 entries left, Take(4097 -
            // 2048) removes 2049 and 2048 stay. Math.Max keeps at least one entry when the cap is
            // 1.
            foreach (var oldest in _entries
                .OrderBy(kvp => kvp.Value.LastSeenUtc)
                .Take(_entries.Count - dropTarget)
                .Select(kvp => kvp.Key)
                .ToList())
            {
                _entries.TryRemove(oldest, out _);
            }
        }
    }

    /// <summary>
    /// Coarse gate for Front API OrderChanged events.
    /// </summary>
    internal sealed class OrderChangedEventGate
    {
        private readonly OrderChangeDeduplicator _deduplicator;

        public OrderChangedEventGate(OrderChangeDeduplicator deduplicator = null)
        {
            // A deduplicator can be passed in; otherwise one with the default cap and TTL is
            // created.
            _deduplicator = deduplicator ?? new OrderChangeDeduplicator();
        }

        /// <summary>
        /// Returns null when the event should be processed.
        /// </summary>
        public OrderChangeSkipReason? GetSkipReason(IOrder order)
        {
            if (order == null)
            {
                return OrderChangeSkipReason.NullOrder;
            }

            if (order.Status == OrderStatus.Deleted)
            {
                // Forgetting a deleted order frees its entry, and a later event for the same id is
                // treated as new.
                _deduplicator.Forget(order.Id);
                return OrderChangeSkipReason.Deleted;
            }

            var signature = OrderChangeSignature.Build(order);
            if (string.IsNullOrEmpty(signature))
            {
                // A failed or empty signature lets the event through every time and forgets any
                // earlier signature, so a later valid one is not compared against stale state.
                _deduplicator.Forget(order.Id);
                return null;
            }

            return _deduplicator.TryAccept(order.Id, signature)
                ? null
                : OrderChangeSkipReason.Duplicate;
        }

        /// <summary>
        /// Clears the coarse dedup cache.
        /// </summary>
        public void Reset()
        {
            _deduplicator.Clear();
        }
    }

    internal static class OrderChangeSkipReasonExtensions
    {
        /// <summary>
        /// Known reasons map to fixed log strings; any other value falls back to its lower-cased
        /// enum name.
        /// </summary>
        public static string ToLogValue(this OrderChangeSkipReason reason)
        {
            switch (reason)
            {
                case OrderChangeSkipReason.NullOrder:
                    return "null-order";

                case OrderChangeSkipReason.Deleted:
                    return "deleted";

                case OrderChangeSkipReason.Duplicate:
                    return "duplicate";

                default:
                    return reason.ToString().ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Builds a coarse fingerprint of order content for deduplication.
    /// Excludes timing/checkout fields so repeated events without real changes map to the same signature.
    /// </summary>
    internal static class OrderChangeSignature
    {
        /// <summary>
        /// Format doubles every real backslash, so no formatted value can equal this
        /// single-backslash marker, and null stays distinct from any text.
        /// </summary>
        private const string NullMarker = "\\0";

        public static string Build(IOrder order)
        {
            if (order == null)
            {
                return null;
            }

            try
            {
                // Each field is written as name=value; in a fixed order, so orders with equal
                // field values give identical strings.
                var sb = new StringBuilder(160);
                Append(sb, "status", order.Status);
                Append(sb, "number", order.Number);
                Append(sb, "result", order.ResultSum);
                // Payment is reduced to a paid flag: a ProcessedPaymentsSum at least ResultSum
                // minus the tolerance counts as paid. A partial payment that leaves the flag
                // unchanged, with nothing else different, produces the same signature and is
                // skipped as a duplicate.
                Append(sb, "isPaid", order.ProcessedPaymentsSum >= order.ResultSum - OrderPaymentConstants.PaidAmountTolerance);
                Append(sb, "external", order.ExternalNumber);
                Append(sb, "tab", order.TabName);
                Append(sb, "comment", order.Comment);
                Append(sb, "origin", order.OriginName);
                Append(sb, "type", order.OrderType?.Id);
                Append(sb, "waiter", order.Waiter?.Name);
                Append(sb, "open", order.OpenTime);
                Append(sb, "topPriority", order.IsTopCookingPriority);
                Append(sb, "priority", order.CookingPriority);
                // Collections contribute only their counts, so editing an item without changing
                // how many there are leaves the signature unchanged.
                Append(sb, "items", Count(order.Items));
                Append(sb, "tables", Count(order.Tables));
                Append(sb, "guests", Count(order.Guests));

                // Delivery orders add two delivery fields; other orders never include these keys.
                if (order is IDeliveryOrder delivery)
                {
                    Append(sb, "deliveryClient", delivery.ClientName);
                    Append(sb, "deliveryExpected", delivery.ExpectedDeliverTime);
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Any exception while reading order properties yields null, which the gate lets
                // through.
                TryLogWarn($"[OrderChangeSignature] Failed to build signature for order {order.Id}: {ex.Message}");
                return null;
            }
        }

        private static int Count<T>(IEnumerable<T> source)
        {
            if (source == null)
            {
                return 0;
            }

            // Uses a Count property when the source has one, enumerating only as a last resort.
            if (source is ICollection<T> collection)
            {
                return collection.Count;
            }

            if (source is IReadOnlyCollection<T> readOnly)
            {
                return readOnly.Count;
            }

            return source.Count();
        }

        private static void Append(StringBuilder sb, string name, object value)
        {
            sb.Append(name)
              .Append('=')
              .Append(Format(value))
              .Append(';');
        }

        private static string Format(object value)
        {
            if (value == null)
            {
                return NullMarker;
            }

            // IFormattable values use the invariant culture, so numbers and dates format the same
            // whatever culture the UI switches to.
            string text = value is IFormattable formattable
                ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : value.ToString();

            if (text == null)
            {
                return NullMarker;
            }

            // Escaping happens only when a separator or backslash is present. The backslash is
            // escaped first so the escapes added for ; and = are not doubled: a;b becomes a\;b.
            if (text.IndexOf(';') >= 0 || text.IndexOf('=') >= 0 || text.IndexOf('\\') >= 0)
            {
                return text
                    .Replace("\\", "\\\\")
                    .Replace(";", "\\;")
                    .Replace("=", "\\=");
            }

            return text;
        }

        private static void TryLogWarn(string message)
        {
            try
            {
                PluginContext.Log.Warn(message);
            }
            catch
            {
                // Plugin context may be unavailable.
            }
        }
    }
}
