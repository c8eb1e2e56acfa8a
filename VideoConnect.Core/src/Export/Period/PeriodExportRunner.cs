/*
 * Runs period export tasks. Each task is a list of cells, one camera on one day, and each cell is
 * fetched piece by piece into a hidden data file, muxed into a hidden MP4 and renamed to its final
 * path. Public calls change state under _sync, save the list through PeriodExportStore and queue a
 * snapshot; Schedule then hands Active tasks to WorkAsync on the thread pool. Inside a worker,
 * TaskRetry requeues the task and keeps the day's data, TaskStop stops the task and ItemFailure
 * fails only the cell. Snapshots reach Changed handlers from one delivery task in queue order, and
 * Start must precede Add.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Logging;
using VideoConnect.Core.Model;
using VideoConnect.Core.Security;
using VideoConnect.Core.Viewing;

namespace VideoConnect.Core.Export.Period
{
    // Исполнитель заданий «За период».
    //  * задания одного магазина выполняются по одному, задания разных магазинов — параллельно,
    //    не больше трёх;
    //  * один файл — камера за один день: куски записи скачиваются в файл данных и собираются в MP4;
    //  * пауза оставляет скачанное за текущий день, остановка программы его удаляет.
    public sealed class PeriodExportRunner : IDisposable
    {
        /// <summary>
        /// Texts thrown as TaskStop become the task's StopReason, and CameraMissingText,
        /// RejectedText and MuxerFormatText become a failed cell's Note. AlreadyThereNote and
        /// FormatChangedNote go into a done cell's Note, NoConnectionText only into the retry log
        /// line, and SinkFailedLog only into the log. The {0} templates are filled with
        /// string.Format and the invariant culture.
        /// </summary>
        private const string StoreMissingText = "Магазина больше нет в настройках";
        private const string DeviceMissingText = "Регистратора больше нет в настройках";
        private const string NoSpaceText = "Мало места на диске (нужно {0})";
        private const string CameraMissingText = "Камеры больше нет в настройках";
        private const string NoConnectionText = "нет связи с регистратором ({0})";
        private const string SinkFailedLog = "запись скачанных данных: ошибка";
        private const string AlreadyThereNote = "уже был";
        private const string FormatChangedNote = "записано до {0}: сменился формат записи";
        private const string RejectedText = "Регистратор отказал (код {0})";
        private const string MuxerFormatText = "Формат записи этого регистратора не поддерживается";
        /// <summary>
        /// Rejections in a row for one day are counted in DayWork.Rejections. Rejections 1 and 2
        /// retry the task, and the third marks the cell Failed.
        /// </summary>
        private const int RejectionsLimit = 3;
        private const int PercentMax = 100;
        /// <summary>
        /// Download rate used by RemainingLocked until the run has measured a real rate through
        /// AddSpeed.
        /// </summary>
        private const double AssumedBytesPerSecond = 512000;
        /// <summary>
        /// Bytes per second of recording, used by RemainingLocked to turn pending recording time
        /// into a byte volume.
        /// </summary>
        private const double RecordBytesPerSecond = 143360;

        private readonly IDeviceClientFactory _devices;
        private readonly ISecretProtector _secrets;
        private readonly ExportFiles _files;
        private readonly PeriodExportStore _store;
        private readonly Func<AppSettings> _settings;
        private readonly IDelay _delay;
        private readonly IClock _clock;
        private readonly ILog _log;

        /// <summary>
        /// Shared by every task, so only one BuildAsync mux runs at a time across the whole runner.
        /// </summary>
        private readonly SemaphoreSlim _buildGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards _runs, _removals, the lifecycle flags and every TaskRun and PeriodItem field that
        /// another thread can read. Lock order is _saveSync, then _sync, then _raiseSync.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Kept in task id order, because Start adds loaded tasks sorted by id and Add appends new
        /// ones. Schedule walks it front to back, so older tasks get free slots first.
        /// </summary>
        private readonly List<TaskRun> _runs = new List<TaskRun>();
        /// <summary>
        /// Completion tasks of cancellations still in progress, so that StopAsync can wait for
        /// their file cleanup as well.
        /// </summary>
        private readonly List<Task> _removals = new List<Task>();

        /// <summary>
        /// Serialises Save so that whole-list writes never overlap. It is taken before _sync and
        /// never while _sync is held.
        /// </summary>
        private readonly object _saveSync = new object();
        /// <summary>
        /// Guards _events, _delivery and _deliveryThread. It is taken inside _sync by PublishLocked
        /// and on its own elsewhere.
        /// </summary>
        private readonly object _raiseSync = new object();
        /// <summary>
        /// Snapshots waiting to be handed to Changed, in the order PublishLocked queued them.
        /// </summary>
        private readonly Queue<PeriodTaskSnapshot> _events = new Queue<PeriodTaskSnapshot>();

        /// <summary>
        /// _starting makes only the first Start call load tasks. _started becomes true after
        /// loading, and Add refuses to run until then.
        /// </summary>
        private bool _starting;
        private bool _started;
        private bool _stopped;
        private bool _disposed;
        /// <summary>
        /// Highest task id seen so far. Add takes the next value, so ids stay unique across
        /// restarts as long as the saved tasks were loaded.
        /// </summary>
        private int _lastId;
        /// <summary>
        /// Set when loading failed with an I/O or access error, so that Save never overwrites the
        /// unread file with an empty list.
        /// </summary>
        private bool _saveBlocked;
        /// <summary>
        /// The running DeliverEvents task, or null when the queue is drained. A new one starts only
        /// when this is null.
        /// </summary>
        private Task _delivery;
        /// <summary>
        /// Managed thread id of the delivery task while it handles an event, or 0. WaitStoppedAsync
        /// compares it to tell whether it was called from inside a Changed handler.
        /// </summary>
        private int _deliveryThread;

        public PeriodExportRunner(
            IDeviceClientFactory devices,
            ISecretProtector secrets,
            ExportFiles files,
            PeriodExportStore store,
            Func<AppSettings> settings,
            IDelay delay,
            IClock clock,
            ILog log)
        {
            // Every dependency is required. A null one throws ArgumentNullException, with the
            // parameter name, before any field is used.
            _devices = devices ?? throw new ArgumentNullException("devices");
            _secrets = secrets ?? throw new ArgumentNullException("secrets");
            _files = files ?? throw new ArgumentNullException("files");
            _store = store ?? throw new ArgumentNullException("store");
            _settings = settings ?? throw new ArgumentNullException("settings");
            _delay = delay ?? throw new ArgumentNullException("delay");
            _clock = clock ?? throw new ArgumentNullException("clock");
            _log = log ?? throw new ArgumentNullException("log");
        }

        // Состояние задания изменилось. Событие поднимается в отдельном потоке, по одному и
        // в том порядке, в котором состояние менялось.
        public event EventHandler<PeriodTaskSnapshot> Changed;

        /// <summary>
        /// True while any task is in the Active state, whether it is running, queued or waiting for
        /// a retry. Paused, stopped and done tasks do not count.
        /// </summary>
        public bool Busy
        {
            get
            {
                lock (_sync)
                {
                    return _runs.Any(r => r.Task.State == PeriodTaskState.Active);
                }
            }
        }

        /// <summary>
        /// Loads saved tasks, publishes each one and starts scheduling. It throws after StopAsync
        /// or Dispose.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                if (_disposed || _stopped)
                    throw new ObjectDisposedException("PeriodExportRunner");
                // A second call returns at once, even while the first one is still loading.
                if (_starting)
                    return;
                _starting = true;
            }

            // Loaded outside the lock so that file I/O does not block snapshots. Meanwhile Add
            // still throws, because _started is false.
            IReadOnlyList<PeriodExportTask> tasks = LoadTasks();

            lock (_sync)
            {
                // Sorting by id fixes the order in _runs that Schedule uses. Tasks keep their
                // saved state, so only Active ones start running.
                foreach (PeriodExportTask task in tasks.OrderBy(t => t.Id))
                {
                    TaskRun run = new TaskRun(task, StoreFolderOf(task));
                    _runs.Add(run);
                    _lastId = Math.Max(_lastId, task.Id);
                    PublishLocked(run);
                }
                _started = true;
            }

            // Schedule sits in finally so that loaded Active tasks start even if logging throws.
            try { _log.Info("За период: заданий " + tasks.Count.ToString()
                + ", продолжаются после запуска"); }
            finally { Schedule(); }
        }

        /// <summary>
        /// Validates the request, creates the task with its cells, saves it, logs its estimate and
        /// schedules it. Returns the new task id.
        /// </summary>
        public int Add(PeriodExportRequest request)
        {
            // Checked before taking the lock, so an invalid request throws ArgumentException and
            // changes nothing.
            CheckRequest(request);

            TaskRun run;
            string added;
            lock (_sync)
            {
                if (_disposed || _stopped)
                    throw new ObjectDisposedException("PeriodExportRunner");
                if (!_started)
                    throw new InvalidOperationException("Исполнитель заданий за период ещё не запущен.");

                // The id is taken and the run added under one lock, so two concurrent Add calls
                // cannot get the same id.
                PeriodExportTask task = PeriodExportTask.Create(++_lastId, request);
                run = new TaskRun(task, StoreFolderOf(task));
                _runs.Add(run);
                added = AddedText(run);
            }

            // Saved before scheduling, so the task is on disk before any work on it starts.
            SaveAndPublish(run);
            try { _log.Info(added); }
            finally { Schedule(); }

            return run.Task.Id;
        }

        /// <summary>
        /// Each snapshot is a copy built under _sync, so callers can read it while workers keep
        /// changing the live objects.
        /// </summary>
        public IReadOnlyList<PeriodTaskSnapshot> Snapshot()
        {
            lock (_sync) return _runs.Select(SnapshotLocked).ToList();
        }

        /// <summary>
        /// Stops scheduling, cancels every running task and returns a task that ends once workers
        /// have finished, cancellations have cleaned up, kept days are deleted and queued events
        /// are delivered.
        /// </summary>
        public Task StopAsync()
        {
            List<(TaskRun Run, CancellationTokenSource Cancellation, Task Completion)> working;
            List<Task> removals;
            lock (_sync)
            {
                // Once set, Schedule starts nothing more, and every control method throws
                // ObjectDisposedException through ControlledRunLocked.
                _stopped = true;
                // The cancellation source and completion are copied inside the lock, because
                // BeginWork replaces both each time a run starts.
                working = _runs.Where(r => r.Working)
                    .Select(r => (Run: r, Cancellation: r.Cancellation, Completion: (Task)r.Completion.Task))
                    .ToList();
                removals = _removals.ToList();
            }

            try
            {
                if (working.Count > 0)
                    _log.Info("За период: остановка, прерываются задания "
                        + string.Join(", ", working.Select(w => "#" + w.Run.Task.Id.ToString())));
            }
            finally
            {
                // Cancelled outside _sync, because cancellation callbacks run inline and could
                // need the lock themselves.
                foreach ((TaskRun run, CancellationTokenSource cancellation, Task completion) in working)
                    CancelToken(run, cancellation);
            }

            // Removals captured here are awaited too, so StopAsync does not finish while
            // RemoveCancelledAsync is still deleting files.
            return WaitStoppedAsync(working.Select(w => w.Completion).Concat(removals).ToList());
        }

        // Пауза: задание ждёт отдельного «продолжить», исполнитель его не запускает.
        // Скачанное за текущий день сохраняется.
        public void Pause(int id)
        {
            TaskRun run;
            CancellationTokenSource cancellation = null;
            lock (_sync)
            {
                run = ControlledRunLocked(id);
                // Only an Active task can pause. For a queued one it is just a state change, while
                // a working one is also interrupted.
                if (run == null || run.Task.State != PeriodTaskState.Active) return;
                run.Task.State = PeriodTaskState.Paused;
                if (run.Working)
                {
                    // Pausing tells RunItemAsync and WaitRetryAsync to keep the day's data file
                    // instead of deleting it when the cancellation arrives.
                    run.Pausing = true;
                    cancellation = run.Cancellation;
                }
            }

            try { _log.Info(Prefix(run) + "пауза"); }
            finally
            {
                // Saved and published even when cancelling throws, so the Paused state reaches
                // disk and the UI.
                if (cancellation != null) CancelToken(run, cancellation);
                SaveAndPublish(run);
            }
        }

        /// <summary>
        /// Puts a paused task back into the queue. Failures is left as it was, so the next retry
        /// pause still follows the earlier failure count.
        /// </summary>
        public void Resume(int id)
        {
            TaskRun run;
            lock (_sync)
            {
                run = ControlledRunLocked(id);
                // A call on a task that is not Paused, or on an unknown or cancelled id, does
                // nothing.
                if (run == null || run.Task.State != PeriodTaskState.Paused) return;
                run.Task.State = PeriodTaskState.Active;
            }

            SaveAndPublish(run);
            try { _log.Info(Prefix(run) + "продолжить"); }
            finally { Schedule(); }
        }

        /// <summary>
        /// Reactivates a stopped task. The stop reason is cleared and Failures is reset, so the
        /// retry pause starts again from its first step.
        /// </summary>
        public void Retry(int id)
        {
            TaskRun run;
            lock (_sync)
            {
                run = ControlledRunLocked(id);
                // Only Stopped tasks qualify; for any other state the call is a no-op.
                if (run == null || run.Task.State != PeriodTaskState.Stopped) return;
                run.Task.State = PeriodTaskState.Active;
                run.Task.StopReason = null;
                run.Failures = 0;
            }

            SaveAndPublish(run);
            try { _log.Info(Prefix(run) + "повторить"); }
            finally { Schedule(); }
        }

        // Клетки «не удалось» ждут заново; «записи нет» — результат настоящий, оставляем.
        public void RetryFailed(int id)
        {
            // Returns Failed cells to Pending whatever the task's state. The task itself is
            // reactivated only if it was Done.
            TaskRun run;
            int count;
            lock (_sync)
            {
                run = ControlledRunLocked(id);
                List<PeriodItem> failed = run == null ? null : run.Task.Items
                    .Where(i => i.State == PeriodItemState.Failed).ToList();
                // Returns without saving when the id is unknown or no cell has failed.
                if (failed == null || failed.Count == 0) return;

                foreach (PeriodItem item in failed)
                {
                    item.State = PeriodItemState.Pending;
                    item.Note = null;
                    item.FilePath = null;
                }
                count = failed.Count;

                // A Stopped or Paused task keeps its state, and its reset cells wait for Retry or
                // Resume. An Active worker picks them up on its own, because RunItemsAsync looks
                // for pending cells again before each one.
                if (run.Task.State == PeriodTaskState.Done)
                {
                    run.Task.State = PeriodTaskState.Active;
                    run.Failures = 0;
                }
            }

            SaveAndPublish(run);
            try { _log.Info(Prefix(run) + "повторить неудавшиеся: " + count.ToString()); }
            finally { Schedule(); }
        }

        // Отмена: прерывает задание, дожидается его завершения, удаляет временные файлы и
        // убирает задание из списка.
        public Task CancelAsync(int id)
        {
            // Cancels a task of any state and removes it. The returned task completes after its
            // temporary files are deleted.
            TaskRun run;
            CancellationTokenSource cancellation = null;
            Task working = null;

            // RunContinuationsAsynchronously keeps TrySetResult in RemoveCancelledAsync from
            // running the caller's continuation inline inside that method.
            TaskCompletionSource<bool> removal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_sync)
            {
                run = ControlledRunLocked(id);
                if (run == null) return Task.CompletedTask;

                // From here on the run is invisible to ControlledRunLocked and Schedule. A second
                // CancelAsync on the same id therefore returns a completed task instead of a
                // second removal.
                run.Removing = true;
                if (run.Working)
                {
                    cancellation = run.Cancellation;
                    working = run.Completion.Task;
                }
                // Registered inside the lock, so a StopAsync that takes the lock afterwards is
                // sure to wait for this removal.
                _removals.Add(removal.Task);
            }

            try { _log.Info(Prefix(run) + "отмена задания"); }
            finally
            {
                if (cancellation != null) CancelToken(run, cancellation);
                // Started without awaiting. The caller gets removal.Task, which completes in that
                // method's finally whatever happens.
                RemoveCancelledAsync(run, working, removal);
            }
            return removal.Task;
        }

        /// <summary>
        /// Drops a Done task from the list. The final snapshot carries status Removed, and the
        /// saved file no longer contains the task.
        /// </summary>
        public void Remove(int id)
        {
            TaskRun run;
            lock (_sync)
            {
                run = ControlledRunLocked(id);
                if (run == null || run.Task.State != PeriodTaskState.Done) return;
                _runs.Remove(run);
                run.Removed = true;
            }

            SaveAndPublish(run);
            _log.Info(Prefix(run) + "убрано из списка");
        }

        /// <summary>
        /// Throws once the runner is stopped or disposed. Returns null for an unknown id and for a
        /// run already being cancelled.
        /// </summary>
        private TaskRun ControlledRunLocked(int id)
        {
            if (_disposed || _stopped) throw new ObjectDisposedException("PeriodExportRunner");
            return _runs.FirstOrDefault(r => r.Task.Id == id && !r.Removing);
        }

        // Удаление ждёт фактического завершения задания.
        private async Task RemoveCancelledAsync(TaskRun run, Task working, TaskCompletionSource<bool> removal)
        {
            // Runs after the cancelled task has finished, removes it and deletes its files. Errors
            // are dropped so that the removal task always completes.
            try
            {
                // The completion is set at the very end of EndWork, so after this await the worker
                // has released its logins and no longer touches run.Day.
                if (working != null) await working.ConfigureAwait(false);

                DayWork day;
                List<PeriodItem> pending;
                HashSet<string> busy;
                lock (_sync)
                {
                    // run.Day is detached under the lock, so CleanupKeptDays during a stop cannot
                    // clean the same day twice.
                    day = run.Day;
                    run.Day = null;
                    _runs.Remove(run);
                    run.Removed = true;
                    pending = run.Task.Items.Where(i => i.State == PeriodItemState.Pending).ToList();
                    // Final paths that other runs are working on right now. Their temporary files
                    // share names with this task's cells and must not be deleted.
                    busy = new HashSet<string>(
                        _runs.Select(r => r.Day == null ? null : r.Day.FinalPath).Where(p => p != null),
                        StringComparer.OrdinalIgnoreCase);
                }

                try
                {
                    if (day != null) CleanupDay(run, day);
                    // Pending cells may have temporary files left from an earlier program run, for
                    // example a crash, even though this run never reached them.
                    DeletePendingLeftovers(run, pending, busy);
                }
                finally
                {
                    // SaveAndPublish sits in finally so that the task disappears from disk and the
                    // UI even if deleting files throws.
                    SaveAndPublish(run);
                }
                _log.Info(Prefix(run) + "задание отменено, убрано из списка");
            }
            catch (Exception) { }
            finally
            {
                // Unregistered before completing, so a StopAsync that starts later does not wait
                // on a finished removal.
                lock (_sync) _removals.Remove(removal.Task);
                removal.TrySetResult(true);
            }
        }

        /// <summary>
        /// Deletes the data and MP4 temporary files of pending cells. A DayWork is built here only
        /// to compute the deterministic paths.
        /// </summary>
        private void DeletePendingLeftovers(TaskRun run, IEnumerable<PeriodItem> pending, ISet<string> busy)
        {
            List<Tuple<DayWork, string>> works = new List<Tuple<DayWork, string>>();
            foreach (PeriodItem item in pending)
            {
                try
                {
                    // NewDay throws InvalidOperationException for a cell with no matching camera;
                    // such cells and unusable paths are skipped.
                    DayWork day = NewDay(run, item);
                    works.Add(Tuple.Create(day, Path.GetDirectoryName(day.FinalPath)));
                }
                catch (Exception ex) when (ExportQueue.IsPathError(ex) || ex is InvalidOperationException) { }
            }

            // Grouped by folder, ignoring case, so a missing folder is checked once and not once
            // per cell.
            foreach (IGrouping<string, Tuple<DayWork, string>> group in works.GroupBy(d => d.Item2, StringComparer.OrdinalIgnoreCase))
            {
                if (!ExistsQuietly(group.Key)) continue;
                // Cells whose final path is busy in another run are skipped, keeping that run's
                // files intact.
                foreach (Tuple<DayWork, string> work in group.Where(d => !busy.Contains(d.Item1.FinalPath)))
                {
                    DayWork day = work.Item1;
                    DeleteLeftovers(day.Prefix, day.FinalPath);
                }
            }
        }

        /// <summary>
        /// A path error counts as "does not exist", so one unreachable folder only skips its own
        /// cells.
        /// </summary>
        private bool ExistsQuietly(string path)
        {
            try { return _files.Exists(path); }
            catch (Exception ex) when (ExportQueue.IsPathError(ex)) { return false; }
        }

        /// <summary>
        /// Read under _sync, because Pause sets the flag from a caller thread while the worker
        /// reads it.
        /// </summary>
        private bool IsPausing(TaskRun run)
        {
            lock (_sync) return run.Pausing;
        }

        // Скачанное за день остаётся для продолжения, незавершённый MP4 удаляется.
        private void KeepDay(DayWork day)
        {
            // The day stays in run.Day with its data stream open, pieces and Bytes, so the next
            // attempt on the same cell can continue from there.
            if (!day.Committed) DeleteQuietly(day, day.Mp4Path);
        }

        /// <summary>
        /// Body of one scheduled work session. It runs the pending cells, maps the way they ended
        /// to a TaskEnd or a retry, releases logins and then frees the slot.
        /// </summary>
        private async Task WorkAsync(TaskRun run)
        {
            // Remains Interrupted when the run was cancelled, which covers pause, stop and
            // CancelAsync. EndWork then leaves the task's state as the caller set it.
            TaskEnd end = TaskEnd.Interrupted;
            string reason = null;
            TaskRetry retry = null;
            try
            {
                try
                {
                    await RunItemsAsync(run).ConfigureAwait(false);
                    end = TaskEnd.Done;
                }
                catch (OperationCanceledException) when (IsCancelled(run))
                {
                    // Returning here still runs the finally below, which releases the logins and
                    // calls EndWork with Interrupted.
                    return;
                }
                catch (TaskRetry hold)
                {
                    retry = hold;
                }
                catch (TaskStop stop)
                {
                    end = TaskEnd.Stopped;
                    reason = stop.Reason;
                }
                catch (Exception ex)
                {
                    // Anything unexpected stops the task, including an OperationCanceledException
                    // that did not come from this run's token.
                    end = TaskEnd.Stopped;
                    reason = "Внутренняя ошибка, подробности в журнале";
                    _log.Error(Prefix(run) + "непредвиденная ошибка", ex);
                }
            }
            finally
            {
                // Выходы выполняются до того, как задание освободит место в расписании: иначе
                // новое задание магазина началось бы, пока старые подключения ещё открыты.
                try { await ReleaseLoginsAsync(run).ConfigureAwait(false); }
                finally
                {
                    // A retry goes through WaitRetryAsync, which ends with its own EndWork;
                    // otherwise the session ends now.
                    if (retry != null) await WaitRetryAsync(run, retry).ConfigureAwait(false);
                    else EndWork(run, end, reason);
                }
            }
        }

        /// <summary>
        /// Works through pending cells one at a time until none remain. Cancellation is checked
        /// before each cell.
        /// </summary>
        private async Task RunItemsAsync(TaskRun run)
        {
            while (true)
            {
                PeriodItem item;
                lock (_sync)
                {
                    // Looked up again before every cell, so cells reset by RetryFailed while this
                    // loop runs are picked up in the same session.
                    item = run.Task.Items.FirstOrDefault(i => i.State == PeriodItemState.Pending);
                    run.CurrentItem = item;
                    run.Percent = null;
                }
                // Returns with CurrentItem already null, so snapshots stop showing a current cell.
                if (item == null) return;
                ThrowIfCancelled(run);
                await RunItemAsync(run, item).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Frees the run's slot, turns the outcome into task state, saves and logs it, reschedules
        /// and finally completes the run's completion.
        /// </summary>
        private void EndWork(TaskRun run, TaskEnd end, string reason)
        {
            TaskCompletionSource<bool> completion;
            string text;
            lock (_sync)
            {
                // run.EndWork clears Working, RetryAt, CurrentItem and Percent together, under the
                // same lock that Schedule uses.
                completion = run.EndWork();
                // Cells that became pending after the loop ended keep the task Active, so Schedule
                // starts it again instead of marking it Done.
                if (end == TaskEnd.Done && Count(run.Task, PeriodItemState.Pending) > 0)
                {
                    text = Prefix(run) + "есть ждущие клетки, задание снова ждёт места";
                }
                else if (end == TaskEnd.Done)
                {
                    run.Task.State = PeriodTaskState.Done;
                    run.Task.StopReason = null;
                    text = Prefix(run) + "готово: файлов " + Count(run.Task, PeriodItemState.Done).ToString()
                        + ", нет записи " + Count(run.Task, PeriodItemState.NoRecords).ToString()
                        + ", не удалось " + Count(run.Task, PeriodItemState.Failed).ToString();
                }
                else if (end == TaskEnd.Stopped)
                {
                    run.Task.State = PeriodTaskState.Stopped;
                    run.Task.StopReason = reason;
                    text = Prefix(run) + "остановлено: " + reason;
                }
                else if (end == TaskEnd.Retry)
                {
                    // Retry leaves the task Active, so the Schedule call below can restart it
                    // straight away if a slot and its store are free.
                    text = Prefix(run) + "повтор";
                }
                else
                {
                    // Interrupted keeps the state the caller set, for example Paused by Pause or
                    // still Active after StopAsync.
                    text = Prefix(run) + "прервано";
                }
            }

            try
            {
                SaveAndPublish(run);
                _log.Info(text);
            }
            finally
            {
                // The completion is set last, after Schedule, so StopAsync and
                // RemoveCancelledAsync only continue once the run is no longer Working.
                try { Schedule(); }
                finally { completion.TrySetResult(true); }
            }
        }

        // Ожидание повтора не занимает места в расписании.
        private async Task WaitRetryAsync(TaskRun run, TaskRetry retry)
        {
            // Waits out the retry pause while still Working, then ends the session as Retry.
            // Cancellation during the wait ends it as Interrupted.
            TaskEnd end = TaskEnd.Interrupted;
            try
            {
                ThrowIfCancelled(run);
                // Failures grows with each retry in a row and picks a longer pause from
                // PeriodExportRules.RetryPause. A successfully downloaded piece resets it to 0.
                run.Failures++;
                TimeSpan wait = PeriodExportRules.RetryPause(run.Failures);
                DateTime until;
                lock (_sync)
                {
                    // RetryAt makes HoldsSlot false, so the Schedule call below can hand this slot
                    // to a task of another store. This store stays blocked, because Working is
                    // still true.
                    until = _clock.Now + wait;
                    run.RetryAt = until;
                    run.CurrentItem = null;
                    run.Percent = null;
                    PublishLocked(run);
                }
                try { _log.Info((run.Day != null ? run.Day.Prefix : Prefix(run))
                    + retry.Text + ", повтор в " + until.ToString("HH:mm", CultureInfo.InvariantCulture)); }
                finally { Schedule(); }

                // The delay uses the run's token, so Pause, StopAsync or CancelAsync end the wait
                // at once.
                await TaskResume.Resume(_delay.Delay(wait, run.Token)).ConfigureAwait(false);
                ThrowIfCancelled(run);
                end = TaskEnd.Retry;
            }
            catch (OperationCanceledException) when (IsCancelled(run)) { }
            finally
            {
                try
                {
                    DayWork day = run.Day;
                    // When the wait was cancelled but not by a pause, the day kept by RunItemAsync
                    // is deleted now, because no attempt will continue it.
                    if (end != TaskEnd.Retry && day != null && !IsPausing(run)) CleanupDay(run, day);
                }
                finally { EndWork(run, end, null); }
            }
        }

        /// <summary>
        /// Checked against the token of the current session, which BeginWork replaces each time the
        /// run starts.
        /// </summary>
        private static bool IsCancelled(TaskRun run)
        {
            return run.Token.IsCancellationRequested;
        }

        private static void ThrowIfCancelled(TaskRun run)
        {
            if (IsCancelled(run)) throw new OperationCanceledException(run.Token);
        }

        /// <summary>
        /// Saves the whole list first and then publishes, so a handler never sees a state that has
        /// not been written yet.
        /// </summary>
        private void SaveAndPublish(TaskRun run)
        {
            Save();
            lock (_sync) PublishLocked(run);
        }

        private static string Prefix(TaskRun run)
        {
            return "За период #" + run.Task.Id.ToString() + ": ";
        }

        /// <summary>
        /// Builds the log line for a new task. Size and time are estimated from the first day's
        /// window, the same for every day, multiplied by the number of cameras and days.
        /// </summary>
        private static string AddedText(TaskRun run)
        {
            PeriodExportTask task = run.Task;
            int days = PeriodExportRules.Days(task.FirstDay, task.LastDay).Count;
            TimeSpan window = PeriodExportRules.WindowEnd(task.FirstDay, task.To)
                - PeriodExportRules.WindowStart(task.FirstDay, task.From);
            long bytes = PeriodExportRules.EstimateBytes(task.Cameras.Count, days, window);
            return Prefix(run) + "в очереди: магазин " + task.StoreName
                + ", камеры " + string.Join(", ", task.Cameras.Select(c => c.Name))
                + ", дни " + task.FirstDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + "–" + task.LastDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + ", " + TimeText(task.From) + "–" + TimeText(task.To)
                + ", файлов " + task.Items.Count.ToString()
                + ", оценка " + PeriodExportRules.SizeText(bytes)
                + ", " + PeriodExportRules.DurationText(PeriodExportRules.EstimateTime(bytes))
                + " скачивания, папка " + (run.StoreFolder ?? task.Folder);
        }

        private static string TimeText(TimeSpan time)
        {
            return time.ToString("hh\\:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The store subfolder shown in snapshots. On a path error it is null instead of an
        /// exception, so an odd store name cannot block loading or adding tasks.
        /// </summary>
        private static string StoreFolderOf(PeriodExportTask task)
        {
            try { return PeriodExportRules.StoreFolder(task.Folder, task.StoreName); }
            catch (Exception ex) when (ExportQueue.IsPathError(ex)) { return null; }
        }

        /// <summary>
        /// Rejects a null request, a missing or null camera, or an empty folder. After that come
        /// the range rules and file name clashes.
        /// </summary>
        private void CheckRequest(PeriodExportRequest request)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            if (request.Cameras == null || request.Cameras.Any(c => c == null))
                throw new ArgumentException("У задания нет камер.", "request");
            if (string.IsNullOrEmpty(request.Folder))
                throw new ArgumentException("У задания нет папки.", "request");

            // Range and date errors come first. Names that would make two cameras share a file are
            // checked only when those pass.
            string error = PeriodExportRules.Validate(request.Cameras.Count, request.FirstDay, request.LastDay,
                request.From, request.To, _clock.Now) ?? SameFileNamesText(request);
            if (error != null)
                throw new ArgumentException("Недопустимое задание за период: " + error + ".", "request");
        }

        /// <summary>
        /// Returns a message for the first group of cameras whose names give the same file name for
        /// this store, or null when there is none.
        /// </summary>
        private static string SameFileNamesText(PeriodExportRequest request)
        {
            List<string> names = request.Cameras.Select(c => c.Name).ToList();
            IReadOnlyList<IReadOnlyList<int>> groups = PeriodExportRules.SameFileNames(request.StoreName, names);
            if (groups.Count <= 0) return null;
            return PeriodExportRules.SameFileNamesText(groups[0].Select(i => names[i]));
        }

        /// <summary>
        /// A read failure of an I/O or access kind starts the runner with no tasks and blocks
        /// saving until restart. Other exceptions propagate out of Start.
        /// </summary>
        private IReadOnlyList<PeriodExportTask> LoadTasks()
        {
            try { return _store.Load(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                lock (_saveSync) _saveBlocked = true;
                _log.Error("За период: задания не прочитаны из period-exports.json"
                    + ", заданий нет; до перезапуска программы задания в файл не записываются", ex);
                return new PeriodExportTask[0];
            }
        }

        /// <summary>
        /// Returns a logged-in client for the device, reusing the run's open session unless it was
        /// reported lost. It throws TaskStop or TaskRetry when login fails.
        /// </summary>
        private async Task<DeviceLogin> LoginAsync(TaskRun run, Guid deviceId)
        {
            DeviceLogin existing;
            if (run.Logins.TryGetValue(deviceId, out existing))
            {
                // A lost session is released and replaced. Without this, every later piece would
                // fail on a dead connection.
                if (!existing.Lost) return existing;
                _log.Info(Prefix(run) + "связь с " + existing.Address + " прервалась, новый вход");
                run.Logins.Remove(deviceId);
                await ReleaseLoginAsync(run, existing).ConfigureAwait(false);
            }

            // Store and device are looked up in the current settings on every login, so a store or
            // device removed meanwhile stops the task with TaskStop.
            StoreConfig store = FindStore(run.Task);
            DeviceConfig device = FindDevice(store, deviceId);
            DeviceEndpoint endpoint = new DeviceEndpoint
            {
                Host = device.Host,
                Port = device.Port,
                User = device.User,
                Password = Password(run, device),
            };
            ThrowIfCancelled(run);

            // Added to Logins before the call, so ReleaseLoginsAsync still disposes the client if
            // the login is cancelled midway.
            DeviceLogin login = new DeviceLogin(deviceId, device.Host + ":" + device.Port.ToString(), _devices.Create());
            run.Logins.Add(deviceId, login);
            Stopwatch watch = Stopwatch.StartNew();
            DeviceResult result;
            try
            {
                DeviceResult answer = await TaskResume.Resume(login.Client.LoginAsync(endpoint, run.Token)).ConfigureAwait(false);
                // A null answer and any client exception are both treated as
                // DeviceErrorKind.Unknown, which LoginFailure turns into a connection retry.
                result = answer ?? new DeviceResult { Error = DeviceErrorKind.Unknown };
            }
            catch (OperationCanceledException) when (IsCancelled(run))
            {
                _log.Info(Prefix(run) + "вход на " + login.Address + ": отменён до вызова SDK");
                throw;
            }
            catch (Exception ex)
            {
                _log.Error(Prefix(run) + "вход на " + login.Address + ": исключение клиента", ex);
                result = new DeviceResult { Error = DeviceErrorKind.Unknown };
            }

            login.LoggedIn = result.Success;
            // The disconnect handler is attached only after a successful login, because only a
            // live session can be lost.
            if (result.Success) WatchDisconnected(run, login);
            _log.Info(Prefix(run) + "вход на " + login.Address + ": "
                + (result.Success ? "OK" : "ошибка " + result.Error.ToString() + " (" + result.SdkCode.ToString() + ")")
                + " за " + watch.ElapsedMilliseconds.ToString() + " мс");

            // A failed login is removed and disposed here, before throwing, so a failed attempt
            // leaves no open client behind.
            if (!result.Success)
            {
                run.Logins.Remove(deviceId);
                await ReleaseLoginAsync(run, login).ConfigureAwait(false);
            }
            // Cancellation is checked after the cleanup, so a login that ends during a pause or
            // stop is still released first.
            ThrowIfCancelled(run);
            if (!result.Success) throw LoginFailure(result);
            return login;
        }

        /// <summary>
        /// A device without a protected password logs in with an empty one. A password that cannot
        /// be decrypted stops the task, because retrying cannot help.
        /// </summary>
        private string Password(TaskRun run, DeviceConfig device)
        {
            if (device.PasswordProtected == null) return string.Empty;
            try { return _secrets.Unprotect(device.PasswordProtected); }
            catch (SecretUnavailableException ex)
            {
                _log.Error(Prefix(run) + "пароль " + device.Host + ":" + device.Port.ToString()
                    + " не расшифровывается (настройки с другого ПК или пользователя), вход не выполняется", ex);
                throw new TaskStop("Пароль устройства не расшифровывается: введите его заново в настройках");
            }
        }

        /// <summary>
        /// Settings are read through the delegate on every call, so changes take effect for the
        /// next lookup. A missing store, or missing settings, throws TaskStop.
        /// </summary>
        private StoreConfig FindStore(PeriodExportTask task)
        {
            AppSettings settings = _settings();
            StoreConfig store = settings == null || settings.Stores == null ? null
                : settings.Stores.FirstOrDefault(s => s != null && s.Id == task.StoreId);
            if (store == null) throw new TaskStop(StoreMissingText);
            return store;
        }

        private static DeviceConfig FindDevice(StoreConfig store, Guid deviceId)
        {
            DeviceConfig device = store.Devices == null ? null
                : store.Devices.FirstOrDefault(d => d != null && d.Id == deviceId);
            if (device == null) throw new TaskStop(DeviceMissingText);
            return device;
        }

        /// <summary>
        /// A missing store or device stops the whole task through TaskStop, while a missing camera
        /// only returns false, failing that single cell.
        /// </summary>
        private bool CameraInSettings(PeriodExportTask task, PeriodItem item)
        {
            StoreConfig store = FindStore(task);
            FindDevice(store, item.DeviceId);
            return store.Cameras != null && store.Cameras.Any(c => c != null
                && c.DeviceId == item.DeviceId && c.Channel == item.Channel);
        }

        /// <summary>
        /// The handler is stored on the login so that ReleaseLoginAsync can unsubscribe exactly
        /// this delegate.
        /// </summary>
        private void WatchDisconnected(TaskRun run, DeviceLogin login)
        {
            login.DisconnectedHandler = (sender, e) =>
            {
                // MarkLost always marks the session lost for the next LoginAsync. It returns false
                // when the attached fetch has already seen its end signal, so the current piece is
                // not affected.
                bool lost = login.MarkLost();
                _log.Info(Prefix(run) + "устройство " + login.Address + " сообщило об обрыве связи"
                    + (lost ? string.Empty : " после сигнала конца скачивания: не мешает"));
            };
            login.Client.Disconnected += login.DisconnectedHandler;
        }

        /// <summary>
        /// Logins are released one after another. The cached record maps go too, so the next
        /// session asks the device again.
        /// </summary>
        private async Task ReleaseLoginsAsync(TaskRun run)
        {
            List<DeviceLogin> logins = run.Logins.Values.ToList();
            run.Logins.Clear();
            run.Maps.Clear();
            run.MapsDay = null;
            foreach (DeviceLogin login in logins) await ReleaseLoginAsync(run, login).ConfigureAwait(false);
        }

        // Если вход открыт, выход выполняется даже после сбоя устройства.
        private async Task ReleaseLoginAsync(TaskRun run, DeviceLogin login)
        {
            // Unsubscribed first, so a disconnect raised during logout does not mark a session
            // that is already being closed.
            EventHandler<DeviceDisconnectedEventArgs> watcher = login.DisconnectedHandler;
            login.DisconnectedHandler = null;
            if (watcher != null)
            {
                try { login.Client.Disconnected -= watcher; }
                catch (Exception ex) { _log.Error(Prefix(run) + "отписка от обрыва связи: ошибка", ex); }
            }

            // LoggedIn is cleared before logging out, so a second release of the same login does
            // not log out again.
            if (login.LoggedIn)
            {
                login.LoggedIn = false;
                try
                {
                    await TaskResume.Resume(login.Client.LogoutAsync()).ConfigureAwait(false);
                    _log.Info(Prefix(run) + "выход " + login.Address);
                }
                catch (Exception ex) { _log.Error(Prefix(run) + "выход " + login.Address + ": ошибка", ex); }
            }

            // The client is disposed in every case, whether or not it was logged in and whether or
            // not logout failed.
            try { login.Client.Dispose(); }
            catch (Exception ex) { _log.Error(Prefix(run) + "освобождение клиента: ошибка", ex); }
        }

        // Неудача карты записей не доказывает отсутствие записи: после неё интервал качается
        // целиком.
        private async Task<RecordKind[]> MinutesAsync(TaskRun run, DeviceLogin login, PeriodItem item)
        {
            // Maps are cached per device for one calendar day. Moving to another day clears the
            // cache for all devices.
            DateTime date = item.Day.Date;
            if (run.MapsDay != date)
            {
                run.Maps.Clear();
                run.MapsDay = date;
            }

            DayRecords records;
            // A null result from a failed map is cached as well, so the same device and day are
            // not asked again in this session.
            if (!run.Maps.TryGetValue(login.DeviceId, out records))
            {
                records = await LoadDayRecordsAsync(run, login, date).ConfigureAwait(false);
                run.Maps.Add(login.DeviceId, records);
            }
            // A null map goes on to PeriodExportRules.Pieces, the case that the comment above
            // describes.
            return records == null ? null : records.Minutes(item.Channel);
        }

        /// <summary>
        /// Fetches one device's record map for a day. Success returns it and "no records" returns
        /// an empty map. Connection errors throw TaskRetry, and other errors return null.
        /// </summary>
        private async Task<DayRecords> LoadDayRecordsAsync(TaskRun run, DeviceLogin login, DateTime date)
        {
            string label = Prefix(run) + "карта записей " + login.Address
                + " за " + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ": ";
            Stopwatch watch = Stopwatch.StartNew();
            DayRecordsResult result;
            try
            {
                DayRecordsResult answer = await TaskResume.Resume(login.Client.GetDayRecordsAsync(date, run.Token)).ConfigureAwait(false);
                // A null answer or a client exception becomes DeviceErrorKind.Unknown. That is not
                // a connection error, so it ends in the null, whole-interval result below.
                result = answer ?? new DayRecordsResult { Error = DeviceErrorKind.Unknown };
            }
            catch (OperationCanceledException) when (IsCancelled(run)) { throw; }
            catch (Exception ex)
            {
                _log.Error(label + "исключение клиента", ex);
                result = new DayRecordsResult { Error = DeviceErrorKind.Unknown };
            }
            ThrowIfCancelled(run);

            if (result.Success)
            {
                _log.Info(label + "OK за " + watch.ElapsedMilliseconds.ToString() + " мс");
                return result.Records;
            }

            // NoRecords is a real answer. An empty map makes Pieces return no windows, and the
            // cell ends as NoRecords.
            if (result.Error == DeviceErrorKind.NoRecords)
            {
                _log.Info(label + "записей нет");
                return DayRecords.Empty(date);
            }

            string code = result.SdkCode.ToString(CultureInfo.InvariantCulture);
            // For these kinds the device itself is unreachable or busy, so the task retries later
            // instead of downloading without a map.
            if (IsMapConnectionError(result.Error))
            {
                _log.Info(label + "ошибка " + result.Error.ToString() + " (" + code + ")");
                throw ConnectionRetry("карта записей: " + result.Error.ToString() + ", код " + code);
            }

            _log.Info(label + "не получена: ошибка " + result.Error.ToString()
                + ", код " + code + "; запрашиваются все часы промежутка");
            return null;
        }

        /// <summary>
        /// The four kinds counted as connection trouble for the map request: Unreachable, Timeout,
        /// LimitReached and SessionLost.
        /// </summary>
        private static bool IsMapConnectionError(DeviceErrorKind kind)
        {
            return kind == DeviceErrorKind.Unreachable
                || kind == DeviceErrorKind.Timeout
                || kind == DeviceErrorKind.LimitReached
                || kind == DeviceErrorKind.SessionLost;
        }

        /// <summary>
        /// Wrong credentials or a locked user stop the task with a text from ExportRules. Every
        /// other login error becomes a connection retry.
        /// </summary>
        private static Exception LoginFailure(DeviceResult result)
        {
            if (result.Error == DeviceErrorKind.WrongCredentials || result.Error == DeviceErrorKind.UserLocked)
                return new TaskStop(ExportRules.LoginFailureText(result.Error));
            return ConnectionRetry("вход: " + result.Error.ToString() + ", код "
                + result.SdkCode.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Turns a download failure into the exception that decides what happens next: task retry,
        /// failed cell, stopped task, or an unexpected error.
        /// </summary>
        private Exception PieceFailure(TaskRun run, DayWork day, DeviceLogin login, DownloadFailure failure)
        {
            switch (failure.Kind)
            {
                case DownloadFailureKind.ConnectionLost:
                    return ConnectionRetry("связь прервалась");
                case DownloadFailureKind.TooSlow:
                    return ConnectionRetry("слишком медленно");
                case DownloadFailureKind.Rejected:
                {
                    string code = failure.SdkCode.ToString(CultureInfo.InvariantCulture);
                    // A rejection on a session already reported lost counts as a lost connection
                    // and does not use up the day's rejection limit.
                    if (login.Lost) return ConnectionRetry("связь прервалась, отказ с кодом " + code);
                    day.Rejections++;
                    string text = string.Format(CultureInfo.InvariantCulture, RejectedText, code);
                    string mark = text + ", попытка " + day.Rejections.ToString() + " из " + RejectionsLimit.ToString();
                    // Rejections persist across retries because the day is kept. For example,
                    // attempts 1 and 2 retry the task, and attempt 3 logs and returns ItemFailure.
                    if (day.Rejections < RejectionsLimit) return new TaskRetry(mark);
                    _log.Info(day.Prefix + mark + ", день камеры не удался");
                    return new ItemFailure(text);
                }
                case DownloadFailureKind.Sink:
                    return FileStop(run, day, failure.SinkError, SinkFailedLog);
                // An unknown kind ends up in WorkAsync's general catch and stops the task with an
                // internal error.
                default:
                    return new InvalidOperationException("Неизвестная причина неудачи скачивания: "
                        + failure.Kind.ToString(), failure);
            }
        }

        private static TaskRetry ConnectionRetry(string reason)
        {
            return new TaskRetry(string.Format(CultureInfo.InvariantCulture, NoConnectionText, reason));
        }

        /// <summary>
        /// Runs a file step and turns a path error into TaskStop. Other exceptions pass through
        /// unchanged.
        /// </summary>
        private T FileStep<T>(TaskRun run, DayWork day, string what, Func<T> step)
        {
            try { return step(); }
            catch (Exception ex) when (ExportQueue.IsPathError(ex)) { throw FileStop(run, day, ex, what); }
        }

        private void FileStep(TaskRun run, DayWork day, string what, Action step)
        {
            FileStep(run, day, what, () => { step(); return true; });
        }

        /// <summary>
        /// Logs the error with the day's prefix. A full disk gives a "not enough space" stop, and
        /// any other path error gives a "folder unavailable" stop with the task's folder.
        /// </summary>
        private TaskStop FileStop(TaskRun run, DayWork day, Exception ex, string what)
        {
            _log.Error(day.Prefix + what, ex);
            if (ExportQueue.IsDiskFull(ex)) return NoSpaceStop(day);
            return new TaskStop("Папка недоступна: " + run.Task.Folder);
        }

        /// <summary>
        /// The size shown is the free space ExportRules requires for this day's window, the same
        /// figure CheckFreeSpace compares against.
        /// </summary>
        private static TaskStop NoSpaceStop(DayWork day)
        {
            return new TaskStop(string.Format(CultureInfo.InvariantCulture, NoSpaceText,
                PeriodExportRules.SizeText(ExportRules.RequiredFreeBytes(day.End - day.Start))));
        }

        /// <summary>
        /// Processes one cell. It decides whether the cell's temporary files are kept for a later
        /// attempt or deleted, and records the result when the cell finishes.
        /// </summary>
        private async Task RunItemAsync(TaskRun run, PeriodItem item)
        {
            DayWork day = run.Day;
            // A kept day from another cell is stale, so it is cleaned before starting; a kept day
            // of this same cell is reused.
            if (day != null && !ReferenceEquals(day.Item, item))
            {
                CleanupDay(run, day);
                day = null;
            }
            if (day == null)
            {
                day = NewDay(run, item);
                run.Day = day;
            }

            bool keep = false;
            ItemResult result;
            try
            {
                result = await ExecuteItemAsync(run, day).ConfigureAwait(false);
            }
            catch (ItemFailure failure)
            {
                result = ItemResult.Failed(failure.Reason);
            }
            catch (TaskRetry)
            {
                // A retry keeps the day, so the next session can continue after the last accepted
                // piece.
                keep = true;
                throw;
            }
            catch (OperationCanceledException) when (IsCancelled(run) && IsPausing(run))
            {
                // Only a cancellation caused by Pause keeps the day. Cancellation by stop or
                // CancelAsync deletes it in the finally.
                keep = true;
                throw;
            }
            finally
            {
                if (keep) KeepDay(day);
                else CleanupDay(run, day);
            }
            // Reached only for a finished or failed cell. Every exception path leaves the cell
            // Pending.
            FinishItem(run, item, result);
        }

        /// <summary>
        /// Runs the steps of one cell: existing file check, camera check, folder and space checks,
        /// record map, download, mux and commit. Each step may end the cell early.
        /// </summary>
        private async Task<ItemResult> ExecuteItemAsync(TaskRun run, DayWork day)
        {
            // The final path is deterministic, so a file from an earlier run makes the cell Done
            // without downloading. Leftover temporaries next to it are removed.
            if (_files.Exists(day.FinalPath))
            {
                _log.Info(day.Prefix + "уже был: " + day.FinalPath);
                DeleteLeftovers(day.Prefix, day.FinalPath);
                return ItemResult.Done(day.FinalPath, AlreadyThereNote);
            }

            // Store or device missing throws TaskStop inside CameraInSettings. Only a missing
            // camera fails just this cell.
            if (!CameraInSettings(run.Task, day.Item))
            {
                _log.Info(day.Prefix + "камеры нет в настройках");
                DeleteLeftovers(day.Prefix, day.FinalPath);
                return ItemResult.Failed(CameraMissingText);
            }

            string folder = Path.GetDirectoryName(day.FinalPath);
            FileStep(run, day, "папка " + folder + " недоступна", () => _files.EnsureFolder(folder));
            // Runs on every attempt, so a retry or resume also stops the task with a space message
            // when the disk has filled up.
            CheckFreeSpace(day, folder);

            // Windows is set only on the first attempt of a kept day, so a retry or resume skips
            // the login and map request and goes on downloading.
            if (day.Windows == null)
            {
                DeviceLogin login = await LoginAsync(run, day.Item.DeviceId).ConfigureAwait(false);
                RecordKind[] minutes = await MinutesAsync(run, login, day.Item).ConfigureAwait(false);
                IReadOnlyList<(DateTime, DateTime)> windows
                    = PeriodExportRules.Pieces(day.Start, day.End, minutes);
                if (windows.Count == 0)
                {
                    _log.Info(day.Prefix + "нет записи по карте записей");
                    DeleteLeftovers(day.Prefix, day.FinalPath);
                    return ItemResult.NoRecords();
                }
                day.Windows = windows;
                day.Minutes = minutes;
                _log.Info(day.Prefix + "начало, кусков с записью " + windows.Count.ToString()
                    + " (" + PiecesText(windows) + "), файл " + day.FinalPath);
            }

            // Downloaded stays true on a kept day, so a pause during muxing resumes straight at
            // the build step.
            if (!day.Downloaded)
            {
                await DownloadPiecesAsync(run, day).ConfigureAwait(false);
                _log.Info(day.Prefix + "скачано кусков " + day.Windows.Count.ToString()
                    + ", " + day.Bytes.ToString() + " байт за " + Seconds(day.Elapsed)
                    + " с, " + SpeedText(day.Bytes, day.Elapsed));
            }

            DayMuxResult built;
            // InvalidDataException means the downloaded data could not be parsed, which fails the
            // cell. File errors stop the task.
            try { built = await BuildAsync(run, day).ConfigureAwait(false); }
            catch (InvalidDataException ex)
            {
                _log.Error(day.Prefix + "сборка: данные не разобраны", ex);
                return ItemResult.Failed(MuxerFormatText);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw FileStop(run, day, ex, "сборка: ошибка файлов");
            }

            ExportMuxResult mux = built.Mux;
            if (!mux.Success)
            {
                // An unsupported codec fails the cell. Any other mux error is treated as "no
                // frames" and ends the cell as NoRecords.
                bool unsupported = mux.Error == XmScanError.UnsupportedCodec;
                string codec = unsupported ? ", кодек " + mux.Codec.ToString(CultureInfo.InvariantCulture) : string.Empty;
                _log.Info(day.Prefix + "сборка: " + mux.Error.ToString() + codec + ", первые байты: " + mux.HeadHex);
                if (unsupported) return ItemResult.Failed(MuxerFormatText);
                // Кадров нет: собирать не из чего.
                _log.Info(day.Prefix + "нет записи: регистратор не прислал кадров");
                return ItemResult.NoRecords();
            }

            // Renames the MP4 to its final name. The cut time from the mux, if any, becomes the
            // cell's note.
            return Commit(run, day, built.CutAt);
        }

        /// <summary>
        /// Builds the working state of a cell from the task's camera, time window and folder. Every
        /// attempt at the same cell gets the same FinalPath.
        /// </summary>
        private static DayWork NewDay(TaskRun run, PeriodItem item)
        {
            PeriodExportTask task = run.Task;
            // Matched by device and channel. A cell without a matching camera throws
            // InvalidOperationException, which stops the task or is skipped by
            // DeletePendingLeftovers.
            PeriodCamera camera = task.Cameras.FirstOrDefault(c => c.DeviceId == item.DeviceId && c.Channel == item.Channel);
            if (camera == null)
                throw new InvalidOperationException("Клетка задания без камеры: устройство "
                    + item.DeviceId.ToString() + ", канал " + item.Channel.ToString() + ".");

            DateTime start = PeriodExportRules.WindowStart(item.Day, task.From);
            DateTime end = PeriodExportRules.WindowEnd(item.Day, task.To);
            string finalPath = PeriodExportRules.FilePath(task.Folder, task.StoreName, camera.Name, start, end);
            string prefix = Prefix(run) + item.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + " " + camera.Name + ": ";
            return new DayWork(item, start, end, finalPath, prefix);
        }

        /// <summary>
        /// Compares free space in the target folder with what ExportRules requires for this day's
        /// window. It throws a TaskStop with that size when space is short.
        /// </summary>
        private void CheckFreeSpace(DayWork day, string folder)
        {
            long required = ExportRules.RequiredFreeBytes(day.End - day.Start);
            long available;
            try { available = _files.GetFreeBytes(folder); }
            catch (Exception ex) when (ExportQueue.IsPathError(ex))
            {
                _log.Error(day.Prefix + "свободное место в " + folder + " не узнать, проверка пропущена", ex);
                // When free space cannot be read, the check is skipped rather than stopping the
                // task.
                return;
            }
            if (available < required)
            {
                _log.Info(day.Prefix + "мало места: свободно " + available.ToString() + " байт, нужно " + required.ToString());
                throw NoSpaceStop(day);
            }
        }

        /// <summary>
        /// Downloads the remaining windows of the day into the data file, one piece per window.
        /// Pieces already accepted are skipped.
        /// </summary>
        private async Task DownloadPiecesAsync(TaskRun run, DayWork day)
        {
            IReadOnlyList<(DateTime, DateTime)> windows = day.Windows;
            if (day.Raw == null)
            {
                // The first attempt creates the hidden data file. A kept day arrives with Raw
                // still open and continues in the same file.
                day.RawPath = day.FinalPath + ExportFiles.DownloadSuffix;
                day.Raw = FileStep(run, day, "файл данных " + day.RawPath + " не создан",
                    () => _files.CreateHidden(day.RawPath));
            }
            else
            {
                // Файл данных обрезается до принятых кусков: недокачанный кусок качается заново.
                Stream raw = day.Raw;
                FileStep(run, day, "файл данных: не обрезать", () =>
                {
                    raw.SetLength(day.Bytes);
                    raw.Position = day.Bytes;
                });
                // windows[day.Pieces.Count] is the first window not yet accepted, which is the one
                // downloaded again.
                _log.Info(day.Prefix + "кусок " + PieceText(windows[day.Pieces.Count])
                    + " качается заново, файл данных обрезан до " + day.Bytes.ToString() + " байт");
            }

            // Progress is measured in recording time, not bytes. With windows 08:00–09:00 and
            // 10:00–12:00 and the first one done, done is 1 h of 3 h and the cell shows 33%.
            long total = windows.Sum(w => (w.Item2 - w.Item1).Ticks);
            long done = windows.Take(day.Pieces.Count).Sum(w => (w.Item2 - w.Item1).Ticks);
            SetPercent(run, CellPercent(done, total));

            for (int index = day.Pieces.Count; index < windows.Count; index++)
            {
                (DateTime, DateTime) window = windows[index];
                // The login is looked up for every piece, so a session lost during one piece is
                // replaced before the next.
                DeviceLogin login = await LoginAsync(run, day.Item.DeviceId).ConfigureAwait(false);
                await DownloadPieceAsync(run, login, day, window, done, total).ConfigureAwait(false);
                done += (window.Item2 - window.Item1).Ticks;
            }

            // Raw is cleared before closing, so CleanupDay does not dispose the stream a second
            // time.
            Stream rawFile = day.Raw;
            day.Raw = null;
            FileStep(run, day, "файл данных: не закрыть", rawFile.Dispose);
            day.Downloaded = true;
        }

        /// <summary>
        /// Downloads one window into the data file through a sink. It accepts the bytes or turns
        /// the failure into the exception for PieceFailure.
        /// </summary>
        private async Task DownloadPieceAsync(
            TaskRun run, DeviceLogin login, DayWork day, (DateTime, DateTime) window, long doneTicks, long totalTicks)
        {
            DateTime requestStart = ExportRules.RequestStart(window.Item1);
            DateTime requestEnd = ExportRules.RequestEnd(window.Item2);
            TimeSpan length = window.Item2 - window.Item1;
            // KeepOpenStream lets the sink close without closing the shared data file, which the
            // following pieces still write to.
            DownloadFileSink sink = new DownloadFileSink(new KeepOpenStream(day.Raw), _clock,
                new XmKeyTimeTracker(requestStart, requestEnd));
            RecordFetch fetch = new RecordFetch(_delay, _clock, _log, day.Prefix, login.Address,
                run.Token, () => IsCancelled(run));
            bool empty = false;
            DownloadFailure failure = null;
            // Attached before the download starts, so a disconnect reported during the download
            // reaches this fetch, and a session already lost marks it at once.
            login.Attach(fetch);
            try
            {
                try
                {
                    await fetch.StartAsync(login.Client, day.Item.Channel, requestStart, requestEnd, sink)
                        .ConfigureAwait(false);
                    // The progress callback adds this piece's share to the ticks done before it.
                    // For example, 1 h done, a 2 h piece at 50% and a 3 h total give 66%.
                    await fetch.WaitEndAsync(ExportRules.SlowLimit(length), (percent, remaining) =>
                        SetPercent(run, CellPercent(doneTicks + length.Ticks * percent / 100.0, totalTicks)))
                        .ConfigureAwait(false);
                    await fetch.WaitQuietTailAsync().ConfigureAwait(false);
                }
                catch (DownloadFailure hit) when (hit.Kind == DownloadFailureKind.NoRecords) { empty = true; }
                catch (DownloadFailure hit) { failure = hit; }
            }
            finally
            {
                // Closed in a fixed order in every case, so the login no longer points at a
                // disposed fetch.
                fetch.CloseDownload();
                sink.Close();
                login.Detach();
                fetch.Dispose();
            }

            // A write error in the sink takes priority over the download result, because the data
            // on disk can no longer be trusted.
            Exception sinkFailure = sink.Error;
            if (sinkFailure != null) throw FileStop(run, day, sinkFailure, SinkFailedLog);
            // ConnectionLost and TooSlow can still be accepted when the last key frame shows the
            // piece's recording arrived. Other failures go to PieceFailure.
            if (failure != null && !AcceptedWithoutEnd(day, window, failure, sink.LastKeyTime))
                throw PieceFailure(run, day, login, failure);

            long bytes = sink.Bytes;
            // Each piece records its offset and length in the data file. The muxer uses these to
            // read the pieces back from the single file.
            day.Pieces.Add(new RecordPiece(day.Bytes, bytes, window.Item1, window.Item2));
            day.Bytes += bytes;
            // Any accepted piece, even an empty one, resets the retry count and the day's
            // rejections.
            run.Failures = 0;
            day.Rejections = 0;

            // A NoRecords answer is accepted as an empty piece and left out of the speed
            // measurement.
            if (empty)
            {
                _log.Info(day.Prefix + "кусок " + PieceText(window) + ": записей нет, кусок пуст");
                return;
            }

            // Time is measured from when the fetch started receiving, and adds to both the day's
            // and the run's speed figures.
            TimeSpan spent = _clock.Now - fetch.DownloadStarted;
            day.Elapsed += spent;
            AddSpeed(run, bytes, spent);
        }

        // Кусок принимается без сигнала конца, если последний ключевой кадр покрывает его запись.
        private bool AcceptedWithoutEnd(DayWork day, (DateTime, DateTime) window, DownloadFailure failure,
            DateTime? lastKeyTime)
        {
            // Only a lost connection or a slow download can be accepted. A rejection or any other
            // kind returns false.
            string reason;
            switch (failure.Kind)
            {
                case DownloadFailureKind.ConnectionLost: reason = "связь прервалась"; break;
                case DownloadFailureKind.TooSlow: reason = "слишком медленно"; break;
                default: return false;
            }

            // Both checks come from PeriodExportRules and use the day's record map, which may be
            // null when the map was not received.
            if (!PeriodExportRules.CoversPiece(lastKeyTime, window.Item1, window.Item2, day.Minutes)) return false;
            DateTime expected = PeriodExportRules.ExpectedPieceEnd(window.Item1, window.Item2, day.Minutes);
            _log.Info(day.Prefix + "кусок " + PieceText(window) + ": регистратор не сообщил о конце скачивания ("
                + reason + "), но последний ключевой кадр "
                + lastKeyTime.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                + " при ожидаемом конце " + expected.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                + " — кусок принят");
            return true;
        }

        /// <summary>
        /// Floors the share of done ticks and clamps it to 0..100. For example, 2 h of 3 h gives
        /// floor(66.7) = 66.
        /// </summary>
        private static int CellPercent(double doneTicks, long totalTicks)
        {
            return (int)Math.Max(0, Math.Min(PercentMax, Math.Floor(doneTicks * PercentMax / totalTicks)));
        }

        /// <summary>
        /// Publishes only when the value changes and a cell is current, so progress callbacks do
        /// not flood Changed with duplicate snapshots.
        /// </summary>
        private void SetPercent(TaskRun run, int percent)
        {
            lock (_sync)
            {
                if (run.CurrentItem == null || run.Percent == percent) return;
                run.Percent = percent;
                PublishLocked(run);
            }
        }

        /// <summary>
        /// Adds up the run's bytes and time for RemainingLocked. Empty pieces and zero durations
        /// are ignored, so they cannot distort the rate.
        /// </summary>
        private void AddSpeed(TaskRun run, long bytes, TimeSpan elapsed)
        {
            if (bytes <= 0 || elapsed <= TimeSpan.Zero) return;
            lock (_sync)
            {
                run.SpeedBytes += bytes;
                run.SpeedTime += elapsed;
            }
        }

        // Сборки идут по одной.
        private async Task<DayMuxResult> BuildAsync(TaskRun run, DayWork day)
        {
            // The wait uses the run's token. A cancellation while waiting throws before the gate
            // is taken, and so before the try that releases it.
            await TaskResume.Resume(_buildGate.WaitAsync(run.Token)).ConfigureAwait(false);
            try
            {
                ThrowIfCancelled(run);
                Stopwatch watch = Stopwatch.StartNew();
                // Mp4Path is set before the file is created, so CleanupDay can delete it whatever
                // happens after this point.
                day.Mp4Path = day.FinalPath + ExportFiles.Mp4Suffix;
                Stream mp4 = FileStep(run, day, "MP4 " + day.Mp4Path + " не создан",
                    () => _files.CreateHidden(day.Mp4Path));
                DayMuxResult result;
                try
                {
                    // The mux is synchronous and can be long, so it runs on the thread pool while
                    // the gate stays held.
                    result = await TaskResume.Resume(Task.Run(() => BuildFile(day, mp4, run.Token))).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (IsCancelled(run))
                {
                    _log.Info(day.Prefix + "сборка прервана через " + watch.ElapsedMilliseconds.ToString() + " мс");
                    throw;
                }
                ThrowIfCancelled(run);

                ExportMuxResult mux = result.Mux;
                if (mux.Success)
                {
                    _log.Info(day.Prefix + "сборка: кадров " + mux.Info.Samples.ToString()
                        + ", ключевых " + mux.KeyFrames.ToString()
                        + ", " + (mux.Codec == XmCodec.H265 ? "H.265" : "H.264")
                        + ", " + ExportQueue.FrameRateText(mux.FrameRate, mux.HeaderFps)
                        + ", с " + mux.First.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                        + " по " + mux.Last.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                        + ", " + ExportQueue.MegabytesText(mux.Info.Bytes) + " МБ, "
                        + watch.ElapsedMilliseconds.ToString() + " мс");
                }
                return result;
            }
            finally { _buildGate.Release(); }
        }

        /// <summary>
        /// Muxes the data file into the MP4 and owns both streams, which are disposed by the using
        /// blocks. On success the MP4 is flushed to disk before Commit renames it.
        /// </summary>
        private DayMuxResult BuildFile(DayWork day, Stream mp4, CancellationToken token)
        {
            using (mp4)
            using (Stream raw = _files.OpenRead(day.RawPath))
            {
                // CancellableStream ties the token to every read and write, so a pause or stop
                // interrupts a long mux.
                DayMuxResult result = DayMuxer.Build(new CancellableStream(raw, token),
                    day.Pieces, new CancellableStream(mp4, token), day.Start, day.End);
                if (result.Mux.Success)
                {
                    // Cancellation is checked again before the flush, so a cancelled build never
                    // produces an MP4 ready to commit.
                    token.ThrowIfCancellationRequested();
                    (mp4 as FileStream)?.Flush(true);
                }
                return result;
            }
        }

        /// <summary>
        /// Moves the MP4 to the final name unless a file with that name already exists. If another
        /// file took the name, the cell counts as already done.
        /// </summary>
        private ItemResult Commit(TaskRun run, DayWork day, DateTime? cutAt)
        {
            ThrowIfCancelled(run);
            // The final file can appear during the download, for example from another task with
            // the same path. The MP4 is then not moved.
            if (!_files.Exists(day.FinalPath))
            {
                try
                {
                    _files.Move(day.Mp4Path, day.FinalPath);
                    day.Committed = true;
                }
                catch (IOException) when (_files.Exists(day.FinalPath))
                {
                    // Итоговый файл появился после проверки: временный удаляется в очистке дня.
                }
                catch (Exception ex) when (ExportQueue.IsPathError(ex))
                {
                    throw FileStop(run, day, ex, "итоговое имя " + day.FinalPath + ": ошибка");
                }
            }

            // When Committed is still false, the MP4 stays under its temporary name and CleanupDay
            // deletes it.
            if (!day.Committed)
            {
                _log.Info(day.Prefix + "файл появился, пока день скачивался, — уже был: " + day.FinalPath);
                return ItemResult.Done(day.FinalPath, AlreadyThereNote);
            }

            string note = null;
            // cutAt comes from the mux and marks where the recording format changed; that time is
            // written into the cell's note.
            if (cutAt != null)
            {
                note = string.Format(CultureInfo.InvariantCulture, FormatChangedNote, cutAt.Value.ToString("HH:mm", CultureInfo.InvariantCulture));
                _log.Info(day.Prefix + note);
            }
            _log.Info(day.Prefix + "готово: " + day.FinalPath);
            return ItemResult.Done(day.FinalPath, note);
        }

        /// <summary>
        /// Clears run.Day, closes the data stream and deletes the data file. The MP4 is deleted
        /// only if it was never renamed to the final path.
        /// </summary>
        private void CleanupDay(TaskRun run, DayWork day)
        {
            run.Day = null;
            Stream raw = day.Raw;
            day.Raw = null;
            if (raw != null)
            {
                try { raw.Dispose(); }
                catch (Exception ex) { _log.Error(day.Prefix + "закрытие файла данных: ошибка", ex); }
            }

            DeleteQuietly(day, day.RawPath);
            if (!day.Committed) DeleteQuietly(day, day.Mp4Path);
        }

        /// <summary>
        /// Deletes the data and MP4 temporary files that belong to a final path, found by suffix
        /// when no DayWork state exists. Each error is logged and the next file is still tried.
        /// </summary>
        private void DeleteLeftovers(string prefix, string finalPath)
        {
            foreach (string path in new[] { finalPath + ExportFiles.DownloadSuffix, finalPath + ExportFiles.Mp4Suffix })
            {
                try
                {
                    if (!_files.Exists(path)) continue;
                    _files.Delete(path);
                    _log.Info(prefix + "удалён временный файл, оставшийся после сбоя: " + path);
                }
                catch (Exception ex) { _log.Error(prefix + "временный файл " + path + " не удалён", ex); }
            }
        }

        /// <summary>
        /// Deletes one file and only logs a failure. A null path means the file was never created.
        /// </summary>
        private void DeleteQuietly(DayWork day, string path)
        {
            if (path == null) return;
            try { _files.Delete(path); }
            catch (Exception ex) { _log.Error(day.Prefix + "временный файл " + path + " не удалён", ex); }
        }

        /// <summary>
        /// Writes the cell's result and clears current-cell progress under the lock, then saves, so
        /// a finished cell is on disk before the next one starts.
        /// </summary>
        private void FinishItem(TaskRun run, PeriodItem item, ItemResult result)
        {
            lock (_sync)
            {
                item.State = result.State;
                item.Note = result.Note;
                item.FilePath = result.FilePath;
                run.CurrentItem = null;
                run.Percent = null;
            }
            SaveAndPublish(run);
        }

        private static string PiecesText(IEnumerable<(DateTime, DateTime)> windows)
        {
            return string.Join(", ", windows.Select(PieceText));
        }

        private static string PieceText((DateTime, DateTime) window)
        {
            return window.Item1.ToString("HH:mm", CultureInfo.InvariantCulture)
                + "–" + window.Item2.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        private static string Seconds(TimeSpan elapsed)
        {
            return elapsed.TotalSeconds.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Speed in KB/s with 1 KB = 1024 bytes. A zero duration gives 0, not a division error.
        /// </summary>
        private static string SpeedText(long bytes, TimeSpan elapsed)
        {
            double speed = elapsed.TotalSeconds > 0 ? bytes / 1024.0 / elapsed.TotalSeconds : 0;
            return speed.ToString("0", CultureInfo.InvariantCulture) + " КБ/с";
        }

        // Не больше трёх заданий одновременно и не больше одного на магазин.
        private void Schedule()
        {
            // Runs are collected under the lock and started after it, so WorkAsync never starts
            // while _sync is held.
            List<TaskRun> taken = new List<TaskRun>();
            lock (_sync)
            {
                if (_stopped) return;
                // Runs waiting for a retry do not count. With a limit of 3, two running tasks and
                // one waiting retry leave one free slot.
                int free = PeriodExportRules.MaxRunning - _runs.Count(r => r.HoldsSlot);
                // Built from Working runs, including those waiting for a retry, so a store with
                // any session open gets no second task.
                HashSet<Guid> stores = new HashSet<Guid>(_runs.Where(r => r.Working).Select(r => r.Task.StoreId));
                foreach (TaskRun run in _runs)
                {
                    if (free <= 0) break;
                    if (run.Working || run.Removing || run.Task.State != PeriodTaskState.Active || stores.Contains(run.Task.StoreId))
                        continue;
                    // BeginWork runs inside the lock, so a concurrent Schedule cannot start the
                    // same run twice.
                    run.BeginWork();
                    PublishLocked(run);
                    taken.Add(run);
                    stores.Add(run.Task.StoreId);
                    free--;
                }
            }

            // Each run gets its own thread pool task. WorkAsync ends through EndWork, which calls
            // Schedule again.
            foreach (TaskRun run in taken)
                Task.Run(() => WorkAsync(run));
        }

        /// <summary>
        /// Waits for workers and removals, deletes kept days, then waits until event delivery has
        /// drained. When called from a Changed handler, it does not wait for the delivery task it
        /// is running on.
        /// </summary>
        private async Task WaitStoppedAsync(IReadOnlyList<Task> completions)
        {
            // Taken on the caller's thread, before the await moves the rest to another one.
            Task own;
            lock (_raiseSync)
                own = _deliveryThread == Environment.CurrentManagedThreadId ? _delivery : null;
            await Task.WhenAll(completions).ConfigureAwait(false);
            // Errors while deleting are dropped, so the stop still completes and event delivery is
            // still awaited.
            try { CleanupKeptDays(); }
            catch (Exception) { }
            // Loops because cleanup and EndWork publish new events, and a new delivery task may
            // replace the one just awaited.
            while (true)
            {
                Task delivery;
                lock (_raiseSync)
                    delivery = _delivery == own ? null : _delivery;
                if (delivery == null) return;
                await delivery.ConfigureAwait(false);
            }
        }

        // При остановке удаляются временные файлы дней, оставленных паузой или повтором.
        private void CleanupKeptDays()
        {
            // Affects only runs that are not working but still hold a day, such as paused tasks or
            // ones stopped during a retry wait.
            List<Tuple<TaskRun, DayWork>> works;
            lock (_sync)
            {
                // Days are detached under the lock, so nothing else can clean the same day at the
                // same time.
                works = _runs.Where(r => !r.Working && r.Day != null)
                    .Select(r => Tuple.Create(r, r.Day)).ToList();
                foreach (Tuple<TaskRun, DayWork> work in works) work.Item1.Day = null;
            }

            foreach (Tuple<TaskRun, DayWork> work in works)
            {
                TaskRun run = work.Item1;
                DayWork day = work.Item2;
                try { _log.Info(day.Prefix + "остановка: временные файлы дня, оставленного паузой или повтором, удаляются"); }
                finally { CleanupDay(run, day); }
            }
        }

        private static int Count(PeriodExportTask task, PeriodItemState state)
        {
            return task.Items.Count(i => i.State == state);
        }

        /// <summary>
        /// Copies the run into a snapshot under _sync. Percent is shown only on the current cell,
        /// and the counts are taken from the live cells at this moment.
        /// </summary>
        private PeriodTaskSnapshot SnapshotLocked(TaskRun run)
        {
            PeriodExportTask task = run.Task;
            List<PeriodItemSnapshot> items = task.Items.Select(i => new PeriodItemSnapshot
            {
                Day = i.Day,
                DeviceId = i.DeviceId,
                Channel = i.Channel,
                State = i.State,
                Percent = ReferenceEquals(i, run.CurrentItem) ? run.Percent : null,
                Note = i.Note,
                FilePath = i.FilePath,
            }).ToList();

            // Lists are wrapped read-only, and cameras are copied, so handlers cannot change the
            // runner's objects.
            return new PeriodTaskSnapshot
            {
                Id = task.Id,
                StoreName = task.StoreName,
                FirstDay = task.FirstDay,
                LastDay = task.LastDay,
                From = task.From,
                To = task.To,
                StoreFolder = run.StoreFolder,
                Status = StatusLocked(run),
                StopReason = task.StopReason,
                RetryAt = run.RetryAt,
                Total = items.Count,
                DoneCount = Count(task, PeriodItemState.Done),
                NoRecordsCount = Count(task, PeriodItemState.NoRecords),
                FailedCount = Count(task, PeriodItemState.Failed),
                Remaining = RemainingLocked(run),
                Cameras = task.Cameras.Select(CopyCamera).ToList().AsReadOnly(),
                Items = items.AsReadOnly(),
            };
        }

        /// <summary>
        /// Removed wins over the task state. An Active task is split into WaitingRetry, Running or
        /// Queued by RetryAt and Working.
        /// </summary>
        private static PeriodTaskStatus StatusLocked(TaskRun run)
        {
            if (run.Removed) return PeriodTaskStatus.Removed;
            switch (run.Task.State)
            {
                case PeriodTaskState.Done: return PeriodTaskStatus.Done;
                case PeriodTaskState.Stopped: return PeriodTaskStatus.Stopped;
                case PeriodTaskState.Paused: return PeriodTaskStatus.Paused;
                default:
                    // RetryAt is set only while WaitRetryAsync is waiting, and EndWork clears it.
                    if (run.RetryAt != null) return PeriodTaskStatus.WaitingRetry;
                    return run.Working ? PeriodTaskStatus.Running : PeriodTaskStatus.Queued;
            }
        }

        // Оставшееся время: длительность ждущих клеток, переведённая в объём и делённая на
        // замеренную скорость скачивания, а до первого замера — на принятую по умолчанию.
        private static TimeSpan? RemainingLocked(TaskRun run)
        {
            // Example: a 07:00–19:00 window is 43200 s, so 3 pending cells with the current one at
            // 50% give 108000 s. With no speed measured, 108000 × 143360 / 512000 = 30240 s.
            PeriodExportTask task = run.Task;
            int pending = Count(task, PeriodItemState.Pending);
            if (pending == 0) return null;
            // The window length is taken from the first day and applied to every pending cell. A
            // negative length counts as zero.
            double segment = Math.Max(0, (PeriodExportRules.WindowEnd(task.FirstDay, task.To)
                - PeriodExportRules.WindowStart(task.FirstDay, task.From)).TotalSeconds);
            double seconds = pending * segment;
            if (run.CurrentItem != null && run.Percent != null)
                seconds -= segment * run.Percent.Value / PercentMax;
            // The measured rate covers the run's whole life, summed by AddSpeed; it is not reset
            // between sessions.
            double rate = run.SpeedBytes > 0 && run.SpeedTime > TimeSpan.Zero
                ? run.SpeedBytes / run.SpeedTime.TotalSeconds : AssumedBytesPerSecond;
            return TimeSpan.FromSeconds(Math.Max(0, seconds) * RecordBytesPerSecond / rate);
        }

        /// <summary>
        /// The snapshot is taken under _sync, so it is consistent, and queued under _raiseSync in
        /// the order states changed.
        /// </summary>
        private void PublishLocked(TaskRun run)
        {
            PeriodTaskSnapshot snapshot = SnapshotLocked(run);
            lock (_raiseSync)
            {
                _events.Enqueue(snapshot);
                // At most one delivery task exists at a time, which keeps events in order and
                // never runs handlers concurrently.
                if (_delivery == null) _delivery = Task.Run(DeliverEvents);
            }
        }

        /// <summary>
        /// Single consumer of _events. It raises Changed outside both locks and stops when the
        /// queue is empty.
        /// </summary>
        private void DeliverEvents()
        {
            bool completed = false;
            try
            {
                while (true)
                {
                    PeriodTaskSnapshot snapshot;
                    EventHandler<PeriodTaskSnapshot> handler;
                    lock (_raiseSync)
                    {
                        // The empty check and clearing _delivery happen under one lock, so
                        // PublishLocked either sees this task still running or starts a new one.
                        if (_events.Count == 0)
                        {
                            _delivery = null;
                            _deliveryThread = 0;
                            completed = true;
                            return;
                        }
                        snapshot = _events.Dequeue();
                        _deliveryThread = Environment.CurrentManagedThreadId;
                    }

                    // The handler list is read per event, so subscribers added meanwhile get the
                    // following events.
                    handler = Changed;
                    if (handler == null) continue;
                    foreach (EventHandler<PeriodTaskSnapshot> subscriber in handler.GetInvocationList())
                    {
                        // Each subscriber is called separately, so one that throws does not keep
                        // the others from the event.
                        try { subscriber(this, snapshot); }
                        catch (Exception ex) { _log.Error("За период: ошибка обработчика изменения задания", ex); }
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // If the loop left through an exception, the slot is cleared and a new delivery
                // task takes over any events still queued.
                if (!completed) lock (_raiseSync)
                {
                    _deliveryThread = 0;
                    _delivery = _events.Count > 0 ? Task.Run(DeliverEvents) : null;
                }
            }
        }

        /// <summary>
        /// Writes every run's task to the store. It does nothing after a failed load, and write
        /// errors are only logged.
        /// </summary>
        private void Save()
        {
            lock (_saveSync)
            {
                if (_saveBlocked) return;
                List<PeriodExportTask> tasks;
                // Copied under _sync and written outside it, so serialising the tasks does not
                // race with workers changing them.
                lock (_sync) tasks = _runs.Select(r => CopyTask(r.Task)).ToList();
                try { _store.Save(tasks); }
                catch (Exception ex) { _log.Error("За период: задания не записаны в period-exports.json", ex); }
            }
        }

        /// <summary>
        /// Makes a copy with its own camera and cell lists, so the store works on data that the
        /// runner does not change.
        /// </summary>
        private static PeriodExportTask CopyTask(PeriodExportTask task)
        {
            return new PeriodExportTask
            {
                Id = task.Id,
                StoreId = task.StoreId,
                StoreName = task.StoreName,
                Cameras = task.Cameras.Select(CopyCamera).ToList(),
                FirstDay = task.FirstDay,
                LastDay = task.LastDay,
                From = task.From,
                To = task.To,
                Folder = task.Folder,
                State = task.State,
                StopReason = task.StopReason,
                Items = task.Items.Select(i => new PeriodItem
                {
                    Day = i.Day,
                    DeviceId = i.DeviceId,
                    Channel = i.Channel,
                    State = i.State,
                    Note = i.Note,
                    FilePath = i.FilePath,
                }).ToList(),
            };
        }

        private static PeriodCamera CopyCamera(PeriodCamera camera)
        {
            return new PeriodCamera { DeviceId = camera.DeviceId, Channel = camera.Channel, Name = camera.Name };
        }

        /// <summary>
        /// Cancel runs the token's callbacks inline, and any exception from them is logged rather
        /// than passed to the caller.
        /// </summary>
        private void CancelToken(TaskRun run, CancellationTokenSource cancellation)
        {
            try { cancellation.Cancel(); }
            catch (Exception ex) { _log.Error(Prefix(run) + "ошибка при прерывании", ex); }
        }

        /// <summary>
        /// Marks the runner disposed and starts StopAsync. A second call returns at once.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
            }
            // The stop task is not awaited here. Later calls of the control methods throw
            // ObjectDisposedException.
            StopAsync();
        }

        /// <summary>
        /// One device session of a run: the client, its login flag, the disconnect handler and the
        /// fetch currently using it.
        /// </summary>
        private sealed class DeviceLogin
        {
            private RecordFetch _fetch;
            private bool _lost;
            /// <summary>
            /// Guards _fetch and _lost, because the client's Disconnected event can fire on another
            /// thread while a piece is downloading.
            /// </summary>
            private readonly object _sync = new object();

            public DeviceLogin(Guid deviceId, string address, IDeviceClient client)
            {
                DeviceId = deviceId;
                Address = address;
                Client = client;
            }

            public Guid DeviceId { get; private set; }
            public string Address { get; private set; }
            public IDeviceClient Client { get; private set; }

            public bool LoggedIn { get; set; }
            public EventHandler<DeviceDisconnectedEventArgs> DisconnectedHandler { get; set; }

            public bool Lost
            {
                get { lock (_sync) return _lost; }
            }

            /// <summary>
            /// A session lost before the fetch was attached passes the loss on at once, so the new
            /// download does not wait on a dead connection.
            /// </summary>
            public void Attach(RecordFetch fetch)
            {
                bool lost;
                lock (_sync) { _fetch = fetch; lost = _lost; }
                if (lost) fetch.MarkConnectionLost();
            }

            public void Detach()
            {
                lock (_sync) _fetch = null;
            }

            /// <summary>
            /// Called from the disconnect handler. It sets the lost flag and passes the loss to the
            /// fetch attached at that moment, if any.
            /// </summary>
            public bool MarkLost()
            {
                RecordFetch fetch;
                lock (_sync)
                {
                    _lost = true;
                    fetch = _fetch;
                }
                // True when no fetch is attached or the fetch accepts the loss; false means the
                // fetch ignores it.
                return fetch == null || fetch.MarkConnectionLost();
            }
        }

        /// <summary>
        /// Thrown to end the session and wait before trying again. The day is kept, and Text goes
        /// into the retry log line.
        /// </summary>
        private sealed class TaskRetry : Exception
        {
            public TaskRetry(string text) : base(text) { Text = text; }
            public string Text { get; private set; }
        }

        /// <summary>
        /// Thrown to fail only the current cell, with Reason as its note, while the task goes on to
        /// the next cell.
        /// </summary>
        private sealed class ItemFailure : Exception
        {
            public ItemFailure(string reason) : base(reason) { Reason = reason; }
            public string Reason { get; private set; }
        }

        /// <summary>
        /// Outcome of a finished cell. The three factory methods set the state together with the
        /// note and file path that fit it.
        /// </summary>
        private sealed class ItemResult
        {
            private ItemResult(PeriodItemState state, string note, string filePath)
            {
                State = state;
                Note = note;
                FilePath = filePath;
            }

            public PeriodItemState State { get; private set; }
            public string Note { get; private set; }
            public string FilePath { get; private set; }

            public static ItemResult Done(string filePath, string note) { return new ItemResult(PeriodItemState.Done, note, filePath); }
            public static ItemResult NoRecords() { return new ItemResult(PeriodItemState.NoRecords, null, null); }
            public static ItemResult Failed(string note) { return new ItemResult(PeriodItemState.Failed, note, null); }
        }

        /// <summary>
        /// Working state of one cell, kept between attempts when a pause or retry keeps the day.
        /// </summary>
        private sealed class DayWork
        {
            public DayWork(PeriodItem item, DateTime start, DateTime end, string finalPath, string prefix)
            {
                Item = item;
                Start = start;
                End = end;
                FinalPath = finalPath;
                Prefix = prefix;
            }

            public PeriodItem Item { get; private set; }
            public DateTime Start { get; private set; }
            public DateTime End { get; private set; }
            public string FinalPath { get; private set; }
            public string Prefix { get; private set; }

            /// <summary>
            /// Paths of the two temporary files next to FinalPath. Raw is the open data stream
            /// until all pieces are downloaded.
            /// </summary>
            public string RawPath { get; set; }
            public Stream Raw { get; set; }
            public string Mp4Path { get; set; }
            public bool Committed { get; set; }

            /// <summary>
            /// Windows is null until the record map is read. Minutes may stay null when the map
            /// failed, which PeriodExportRules handles.
            /// </summary>
            public IReadOnlyList<(DateTime, DateTime)> Windows { get; set; }
            public RecordKind[] Minutes { get; set; }
            public bool Downloaded { get; set; }

            /// <summary>
            /// Rejections in a row on this day. It resets when a piece is accepted.
            /// </summary>
            public int Rejections { get; set; }
            /// <summary>
            /// Accepted pieces in window order. Their count is also the index of the next window to
            /// download.
            /// </summary>
            public List<RecordPiece> Pieces { get; private set; } = new List<RecordPiece>();
            /// <summary>
            /// Bytes is the length of accepted data in the data file, and a resumed download
            /// truncates the file to it. Elapsed is the time spent receiving.
            /// </summary>
            public long Bytes { get; set; }
            public TimeSpan Elapsed { get; set; }
        }

        /// <summary>
        /// Thrown to stop the whole task. Reason becomes the task's StopReason, and the task waits
        /// for Retry.
        /// </summary>
        private sealed class TaskStop : Exception
        {
            public TaskStop(string reason) : base(reason) { Reason = reason; }
            public string Reason { get; private set; }
        }

        /// <summary>
        /// Runtime state of one task next to its saved PeriodExportTask: scheduling flags,
        /// cancellation, progress, sessions and the kept day.
        /// </summary>
        private sealed class TaskRun
        {
            public TaskRun(PeriodExportTask task, string storeFolder)
            {
                Task = task;
                StoreFolder = storeFolder;
            }

            public PeriodExportTask Task { get; private set; }
            public string StoreFolder { get; private set; }
            /// <summary>
            /// True from BeginWork to EndWork, including while waiting for a retry. Set only
            /// through those two methods.
            /// </summary>
            public bool Working { get; private set; }

            public bool Removing { get; set; }
            public CancellationTokenSource Cancellation { get; private set; }
            public TaskCompletionSource<bool> Completion { get; private set; }
            public PeriodItem CurrentItem { get; set; }
            public int? Percent { get; set; }

            public long SpeedBytes { get; set; }
            public TimeSpan SpeedTime { get; set; }

            /// <summary>
            /// Copied from Cancellation in BeginWork, so the worker keeps a token even if the
            /// source is later replaced.
            /// </summary>
            public CancellationToken Token { get; private set; }

            /// <summary>
            /// Used only by the worker during a session; ReleaseLoginsAsync empties them when the
            /// session ends.
            /// </summary>
            public DateTime? MapsDay { get; set; }
            public Dictionary<Guid, DeviceLogin> Logins { get; } = new Dictionary<Guid, DeviceLogin>();
            public Dictionary<Guid, DayRecords> Maps { get; } = new Dictionary<Guid, DayRecords>();

            public DayWork Day { get; set; }
            /// <summary>
            /// Retries in a row, used to pick the retry pause. It resets when a piece is accepted
            /// and on Retry.
            /// </summary>
            public int Failures { get; set; }

            public DateTime? RetryAt { get; set; }

            // Задание, ждущее повтора, места в расписании не занимает.
            public bool HoldsSlot { get { return Working && RetryAt == null; } }
            /// <summary>
            /// Pausing is set by Pause and cleared by BeginWork. Removed is set once the run has
            /// left _runs, so its final snapshot reads Removed.
            /// </summary>
            public bool Pausing { get; set; }
            public bool Removed { get; set; }

            /// <summary>
            /// Starts a session with a fresh cancellation source and completion, so cancelling an
            /// earlier session cannot reach this one.
            /// </summary>
            public void BeginWork()
            {
                Working = true;
                Pausing = false;
                Cancellation = new CancellationTokenSource();
                Token = Cancellation.Token;
                Completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            /// <summary>
            /// Ends the session and hands back its completion for the caller to complete after
            /// rescheduling.
            /// </summary>
            public TaskCompletionSource<bool> EndWork()
            {
                TaskCompletionSource<bool> completion = Completion;
                Working = false;
                RetryAt = null;
                CurrentItem = null;
                Percent = null;
                return completion;
            }
        }

        /// <summary>
        /// How a work session ended. Interrupted is the default, used when it was cancelled.
        /// </summary>
        private enum TaskEnd
        {
            Done,
            Stopped,
            Interrupted,
            Retry,
        }
    }
}
