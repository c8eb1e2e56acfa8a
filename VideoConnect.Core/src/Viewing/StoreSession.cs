/*
 * Holds the mutable state of one store's live view: a store-wide cancellation token, its devices
 * and tiles, and the current StoreView. Each DeviceSession keeps its runs in a list. Starting a
 * new run cancels the current one, but disposes only runs whose task has already completed. A
 * cancelled run that is still working therefore keeps a usable token until StoreSession.Dispose
 * disposes every run. TileSession.Lock gives one holder at a time access to a tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Model;

namespace VideoConnect.Core.Viewing
{
    internal sealed class StoreSession : IDisposable
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public StoreSession()
        {
            Token = _cts.Token;
        }

        public object Sync { get; } = new object();
        public CancellationToken Token { get; }
        public StoreView View { get; set; }
        public List<DeviceSession> Devices { get; } = new List<DeviceSession>();
        public List<TileSession> Tiles { get; } = new List<TileSession>();

        public void Cancel()
        {
            lock (Sync)
            {
                // The store token is cancelled first, then each device's current run. The token
                // sources are only cancelled here and stay alive until Dispose.
                _cts.Cancel();
                foreach (var device in Devices)
                {
                    device.CancelRun();
                }
            }
        }

        /// <summary>
        /// Dispose does not cancel anything and takes no lock. It disposes every run source each
        /// device still retains, then the store's own source.
        /// </summary>
        public void Dispose()
        {
            foreach (var device in Devices)
            {
                device.DisposeRuns();
            }
            _cts.Dispose();
        }
    }

    /// <summary>
    /// An immutable snapshot of what is on screen. It is either the grid (ExpandedIndex -1, no
    /// handle) or one tile expanded into a separate window handle. Generation is stored exactly as
    /// given.
    /// </summary>
    internal sealed class StoreView
    {
        private StoreView(int generation, int expandedIndex, IntPtr expandedHwnd)
        {
            Generation = generation;
            ExpandedIndex = expandedIndex;
            ExpandedHwnd = expandedHwnd;
        }

        public int Generation { get; }
        public int ExpandedIndex { get; }
        public IntPtr ExpandedHwnd { get; }
        public bool IsExpanded { get { return ExpandedIndex >= 0; } }
        /// <summary>
        /// The expanded view asks for the Main stream, the grid for the Sub stream.
        /// </summary>
        public StreamKind Kind { get { return IsExpanded ? StreamKind.Main : StreamKind.Sub; } }

        public static StoreView Grid(int generation)
        {
            return new StoreView(generation, -1, IntPtr.Zero);
        }

        public static StoreView Expanded(int generation, int tileIndex, IntPtr hwnd)
        {
            return new StoreView(generation, tileIndex, hwnd);
        }

        /// <summary>
        /// In the grid every tile is shown. When a tile is expanded only its index matches, so with
        /// index 3 expanded, tiles 0 to 2 are hidden.
        /// </summary>
        public bool Shows(TileSession tile) { return !IsExpanded || tile.Index == ExpandedIndex; }

        /// <summary>
        /// While expanded, every shown tile renders into the shared expanded handle, not its own
        /// Hwnd.
        /// </summary>
        public IntPtr HwndFor(TileSession tile) { return IsExpanded ? ExpandedHwnd : tile.Hwnd; }
    }

    internal sealed class DeviceSession
    {
        public int SessionLostStreak;
        private readonly List<Task> _work = new List<Task>();
        private readonly List<DeviceRun> _runs = new List<DeviceRun>();

        public DeviceSession(DeviceConfig config, IDeviceClient client, SemaphoreSlim openSlots)
        {
            Config = config;
            Client = client;
            OpenSlots = openSlots;
            // Host and port are joined with a colon, so host "cam1" and port 8000 give
            // "cam1:8000".
            Address = config.Host + ":" + config.Port.ToString();
        }

        public DeviceConfig Config { get; }
        public IDeviceClient Client { get; }
        public string Address { get; }
        public SemaphoreSlim OpenSlots { get; }
        public EventHandler<DeviceDisconnectedEventArgs> DisconnectedHandler { get; set; }
        public DeviceState State { get; set; }
        public TileStatus LoginStatus { get; set; }
        public DeviceRun Run { get; private set; }
        public bool LoggedIn { get; set; }
        public List<TileSession> Tiles { get; } = new List<TileSession>();
        /// <summary>
        /// RunContinuationsAsynchronously stops awaiters of the first pass from running inline on
        /// the thread that completes it.
        /// </summary>
        public TaskCompletionSource<bool> FirstPass { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public DeviceRun NewRun(StoreView view)
        {
            // Prunes only runs whose task has completed. A cancelled run still executing stays in
            // _runs, so its token source is not disposed under it.
            CancelRun();
            foreach (var old in _runs.Where(run => run.IsFinished).ToList())
            {
                old.Dispose();
                _runs.Remove(old);
            }
            var next = new DeviceRun(view);
            _runs.Add(next);
            Run = next;
            return next;
        }

        public void CancelRun()
        {
            var run = Run;
            // Run is cleared before Cancel, so any token callback that runs synchronously inside
            // Cancel already sees no current run.
            Run = null;
            if (run == null)
            {
                return;
            }
            run.Cancel();
        }

        public void DisposeRuns()
        {
            foreach (var run in _runs)
            {
                run.Dispose();
            }
            _runs.Clear();
        }

        public void Track(Task task)
        {
            lock (_work)
            {
                // Completed tasks are dropped on each add, so the list holds only unfinished work
                // plus the new task.
                _work.RemoveAll(t => t.IsCompleted);
                _work.Add(task);
            }
        }

        public Task[] PendingWork()
        {
            lock (_work)
            {
                // Returns an array copied under the lock, so callers can await it without holding
                // _work.
                return _work.Where(t => !t.IsCompleted).ToArray();
            }
        }
    }

    internal sealed class DeviceRun : IDisposable
    {
        public int Opened;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public DeviceRun(StoreView view)
        {
            View = view;
            Token = _cts.Token;
        }

        public StoreView View { get; }
        public CancellationToken Token { get; }
        public Task Task { get; set; }
        /// <summary>
        /// A run whose Task was never assigned counts as unfinished, so NewRun keeps it.
        /// </summary>
        public bool IsFinished { get { return Task != null && Task.IsCompleted; } }

        public void Cancel() { _cts.Cancel(); }

        public void Dispose() { _cts.Dispose(); }
    }

    internal sealed class TileSession
    {
        public TileSession(DeviceSession device, int index, int channel, IntPtr hwnd)
        {
            Device = device;
            Index = index;
            Channel = channel;
            Hwnd = hwnd;
        }

        public DeviceSession Device { get; }
        public int Index { get; }
        public int Channel { get; }
        public IntPtr Hwnd { get; }
        public ILiveStream Stream { get; set; }

        /// <summary>
        /// Created with an initial and maximum count of 1, so only one holder at a time can own the
        /// tile.
        /// </summary>
        public SemaphoreSlim Lock { get; } = new SemaphoreSlim(1, 1);
    }
}
