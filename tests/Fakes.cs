/*
 * Stands in for a recorder, a delay source, a clock and a log, all in memory, so tests can drive
 * the app's device, timing and logging contracts without hardware or real waits. FakeDevice holds
 * the behaviour a test configures and a shared call queue. Each Client it creates reads those
 * public fields when called, so a test can change them between calls. Every operation is recorded
 * as a text line that tests read back through CallsStartingWith. Downloads stream on a pool thread
 * behind DownloadGate, and logouts block on LogoutGate. Wait polls a condition, optionally pumping
 * the WinForms queue, to keep a test in step with background work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Logging;
using VideoConnect.Core.Viewing;

namespace VideoConnect.Tests
{
    /// <summary>A recorder in memory: the device contracts as the tests drive them.</summary>
    internal sealed class FakeDevice : IDeviceClientFactory
    {
        /// <summary>
        /// Compared with the endpoint's password on each login; a mismatch gives WrongCredentials,
        /// but only after LoginError and FailLogins have had their turn.
        /// </summary>
        public string Password = "pass";
        /// <summary>
        /// Channels probed after login and scanned by HasRecords; a client that is not logged in
        /// reports zero instead.
        /// </summary>
        public int Channels = 4;
        /// <summary>When set, every login fails with it.</summary>
        public DeviceErrorKind? LoginError;
        /// <summary>Logins that fail with Unreachable before one succeeds.</summary>
        public int FailLogins;
        /// <summary>
        /// A channel listed here probes as unavailable, fails a live open with Unknown and SdkCode
        /// -1, and fails a playback open with NoRecords.
        /// </summary>
        public readonly HashSet<int> FailingChannels = new HashSet<int>();
        /// <summary>The day map per day; null gives a day without records.</summary>
        public Func<DateTime, DayRecords> Days = day => DayRecords.Empty(day);
        /// <summary>The bytes a download streams for (channel, from, to); null gives NoRecords.</summary>
        public Func<int, DateTime, DateTime, byte[]> Download = (channel, from, to) => null;
        /// <summary>A download waits on this before it streams, so a test can cancel it midway.</summary>
        public ManualResetEventSlim DownloadGate = new ManualResetEventSlim(true);
        /// <summary>A logout waits on this, so a test can see what waits for it.</summary>
        public ManualResetEventSlim LogoutGate = new ManualResetEventSlim(true);
        /// <summary>The progress a download reads once its end is reported; -1 as when the recorder then closes the link.</summary>
        public int ProgressAfterEnd = 100;
        /// <summary>
        /// Shared by every client, playback and download of this device, in enqueue order; it is
        /// concurrent because clients may be called from several threads while a test reads it.
        /// </summary>
        public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
        /// <summary>
        /// Counted across all clients and never reset, so FailLogins counts attempts over the
        /// device's whole life, not per client.
        /// </summary>
        public int LoginCount;

        /// <summary>
        /// Each call gives a fresh client with its own login flag, while all of them share this
        /// device's settings and call queue.
        /// </summary>
        public IDeviceClient Create() => new Client(this);

        /// <summary>
        /// Uses an ordinal prefix match, so "download " selects only download lines and keeps their
        /// order.
        /// </summary>
        public string[] CallsStartingWith(string prefix) => Calls.Where(c => c.StartsWith(prefix, StringComparison.Ordinal)).ToArray();

        private sealed class Client : IDeviceClient
        {
            private readonly FakeDevice _device;
            /// <summary>
            /// Set by a successful login and cleared by a failed login, a logout or Dispose; it
            /// decides the channel count and whether live opens work.
            /// </summary>
            private bool _loggedIn;

            public Client(FakeDevice device) { _device = device; }

            /// <summary>
            /// Handlers are discarded, so this fake never raises a disconnect.
            /// </summary>
            public event EventHandler<DeviceDisconnectedEventArgs> Disconnected { add { } remove { } }

            private int ChannelCount => _loggedIn ? _device.Channels : 0;

            public Task<DeviceResult> LoginAsync(DeviceEndpoint endpoint, CancellationToken ct)
            {
                ct.ThrowIfCancellationRequested();
                // Atomic, because logins from several clients may run at once; the value returned
                // is this attempt's number.
                int attempt = Interlocked.Increment(ref _device.LoginCount);
                _device.Calls.Enqueue("login " + endpoint.User + "@" + endpoint.Host + ":" + endpoint.Port);
                // LoginError wins first, then the first FailLogins attempts give Unreachable, then
                // the password decides. With FailLogins = 2 and the right password, attempts 1 and
                // 2 fail and attempt 3 succeeds.
                DeviceErrorKind error = _device.LoginError
                    ?? (attempt <= _device.FailLogins ? DeviceErrorKind.Unreachable
                    : endpoint.Password != _device.Password ? DeviceErrorKind.WrongCredentials : DeviceErrorKind.None);
                // A failed login also clears an earlier success on the same client.
                _loggedIn = error == DeviceErrorKind.None;
                return Task.FromResult(new DeviceResult { Success = _loggedIn, Error = error });
            }

            public Task LogoutAsync()
            {
                // Blocks the calling thread before returning an already completed task, so while a
                // test holds the gate the caller itself is stuck.
                _device.LogoutGate.Wait();
                _device.Calls.Enqueue("logout");
                _loggedIn = false;
                return Task.CompletedTask;
            }

            public Task<IReadOnlyList<ChannelProbe>> ProbeChannelsAsync(CancellationToken ct)
            {
                // Probes channels 0 to ChannelCount - 1, which gives an empty list before login.
                IReadOnlyList<ChannelProbe> probes = Enumerable.Range(0, ChannelCount)
                    .Select(c => new ChannelProbe { Channel = c, Available = !_device.FailingChannels.Contains(c) }).ToList();
                return Task.FromResult(probes);
            }

            public Task<LiveOpenResult> OpenLiveAsync(int channel, StreamKind kind, IntPtr hwnd, CancellationToken ct)
            {
                // Recorded before any check, so failed opens appear in Calls too.
                _device.Calls.Enqueue("live " + channel + " " + kind);
                if (!_loggedIn) return Task.FromResult(new LiveOpenResult { Error = DeviceErrorKind.SessionLost });
                if (_device.FailingChannels.Contains(channel)) return Task.FromResult(new LiveOpenResult { Error = DeviceErrorKind.Unknown, SdkCode = -1 });
                return Task.FromResult(new LiveOpenResult { Success = true, Stream = new Stream(channel, kind) });
            }

            public Task<RecordDaysResult> GetRecordDaysAsync(int year, int month, CancellationToken ct)
            {
                // Calls the Days delegate once for each day from 1 to the month's length and keeps
                // the days that have any record.
                var days = Enumerable.Range(1, DateTime.DaysInMonth(year, month))
                    .Where(d => HasRecords(_device.Days(new DateTime(year, month, d)))).ToList();
                return Task.FromResult(new RecordDaysResult { Success = true, Days = days });
            }

            private bool HasRecords(DayRecords day) =>
                Enumerable.Range(0, _device.Channels).Any(c => day.Minutes(c)?.Any(kind => kind != RecordKind.None) == true);

            public Task<DayRecordsResult> GetDayRecordsAsync(DateTime day, CancellationToken ct)
            {
                _device.Calls.Enqueue("day " + day.ToString("yyyy-MM-dd"));
                // The delegate receives the date with its time part dropped; its map is passed
                // back unchanged.
                return Task.FromResult(new DayRecordsResult { Success = true, Records = _device.Days(day.Date) });
            }

            public Task<PlaybackOpenResult> OpenPlaybackAsync(int channel, DateTime from, DateTime to, IntPtr hwnd, CancellationToken ct)
            {
                _device.Calls.Enqueue("playback " + channel + " " + from.ToString("yyyy-MM-dd HH:mm:ss"));
                // The login flag is not checked here; only FailingChannels makes a playback open
                // fail.
                if (_device.FailingChannels.Contains(channel)) return Task.FromResult(new PlaybackOpenResult { Error = DeviceErrorKind.NoRecords });
                return Task.FromResult(new PlaybackOpenResult { Success = true, Playback = new Playback(_device, channel) });
            }

            public Task<DownloadOpenResult> StartDownloadAsync(int channel, DateTime from, DateTime to, IDownloadSink sink, CancellationToken ct)
            {
                // Logs the start as a full date and time but the end as time only.
                _device.Calls.Enqueue("download " + channel + " " + from.ToString("yyyy-MM-dd HH:mm:ss") + " " + to.ToString("HH:mm:ss"));
                // The delegate runs on the caller's thread; null returns NoRecords before any
                // background work starts.
                byte[] data = _device.Download(channel, from, to);
                if (data == null) return Task.FromResult(new DownloadOpenResult { Error = DeviceErrorKind.NoRecords });
                var download = new RecordDownload { AfterEnd = _device.ProgressAfterEnd };
                // Streaming starts on the pool after the handle has been returned, so sink
                // callbacks never arrive on the caller's thread.
                Task.Run(() =>
                {
                    // A test that resets the gate holds back all data until it sets the gate
                    // again, which gives it time to dispose the download first.
                    _device.DownloadGate.Wait();
                    // Sends 4096-byte chunks, so 10000 bytes go out as 4096, 4096 and 1808.
                    // Disposal is checked before each chunk, so the stream stops at a chunk
                    // boundary.
                    for (int offset = 0; offset < data.Length && !download.Disposed; offset += 4096)
                    {
                        int count = Math.Min(4096, data.Length - offset);
                        // A fresh array for each chunk, so a sink may keep what it receives.
                        var chunk = new byte[count];
                        Buffer.BlockCopy(data, offset, chunk, 0, count);
                        sink.OnData(chunk, count);
                    }
                    // A disposed download never reports its end, and its progress keeps reading 0.
                    if (download.Disposed) return;
                    // Set before OnEnd, so a sink that reads progress inside OnEnd already sees
                    // AfterEnd.
                    download.EndReported = true;
                    sink.OnEnd();
                });
                return Task.FromResult(new DownloadOpenResult { Success = true, Download = download });
            }

            /// <summary>
            /// Only drops the login flag; nothing is enqueued and LogoutGate is not waited on.
            /// </summary>
            public void Dispose() { _loggedIn = false; }
        }

        private sealed class Stream : ILiveStream
        {
            public Stream(int channel, StreamKind kind) { Channel = channel; Kind = kind; }
            public int Channel { get; }
            public StreamKind Kind { get; }
            public void Dispose() { }
        }

        private sealed class Playback : IPlayback
        {
            private readonly FakeDevice _device;
            public Playback(FakeDevice device, int channel) { _device = device; Channel = channel; }
            public int Channel { get; }
            /// <summary>
            /// Always succeeds and records the request, so tests check commands through Calls.
            /// </summary>
            public bool SetPaused(bool paused) { _device.Calls.Enqueue("pause " + Channel + " " + paused); return true; }
            public bool SetSpeed(PlaybackSpeed speed) { _device.Calls.Enqueue("speed " + Channel + " " + speed); return true; }
            /// <summary>
            /// Disposal is recorded as a "stop" line for the channel.
            /// </summary>
            public void Dispose() { _device.Calls.Enqueue("stop " + Channel); }
        }

        private sealed class RecordDownload : IRecordDownload
        {
            /// <summary>
            /// Volatile, because the streaming task reads it while another thread sets it.
            /// </summary>
            public volatile bool Disposed;
            public int AfterEnd;
            public bool EndReported { get; set; }
            /// <summary>
            /// Reads 0 until the end is reported, then AfterEnd: 100 by default, or -1 when a test
            /// sets it so.
            /// </summary>
            public Task<int> GetProgressAsync() => Task.FromResult(EndReported ? AfterEnd : 0);
            public void Dispose() { Disposed = true; }
        }
    }

    /// <summary>Waits that end at once, or only when cancelled; each asked length is kept.</summary>
    internal sealed class FakeDelay : IDelay
    {
        /// <summary>
        /// Keeps every requested length in order, including the waits that then hang.
        /// </summary>
        public readonly ConcurrentQueue<TimeSpan> Asked = new ConcurrentQueue<TimeSpan>();
        /// <summary>True: waits hang until cancelled, so retries stay visible.</summary>
        public bool Hang;
        /// <summary>Waits this long or longer hang until cancelled too, e.g. retry pauses but not polls.</summary>
        public TimeSpan HangFrom = TimeSpan.MaxValue;

        public Task Delay(TimeSpan duration, CancellationToken ct)
        {
            Asked.Enqueue(duration);
            // A hanging wait ends only through cancellation, while any other wait ends after about
            // a millisecond. With HangFrom at five seconds, a one-second wait passes at once and a
            // ten-second wait hangs.
            return Hang || duration >= HangFrom ? Task.Delay(Timeout.Infinite, ct) : Task.Delay(1, ct);
        }
    }

    internal sealed class FakeClock : IClock
    {
        /// <summary>
        /// A fixed, settable time, so results never depend on the real clock.
        /// </summary>
        public DateTime Now { get; set; } = new DateTime(2026, 12, 15, 12, 0, 0);
    }

    internal sealed class ListLog : ILog
    {
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        public void Info(string message) { Lines.Enqueue("INFO " + message); }
        /// <summary>
        /// Prefixes each line with its level; an error with an exception gets the exception's
        /// message appended after a colon.
        /// </summary>
        public void Error(string message, Exception ex = null) { Lines.Enqueue("ERROR " + message + (ex == null ? "" : ": " + ex.Message)); }
    }

    internal static class Wait
    {
        /// <summary>Polls until the condition holds, up to five seconds.</summary>
        public static void Until(Func<bool> condition, int ms = 5000)
        {
            // The deadline uses UTC, so a local clock change cannot stretch or shorten it.
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition())
            {
                // Checked only after the condition fails, so a condition true on the first call
                // never times out; each further try comes about 10 ms later.
                if (DateTime.UtcNow > until) throw new TimeoutException("condition not met");
                Thread.Sleep(10);
            }
        }

        /// <summary>Until, with the UI thread's queue pumped, so posts to its controls run.</summary>
        public static void UntilPumped(Func<bool> condition)
        {
            Until(() =>
            {
                // DoEvents runs the messages queued on the calling thread, so this helps only when
                // called on the thread that owns the controls.
                System.Windows.Forms.Application.DoEvents();
                return condition();
            });
        }
    }
}
