/*
 * Runs one channel download from a device client into a file sink and watches it until it ends or
 * fails. StartAsync opens the download and sets Download and DownloadStarted. WaitEndAsync,
 * WaitQuietTailAsync and the flow checks all read that state and the sink, so they must come after
 * a successful StartAsync. WaitEndAsync polls every ExportRules.ProgressPeriod, checks the sink,
 * stall and time limits, and reports a percent and a remaining-time estimate. MarkConnectionLost
 * may be called from another thread; it shares _lostSync with the end flag and cancels the poll
 * delay so the loop reacts at once. CloseDownload then Dispose release the resources.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Logging;
using VideoConnect.Core.Viewing;

namespace VideoConnect.Core.Export
{
    internal sealed class RecordFetch : IDisposable
    {
        /// <summary>
        /// The tail wait is at most three rounds of one quiet second each, so it adds roughly three
        /// seconds at most.
        /// </summary>
        internal const int TailMaxRounds = 3;
        internal static readonly TimeSpan TailQuietPeriod = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Progress samples older than ten seconds are dropped, so the remaining-time estimate
        /// follows only recent speed.
        /// </summary>
        internal static readonly TimeSpan RemainingWindow = TimeSpan.FromSeconds(10);

        private readonly IDelay _delay;
        private readonly IClock _clock;
        private readonly ILog _log;
        private readonly string _prefix;
        private readonly string _address;
        private readonly CancellationToken _token;
        /// <summary>
        /// Tells whether a cancellation is the caller's, which decides if
        /// OperationCanceledException is rethrown or turned into a failure.
        /// </summary>
        private readonly Func<bool> _cancelled;
        private readonly CancellationToken _pollToken;
        private readonly object _lostSync = new object();
        /// <summary>
        /// Linked to the caller's token, and cancelled by MarkConnectionLost only to cut the
        /// current poll delay short; it is set to null in Dispose.
        /// </summary>
        private CancellationTokenSource _pollWait;

        /// <summary>
        /// Kept under _lostSync so MarkConnectionLost can ask the download whether its end was
        /// already reported.
        /// </summary>
        private IRecordDownload _endSource;
        private bool _endSignalled;
        private bool _connectionLost;
        private DownloadFileSink _sink;
        private DateTime _from;
        private DateTime _to;

        public RecordFetch(IDelay delay, IClock clock, ILog log, string prefix, string address, CancellationToken token, Func<bool> cancelled)
        {
            _delay = delay ?? throw new ArgumentNullException("delay");
            _clock = clock ?? throw new ArgumentNullException("clock");
            _log = log ?? throw new ArgumentNullException("log");
            _prefix = prefix ?? throw new ArgumentNullException("prefix");
            _address = address ?? throw new ArgumentNullException("address");
            _cancelled = cancelled ?? throw new ArgumentNullException("cancelled");
            _token = token;
            _pollWait = CancellationTokenSource.CreateLinkedTokenSource(token);
            _pollToken = _pollWait.Token;
        }

        public IRecordDownload Download { get; private set; }

        public DateTime DownloadStarted { get; private set; }

        public bool ConnectionLost
        {
            get
            {
                lock (_lostSync)
                {
                    return _connectionLost;
                }
            }
        }

        public bool EndSignalled
        {
            get
            {
                lock (_lostSync)
                {
                    return _endSignalled;
                }
            }
        }

        /// <summary>
        /// Returns true when the connection counts as lost, now or from before. It returns false
        /// when the end was already signalled or reported, and then records the end instead. For
        /// example, if the end is reported and the link drops later, the call returns false and the
        /// download still finishes normally.
        /// </summary>
        public bool MarkConnectionLost()
        {
            lock (_lostSync)
            {
                if (_connectionLost)
                {
                    return true;
                }
                if (_endSignalled || (_endSource != null && _endSource.EndReported))
                {
                    _endSignalled = true;
                    return false;
                }
                _connectionLost = true;
                // The source is null after Dispose; checking it under the same lock keeps this
                // from cancelling a disposed source.
                if (!(_pollWait is null))
                {
                    _pollWait.Cancel();
                }
                return true;
            }
        }

        public async Task StartAsync(IDeviceClient client, int channel, DateTime from, DateTime to, DownloadFileSink sink)
        {
            _sink = sink;
            _from = from;
            _to = to;
            string startLabel = _prefix + "скачивание канал " + (channel + 1) + " с " + from.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " по " + to.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ": ";
            Stopwatch watch = Stopwatch.StartNew();
            DownloadOpenResult open;
            // Cancellation is rethrown only when the caller has cancelled. Any other exception,
            // including a cancellation from elsewhere, becomes an Unknown error and then a Rejected
            // failure.
            try
            {
                // The device call is wrapped so that this method's continuation does not run
                // inline on the thread that completes the client's task.
                DownloadOpenResult result = await TaskResume.Resume(client.StartDownloadAsync(channel, from, to, sink, _token)).ConfigureAwait(false);
                // A null result is handled like a failed open with an Unknown error, which ends as
                // a Rejected failure below.
                if (result is null)
                {
                    result = new DownloadOpenResult();
                    result.Error = DeviceErrorKind.Unknown;
                }
                open = result;
            }
            catch (OperationCanceledException) when (_cancelled())
            {
                _log.Info(startLabel + "отменено до вызова SDK");
                throw;
            }
            catch (Exception ex)
            {
                _log.Error(startLabel + "исключение клиента", ex);
                open = new DownloadOpenResult { Error = DeviceErrorKind.Unknown };
            }
            // Download is stored before the cancellation check below, so a download opened just
            // before a cancel can still be disposed by CloseDownload.
            if (open.Success)
            {
                Download = open.Download;
                lock (_lostSync)
                {
                    _endSource = open.Download;
                }
            }
            _log.Info(startLabel + (open.Success ? "OK" : "ошибка " + open.Error + ", код SDK " + open.SdkCode) + ", вызов " + watch.ElapsedMilliseconds + " мс");
            // Cancellation is checked after the outcome is logged, and it wins over both success
            // and failure.
            ThrowIfCancelled();
            if (!open.Success)
            {
                // Only NoRecords has its own failure kind; every other error becomes Rejected and
                // carries the SDK code.
                throw open.Error == DeviceErrorKind.NoRecords ? new DownloadFailure(DownloadFailureKind.NoRecords) : new DownloadFailure(DownloadFailureKind.Rejected, open.SdkCode);
            }
            if (Download is null)
            {
                throw new InvalidOperationException("Клиент сообщил об успехе скачивания без самого скачивания.");
            }
            // Set only after a successful open; the stall check, the slow check and the speed
            // figures all measure from it.
            DownloadStarted = _clock.Now;
        }

        public async Task WaitEndAsync(TimeSpan slowLimit, Action<int, TimeSpan?> report)
        {
            List<ProgressSample> samples = new List<ProgressSample>();
            // The first sample at 0 % anchors the remaining-time estimate at the start time.
            samples.Add(new ProgressSample(DownloadStarted, 0));
            int percent = 0;
            int loggedTens = 0;
            while (true)
            {
                await WaitPollAsync().ConfigureAwait(false);
                CheckSink();
                int devicePercent;
                try
                {
                    devicePercent = await TaskResume.Resume(Download.GetProgressAsync()).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.Error(_prefix + "ход скачивания: исключение", ex);
                    devicePercent = -1;
                }
                ThrowIfCancelled();
                // The end flag is read before it may be set below. A download that reports its end
                // in this same poll is therefore finished through the device values, not through
                // this flag.
                bool signalled = EndSignalled;
                bool ended = Download.EndReported;
                // A negative value, including the one set after an exception above, means the link
                // is gone unless the end was already signalled or reported.
                if (devicePercent < 0 && !signalled && !ended)
                {
                    _log.Info(_prefix + "ход скачивания " + devicePercent + ": связь прервалась");
                    throw new DownloadFailure(DownloadFailureKind.ConnectionLost);
                }
                if (devicePercent >= 100 || ended)
                {
                    MarkEndSignalled();
                }
                bool finished = devicePercent >= 100 || ended || signalled;
                DateTime now = _clock.Now;
                if (!finished)
                {
                    // Stall and slow checks run only while unfinished, so a download that has just
                    // ended is never failed for time.
                    CheckFlow(now, slowLimit);
                }
                // The percent never goes down. It is the largest of the previous value, the device
                // value and the share covered by the last key frame time, and it is forced to 100
                // on finish. Example: device 40 and key time 50 % give 50; on the next poll device
                // 45 and key 48 still give 50.
                percent = finished ? 100 : Math.Max(percent, Math.Max(devicePercent, RecordedPercent(_from, _to, _sink.LastKeyTime)));
                samples.Add(new ProgressSample(now, percent));
                samples.RemoveAll(delegate(ProgressSample s) { return s.At < now - RemainingWindow; });
                report(percent, finished ? null : ExportQueue.RemainingOf(samples));
                long downloaded = _sink.Bytes;
                // Logs once per new tens step: a jump from 19 to 42 logs once, and loggedTens
                // becomes 4.
                if (percent / 10 > loggedTens)
                {
                    loggedTens = percent / 10;
                    string lag = devicePercent == percent ? string.Empty : " (у регистратора " + devicePercent + " %)";
                    _log.Info(_prefix + "скачивание " + percent + " %" + lag + ", " + downloaded + " байт, " + SpeedText(downloaded, now - DownloadStarted));
                }
                if (finished)
                {
                    // The label names the device percent only when it reached 100; an end through
                    // the callback or the signal flag gets the callback label.
                    string endedBy = devicePercent >= 100 ? "ход " + devicePercent + " %" : "колбэк конца";
                    _log.Info(_prefix + "скачивание закончено (" + endedBy + "): " + downloaded + " байт за " + Seconds(now - DownloadStarted) + " с, " + SpeedText(downloaded, now - DownloadStarted));
                    return;
                }
            }
        }

        /// <summary>
        /// Each round waits one second and returns as soon as the sink byte count did not change in
        /// that round. After three rounds with growth it logs and returns anyway. It uses the
        /// caller's token, so MarkConnectionLost does not cut it short.
        /// </summary>
        public async Task WaitQuietTailAsync()
        {
            for (int round = 0; round < TailMaxRounds; round++)
            {
                long before = _sink.Bytes;
                await TaskResume.Resume(_delay.Delay(TailQuietPeriod, _token)).ConfigureAwait(false);
                ThrowIfCancelled();
                if (_sink.Bytes == before)
                {
                    return;
                }
            }
            _log.Info(_prefix + "данные шли после конца ещё " + TailMaxRounds + " с, скачивание закрывается");
        }

        public void CloseDownload()
        {
            // Download is cleared before disposal, so a second call does nothing; an error during
            // disposal is only logged.
            IRecordDownload download = Download;
            Download = null;
            if (download is null)
            {
                return;
            }
            try
            {
                download.Dispose();
            }
            catch (Exception ex)
            {
                _log.Error(_prefix + "закрытие скачивания: ошибка", ex);
            }
        }

        public void Dispose()
        {
            // Taken under the lock so MarkConnectionLost never cancels a source while it is being
            // disposed.
            lock (_lostSync)
            {
                if (!(_pollWait is null))
                {
                    _pollWait.Dispose();
                    _pollWait = null;
                }
            }
        }

        private async Task WaitPollAsync()
        {
            try
            {
                // Uses the poll token, so MarkConnectionLost ends the wait early.
                await TaskResume.Resume(_delay.Delay(ExportRules.ProgressPeriod, _pollToken)).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!_cancelled() && ConnectionLost)
            {
            }
            ThrowIfCancelled();
            if (ConnectionLost)
            {
                _log.Info(_prefix + "скачивание: обрыв связи с " + _address);
                throw new DownloadFailure(DownloadFailureKind.ConnectionLost);
            }
        }

        private void MarkEndSignalled()
        {
            lock (_lostSync)
            {
                _endSignalled = true;
            }
        }

        private void CheckFlow(DateTime now, TimeSpan slowLimit)
        {
            // Stall time counts from the last data after the start, or from the start if no data
            // came. With no data at all, the stall limit runs from DownloadStarted.
            DateTime stall = _sink.LastDataAt.HasValue && _sink.LastDataAt.Value > DownloadStarted ? _sink.LastDataAt.Value : DownloadStarted;
            if (now - stall >= ExportRules.StallLimit)
            {
                _log.Info(_prefix + "скачивание: нет новых данных " + Seconds(now - stall) + " с (" + _sink.Bytes + " байт): связь прервалась");
                throw new DownloadFailure(DownloadFailureKind.ConnectionLost);
            }
            // The slow limit is measured from the start no matter how much data arrived.
            TimeSpan taken = now - DownloadStarted;
            if (taken > slowLimit)
            {
                _log.Info(_prefix + "скачивание идёт " + Seconds(taken) + " с, предел " + Seconds(slowLimit) + " с (" + _sink.Bytes + " байт): слишком медленно");
                throw new DownloadFailure(DownloadFailureKind.TooSlow);
            }
        }

        private void CheckSink()
        {
            Exception error = _sink.Error;
            if (!(error is null))
            {
                // A sink error ends the download as a Sink failure with code 0 and the sink's
                // exception attached.
                throw new DownloadFailure(DownloadFailureKind.Sink, 0, error);
            }
        }

        private void ThrowIfCancelled()
        {
            if (_cancelled())
            {
                throw new OperationCanceledException(_token);
            }
        }

        /// <summary>
        /// Gives the share of the from–to window reached by the last key frame time, floored and
        /// clamped to 0..99, so only the device or an end signal can give 100. Example: 10:00:00 to
        /// 10:10:00 with key 10:03:00 gives 180 / 600 = 0.3, so 30.
        /// </summary>
        private static int RecordedPercent(DateTime from, DateTime to, DateTime? lastKeyTime)
        {
            if (!lastKeyTime.HasValue)
            {
                return 0;
            }
            double fraction = (lastKeyTime.Value - from).TotalSeconds / (to - from).TotalSeconds;
            return (int)Math.Max(0, Math.Min(99, Math.Floor(fraction * 100)));
        }

        private static string Seconds(TimeSpan elapsed)
        {
            return elapsed.TotalSeconds.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Kibibytes per second, rounded to whole units; 0 when no time has passed.
        /// </summary>
        private static string SpeedText(long bytes, TimeSpan elapsed)
        {
            double kbps = elapsed.TotalSeconds > 0 ? (bytes / 1024.0) / elapsed.TotalSeconds : 0;
            return kbps.ToString("0", CultureInfo.InvariantCulture) + " КБ/с";
        }
    }
}
