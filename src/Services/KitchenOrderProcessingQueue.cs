/*
 * Collects kitchen order events from any thread and hands them in merged batches to a single
 * background thread. Producers call the Enqueue methods; the loop blocks for a first event, then
 * gathers more for a short window, capped at 500, and passes one ProcessingBatch to the supplied
 * processor. Full refresh requests are collapsed by a flag, so at most one waits in the queue at a
 * time. Start must be called once after construction, and Dispose cancels the loop and waits up to
 * 3 s for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Event that can be queued for processing
    /// </summary>
    public class ProcessingEvent
    {
        public ProcessingEventType EventType { get; set; }
        /// <summary>
        /// Null for full refresh events.
        /// </summary>
        public Guid? KitchenOrderId { get; set; }
        public string ScreenCode { get; set; }
        public string Source { get; set; }
        public DateTime EnqueuedAt { get; set; }
    }

    /// <summary>
    /// Batch of coalesced events
    /// </summary>
    public class ProcessingBatch
    {
        public bool RequiresFullRefresh { get; set; }
        /// <summary>
        /// Emptied when a full refresh joins the batch.
        /// </summary>
        public HashSet<Guid> ChangedOrderIds { get; set; } = new HashSet<Guid>();
        /// <summary>
        /// A list, so repeated order and screen pairs are kept; a full refresh does not clear it.
        /// </summary>
        public List<(Guid OrderId, string ScreenCode)> ScreenOrderUpdates { get; set; } = new List<(Guid, string)>();
        /// <summary>
        /// Taken from the first event only; later events do not change it.
        /// </summary>
        public string Source { get; set; }
        public DateTime EarliestEventTime { get; set; }
        /// <summary>
        /// Counts every event taken into the batch, including those that added nothing.
        /// </summary>
        public int CoalescedCount { get; set; }
        public List<string> CollapsedFullRefreshSources { get; set; } = new List<string>();
    }

    /// <summary>
    /// Queue for deferred kitchen order processing
    /// </summary>
    public class KitchenOrderProcessingQueue : IDisposable
    {
        private const int DefaultDebounceWindowMs = 50; // 50ms debounce window
        private const int MaxBatchSize = 500; // Max events per batch

        private readonly BlockingCollection<ProcessingEvent> _eventQueue;
        private readonly Thread _processingThread;
        private readonly CancellationTokenSource _cts;
        private readonly Action<ProcessingBatch> _batchProcessor;
        private readonly int _debounceWindowMs;
        private volatile bool _disposed;
        /// <summary>
        /// 1 from a successful full refresh enqueue until the loop has built the batch that
        /// contains it.
        /// </summary>
        private int _fullRefreshScheduled; // Interlocked flag
        private long _processedBatchCount;
        private long _processedEventCount;
        /// <summary>
        /// Sources of requests collapsed into the pending full refresh, moved into that batch by
        /// the loop.
        /// </summary>
        private readonly ConcurrentQueue<string> _collapsedFullRefreshSources = new ConcurrentQueue<string>();

        /// <summary>
        /// Number of batches processed (diagnostic)
        /// </summary>
        public long ProcessedBatchCount => Interlocked.Read(ref _processedBatchCount);

        /// <summary>
        /// Number of events processed (diagnostic)
        /// </summary>
        public long ProcessedEventCount => Interlocked.Read(ref _processedEventCount);

        /// <summary>
        /// Current queue size
        /// </summary>
        public int QueueSize => _eventQueue.Count;

        /// <summary>
        /// The thread is created here but runs only after Start. A debounce of 0 or less makes each
        /// batch hold a single event.
        /// </summary>
        public KitchenOrderProcessingQueue(Action<ProcessingBatch> batchProcessor, int debounceWindowMs = DefaultDebounceWindowMs)
        {
            _batchProcessor = batchProcessor ?? throw new ArgumentNullException(nameof(batchProcessor));
            _debounceWindowMs = debounceWindowMs;
            _cts = new CancellationTokenSource();
            _eventQueue = new BlockingCollection<ProcessingEvent>(new ConcurrentQueue<ProcessingEvent>());
            _processingThread = new Thread(ProcessingLoop)
            {
                Name = "KDS-OrderProcessing",
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };
        }

        public void Start()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(KitchenOrderProcessingQueue));

            // A second call fails in Thread.Start, as a thread can be started only once.
            _processingThread.Start();
        }

        /// <summary>
        /// Enqueue a specific order change
        /// </summary>
        public void EnqueueOrderChanged(Guid kitchenOrderId, string source)
        {
            // After Dispose, events are dropped without error.
            if (_disposed) return;

            var evt = new ProcessingEvent
            {
                EventType = ProcessingEventType.OrderChanged,
                KitchenOrderId = kitchenOrderId,
                Source = source,
                EnqueuedAt = DateTime.UtcNow
            };

            // The collection has no capacity limit, so TryAdd does not wait for space.
            _eventQueue.TryAdd(evt);
        }

        /// <summary>
        /// Enqueue a full refresh. Multiple concurrent full refresh requests are collapsed into one.
        /// </summary>
        public void EnqueueFullRefresh(string source)
        {
            if (_disposed) return;

            // Collapse multiple full refresh requests into one
            if (Interlocked.CompareExchange(ref _fullRefreshScheduled, 1, 0) != 0)
            {
                // Already scheduled, skip duplicate but count it
                _collapsedFullRefreshSources.Enqueue(source);
                return;
            }

            var evt = new ProcessingEvent
            {
                EventType = ProcessingEventType.FullRefresh,
                Source = source,
                EnqueuedAt = DateTime.UtcNow
            };

            // Reopening the flag keeps a rejected event from blocking every later full refresh.
            if (!_eventQueue.TryAdd(evt))
            {
                // If the queue rejects the event, allow a later retry.
                Interlocked.Exchange(ref _fullRefreshScheduled, 0);
            }
        }

        /// <summary>
        /// Enqueue a screen-specific order update.
        /// </summary>
        public void EnqueueScreenOrderUpdate(Guid kitchenOrderId, string screenCode, string source)
        {
            if (_disposed) return;

            var evt = new ProcessingEvent
            {
                EventType = ProcessingEventType.ScreenOrderUpdate,
                KitchenOrderId = kitchenOrderId,
                ScreenCode = screenCode,
                Source = source,
                EnqueuedAt = DateTime.UtcNow
            };

            _eventQueue.TryAdd(evt);
        }

        /// <summary>
        /// Main processing loop
        /// </summary>
        private void ProcessingLoop()
        {
            var token = _cts.Token;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Wait for first event
                    ProcessingEvent firstEvent;
                    try
                    {
                        // Blocks until an event arrives or Dispose cancels the token.
                        firstEvent = _eventQueue.Take(token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    // Coalesce events during debounce window
                    var batch = CoalesceBatch(firstEvent, token);

                    // Clear full refresh flag if processing full refresh
                    if (batch.RequiresFullRefresh)
                    {
                        // Cleared before the processor runs, so a full refresh requested during
                        // processing queues a fresh event instead of being collapsed into one
                        // already handled.
                        Interlocked.Exchange(ref _fullRefreshScheduled, 0);
                        DrainCollapsedFullRefreshSources(batch);
                    }

                    // Process batch
                    try
                    {
                        // A processor exception is logged and the loop goes on, and the counters
                        // below are still updated.
                        _batchProcessor(batch);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            PluginContext.Log.Error($"[ProcessingQueue] Batch processing error: {ex}");
                        }
                        catch { }
                    }

                    Interlocked.Add(ref _processedEventCount, batch.CoalescedCount);
                    Interlocked.Increment(ref _processedBatchCount);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Log and continue on unexpected errors
                    Interlocked.Exchange(ref _fullRefreshScheduled, 0);
                    while (_collapsedFullRefreshSources.TryDequeue(out _))
                    {
                    }
                    try
                    {
                        PluginContext.Log.Error($"[ProcessingQueue] Processing loop error: {ex}");
                    }
                    catch { }

                    try
                    {
                        // A short pause so a repeating error does not spin the thread.
                        Thread.Sleep(100); // Brief backoff before continuing
                    }
                    catch (ThreadInterruptedException)
                    {
                        break;
                    }
                }
            }
        }

        private void DrainCollapsedFullRefreshSources(ProcessingBatch batch)
        {
            while (_collapsedFullRefreshSources.TryDequeue(out var collapsedSource))
                batch.CollapsedFullRefreshSources.Add(collapsedSource);
        }

        /// <summary>
        /// Coalesce events into a batch with debouncing
        /// </summary>
        private ProcessingBatch CoalesceBatch(ProcessingEvent firstEvent, CancellationToken token)
        {
            // The first event sets the batch source and time.
            var batch = new ProcessingBatch
            {
                Source = firstEvent.Source,
                EarliestEventTime = firstEvent.EnqueuedAt,
                CoalescedCount = 1
            };

            ApplyEventToBatch(batch, firstEvent);

            // Debounce: wait for additional events
            var deadline = DateTime.UtcNow.AddMilliseconds(_debounceWindowMs);

            // At 500 events the batch closes even if the window has time left.
            while (DateTime.UtcNow < deadline && batch.CoalescedCount < MaxBatchSize)
            {
                // The cast drops fractions, so 0.7 ms left becomes 0 and ends the wait.
                var remainingMs = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remainingMs <= 0) break;

                try
                {
                    // Waits at most the remaining time; false means the window passed with no
                    // event.
                    if (_eventQueue.TryTake(out var nextEvent, remainingMs, token))
                    {
                        ApplyEventToBatch(batch, nextEvent);
                        batch.CoalescedCount++;
                    }
                    else
                    {
                        break; // Timeout, no more events in debounce window
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            return batch;
        }

        /// <summary>
        /// Apply event to batch, coalescing duplicate order IDs
        /// </summary>
        private static void ApplyEventToBatch(ProcessingBatch batch, ProcessingEvent evt)
        {
            switch (evt.EventType)
            {
                case ProcessingEventType.FullRefresh:
                    batch.RequiresFullRefresh = true;
                    // Order changes that follow in the same batch are skipped by the check in the
                    // OrderChanged case; screen updates are kept.
                    batch.ChangedOrderIds.Clear(); // Full refresh supersedes specific updates
                    break;

                case ProcessingEventType.OrderChanged:
                    if (!batch.RequiresFullRefresh && evt.KitchenOrderId.HasValue)
                    {
                        batch.ChangedOrderIds.Add(evt.KitchenOrderId.Value);
                    }
                    break;

                case ProcessingEventType.ScreenOrderUpdate:
                    if (evt.KitchenOrderId.HasValue && !string.IsNullOrEmpty(evt.ScreenCode))
                    {
                        batch.ScreenOrderUpdates.Add((evt.KitchenOrderId.Value, evt.ScreenCode));
                    }
                    break;

                default:
                    // From CoalesceBatch this reaches the loop's outer catch, and the events
                    // gathered so far are not processed.
                    throw new ArgumentOutOfRangeException();
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // Cancelling first wakes the blocked Take or TryTake so the loop can exit.
            _cts.Cancel();
            _eventQueue.CompleteAdding();

            if (_processingThread.IsAlive)
            {
                // Waits at most 3 s; the thread is a background thread, so it does not keep the
                // process alive.
                _processingThread.Join(TimeSpan.FromSeconds(3));
            }

            _cts.Dispose();
            _eventQueue.Dispose();
        }
    }
}
