/*
 * Runs export jobs strictly one at a time and reports each job's state to listeners. Enqueue adds
 * a job to a waiting list and starts the single worker loop only when none is running. The loop
 * takes jobs in order and, for each one, checks the folder and free space, logs in to the device,
 * downloads the interval into a hidden file, builds an MP4 from it and renames that file into
 * place. All job state is changed under _sync, and every change is published as a snapshot that
 * one background task delivers in order. Cancelling marks the stage first and cancels the token
 * afterwards; once a job is committing, it can no longer be cancelled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Logging;
using VideoConnect.Core.Security;
using VideoConnect.Core.Viewing;

namespace VideoConnect.Core.Export
{
    /// <summary>Очередь выгрузок: выполняется по одной за раз.</summary>
    public sealed class ExportQueue : IDisposable
    {
        /// <summary>
        /// Used as the log context whenever the download sink reports a write error, both from
        /// CheckSink and from ExportFailureOf.
        /// </summary>
        private const string SinkFailedLog = "запись скачанных данных: ошибка";
        /// <summary>
        /// Number of leading bytes that ReadHead dumps as hex. 64 bytes give at most 191
        /// characters.
        /// </summary>
        private const int HeadLength = 64;
        /// <summary>
        /// Win32 error codes for a full disk. IsDiskFull compares them with the low 16 bits of an
        /// exception's HResult.
        /// </summary>
        private const int ErrorHandleDiskFull = 39;
        private const int ErrorDiskFull = 112;
        /// <summary>
        /// Binary megabyte, 1 048 576 bytes, used by both megabyte formatters.
        /// </summary>
        private const double BytesPerMegabyte = 1024.0 * 1024;

        /// <summary>
        /// These texts become ExportFailure messages and so end up in job.Error. The internal ones
        /// are also visible to the rest of the assembly.
        /// </summary>
        private const string NoRecordsText = "Записи в этом интервале нет";
        /// <summary>
        /// The {0} placeholder is filled with the SDK code in ExportFailureOf.
        /// </summary>
        internal const string RejectedText = "Регистратор отказал (код {0})";
        private const string ConnectionLostText = "Связь с регистратором прервалась";
        private const string TooSlowText = "Регистратор отдаёт запись слишком медленно";
        /// <summary>
        /// The {0} placeholder is filled by NoSpaceFailure with the rounded number of megabytes
        /// required.
        /// </summary>
        private const string NoSpaceText = "Не хватает места на диске (нужно ≈ {0} МБ)";
        /// <summary>
        /// The request folder is appended to this text in FileFailure.
        /// </summary>
        internal const string FolderUnavailableText = "Папка недоступна: ";
        internal const string UnsupportedText = "Формат записи этого регистратора не поддерживается";
        internal const string PasswordUnavailableText =
            "Пароль устройства не расшифровывается: введите его заново в настройках";
        internal const string InternalErrorText = "Внутренняя ошибка, подробности в журнале";

        private readonly IDeviceClientFactory _devices;
        private readonly ISecretProtector _secrets;
        private readonly ExportFiles _files;
        private readonly IDelay _delay;
        private readonly IClock _clock;
        private readonly ILog _log;
        /// <summary>
        /// Guards _waiting, _failed, _current, _working, _disposed, _lastJobId and the stage,
        /// progress and path fields of jobs. PublishLocked takes _raiseSync while this lock is
        /// held, so the lock order is always _sync then _raiseSync.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Jobs that have not started yet, in order. The worker always takes index 0.
        /// </summary>
        private readonly List<ExportJob> _waiting = new List<ExportJob>();
        /// <summary>
        /// Requests of failed jobs, keyed by job id. FailLocked adds entries and Retry removes
        /// them.
        /// </summary>
        private readonly Dictionary<int, ExportRequest> _failed = new Dictionary<int, ExportRequest>();
        /// <summary>
        /// Guards _events, _delivery and _deliveryThread. It is never held while listeners run.
        /// </summary>
        private readonly object _raiseSync = new object();
        private readonly Queue<ExportJobState> _events = new Queue<ExportJobState>();
        /// <summary>
        /// The job the worker is processing. It is null between jobs and is cleared by the worker
        /// at the start of each turn.
        /// </summary>
        private ExportJob _current;
        /// <summary>
        /// True while the WorkAsync loop is alive. Only the Enqueue call that flips it from false
        /// to true starts a loop, and the loop clears it under the same lock, so at most one loop
        /// runs.
        /// </summary>
        private bool _working;
        private bool _disposed;
        /// <summary>
        /// Ids start at 1 because of the pre-increment in Enqueue. This lets Retry use 0 to mean
        /// that nothing was queued.
        /// </summary>
        private int _lastJobId;
        /// <summary>
        /// The running delivery task, or null when no events are being delivered.
        /// </summary>
        private Task _delivery;
        /// <summary>
        /// Managed thread id of the thread that is currently invoking listeners, or 0 otherwise.
        /// WaitStoppedAsync uses it so that a listener calling StopAsync does not wait on its own
        /// delivery.
        /// </summary>
        private int _deliveryThread;

        public ExportQueue(IDeviceClientFactory devices, ISecretProtector secrets, ExportFiles files,
            IDelay delay, IClock clock, ILog log)
        {
            _devices = devices ?? throw new ArgumentNullException(nameof(devices));
            _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
            _files = files ?? throw new ArgumentNullException(nameof(files));
            _delay = delay ?? throw new ArgumentNullException(nameof(delay));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Raised on a thread-pool thread, never under _sync, with one snapshot at a time in
        /// publish order. An exception thrown by one listener is logged, and the remaining
        /// listeners still receive the state.
        /// </summary>
        public event EventHandler<ExportJobState> StateChanged;

        /// <summary>Выгрузка идёт или ждёт в очереди.</summary>
        public bool Busy
        {
            get
            {
                lock (_sync)
                {
                    // A current job counts only until its stage is final, so a finished job that
                    // the worker has not yet cleared does not keep the queue busy.
                    return _waiting.Count > 0 || (_current != null && !ExportJob.IsFinal(_current.Stage));
                }
            }
        }

        public int Enqueue(ExportRequest request)
        {
            // Validation runs before the lock, so an invalid request throws without using up an
            // id.
            CheckRequest(request);
            int id;
            string line;
            bool first = false;
            lock (_sync)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(ExportQueue));
                }
                var job = new ExportJob(++_lastJobId, request);
                id = job.Id;
                _waiting.Add(job);
                // The log line is built inside the lock but written after it, so the logger is
                // never called while _sync is held.
                line = "Выгрузка: в очереди #" + job.Id + ", магазин " + job.Request.StoreName +
                    ", камера " + job.Request.CameraName + ", " + IntervalText(job.Request) +
                    ", папка " + job.Request.Folder;
                PublishLocked(job);
                // The current job is not in _waiting, so its snapshot reports the whole waiting
                // count as behind. Republishing it lets listeners see the queue that has just
                // grown.
                if (_current != null && !ExportJob.IsFinal(_current.Stage))
                {
                    PublishLocked(_current);
                }
                if (!_working)
                {
                    _working = true;
                    first = true;
                }
            }
            // The worker is started in finally so that a logger exception cannot leave _working
            // true with no loop running, which would strand the job.
            try
            {
                _log.Info(line);
            }
            finally
            {
                if (first)
                {
                    Task.Run(WorkAsync);
                }
            }
            return id;
        }

        /// <summary>Отменяет выгрузку, если её номер назван; устаревшая команда пропускается.</summary>
        public void CancelCurrent(int jobId)
        {
            ExportJob job;
            string line;
            lock (_sync)
            {
                job = _current;
                // Only the running job can be cancelled here. A stale or mismatched id is only
                // logged, and waiting jobs are removed only by StopAsync.
                if (job == null || job.Id != jobId)
                {
                    line = "Выгрузка: отмена #" + jobId + " пропущена, " +
                        (job == null ? "очередь свободна" : "идёт #" + job.Id);
                    job = null;
                }
                else if (TryCancelLocked(job))
                {
                    line = Prefix(job) + "отмена";
                }
                else
                {
                    // TryCancelLocked refuses when the job has already ended or is committing.
                    // Such a request is dropped without any log entry.
                    return;
                }
            }
            try
            {
                _log.Info(line);
            }
            finally
            {
                // The token is cancelled after the lock is released, so callbacks registered on it
                // run without _sync held. IsCancelled is already true before this, because the
                // stage is Cancelled.
                if (job != null)
                {
                    CancelToken(job);
                }
            }
        }

        /// <summary>Отменяет текущую выгрузку и снимает ожидающие; задача завершается, когда выгрузка закончена и события доставлены.</summary>
        public Task StopAsync()
        {
            ExportJob current;
            bool cancelled = false;
            string line = null;
            lock (_sync)
            {
                // The waiting list is copied and then cleared, so none of these jobs can be
                // started by the worker.
                var waiting = _waiting.ToArray();
                _waiting.Clear();
                foreach (var job in waiting)
                {
                    // Each removed job is marked Cancelled and published. Because the list is
                    // already empty, its behind count is 0.
                    TryCancelLocked(job);
                    // The worker never sees these jobs, so their Completion is set here.
                    job.Completion.TrySetResult(true);
                }
                current = _current;
                if (current != null)
                {
                    // Cancelling can be refused when the current job is committing or already
                    // final. StopAsync then still waits for that job to finish.
                    cancelled = TryCancelLocked(current);
                }
                if (cancelled || waiting.Length > 0)
                {
                    line = "Выгрузка: остановка" + (cancelled ? ", прервана #" + current.Id : string.Empty) +
                        (waiting.Length > 0 ? ", снято из очереди: " + waiting.Length : string.Empty);
                }
            }
            try
            {
                if (line != null)
                {
                    _log.Info(line);
                }
            }
            finally
            {
                if (cancelled)
                {
                    // A true value of cancelled implies that current is not null.
                    CancelToken(current);
                }
            }
            // The returned task finishes after the current job's Completion and after every queued
            // event has been delivered.
            return WaitStoppedAsync(current);
        }

        /// <summary>Ставит неудачную выгрузку заново; номер новой или <c>0</c>, если повторять нечего.</summary>
        public int Retry(int jobId)
        {
            ExportRequest request;
            lock (_sync)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(ExportQueue));
                }
                // An unknown id, or one that has already been retried, yields 0.
                if (!_failed.TryGetValue(jobId, out request))
                {
                    return 0;
                }
                // The entry is removed, so a second Retry with the same id returns 0. The new job
                // receives a fresh id from Enqueue.
                _failed.Remove(jobId);
            }
            _log.Info("Выгрузка: повтор #" + jobId);
            return Enqueue(request.Copy());
        }

        public void CleanupLeftovers(string folder)
        {
            IReadOnlyList<string> files;
            try
            {
                // If the folder cannot be listed, the error is logged and nothing is deleted.
                files = _files.Leftovers(folder);
            }
            catch (Exception ex)
            {
                _log.Error("Выгрузка: временные файлы в папке " + folder + " не найти", ex);
                return;
            }
            var removed = 0;
            foreach (var file in files)
            {
                // The download and MP4 drafts of the running job are skipped, so cleanup can run
                // while an export is in progress.
                if (IsCurrentTempFile(file))
                {
                    continue;
                }
                try
                {
                    // A failed delete is logged, and the remaining files are still processed.
                    _files.Delete(file);
                    removed++;
                }
                catch (Exception ex)
                {
                    _log.Error("Выгрузка: временный файл " + file + " не удалён", ex);
                }
            }
            if (removed > 0)
            {
                _log.Info("Выгрузка: в папке " + folder + " удалено временных файлов: " + removed);
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                // After this flag is set, Enqueue and Retry throw. A second Dispose call does
                // nothing.
                _disposed = true;
            }
            // The returned task is not awaited, so Dispose can return while the current job is
            // still finishing.
            StopAsync();
        }

        private static void CheckRequest(ExportRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            // A request needs the camera wrapper, its camera and its device.
            if (request.Camera == null || request.Camera.Camera == null || request.Camera.Device == null)
            {
                throw new ArgumentException("У выгрузки нет камеры или устройства.", nameof(request));
            }
            // ExportRules.Validate returns null for an acceptable interval, or otherwise a reason
            // text that goes into the exception.
            var reason = ExportRules.Validate(request.Start, request.End);
            if (reason != null)
            {
                throw new ArgumentException("Недопустимый интервал выгрузки: " + reason + ".", nameof(request));
            }
        }

        private async Task WorkAsync()
        {
            while (true)
            {
                ExportJob job;
                lock (_sync)
                {
                    // _current is cleared on every turn, so a finished job no longer protects its
                    // temp files from CleanupLeftovers.
                    _current = null;
                    if (_waiting.Count == 0)
                    {
                        // _working is cleared under the same lock that Enqueue checks. A job
                        // enqueued after this point therefore starts a new loop and is never left
                        // waiting.
                        _working = false;
                        return;
                    }
                    job = _waiting[0];
                    _waiting.RemoveAt(0);
                    _current = job;
                    // Connecting is published before any device or file work begins.
                    job.Stage = ExportStage.Connecting;
                    PublishLocked(job);
                }
                try
                {
                    await RunJobAsync(job).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // RunJobAsync handles its own failures, so this catch only sees exceptions
                    // that escape its cleanup or Finish. It keeps the loop alive for the next job.
                    FailUnexpected(job, ex);
                }
            }
        }

        private void FailUnexpected(ExportJob job, Exception ex)
        {
            try
            {
                lock (_sync)
                {
                    // FailLocked does nothing when the job is already final, so an earlier Done or
                    // Cancelled stage is kept.
                    FailLocked(job, InternalErrorText);
                }
                _log.Error(Prefix(job) + "сбой обработчика очереди", ex);
            }
            catch (Exception)
            {
                // Сбой здесь не должен остановить очередь.
            }
            finally
            {
                // Completion is set in finally so that StopAsync callers are never left waiting.
                job.Completion.TrySetResult(true);
            }
        }

        /// <summary>Отмена возможна, пока не началось переименование готового файла.</summary>
        private bool TryCancelLocked(ExportJob job)
        {
            // Commit sets Committing just before the rename. From then on the job can only end as
            // Done or Failed.
            if (ExportJob.IsFinal(job.Stage) || job.Committing)
            {
                return false;
            }
            job.Stage = ExportStage.Cancelled;
            // The remaining-time estimate is dropped, while the last percent is kept in the
            // snapshot.
            job.Remaining = null;
            PublishLocked(job);
            return true;
        }

        private void CancelToken(ExportJob job)
        {
            try
            {
                // Exceptions from Cancel, including those thrown by registered callbacks, are
                // logged and not rethrown.
                job.Cancellation.Cancel();
            }
            catch (Exception ex)
            {
                _log.Error(Prefix(job) + "ошибка при отмене", ex);
            }
        }

        private async Task WaitStoppedAsync(ExportJob current)
        {
            if (current != null)
            {
                // Completion is set by RunJobAsync after Finish, or by FailUnexpected.
                await current.Completion.Task.ConfigureAwait(false);
            }
            // The loop repeats because a delivery task can end while events published afterwards
            // start a new one. It returns only when no delivery task is running.
            while (true)
            {
                Task pending;
                lock (_raiseSync)
                {
                    // When StopAsync is called from a listener, awaiting the delivery task that
                    // runs that listener would never finish, so this case counts as drained.
                    pending = _deliveryThread == Environment.CurrentManagedThreadId ? null : _delivery;
                }
                if (pending == null)
                {
                    return;
                }
                await pending.ConfigureAwait(false);
            }
        }

        private void PublishLocked(ExportJob job)
        {
            // Behind is the number of jobs after this one in the waiting list, or the whole list
            // for a job that is not in it. For waiting [A, B, C], publishing B gives 3 - 1 - 1 =
            // 1, and publishing the current job gives 3.
            var place = _waiting.IndexOf(job);
            var behind = place >= 0 ? _waiting.Count - place - 1 : _waiting.Count;
            // The snapshot is built under _sync, so listeners see consistent values even though
            // they run later on another thread.
            var state = new ExportJobState(job.Id, job.Request.Copy(), job.Stage, job.Percent, job.Remaining,
                job.FilePath, job.Error, behind);
            lock (_raiseSync)
            {
                // PublishLocked always runs under _sync, so events are queued in the same order as
                // the state changes.
                _events.Enqueue(state);
                // Only one delivery task runs at a time. Later events join the queue of the
                // running task.
                if (_delivery == null)
                {
                    _delivery = Task.Run(DeliverEvents);
                }
            }
        }

        /// <summary>Доставляет события по одному в порядке записи.</summary>
        private void DeliverEvents()
        {
            var done = false;
            try
            {
                while (true)
                {
                    ExportJobState state;
                    lock (_raiseSync)
                    {
                        // _delivery is cleared under the same lock that PublishLocked checks. An
                        // event queued after this check therefore starts a new task instead of
                        // being stranded.
                        if (_events.Count == 0)
                        {
                            _delivery = null;
                            _deliveryThread = 0;
                            done = true;
                            return;
                        }
                        state = _events.Dequeue();
                        _deliveryThread = Environment.CurrentManagedThreadId;
                    }
                    // The handler is read again for each event, so a listener added later receives
                    // the events that follow.
                    var handler = StateChanged;
                    if (handler != null)
                    {
                        // Each listener is invoked separately, so one that throws does not stop
                        // the others.
                        foreach (var listener in handler.GetInvocationList())
                        {
                            try
                            {
                                ((EventHandler<ExportJobState>)listener).Invoke(this, state);
                            }
                            catch (Exception ex)
                            {
                                _log.Error("Выгрузка: ошибка обработчика изменения состояния", ex);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Оставшиеся события доставит новый запуск из finally.
            }
            finally
            {
                // If done is false, an exception escaped the loop, for example from the logger. In
                // that case a fresh task takes over the remaining events, or _delivery is cleared
                // when the queue is empty.
                if (!done)
                {
                    lock (_raiseSync)
                    {
                        _deliveryThread = 0;
                        _delivery = _events.Count > 0 ? Task.Run(DeliverEvents) : null;
                    }
                }
            }
        }

        private static string Prefix(ExportJob job)
        {
            return "Выгрузка #" + job.Id + ": ";
        }

        private static string IntervalText(ExportRequest request)
        {
            // The start is written with both date and time, and the end with time only. The two
            // parts are joined by an en dash.
            return request.Start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "–" +
                request.End.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private async Task LoginAsync(ExportJob job, JobRun run, DeviceEndpoint endpoint)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            DeviceResult result;
            try
            {
                // A null result from the client is treated as an Unknown error.
                result = await ResumeAsync(run.Client.LoginAsync(endpoint, job.Token)).ConfigureAwait(false) ??
                    new DeviceResult { Error = DeviceErrorKind.Unknown };
            }
            catch (OperationCanceledException) when (IsCancelled(job))
            {
                // Cancellation is rethrown only when the job really is cancelled. Any other
                // OperationCanceledException falls through to the next catch and becomes an
                // Unknown login error.
                _log.Info(Prefix(job) + "вход на " + job.Address + ": отменён до вызова SDK");
                throw;
            }
            catch (Exception ex)
            {
                _log.Error(Prefix(job) + "вход на " + job.Address + ": исключение клиента", ex);
                result = new DeviceResult { Error = DeviceErrorKind.Unknown };
            }
            // LoggedIn tells ReleaseDeviceAsync whether a logout is needed.
            run.LoggedIn = result.Success;
            if (result.Success)
            {
                WatchDisconnected(job, run);
            }
            _log.Info(Prefix(job) + "вход на " + job.Address + ": " +
                (result.Success ? "OK" : "ошибка " + result.Error + " (" + result.SdkCode + ")") + " за " +
                watch.ElapsedMilliseconds + " мс");
            // Cancellation is checked after a successful login, so a cancel during login ends the
            // job as cancelled. The open session is then closed by cleanup.
            ThrowIfCancelled(job);
            if (!result.Success)
            {
                // ExportRules.LoginFailureText turns the error kind into the user-facing text.
                throw new ExportFailure(ExportRules.LoginFailureText(result.Error));
            }
        }

        private void WatchDisconnected(ExportJob job, JobRun run)
        {
            // The delegate is stored so that ReleaseDeviceAsync can unsubscribe exactly this
            // instance.
            run.DisconnectedHandler = (sender, e) =>
            {
                // MarkConnectionLost returns false once the end of the download has been
                // signalled. A disconnect after that point is only logged.
                var lost = run.Fetch.MarkConnectionLost();
                _log.Info(Prefix(job) + "устройство " + job.Address + " сообщило об обрыве связи" +
                    (lost ? string.Empty : " после сигнала конца скачивания: не мешает"));
            };
            run.Client.Disconnected += run.DisconnectedHandler;
        }

        /// <summary>Закрывает скачивание и сток, отписывается от обрыва, выходит и освобождает клиент.</summary>
        private async Task ReleaseDeviceAsync(ExportJob job, JobRun run)
        {
            // The download and the sink file are closed first, and only then is the handler
            // unsubscribed and the session logged out. This method runs once after a successful
            // download and again in CleanupAsync.
            run.Fetch.CloseDownload();
            run.Sink?.Close();
            var handler = run.DisconnectedHandler;
            // Clearing the handler, LoggedIn and Client makes the second call skip unsubscribing,
            // logout and dispose.
            run.DisconnectedHandler = null;
            if (handler != null && run.Client != null)
            {
                try
                {
                    run.Client.Disconnected -= handler;
                }
                catch (Exception ex)
                {
                    _log.Error(Prefix(job) + "отписка от обрыва связи: ошибка", ex);
                }
            }
            run.Fetch.Dispose();
            // Logout is attempted only after a successful login, and a logout error is only
            // logged.
            if (run.LoggedIn)
            {
                run.LoggedIn = false;
                try
                {
                    await run.Client.LogoutAsync().ConfigureAwait(false);
                    _log.Info(Prefix(job) + "выход " + job.Address);
                }
                catch (Exception ex)
                {
                    _log.Error(Prefix(job) + "выход " + job.Address + ": ошибка", ex);
                }
            }
            var client = run.Client;
            // The client field is cleared before Dispose, so a failing Dispose is never retried.
            run.Client = null;
            if (client != null)
            {
                try
                {
                    client.Dispose();
                }
                catch (Exception ex)
                {
                    _log.Error(Prefix(job) + "освобождение клиента: ошибка", ex);
                }
            }
        }

        private void CheckSink(ExportJob job, JobRun run)
        {
            // The sink records a write error instead of throwing. The error is checked here once
            // the download has ended.
            var error = run.Sink.Error;
            if (error == null)
            {
                return;
            }
            throw FileFailure(job, error, SinkFailedLog);
        }

        /// <summary>Ошибки пути и файлов превращает в отказ выгрузки с понятной причиной.</summary>
        private T FileStep<T>(ExportJob job, Func<T> step)
        {
            try
            {
                return step();
            }
            catch (Exception ex) when (IsPathError(ex))
            {
                // Only path-type exceptions become an ExportFailure. Any other exception
                // propagates and is reported by RunJobAsync as an internal error.
                throw FileFailure(job, ex, "папка " + job.Request.Folder + " недоступна");
            }
        }

        private void FileStep(ExportJob job, Action step)
        {
            // Wraps the action as a function so both overloads share the same exception mapping.
            FileStep(job, () =>
            {
                step();
                return true;
            });
        }

        internal static bool IsPathError(Exception ex)
        {
            // This also covers subclasses of these types, such as ArgumentNullException and
            // PathTooLongException.
            return ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException ||
                ex is NotSupportedException || ex is SecurityException;
        }

        internal static bool IsDiskFull(Exception ex)
        {
            // Only the low 16 bits of the HResult are compared. For example, 0x80070070 & 0xFFFF =
            // 0x70 = 112 counts as a full disk.
            var code = ex.HResult & 0xFFFF;
            return code == ErrorDiskFull || code == ErrorHandleDiskFull;
        }

        /// <summary>Полный диск и недоступная папка — причины разные, решаются по-разному.</summary>
        private ExportFailure FileFailure(ExportJob job, Exception ex, string what)
        {
            // The log receives the technical context and the exception, while the user gets either
            // the folder text or the free-space text.
            _log.Error(Prefix(job) + what, ex);
            if (!IsDiskFull(ex))
            {
                return new ExportFailure(FolderUnavailableText + job.Request.Folder);
            }
            return NoSpaceFailure(job);
        }

        private static ExportFailure NoSpaceFailure(ExportJob job)
        {
            // The message shows the free space that ExportRules.RequiredFreeBytes requires for the
            // job length, rounded to whole megabytes.
            return new ExportFailure(string.Format(CultureInfo.InvariantCulture, NoSpaceText,
                Megabytes(ExportRules.RequiredFreeBytes(job.Length))));
        }

        /// <summary>Временный файл идущей выгрузки: уборка его не трогает.</summary>
        private bool IsCurrentTempFile(string path)
        {
            string tempBase;
            lock (_sync)
            {
                // Only TempBase is read under the lock. It holds the final path chosen in
                // ExecuteAsync, to which both draft suffixes are added.
                tempBase = _current?.TempBase;
            }
            return tempBase != null && (SamePath(path, tempBase + ExportFiles.DownloadSuffix) || SamePath(path, tempBase + ExportFiles.Mp4Suffix));
        }

        private static bool SamePath(string a, string b)
        {
            // Full paths are compared ordinally and without regard to case.
            return string.Equals(FullPathOrSelf(a), FullPathOrSelf(b), StringComparison.OrdinalIgnoreCase);
        }

        private static string FullPathOrSelf(string path)
        {
            try
            {
                return Path.GetFullPath(path);
            }
            catch (Exception ex) when (IsPathError(ex))
            {
                // A path that cannot be normalized is compared as it is.
                return path;
            }
        }

        private void DeleteQuietly(ExportJob job, string path)
        {
            // A null path means that the step creating the file was never reached.
            if (path == null)
            {
                return;
            }
            try
            {
                _files.Delete(path);
            }
            catch (Exception ex)
            {
                _log.Error(Prefix(job) + "временный файл " + path + " не удалён", ex);
            }
        }

        /// <summary>Первые байты файла для протокола при неразобранном формате.</summary>
        private string ReadHead(string path)
        {
            try
            {
                using (var stream = _files.OpenRead(path))
                {
                    var head = new byte[HeadLength];
                    // A single Read can return fewer than 64 bytes, so only count bytes are
                    // formatted, for example "00 1A FF" for three bytes.
                    var count = stream.Read(head, 0, head.Length);
                    var text = new StringBuilder(count * 3);
                    for (var i = 0; i < count; i++)
                    {
                        if (i > 0)
                        {
                            text.Append(' ');
                        }
                        text.Append(head[i].ToString("X2", CultureInfo.InvariantCulture));
                    }
                    return text.ToString();
                }
            }
            catch (Exception ex) when (IsPathError(ex))
            {
                // A read failure becomes text for the log instead of an exception, so the original
                // build error is still reported.
                return "(не прочитать: " + ex.Message + ")";
            }
        }

        private static string Megabytes(long bytes)
        {
            // Rounds to whole megabytes with midpoints away from zero. For example, 1 572 864
            // bytes is 1.5 and becomes 2.
            return Math.Round(bytes / BytesPerMegabyte, MidpointRounding.AwayFromZero)
                .ToString(CultureInfo.InvariantCulture);
        }

        internal static string MegabytesText(long bytes)
        {
            // Formats one decimal and turns the invariant '.' into a comma. For example, 1 572 864
            // bytes gives "1,5".
            return (bytes / BytesPerMegabyte).ToString("0.0", CultureInfo.InvariantCulture)
                .Replace(CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator[0], ',');
        }

        internal static string FrameRateText(double frameRate, int headerFps)
        {
            // Formats up to two decimals with a comma. A rate of 25.0 with a header of 25 shows
            // only "25", while 24.97 with a header of 25 also shows the header value.
            var text = frameRate.ToString("0.##", CultureInfo.InvariantCulture).Replace(
                CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator[0], ',');
            var header = headerFps.ToString(CultureInfo.InvariantCulture);
            return text == header ? text + " к/с" : text + " к/с (в заголовке " + header + ")";
        }

        private async Task RunJobAsync(ExportJob job)
        {
            // RecordFetch receives the job's log prefix, its address and token, and a callback
            // that reports whether the job is cancelled.
            var run = new JobRun(new RecordFetch(_delay, _clock, _log, Prefix(job), job.Address, job.Token,
                () => IsCancelled(job)));
            var done = false;
            string error = null;
            try
            {
                await ExecuteAsync(job, run).ConfigureAwait(false);
                done = true;
            }
            catch (OperationCanceledException) when (IsCancelled(job))
            {
            }
            catch (ExportFailure ex)
            {
                error = ex.Message;
            }
            catch (Exception ex)
            {
                // An OperationCanceledException thrown when the job is not cancelled also ends up
                // here as an internal error.
                error = InternalErrorText;
                _log.Error(Prefix(job) + "непредвиденная ошибка", ex);
            }
            finally
            {
                // Cleanup always runs. It releases the device and deletes the drafts, keeping the
                // MP4 only after success.
                await CleanupAsync(job, run, done).ConfigureAwait(false);
            }
            // Finish runs after cleanup, so a final stage is published only once the device is
            // released and the drafts are handled.
            Finish(job, done, error, run.FinalPath);
            // Completion is set last, so StopAsync resumes only after the final stage has been
            // queued for delivery.
            job.Completion.TrySetResult(true);
        }

        private async Task CleanupAsync(ExportJob job, JobRun run, bool done)
        {
            try
            {
                await ReleaseDeviceAsync(job, run).ConfigureAwait(false);
                // The raw download is never kept. On success Commit has already tried to delete
                // it.
                DeleteQuietly(job, run.RawPath);
                if (!done)
                {
                    // After failure or cancellation, the MP4 draft is removed. After success it
                    // has already been moved to its final name.
                    DeleteQuietly(job, run.Mp4Path);
                }
            }
            catch (Exception ex)
            {
                _log.Error(Prefix(job) + "ошибка уборки", ex);
            }
        }

        private async Task ExecuteAsync(ExportJob job, JobRun run)
        {
            var request = job.Request;
            // The folder is created before the free-space check, because that check queries the
            // same folder.
            FileStep(job, () => _files.EnsureFolder(request.Folder));
            CheckFreeSpace(job);
            run.FileName = ExportRules.FileName(request.StoreName, request.CameraName, request.Start, request.End);
            // UniquePath uses _files.Exists to choose a name that is not taken yet.
            run.FinalPath = FileStep(job, () =>
                ExportRules.UniquePath(request.Folder, run.FileName, _files.Exists));
            lock (_sync)
            {
                // TempBase is written under the lock because IsCurrentTempFile reads it from other
                // threads.
                job.TempBase = run.FinalPath;
            }
            _log.Info(Prefix(job) + "файл " + run.FinalPath);

            // The endpoint is built, and the password decrypted, before any client is created, so
            // a password failure never touches the device.
            var endpoint = CreateEndpoint(job);
            ThrowIfCancelled(job);
            run.Client = _devices.Create();
            await LoginAsync(job, run, endpoint).ConfigureAwait(false);

            run.RawPath = run.FinalPath + ExportFiles.DownloadSuffix;
            // The requested bounds are adjusted by ExportRules, and the key-time tracker receives
            // the same adjusted bounds.
            var start = ExportRules.RequestStart(request.Start);
            var end = ExportRules.RequestEnd(request.End);
            run.Sink = new DownloadFileSink(
                FileStep(job, () => _files.CreateHidden(run.RawPath)), _clock, new XmKeyTimeTracker(start, end));
            try
            {
                await run.Fetch.StartAsync(run.Client, job.Channel, start, end, run.Sink).ConfigureAwait(false);
                // The stage becomes Downloading only after StartAsync succeeds. SetStage throws if
                // the job was cancelled in the meantime.
                SetStage(job, ExportStage.Downloading);
                // The slowness limit is derived from the job length, and progress reports are
                // passed to ReportProgress.
                await run.Fetch.WaitEndAsync(ExportRules.SlowLimit(job.Length),
                    (percent, remaining) => ReportProgress(job, percent, remaining)).ConfigureAwait(false);
                await run.Fetch.WaitQuietTailAsync().ConfigureAwait(false);
            }
            catch (DownloadFailure failure)
            {
                // Every DownloadFailure kind is translated into the user-facing failure in
                // ExportFailureOf.
                throw ExportFailureOf(job, failure);
            }

            // The device is released before the sink is checked, so the raw file is closed and the
            // session has ended before the build starts.
            await ReleaseDeviceAsync(job, run).ConfigureAwait(false);
            CheckSink(job, run);
            // A download that ends without a single byte is reported as having no records.
            if (run.Sink.Bytes == 0)
            {
                _log.Info(Prefix(job) + "регистратор не прислал данных");
                throw new ExportFailure(NoRecordsText);
            }

            // SetStage throws if the job was cancelled during the download tail, so the build
            // never starts in that case.
            SetStage(job, ExportStage.Building);
            run.Mp4Path = run.FinalPath + ExportFiles.Mp4Suffix;
            await BuildAsync(job, run).ConfigureAwait(false);
            Commit(job, run);
        }

        private ExportFailure ExportFailureOf(ExportJob job, DownloadFailure failure)
        {
            switch (failure.Kind)
            {
                case DownloadFailureKind.ConnectionLost:
                    return new ExportFailure(ConnectionLostText);
                case DownloadFailureKind.TooSlow:
                    return new ExportFailure(TooSlowText);
                case DownloadFailureKind.NoRecords:
                    return new ExportFailure(NoRecordsText);
                case DownloadFailureKind.Rejected:
                    return new ExportFailure(string.Format(CultureInfo.InvariantCulture, RejectedText,
                        failure.SdkCode));
                case DownloadFailureKind.Sink:
                    return FileFailure(job, failure.SinkError, SinkFailedLog);
                default:
                    // An unknown kind becomes InvalidOperationException, which RunJobAsync reports
                    // as an internal error.
                    throw new InvalidOperationException(
                        "Неизвестная причина неудачи скачивания: " + failure.Kind, failure);
            }
        }

        /// <summary>Отказ, если места заведомо мало; если свободное место не узнать, проверка пропускается.</summary>
        private void CheckFreeSpace(ExportJob job)
        {
            var required = ExportRules.RequiredFreeBytes(job.Length);
            long free;
            try
            {
                free = _files.GetFreeBytes(job.Request.Folder);
            }
            catch (Exception ex) when (IsPathError(ex))
            {
                // A path-type error while reading free space skips the check. Any other exception
                // propagates.
                _log.Error(Prefix(job) + "свободное место в " + job.Request.Folder + " не узнать, проверка пропущена", ex);
                return;
            }
            // For example, 500 free bytes against 800 required fails the job before the device is
            // contacted.
            if (free < required)
            {
                _log.Info(Prefix(job) + "мало места: свободно " + free + " байт, нужно " + required);
                throw NoSpaceFailure(job);
            }
        }

        private DeviceEndpoint CreateEndpoint(ExportJob job)
        {
            string password;
            try
            {
                // A null protected password is used as an empty password.
                password = job.PasswordProtected == null ? string.Empty : _secrets.Unprotect(job.PasswordProtected);
            }
            catch (SecretUnavailableException ex)
            {
                _log.Error(Prefix(job) + "пароль " + job.Address + " не расшифровывается (настройки с другого ПК или пользователя), вход не выполняется", ex);
                throw new ExportFailure(PasswordUnavailableText);
            }
            return new DeviceEndpoint { Host = job.Host, Port = job.Port, User = job.User, Password = password };
        }

        /// <summary>Собирает MP4 из скачанного файла в фоновом потоке.</summary>
        private async Task BuildAsync(ExportJob job, JobRun run)
        {
            var request = job.Request;
            var token = job.Token;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The MP4 draft is created on this side so that file errors map to folder failures.
            // BuildFile then owns the stream and disposes it.
            var mp4 = FileStep(job, () => _files.CreateHidden(run.Mp4Path));
            ExportMuxResult result;
            try
            {
                // Muxing runs on the thread pool, and the token is passed on so the streams can
                // observe cancellation.
                result = await ResumeAsync(Task.Run(() => BuildFile(run, mp4, request, token))).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (IsCancelled(job))
            {
                _log.Info(Prefix(job) + "сборка прервана через " + watch.ElapsedMilliseconds + " мс");
                throw;
            }
            catch (InvalidDataException ex)
            {
                // Data that cannot be parsed is logged together with the first bytes of the raw
                // file, and the user is told the format is unsupported.
                _log.Error(Prefix(job) + "сборка: данные не разобраны, первые байты: " + ReadHead(run.RawPath), ex);
                throw new ExportFailure(UnsupportedText);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // File errors are classified as a full disk or an unavailable folder by
                // FileFailure.
                throw FileFailure(job, ex, "сборка: ошибка файлов");
            }
            ThrowIfCancelled(job);
            if (!result.Success)
            {
                // Only UnsupportedCodec gives the unsupported-format text. Any other scan error is
                // reported as no records.
                var unsupported = result.Error == XmScanError.UnsupportedCodec;
                var detail = unsupported
                    ? ", кодек " + result.Codec.ToString(CultureInfo.InvariantCulture)
                    : string.Empty;
                _log.Info(Prefix(job) + "сборка: " + result.Error + detail + ", первые байты: " + result.HeadHex);
                throw new ExportFailure(unsupported ? UnsupportedText : NoRecordsText);
            }
            _log.Info(Prefix(job) + "сборка: кадров " + result.Info.Samples + ", ключевых " +
                result.KeyFrames + ", " + (result.Codec == XmCodec.H265 ? "H.265" : "H.264") + ", " +
                FrameRateText(result.FrameRate, result.HeaderFps) + ", с " + result.First.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " по " +
                result.Last.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture) +
                ", " + MegabytesText(result.Info.Bytes) + " МБ, " + watch.ElapsedMilliseconds + " мс");
        }

        private ExportMuxResult BuildFile(JobRun run, Stream mp4, ExportRequest request, CancellationToken token)
        {
            // Both streams are disposed when the method returns or throws.
            using (mp4)
            using (var raw = _files.OpenRead(run.RawPath))
            {
                // Both streams are wrapped in CancellableStream with the job token.
                var info = ExportMuxer.Build(new CancellableStream(raw, token),
                    new CancellableStream(mp4, token), request.Start, request.End);
                if (info.Success)
                {
                    // Cancellation is checked before the flush, so a cancelled job skips the flush
                    // to disk.
                    token.ThrowIfCancellationRequested();
                    // Готовый файл сбрасывается на диск до переименования.
                    (mp4 as FileStream)?.Flush(true);
                }
                return info;
            }
        }

        /// <summary>После пометки переименования отмена уже не действует; затем файл получает имя, черновик удаляется.</summary>
        private void Commit(ExportJob job, JobRun run)
        {
            lock (_sync)
            {
                // A job that was cancelled or failed before this point is stopped with
                // OperationCanceledException, and nothing is renamed.
                if (ExportJob.IsFinal(job.Stage))
                {
                    throw new OperationCanceledException(job.Token);
                }
                // From this point TryCancelLocked refuses, so the rename cannot be interrupted by
                // a cancel.
                job.Committing = true;
            }
            var request = job.Request;
            var target = run.FinalPath;
            FileStep(job, () =>
            {
                // Another file may have taken the planned name since ExecuteAsync chose it, so a
                // new unique name is picked.
                if (_files.Exists(target))
                {
                    target = ExportRules.UniquePath(request.Folder, run.FileName, _files.Exists);
                    _log.Info(Prefix(job) + "имя занято, новое: " + target);
                }
                _files.Move(run.Mp4Path, target);
            });
            // FinalPath is updated to the real target, which Finish reports as the file path.
            run.FinalPath = target;
            DeleteQuietly(job, run.RawPath);
        }

        private void SetStage(ExportJob job, ExportStage stage)
        {
            lock (_sync)
            {
                // A final stage means the job was cancelled or has failed. The exception stops
                // ExecuteAsync at this step.
                if (ExportJob.IsFinal(job.Stage))
                {
                    throw new OperationCanceledException(job.Token);
                }
                job.Stage = stage;
                // A stage change drops the remaining-time estimate of the previous stage.
                job.Remaining = null;
                PublishLocked(job);
            }
        }

        private void ReportProgress(ExportJob job, int percent, TimeSpan? remaining)
        {
            lock (_sync)
            {
                if (ExportJob.IsFinal(job.Stage))
                {
                    return;
                }
                // Remaining is always stored, but a snapshot is published only when the percent
                // changes. For example, 41 followed by 41 with a new estimate publishes nothing,
                // and the next 42 publishes both values.
                job.Remaining = remaining;
                if (job.Percent == percent)
                {
                    return;
                }
                job.Percent = percent;
                PublishLocked(job);
            }
        }

        private void Finish(ExportJob job, bool done, string error, string filePath)
        {
            ExportStage stage;
            lock (_sync)
            {
                // An error is recorded through FailLocked, which does nothing if the job was
                // already cancelled.
                if (!done && error != null)
                {
                    FailLocked(job, error);
                }
                else if (!ExportJob.IsFinal(job.Stage))
                {
                    // Without an error, done means Done with the committed path, and anything else
                    // means Cancelled.
                    job.Stage = done ? ExportStage.Done : ExportStage.Cancelled;
                    job.Error = null;
                    job.FilePath = done ? filePath : null;
                    job.Remaining = null;
                    PublishLocked(job);
                }
                // Иначе дело уже решено другим путём, и протокол отвечает тем же делом, что экран.
                stage = job.Stage;
            }
            // The log line follows the stage actually recorded. For example, a failure that
            // arrives after a user cancel is logged as cancelled.
            if (stage == ExportStage.Done)
            {
                _log.Info(Prefix(job) + "готово: " + filePath);
            }
            else if (stage == ExportStage.Failed)
            {
                _log.Info(Prefix(job) + "ошибка: " + error);
            }
            else
            {
                _log.Info(Prefix(job) + "отменено");
            }
        }

        private void FailLocked(ExportJob job, string error)
        {
            if (ExportJob.IsFinal(job.Stage))
            {
                return;
            }
            job.Stage = ExportStage.Failed;
            job.Error = error;
            job.FilePath = null;
            job.Remaining = null;
            // The request is stored for Retry. A later failure with the same id replaces the
            // stored entry.
            _failed[job.Id] = job.Request;
            PublishLocked(job);
        }

        private bool IsCancelled(ExportJob job)
        {
            // The token is checked first without a lock. The stage check is also needed because
            // CancelCurrent and StopAsync set Cancelled before they cancel the token.
            if (job.Token.IsCancellationRequested)
            {
                return true;
            }
            lock (_sync)
            {
                return job.Stage == ExportStage.Cancelled;
            }
        }

        private void ThrowIfCancelled(ExportJob job)
        {
            if (IsCancelled(job))
            {
                throw new OperationCanceledException(job.Token);
            }
        }

        /// <summary>Оценка оставшегося времени по первому и последнему замеру прогресса.</summary>
        internal static TimeSpan? RemainingOf(IReadOnlyList<ProgressSample> samples)
        {
            // Fewer than two samples give no estimate.
            if (samples.Count < 2)
            {
                return null;
            }
            var first = samples[0];
            var last = samples[samples.Count - 1];
            var seconds = (last.At - first.At).TotalSeconds;
            var gain = last.Percent - first.Percent;
            // A span under one second, or no gain in percent, gives no estimate.
            if (seconds < 1 || gain <= 0)
            {
                return null;
            }
            // Linear extrapolation. For example, 10% at 0 s and 30% at 20 s gives (100 - 30) × 20
            // / 20 = 70 seconds.
            return TimeSpan.FromSeconds((100 - last.Percent) * seconds / gain);
        }

        private static Task ResumeAsync(Task task)
        {
            // Both overloads pass the task to TaskResume.Resume. They are used around the device
            // login and the build task.
            return TaskResume.Resume(task);
        }

        private static Task<T> ResumeAsync<T>(Task<T> task)
        {
            return TaskResume.Resume(task);
        }

        /// <summary>
        /// Its message is the user-facing error text. RunJobAsync catches it by type and Finish
        /// stores the message as job.Error.
        /// </summary>
        private sealed class ExportFailure : Exception
        {
            public ExportFailure(string text)
                : base(text)
            {
            }
        }

        /// <summary>
        /// Per-job state shared by ExecuteAsync, ReleaseDeviceAsync, Commit and CleanupAsync. The
        /// paths stay null until their step is reached, so cleanup deletes only files that were
        /// actually planned.
        /// </summary>
        private sealed class JobRun
        {
            public JobRun(RecordFetch fetch)
            {
                Fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
            }

            public RecordFetch Fetch { get; }
            public string FileName { get; set; }
            /// <summary>
            /// Holds the planned name first, and the target that was actually used after Commit.
            /// </summary>
            public string FinalPath { get; set; }
            public string RawPath { get; set; }
            public string Mp4Path { get; set; }
            public IDeviceClient Client { get; set; }
            /// <summary>
            /// Set from the login result and cleared before logout, so logout runs at most once.
            /// </summary>
            public bool LoggedIn { get; set; }
            public EventHandler<DeviceDisconnectedEventArgs> DisconnectedHandler { get; set; }
            public DownloadFileSink Sink { get; set; }
        }
    }
}
