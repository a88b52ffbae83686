/*
 * Turns platform change notifications into queued refresh requests, and turns the coalesced
 * batches into screen updates. The constructor initializes the restaurant cache, starts the
 * processing queue with ProcessBatch as its consumer thread, hooks settings application, and
 * pushes an initial full update. Subscribe must be called separately to receive entity and culture
 * notifications. Apart from culture changes, which reload localization inline, the handlers only
 * enqueue work; cache refreshes and screen updates then run on the queue thread in ProcessBatch.
 * Dispose detaches the settings handler, stops the queue, releases the subscriptions, and disposes
 * the cache.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.WebKDS.Resources;
using Brarovo.Front.Api.WebKDS.Settings;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Самостоятельный класс нотифаера(При каждом изменении данных, посылает сигнал и сервер обновляет все данные, которые отображаются на клиентах)
    /// </summary>
    internal class NotifiersService : IDisposable
    {
        #region PrivateFields

        private readonly ScreenUpdateService _screenUpdateService;
        /// <summary>
        /// Коллекция IDisposable для освобождения подписок при выключении.
        /// </summary>
        private readonly CompositeDisposable _disposableObjects;
        /// <summary>
        /// Read once at construction; later settings changes do not toggle it.
        /// </summary>
        private readonly bool _extendedLogging;
        private readonly SettingsService _settingsService;
        private readonly RestaurantCacheService _restaurantCache;
        private readonly KdsLocalizationProvider _localizationProvider;
        /// <summary>
        /// Owned by this service: it is created and started in the constructor and disposed in
        /// Dispose.
        /// </summary>
        private readonly KitchenOrderProcessingQueue _processingQueue;


        #endregion

        #region Constructor
        /// <summary>
        /// Конструктор класса нотифаера
        /// </summary>
        public NotifiersService(ScreenUpdateService screenUpdateService,
            SettingsService settingsService, AppSettings appSettings,
            RestaurantCacheService restaurantCache, KdsLocalizationProvider localizationProvider)
        {
            _screenUpdateService = screenUpdateService ?? throw new ArgumentNullException(nameof(screenUpdateService));
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _restaurantCache = restaurantCache ?? throw new ArgumentNullException(nameof(restaurantCache));
            _localizationProvider = localizationProvider ?? throw new ArgumentNullException(nameof(localizationProvider));

            _disposableObjects = new CompositeDisposable();
            // A null appSettings turns extended logging off.
            _extendedLogging = appSettings?.ExtendedLogging ?? false;

            // Runs before the queue starts, so the first batch works against an initialized cache.
            _restaurantCache.Initialize();

            // Инициализация очереди обработки событий
            _processingQueue = new KitchenOrderProcessingQueue(ProcessBatch);
            // The consumer thread is live from here, so settings events can produce batches even
            // before Subscribe is called.
            _processingQueue.Start();

            _settingsService.SettingsApplied += OnSettingsApplied;
            // Called directly on the constructing thread rather than through the queue, so screens
            // get a full update without waiting for any notification.
            _screenUpdateService.UpdateFull("NotifiersService");
        }

        /// <summary>
        /// The force flag only changes the source label; both values queue the same full refresh.
        /// </summary>
        private void OnSettingsApplied(bool force)
        {
            try
            {
                var reason = force ? "SettingsApplied:force" : "SettingsService";
                _processingQueue.EnqueueFullRefresh(reason);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"OnSettingsApplied: {e}");
            }
        }

        #endregion

        /// <summary>
        /// Подписка на изменения сущностей
        /// </summary>
        public void Subscribe()
        {
            // Each Subscribe call adds a new set of subscriptions to the composite, so calling it
            // twice would run every handler twice per event.
            _disposableObjects.Add(PluginContext.Notifications.GetKitchenOrderChanged(true).Subscribe(OnKitchenOrderChanged));
            _disposableObjects.Add(PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged));
            _disposableObjects.Add(PluginContext.Notifications.DeliveryOrderChanged.Subscribe(OnDeliveryOrderChanged));
            _disposableObjects.Add(PluginContext.Notifications.RestaurantSectionChanged.Subscribe(RestaurantSectionChanged));
            _disposableObjects.Add(PluginContext.Notifications.CurrentCultureChanged.Subscribe(OnCultureChanged));
        }

        private void RestaurantSectionChanged(EntityChangedEventArgs<IRestaurantSection> args)
        {
            try
            {
                PluginContext.Log.Info("RestaurantSectionChanged " + args.Entity?.Name);
                // Any section change queues a full refresh, whichever section changed.
                _processingQueue.EnqueueFullRefresh("RestaurantSectionChanged");
            }
            catch (Exception e)
            {
                PluginContext.Log.Warn($"RestaurantSectionChanged: {e}");
            }
        }

        private void OnCultureChanged((System.Globalization.CultureInfo NewCulture, System.Globalization.CultureInfo OldCulture) args)
        {
            try
            {
                PluginContext.Log.Info("[Localization] Culture changed to " + args.NewCulture?.Name);
                // Reloads the resx under the provider's lock on the notification thread; no
                // refresh is queued here.
                _localizationProvider.SetCulture(args.NewCulture);
                PluginLocalResources.Culture = args.NewCulture;
            }
            catch (Exception e)
            {
                PluginContext.Log.Warn($"OnCultureChanged: {e}");
            }
        }

        /// <summary>
        /// Обработка изменения заказа на кухне
        /// </summary>
        private void OnKitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
        {
            try
            {
                if (_extendedLogging)
                {
                    // Serializes the whole entity with reference loops ignored, at a cost paid on
                    // every event while this flag is on.
                    PluginContext.Log.Info($"[ExtLog] KitchenOrder: {JsonConvert.SerializeObject(args.Entity, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                }

                var orderId = args.Entity?.Id;
                // An event without an id cannot be narrowed to one order, so it falls back to a
                // full refresh.
                if (orderId.HasValue)
                {
                    _processingQueue.EnqueueOrderChanged(orderId.Value, "OnKitchenOrderChanged");
                }
                else
                {
                    _processingQueue.EnqueueFullRefresh("OnKitchenOrderChanged");
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error($"OnKitchenOrderChanged: {exception}");
            }
        }

        /// <summary>
        /// Обработка изменения заказа
        /// </summary>
        private void OnOrderChanged(EntityChangedEventArgs<IOrder> args)
        {
            try
            {
                var order = args.Entity;
                if (order == null) return;

                // Удалённые заказы пропускаем
                if (order.Status == OrderStatus.Deleted)
                {
                    return;
                }

                // Every non-deleted order change is logged at info level and queues a full
                // refresh, not a per-order update.
                PluginContext.Log.Info($"OnOrderChanged (payment update): OrderId={order.Id}, " +
                    $"ProcessedPaymentsSum={order.ProcessedPaymentsSum}, ResultSum={order.ResultSum}");
                _processingQueue.EnqueueFullRefresh("OnOrderChanged");
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error($"OnOrderChanged: {exception}");
            }
        }

        /// <summary>
        /// Обработка изменения заказа на доставку
        /// </summary>
        private void OnDeliveryOrderChanged(EntityChangedEventArgs<IDeliveryOrder> args)
        {
            try
            {
                var order = args.Entity;
                if (order == null) return;

                var status = order.DeliveryStatus;
                PluginContext.Log.Info($"OnDeliveryOrderChanged: OrderId={order.Id}, DeliveryStatus={status}");

                // Только при начале и завершении приготовления
                if (status == DeliveryStatus.CookingStarted || status == DeliveryStatus.CookingCompleted)
                {
                    // Other delivery statuses are only logged.
                    _processingQueue.EnqueueFullRefresh("OnDeliveryOrderChanged");
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error($"OnDeliveryOrderChanged: {exception}");
            }
        }

        #region Очередь обработки

        /// <summary>
        /// Обработка объединённого batch из процессинговой очереди.
        /// </summary>
        private void ProcessBatch(ProcessingBatch batch)
        {
            try
            {
                // Measured from the earliest event, so it includes the debounce window and any
                // wait behind earlier batches.
                var latencyMs = (DateTime.UtcNow - batch.EarliestEventTime).TotalMilliseconds;
                PluginContext.Log.Info($"[ProcessBatch] Processing batch: {batch.CoalescedCount} events coalesced, " +
                    $"fullRefresh={batch.RequiresFullRefresh}, changedOrders={batch.ChangedOrderIds.Count}, " +
                    $"screenUpdates={batch.ScreenOrderUpdates.Count}, latency={latencyMs:F0}ms, " +
                    $"source={batch.Source}");

                // When this flag is set, the queue's ApplyEventToBatch has already cleared
                // ChangedOrderIds and stops adding to it, so the per-order branch below has
                // nothing to lose.
                if (batch.RequiresFullRefresh)
                {
                    // Полное обновление: инвалидация кэша + отправка IFullRefresh
                    _restaurantCache.Refresh();
                    _screenUpdateService.UpdateFull($"Batch:{batch.Source}");
                }
                else
                {
                    // Обработка конкретных заказов
                    if (batch.ChangedOrderIds.Count == 1)
                    {
                        // A single id goes to UpdateFast and several go to UpdateBatch; with zero
                        // ids, such as a batch of only screen updates, neither runs.
                        var orderId = batch.ChangedOrderIds.First();
                        _screenUpdateService.UpdateFast($"Batch:{batch.Source}", orderId);
                    }
                    else if (batch.ChangedOrderIds.Count > 1)
                    {
                        _screenUpdateService.UpdateBatch($"Batch:{batch.Source}", batch.ChangedOrderIds);
                    }
                }

                // Обработка точечных обновлений конкретных экранов (независимо от RequiresFullRefresh)
                foreach (var (kitchenOrderId, screenCode) in batch.ScreenOrderUpdates)
                {
                    // Runs even after a full refresh, in enqueue order; duplicate order and screen
                    // pairs are not removed.
                    _screenUpdateService.UpdateScreen($"Batch:{batch.Source}", kitchenOrderId, screenCode);
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps the error out of the queue's own catch, and the queue still
                // counts the batch as processed.
                PluginContext.Log.Error($"[ProcessBatch] Error: {ex}");
            }
        }

        #endregion

        #region IDisposable
        /// <summary>
        /// Освобождение всех ресурсов
        /// </summary>
        public void Dispose()
        {
            // Detached first, so settings application can no longer queue work while the queue
            // shuts down.
            _settingsService.SettingsApplied -= OnSettingsApplied;
            // Cancels the consumer and waits up to three seconds for it; events that arrive before
            // the subscriptions are released are dropped by the queue's disposed check.
            _processingQueue?.Dispose();
            _disposableObjects.Dispose();
            // The cache was passed in from outside, yet it is disposed here last, after the queue
            // thread that uses it has been stopped.
            _restaurantCache?.Dispose();
        }
        #endregion
    }
}
