/*
 * Collapses concurrent requests for the same key and generation into one shared load. The first
 * caller becomes the leader and starts the load in the background. Every caller, the leader
 * included, awaits the same completion task within its own wait budget. Flights live in a
 * dictionary guarded by one lock, and each flight counts its current participants so the load can
 * be skipped when all of them have left. At most eight loads run at once, and a flight is removed
 * before its outcome is published, so a later request starts a fresh load.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Deduplicates same-key requests while one caller runs the slow synchronous load.
    /// Every submitter observes the bounded completion task; only the first submitter runs load.
    /// </summary>
    internal sealed class AssemblyChartSingleFlight<T>
    {
        private readonly TimeSpan _waitTimeout;
        private readonly object _gate = new object();
        /// <summary>
        /// Keyed by (key, generation), so a request with a different generation never joins a
        /// flight started under another one.
        /// </summary>
        private readonly Dictionary<Tuple<Guid, Guid>, Flight> _flights = new Dictionary<Tuple<Guid, Guid>, Flight>();
        /// <summary>
        /// Caps concurrent source calls at eight across all keys; a leader that cannot get a slot
        /// within its wait fails its whole flight.
        /// </summary>
        private readonly SemaphoreSlim _loadSlots = new SemaphoreSlim(8, 8);

        public AssemblyChartSingleFlight(TimeSpan? waitTimeout = null)
        {
            _waitTimeout = waitTimeout ?? TimeSpan.FromSeconds(15);
        }

        public async Task<T> RunAsync(Guid key, Func<T> load, TimeSpan? remainingWait = null, Guid generation = default(Guid))
        {
            var flightKey = Tuple.Create(key, generation);
            // The effective wait is the smaller of the caller's remaining budget and the
            // configured timeout; e.g. 4s remaining with the 15s default gives 4s.
            TimeSpan wait = remainingWait.HasValue && remainingWait.Value < _waitTimeout
                ? remainingWait.Value : _waitTimeout;
            if (wait <= TimeSpan.Zero)
                throw new TimeoutException("Assembly chart request wait budget exhausted.");

            bool isLeader;
            Flight flight;
            object gate = _gate;
            bool gateTaken = false;
            try
            {
                Monitor.Enter(gate, ref gateTaken);
                isLeader = !_flights.TryGetValue(flightKey, out flight);
                if (isLeader)
                {
                    flight = new Flight();
                    _flights.Add(flightKey, flight);
                }
                // Counted under the lock before any awaiting, so LoadAsync sees this caller when
                // it checks whether anyone is still waiting.
                flight.Participants++;
            }
            finally
            {
                if (gateTaken)
                    Monitor.Exit(gate);
            }

            try
            {
                if (isLeader)
                    LoadAsync(flightKey, flight, load, wait);

                if (!flight.Completion.Task.IsCompleted)
                {
                    using (var timeout = new CancellationTokenSource())
                    {
                        Task delay = Task.Delay(wait, timeout.Token);
                        if (await Task.WhenAny(flight.Completion.Task, delay).ConfigureAwait(false) != flight.Completion.Task)
                        {
                            throw new TimeoutException("Timed out waiting for a shared assembly chart load.");
                        }
                        // Cancels the pending delay so its timer does not outlive a wait that
                        // already completed.
                        timeout.Cancel();
                    }
                }
                return await flight.Completion.Task.ConfigureAwait(false);
            }
            finally
            {
                // Runs on result, error or timeout alike, so a caller that gives up no longer
                // counts as a participant.
                lock (_gate)
                    flight.Participants--;
            }
        }

        private async Task LoadAsync(Tuple<Guid, Guid> key, Flight flight, Func<T> load, TimeSpan queueTimeout)
        {
            T result = default(T);
            Exception error = null;
            bool acquired = false;
            try
            {
                // Queuing for a slot never lasts longer than the leader's own wait budget.
                acquired = await _loadSlots.WaitAsync(queueTimeout).ConfigureAwait(false);
                if (!acquired)
                    throw new TimeoutException("Assembly chart source call limit reached.");
                Monitor.Enter(_gate);
                try
                {
                    // If every participant left while this load queued for a slot, the source call
                    // is skipped and the flight fails instead.
                    if (flight.Participants == 0)
                        throw new TimeoutException("All callers left before the source call could start.");
                }
                finally { Monitor.Exit(_gate); }

                // Runs the synchronous load as a long-running task on the default scheduler, so
                // the slow call does not hold a regular thread-pool worker.
                result = await Task.Factory.StartNew(
                    load,
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                if (acquired)
                    _loadSlots.Release();
            }

            Monitor.Enter(_gate);
            try
            {
                // Removed under the lock before completion is set, so a request arriving
                // afterwards starts a new flight instead of joining a finished one.
                _flights.Remove(key);
                if (error == null)
                    flight.Completion.SetResult(result);
                else
                {
                    flight.Completion.SetException(error);
                    // Reading Exception marks the fault as observed, so a failure that nobody
                    // awaits is not reported as an unobserved task exception.
                    _ = flight.Completion.Task.Exception;
                }
            }
            finally { Monitor.Exit(_gate); }
        }

        internal int ParticipantCount(Guid key)
        {
            lock (_gate)
            {
                Flight flight;
                // Looks up only the flight with the default generation.
                return _flights.TryGetValue(Tuple.Create(key, Guid.Empty), out flight) ? flight.Participants : 0;
            }
        }

        internal int InFlightCount
        {
            get
            {
                lock (_gate) return _flights.Count;
            }
        }

        private sealed class Flight
        {
            public int Participants;
            // Continuations must not run synchronously under _gate (TPL executes continuations inline on the
            // completing thread).
            public readonly TaskCompletionSource<T> Completion = new TaskCompletionSource<T>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
