using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VideoConnect.Core.Logging;
using VideoConnect.Core.Model;
using VideoConnect.Core.Viewing;

namespace VideoConnect.Core.Reachability
{
    /// <summary>
    /// Опрашивает в фоне устройства всех магазинов и сообщает, когда доступность магазина
    /// меняется: все устройства отвечают — <see cref="StoreReachability.Online"/>, часть —
    /// <see cref="StoreReachability.Degraded"/>, ни одно — <see cref="StoreReachability.Offline"/>.
    /// </summary>
    public sealed class ReachabilityMonitor : IDisposable
    {
        /// <summary>The pause between two rounds of probes.</summary>
        public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

        private readonly TcpProbe _probe;
        private readonly IDelay _delay;
        private readonly ILog _log;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly object _sync = new object();

        /// <summary>The last state reported for each store; only read and written by the loop.</summary>
        private readonly Dictionary<Guid, StoreReachability> _states = new Dictionary<Guid, StoreReachability>();

        private IReadOnlyList<StoreConfig> _stores = Array.Empty<StoreConfig>();
        /// <summary>Cancelled by <see cref="UpdateStores"/> to end the pause, so changed stores are probed at once.</summary>
        private CancellationTokenSource _wake = new CancellationTokenSource();
        private bool _started;
        private bool _disposed;

        public ReachabilityMonitor(TcpProbe probe, IDelay delay, ILog log)
        {
            _probe = probe ?? throw new ArgumentNullException(nameof(probe));
            _delay = delay ?? throw new ArgumentNullException(nameof(delay));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// A store's new state. Raised on a background thread, and only when the state differs
        /// from the last one reported for that store.
        /// </summary>
        public event Action<Guid, StoreReachability> Changed;

        /// <summary>Starts probing the stores in the background; later calls do nothing.</summary>
        public void Start(IEnumerable<StoreConfig> stores)
        {
            lock (_sync)
            {
                if (_disposed || _started) return;
                _started = true;
                _stores = stores.ToList();
            }

            Task.Run(RunAsync);
        }

        /// <summary>
        /// Replaces the stores to probe and starts a round at once. A store no longer listed is
        /// forgotten; one that comes back is reported again.
        /// </summary>
        public void UpdateStores(IEnumerable<StoreConfig> stores)
        {
            List<StoreConfig> list = stores.ToList();
            lock (_sync)
            {
                if (_disposed) return;
                _stores = list;
                _wake.Cancel();
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                // Cancelled, not disposed: a round still running reads the token.
                _stop.Cancel();
            }
        }

        private async Task RunAsync()
        {
            CancellationToken stop = _stop.Token;
            while (!stop.IsCancellationRequested)
            {
                IReadOnlyList<StoreConfig> stores;
                CancellationToken wake;
                lock (_sync)
                {
                    stores = _stores;
                    // A wake that came during the last round has already been served by this one.
                    if (_wake.IsCancellationRequested) _wake = new CancellationTokenSource();
                    wake = _wake.Token;
                }

                try
                {
                    await ProbeRoundAsync(stores, stop).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.Error("Доступность магазинов: ошибка опроса", ex);
                }

                using (CancellationTokenSource pause = CancellationTokenSource.CreateLinkedTokenSource(stop, wake))
                {
                    try
                    {
                        await _delay.Delay(Interval, pause.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Woken by UpdateStores, or stopped: the loop condition tells which.
                    }
                }
            }
        }

        private async Task ProbeRoundAsync(IReadOnlyList<StoreConfig> stores, CancellationToken stop)
        {
            // All stores are probed at the same time, so one slow store does not hold up the rest.
            StoreReachability[] results = await Task.WhenAll(
                stores.Select(store => ProbeStoreAsync(store, stop))).ConfigureAwait(false);
            if (stop.IsCancellationRequested) return;

            var listed = new HashSet<Guid>(stores.Select(s => s.Id));
            foreach (Guid id in _states.Keys.Where(id => !listed.Contains(id)).ToList())
            {
                _states.Remove(id);
            }

            for (int i = 0; i < stores.Count; i++)
            {
                Guid id = stores[i].Id;
                StoreReachability previous;
                // A store with no entry counts as Unknown, so its first result is reported unless
                // it is Unknown too.
                _states.TryGetValue(id, out previous);
                if (previous == results[i]) continue;

                _states[id] = results[i];
                Changed?.Invoke(id, results[i]);
            }
        }

        private async Task<StoreReachability> ProbeStoreAsync(StoreConfig store, CancellationToken stop)
        {
            // A store without devices has nothing to probe and stays Unknown.
            if (store.Devices.Count == 0) return StoreReachability.Unknown;

            bool[] answers = await Task.WhenAll(
                store.Devices.Select(d => _probe.AnswersAsync(d.Host, d.Port, stop))).ConfigureAwait(false);
            int answered = answers.Count(a => a);
            if (answered == answers.Length) return StoreReachability.Online;
            return answered == 0 ? StoreReachability.Offline : StoreReachability.Degraded;
        }
    }
}
