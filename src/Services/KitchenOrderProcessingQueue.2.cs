using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Brarovo.Front.Api.WebKDS.Services
{
    // ==========================================
    // Event & Batch Models
    // ==========================================

    /// <summary>
    /// Событие обработки заказа, помещаемое в очередь для асинхронной обработки.
    /// </summary>
    public class ProcessingEvent
    {
        public ProcessingEventType EventType { get; set; }
        public Guid? KitchenOrderId { get; set; }
        /// <summary>
        /// Set only for ScreenOrderUpdate events; null for the other types.
        /// </summary>
        public string ScreenCode { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// UTC timestamp of enqueueing; the earliest one becomes the batch latency reference.
        /// </summary>
        public DateTime EnqueuedAt { get; set; }
    }

    /// <summary>
    /// Объединённый пакет событий (batch) — результат debounce/coalescing.
    /// </summary>
    public class ProcessingBatch
    {
        /// <summary>
        /// True если хотя бы одно событие в batch требует полного обновления всех экранов.
        /// </summary>
        public bool RequiresFullRefresh { get; set; }

        /// <summary>
        /// Набор ID заказов, требующих обновления (только если нет полного обновления).
        /// </summary>
        public HashSet<Guid> ChangedOrderIds { get; set; } = new HashSet<Guid>();

        /// <summary>
        /// Точечные обновления по конкретным экранам.
        /// </summary>
        public List<(Guid KitchenOrderId, string ScreenCode)> ScreenOrderUpdates { get; set; } = new List<(Guid, string)>();

        /// <summary>
        /// Source первого события в batch (для логирования).
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Время самого раннего события в batch (для метрик latency).
        /// </summary>
        public DateTime EarliestEventTime { get; set; }

        /// <summary>
        /// Количество событий, объединённых в этот batch.
        /// </summary>
        public int CoalescedCount { get; set; }
    }

    // ==========================================
    // Processing Queue
    // ==========================================

    /// <summary>
    /// Очередь обработки заказов с debounce-коалесценсом.
    /// Потокобезопасная на основе BlockingCollection.
    /// </summary>
    public class KitchenOrderProcessingQueue : IDisposable
    {
        /// <summary>
        /// Batch collection window: after the first event, further events are gathered for up to
        /// this many milliseconds.
        /// </summary>
        private const int DefaultDebounceWindowMs = 50;
        /// <summary>
        /// Caps the events in one batch, so a steady event stream cannot keep the window filling
        /// indefinitely.
        /// </summary>
        private const int MaxBatchSize = 500;

        private readonly BlockingCollection<ProcessingEvent> _eventQueue;
        private readonly Thread _processingThread;
        private readonly CancellationTokenSource _cts;
        private readonly Action<ProcessingBatch> _batchProcessor;
        private readonly int _debounceWindowMs;
        private volatile bool _disposed;

        // Статистика для метрик
        private long _processedBatchCount;
        private long _processedEventCount;

        public long ProcessedBatchCount => Interlocked.Read(ref _processedBatchCount);
        public long ProcessedEventCount => Interlocked.Read(ref _processedEventCount);
        public int QueueSize => _eventQueue.Count;

        /// <summary>
        /// Создаёт очередь обработки.
        /// </summary>
        /// <param name="batchProcessor">Делегат для обработки объединённого batch.</param>
        /// <param name="debounceWindowMs">Окно debounce-коалесценса в мс.</param>
        public KitchenOrderProcessingQueue(Action<ProcessingBatch> batchProcessor, int debounceWindowMs = DefaultDebounceWindowMs)
        {
            _batchProcessor = batchProcessor ?? throw new ArgumentNullException(nameof(batchProcessor));
            _debounceWindowMs = debounceWindowMs;
            _cts = new CancellationTokenSource();
            // Unbounded ConcurrentQueue keeps FIFO order; TryAdd never blocks here, but throws
            // once CompleteAdding has been called in Dispose.
            _eventQueue = new BlockingCollection<ProcessingEvent>(new ConcurrentQueue<ProcessingEvent>());

            // A single dedicated consumer thread, so batches are processed strictly one after
            // another and the processor delegate never runs concurrently with itself.
            _processingThread = new Thread(ProcessingLoop)
            {
                Name = "KDS-OrderProcessing",
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };
        }

        /// <summary>
        /// Запускает поток обработки.
        /// </summary>
        public void Start()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(KitchenOrderProcessingQueue));
            // Calling Start twice throws ThreadStateException, since a Thread can only be started
            // once.
            _processingThread.Start();
        }

        /// <summary>
        /// Добавляет событие изменения конкретного заказа (быстрый путь).
        /// </summary>
        public void EnqueueOrderChanged(Guid kitchenOrderId, string source)
        {
            // Events arriving after Dispose are silently dropped; a race with Dispose can still
            // reach TryAdd after CompleteAdding.
            if (_disposed) return;
            _eventQueue.TryAdd(new ProcessingEvent
            {
                EventType = ProcessingEventType.OrderChanged,
                KitchenOrderId = kitchenOrderId,
                Source = source,
                EnqueuedAt = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Добавляет запрос на полное обновление всех экранов.
        /// </summary>
        public void EnqueueFullRefresh(string source)
        {
            if (_disposed) return;
            _eventQueue.TryAdd(new ProcessingEvent
            {
                EventType = ProcessingEventType.FullRefresh,
                Source = source,
                EnqueuedAt = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Добавляет точечное обновление конкретного заказа на конкретном экране.
        /// </summary>
        public void EnqueueScreenOrderUpdate(Guid kitchenOrderId, string screenCode, string source)
        {
            if (_disposed) return;
            _eventQueue.TryAdd(new ProcessingEvent
            {
                EventType = ProcessingEventType.ScreenOrderUpdate,
                KitchenOrderId = kitchenOrderId,
                ScreenCode = screenCode,
                Source = source,
                EnqueuedAt = DateTime.UtcNow
            });
        }

        private void ProcessingLoop()
        {
            var token = _cts.Token;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Блокируемся на первом событии
                    ProcessingEvent firstEvent;
                    try
                    {
                        // Blocks with no timeout until an event arrives, so an idle queue consumes
                        // no CPU.
                        firstEvent = _eventQueue.Take(token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    // Начинаем сбор batch: coalescing окно
                    var batch = CoalesceBatch(firstEvent, token);

                    // Обработка batch
                    try
                    {
                        // Runs on the processing thread; a slow processor delays all later
                        // batches, which pile up in the queue meanwhile.
                        _batchProcessor(batch);
                    }
                    catch (Exception ex)
                    {
                        // Защита от необработанных исключений в потоке обработки
                        try { PluginContext.Log.Error($"[ProcessingQueue] Batch processing error: {ex}"); } catch { }
                    }

                    // Counters are updated even when the processor threw, so they count attempted
                    // rather than successful events.
                    Interlocked.Add(ref _processedEventCount, batch.CoalescedCount);
                    Interlocked.Increment(ref _processedBatchCount);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    try { PluginContext.Log.Error($"[ProcessingQueue] Processing loop error: {ex}"); } catch { }
                    // Не дадим потоку упасть — возобновляем цикл
                    try { Thread.Sleep(100); } catch (ThreadInterruptedException) { break; }
                }
            }
        }

        /// <summary>
        /// Собирает batch: берёт первое событие + все прибывшие в течение coalescing-окна.
        /// OrderChanged для одного заказа -> один сигнал.
        /// FullRefresh объединяется в одно полное обновление.
        /// ScreenOrderUpdate объединяется в batch по конкретным экранам.
        /// </summary>
        private ProcessingBatch CoalesceBatch(ProcessingEvent firstEvent, CancellationToken token)
        {
            // The first event starts the window, so an isolated event is delivered about 50 ms
            // after it is dequeued.
            var batch = new ProcessingBatch
            {
                Source = firstEvent.Source,
                EarliestEventTime = firstEvent.EnqueuedAt,
                CoalescedCount = 1
            };

            ApplyEventToBatch(batch, firstEvent);

            // Сбор дополнительных событий в coalescing-окне
            var windowEnd = DateTime.UtcNow.AddMilliseconds(_debounceWindowMs);

            // The window is fixed from the first event and is not extended by later arrivals; e.g.
            // 50 ms yields at most one batch per ~50 ms under steady load.
            while (DateTime.UtcNow < windowEnd && batch.CoalescedCount < MaxBatchSize)
            {
                // Truncation to int can give 0 when under 1 ms remains, which ends the window
                // early.
                var remainingMs = (int)(windowEnd - DateTime.UtcNow).TotalMilliseconds;
                if (remainingMs <= 0)
                    break;

                try
                {
                    // An empty queue during the remaining time returns false and closes the batch
                    // early rather than waiting on the token.
                    if (_eventQueue.TryTake(out var nextEvent, remainingMs, token))
                    {
                        ApplyEventToBatch(batch, nextEvent);
                        batch.CoalescedCount++;
                    }
                    else
                    {
                        break; // Timeout — окно закрыто
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            return batch;
        }

        private static void ApplyEventToBatch(ProcessingBatch batch, ProcessingEvent evt)
        {
            switch (evt.EventType)
            {
                case ProcessingEventType.FullRefresh:
                    batch.RequiresFullRefresh = true;
                    // Once a full refresh is set, later OrderChanged events are also ignored
                    // below, so ChangedOrderIds stays empty for the rest of the batch.
                    batch.ChangedOrderIds.Clear(); // Не нужно — полное обновление покроет всё
                    break;

                case ProcessingEventType.OrderChanged:
                    // Duplicate order IDs collapse in the HashSet, so repeated changes to one
                    // order give a single update.
                    if (!batch.RequiresFullRefresh && evt.KitchenOrderId.HasValue)
                    {
                        batch.ChangedOrderIds.Add(evt.KitchenOrderId.Value);
                    }
                    break;

                case ProcessingEventType.ScreenOrderUpdate:
                    // Screen updates are kept as a list, not deduplicated, and survive a full
                    // refresh; events without an ID or screen code are dropped.
                    if (evt.KitchenOrderId.HasValue && !string.IsNullOrEmpty(evt.ScreenCode))
                    {
                        batch.ScreenOrderUpdates.Add((evt.KitchenOrderId.Value, evt.ScreenCode));
                    }
                    break;

                default:
                    // Reached only if a new ProcessingEventType value is added without a case
                    // here; the exception is caught in ProcessingLoop and the batch is lost.
                    throw new ArgumentOutOfRangeException();
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // Cancel first wakes the consumer blocked in Take; CompleteAdding then rejects further
            // producers.
            _cts.Cancel();
            _eventQueue.CompleteAdding();

            if (_processingThread.IsAlive)
            {
                // Waits at most 3 s; if the processor is still running, the token source and queue
                // are disposed under it.
                _processingThread.Join(TimeSpan.FromSeconds(3));
            }

            _cts.Dispose();
            _eventQueue.Dispose();
        }
    }
}
