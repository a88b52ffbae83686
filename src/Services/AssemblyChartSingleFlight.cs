/*
 * Merges concurrent loads for the same key and generation into one shared call of the load
 * delegate, and allows at most eight such calls across all keys at once. RunAsync counts each
 * caller as a participant of a Flight under _gate. The first caller starts LoadAsync in the
 * background, and every caller then waits on the flight's shared completion within its own time
 * budget. LoadAsync waits for a slot, runs the delegate, then removes the flight and publishes its
 * result or exception, so later callers start a fresh flight.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.WebKDS.Services
{
    internal sealed class AssemblyChartSingleFlight<T>
    {
        private sealed class Flight
        {
            /// <summary>
            /// Changed only under _gate; LoadAsync reads it to skip the source call once every
            /// waiting caller has left.
            /// </summary>
            public int Participants;
            /// <summary>
            /// Continuations are queued rather than run inline, so awaiting callers do not resume
            /// inside LoadAsync while it holds _gate.
            /// </summary>
            public readonly TaskCompletionSource<T> Completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private readonly TimeSpan _waitTimeout;
        private readonly object _gate = new object();
        private readonly Dictionary<Tuple<Guid, Guid>, Flight> _flights = new Dictionary<Tuple<Guid, Guid>, Flight>();
        /// <summary>
        /// Eight slots bound the number of load delegates running at the same moment, whatever
        /// their keys.
        /// </summary>
        private readonly SemaphoreSlim _loadSlots = new SemaphoreSlim(8, 8);

        public AssemblyChartSingleFlight(TimeSpan? waitTimeout = null)
        {
            _waitTimeout = waitTimeout ?? TimeSpan.FromSeconds(15);
        }

        public async Task<T> RunAsync(
            Guid key,
            Func<T> load,
            TimeSpan? remainingWait = null,
            Guid generation = default(Guid))
        {
            var flightKey = Tuple.Create(key, generation);
            // The wait is the smaller of the caller's remaining budget and the configured timeout.
            // For example, 4 s against 15 s gives 4 s, while 20 s or no value gives 15 s.
            var effectiveWait = remainingWait.HasValue && remainingWait.Value < _waitTimeout
                ? remainingWait.Value
                : _waitTimeout;
            // A spent budget throws before the caller joins any flight, so no participant count is
            // changed.
            if (effectiveWait <= TimeSpan.Zero)
            {
                throw new TimeoutException("Assembly chart request wait budget exhausted.");
            }

            bool creator;
            Flight flight;
            lock (_gate)
            {
                // The lookup and the insert share one lock, so exactly one caller per key and
                // generation becomes the creator.
                creator = !_flights.TryGetValue(flightKey, out flight);
                if (creator)
                {
                    flight = new Flight();
                    _flights.Add(flightKey, flight);
                }

                flight.Participants++;
            }

            try
            {
                if (creator)
                {
                    // Not awaited on purpose: LoadAsync catches its own exceptions and reports
                    // them only through Completion. The creator's budget also limits how long it
                    // queues for a slot.
                    _ = LoadAsync(flightKey, flight, load, effectiveWait);
                }

                if (!flight.Completion.Task.IsCompleted)
                {
                    using (var timerCancellation = new CancellationTokenSource())
                    {
                        var delayTask = Task.Delay(effectiveWait, timerCancellation.Token);
                        var completedTask = await Task.WhenAny(flight.Completion.Task, delayTask).ConfigureAwait(false);
                        // A timed-out caller leaves the flight running for the other participants;
                        // the finally block still removes it from the count.
                        if (!ReferenceEquals(completedTask, flight.Completion.Task))
                        {
                            throw new TimeoutException("Timed out waiting for a shared assembly chart load.");
                        }

                        timerCancellation.Cancel();
                    }
                }

                // Rethrows the delegate's exception, or the slot and abandonment timeouts raised
                // in LoadAsync.
                return await flight.Completion.Task.ConfigureAwait(false);
            }
            finally
            {
                // Runs on success, failure and timeout alike, so Participants drops to zero once
                // every caller has returned.
                lock (_gate)
                {
                    flight.Participants--;
                }
            }
        }

        private async Task LoadAsync(
            Tuple<Guid, Guid> key,
            Flight flight,
            Func<T> load,
            TimeSpan queueTimeout)
        {
            T result = default(T);
            Exception error = null;
            var acquired = false;
            try
            {
                acquired = await _loadSlots.WaitAsync(queueTimeout).ConfigureAwait(false);
                if (!acquired)
                {
                    throw new TimeoutException("Assembly chart source call limit reached.");
                }

                lock (_gate)
                {
                    // Every caller timed out while the load was queued, so the source is not
                    // called and the flight fails with a timeout that no one awaits.
                    if (flight.Participants == 0)
                    {
                        throw new TimeoutException("All callers left before the source call could start.");
                    }
                }

                // LongRunning gives the synchronous delegate its own thread instead of holding a
                // pool thread for the whole load.
                var loadTask = Task.Factory.StartNew(
                    load,
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
                result = await loadTask.ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                error = exception;
            }
            finally
            {
                // Only a slot that was actually acquired is released, so a queue timeout cannot
                // raise the count above eight.
                if (acquired)
                {
                    _loadSlots.Release();
                }
            }

            lock (_gate)
            {
                // The flight leaves the dictionary inside the same lock that completes it, so a
                // caller that arrives later starts a new load.
                _flights.Remove(key);
                if (error == null)
                {
                    flight.Completion.SetResult(result);
                }
                else
                {
                    flight.Completion.SetException(error);

                    // The current caller observes the exception through its await.
                    // Observe the shared task when nobody joined this flight.
                    _ = flight.Completion.Task.Exception;
                }
            }
        }

        internal int ParticipantCount(Guid key)
        {
            lock (_gate)
            {
                Flight flight;
                // Only the default generation, Guid.Empty, is looked up; flights started with any
                // other generation report 0 here.
                return _flights.TryGetValue(
                    Tuple.Create(key, Guid.Empty),
                    out flight)
                    ? flight.Participants
                    : 0;
            }
        }

        internal int InFlightCount
        {
            get
            {
                lock (_gate) { return _flights.Count; }
            }
        }
    }
}
