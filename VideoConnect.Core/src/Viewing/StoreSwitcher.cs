/*
 * Switches a live-view window between stores and keeps the shown devices logged in and streaming.
 * SwitchToAsync builds a StoreSession that groups visible cameras by device and creates one client
 * per device. It logs in to all devices in parallel, then opens a stream for each shown tile,
 * retrying by RetryPolicy. Each layout shown (grid or one expanded tile) takes a new generation
 * number, which is passed to the tile sink with every status. The previous session is cancelled
 * under _sync and closed on a background task kept in _closings, which StopAsync and Dispose wait
 * on. Disconnect events and SessionLost open errors go through BeginReconnect, which closes the
 * device's streams, logs out and logs in again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Logging;
using VideoConnect.Core.Model;
using VideoConnect.Core.Security;

namespace VideoConnect.Core.Viewing
{
    /// <summary>
    /// Переключает открытое окно просмотра с одного магазина на другой.
    /// 
    /// На каждое устройство магазина создается свой клиент. Входы на
    /// устройства выполняются параллельно, число одновременных открытий
    /// потоков на одном устройстве ограничено MaxParallelOpensPerDevice.
    /// 
    /// Новый магазин показывается сразу же, прежний закрывается в фоне.
    /// </summary>
    public sealed class StoreSwitcher : IDisposable
    {
        /// <summary>
        /// Число открытий потоков, выполняемых одновременно на одном
        /// устройстве.
        /// </summary>
        public const int MaxParallelOpensPerDevice = 4;

        private readonly IDeviceClientFactory _factory;
        private readonly ISecretProtector _secrets;
        private readonly ITileSink _sink;
        /// <summary>
        /// Every retry and reconnect pause goes through this, with the session or run token, so a
        /// wait is tied to the store or view it belongs to.
        /// </summary>
        private readonly IDelay _delay;
        private readonly ILog _log;

        /// <summary>
        /// One semaphore per device id. It is created on first use with MaxParallelOpensPerDevice
        /// slots and never removed, so later sessions that show the same device share the same
        /// limit.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _openSlots =
            new ConcurrentDictionary<Guid, SemaphoreSlim>();

        /// <summary>
        /// The session being shown. It is null before the first switch and after RetireCurrent, and
        /// it is read and replaced only under _sync.
        /// </summary>
        private StoreSession _current;

        /// <summary>
        /// Счетчик видов. При каждом показе берется следующее значение
        /// (StoreView.Generation).
        /// </summary>
        private int _generation;

        /// <summary>
        /// Задача закрытия магазина, снятого последним переключением.
        /// </summary>
        private Task _retiredSessionClosed = Task.CompletedTask;

        /// <summary>
        /// Закрытия прежних магазинов, еще не доведенные до конца. StopAsync
        /// дожидается их.
        /// </summary>
        private readonly List<Task> _closings = new List<Task>();

        /// <summary>
        /// Guards _current, _retiredSessionClosed and _disposed. StopAsync and RetireCurrent take
        /// the _closings lock inside this one, while the removal continuation takes only _closings,
        /// so the nesting never runs the other way.
        /// </summary>
        private readonly object _sync = new object();
        private bool _disposed;

        public StoreSwitcher(
            IDeviceClientFactory factory,
            ISecretProtector secrets,
            ITileSink sink,
            IDelay delay,
            ILog log)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
            _sink = sink ?? throw new ArgumentNullException(nameof(sink));
            _delay = delay ?? throw new ArgumentNullException(nameof(delay));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>Номер последнего показанного вида.</summary>
        public int Generation => Volatile.Read(ref _generation);

        /// <summary>
        /// Задача полного закрытия магазина, снятого последним вызовом
        /// SwitchToAsync; после Dispose - всех снятых магазинов.
        /// </summary>
        public Task RetiredSessionClosed
        {
            get
            {
                // Locked because SwitchToAsync and Dispose replace the task from other threads.
                lock (_sync)
                {
                    return _retiredSessionClosed;
                }
            }
        }

        /// <summary>Показан ли магазин развернутым на одно окно.</summary>
        public bool IsExpanded
        {
            get
            {
                lock (_sync)
                {
                    return _current != null && _current.View.IsExpanded;
                }
            }
        }

        /// <summary>
        /// Проверочный колбэк перед закрытием потоков устройства в начале
        /// прохода вида; вызывается с номером вида. Проход ждет задачу,
        /// которую он возвращает.
        /// </summary>
        internal Func<int, Task> BeforeRunClosesStreamsForTests { get; set; }

        /// <summary>
        /// Проверочный колбэк после первых попыток открытия всех окон
        /// устройства в проходе вида; вызывается с номером вида.
        /// </summary>
        internal Action<int> AfterRunFirstAttemptsForTests { get; set; }

        /// <summary>Номер окна развернутого магазина или -1, пока магазин в сетке.</summary>
        public int ExpandedIndex
        {
            get
            {
                lock (_sync)
                {
                    // With no current store this yields -1.
                    return _current?.View.ExpandedIndex ?? -1;
                }
            }
        }

        /// <summary>
        /// Переключение на новый магазин.
        ///
        /// tileHwnds - HWND окон видимых камер в порядке
        /// StoreLayout.VisibleCameras; их число должно совпадать с числом
        /// видимых камер. Хэндлы передает вызывающая сторона.
        ///
        /// Прежний магазин закрывается в фоне (RetiredSessionClosed).
        /// Задача завершается, когда по каждому устройству магазина сделаны
        /// первые попытки входа и открытия потоков.
        /// </summary>
        public Task SwitchToAsync(StoreConfig store, IReadOnlyList<IntPtr> tileHwnds)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            if (tileHwnds == null) throw new ArgumentNullException(nameof(tileHwnds));

            // The visible list fixes tile order: tile i is visible[i] and is shown in
            // tileHwnds[i].
            IReadOnlyList<VisibleCamera> visible = StoreLayout.VisibleCameras(store);
            // Checked before taking the lock, so a mismatch throws without touching the current
            // store. For example, a store with 6 visible cameras needs exactly 6 handles.
            if (tileHwnds.Count != visible.Count)
            {
                throw new ArgumentException(
                    $"Число окон ({tileHwnds.Count}) не совпадает с числом видимых камер ({visible.Count}).",
                    nameof(tileHwnds));
            }

            StoreSession session;
            // Everything from building the session to starting its device tasks happens under
            // _sync. Concurrent Expand, Collapse or Stop calls therefore see either the old
            // session or the fully wired new one.
            lock (_sync)
            {
                ThrowIfDisposed();

                // The session is built before the old one is retired, so if CreateSession throws,
                // the current store stays shown and untouched.
                session = CreateSession(visible, tileHwnds);

                // The old store's devices close in the background while the new store starts. Its
                // task becomes the value of RetiredSessionClosed.
                _retiredSessionClosed = RetireCurrent();
                StoreView view = StoreView.Grid(NextGeneration());
                session.View = view;
                _current = session;
                _log.Info("Магазин: " + store.Name);

                // Every tile shows Connecting under the new generation before any device task can
                // report.
                foreach (TileSession tile in session.Tiles)
                {
                    Report(session.Token, view, tile.Index, TileStatus.Connecting);
                }

                foreach (DeviceSession device in session.Devices)
                {
                    // The login runs on the thread pool, so no client call happens while _sync is
                    // held.
                    device.Track(Task.Run(() => RunDeviceAsync(session, device)));
                }

                // Completes when every device has set FirstPass. That happens after its first open
                // attempts once logged in, after its first failed login, or on a non-retryable
                // failure. With two devices where one is offline, this completes after that
                // device's first login failure instead of waiting through its retries.
                return Task.WhenAll(session.Devices.Select(d => d.FirstPass.Task));
            }
        }

        /// <summary>
        /// Разворачивает окно с номером tileIndex на окно expandedHwnd.
        /// Вход на устройства не повторяется; потоки устройств с входом
        /// открываются заново для нового вида.
        /// </summary>
        /// <param name="expandedHwnd">
        /// Окно, на которое показывается камера; его передает вызывающая сторона.
        /// </param>
        /// <returns>
        /// Задача завершается, когда по каждому устройству с входом сделаны
        /// первые попытки открытия потоков.
        /// </returns>
        /// <exception cref="InvalidOperationException">Магазин не выбран.</exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Нет окна с таким номером.
        /// </exception>
        public Task ExpandAsync(int tileIndex, IntPtr expandedHwnd)
        {
            lock (_sync)
            {
                ThrowIfDisposed();

                StoreSession session = _current ?? throw new InvalidOperationException("Магазин не выбран.");
                // Tile indexes run from 0 to Tiles.Count - 1 in visible-camera order.
                if (tileIndex < 0 || tileIndex >= session.Tiles.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(tileIndex), tileIndex,
                        "В магазине нет окна с таким номером.");
                }

                // The expanded view gets its own generation, so its statuses are distinct from the
                // grid's.
                StoreView view = StoreView.Expanded(NextGeneration(), tileIndex, expandedHwnd);
                return ShowView(session, view);
            }
        }

        /// <summary>
        /// Сворачивает развернутое окно обратно в сетку. Когда магазин не
        /// выбран или не развернут, ничего не делает.
        /// </summary>
        /// <returns>
        /// Задача завершается, когда по каждому устройству с входом сделаны
        /// первые попытки открытия потоков.
        /// </returns>
        public Task CollapseAsync()
        {
            lock (_sync)
            {
                ThrowIfDisposed();

                StoreSession session = _current;
                // Calling this with no store or in grid mode is a no-op and takes no new
                // generation.
                if (session == null || !session.View.IsExpanded)
                {
                    return Task.CompletedTask;
                }

                StoreView view = StoreView.Grid(NextGeneration());
                return ShowView(session, view);
            }
        }

        /// <summary>
        /// Закрывает текущий магазин.
        ///
        /// Задача завершается, когда закрыты все снятые магазины: потоки
        /// закрыты, выход с устройств выполнен, клиенты освобождены.
        /// </summary>
        public Task StopAsync()
        {
            lock (_sync)
            {
                // Retires the current store if there is one. It then waits on a snapshot of every
                // closing still running, not just the latest. The copy is taken under the
                // _closings lock because continuations remove finished tasks concurrently. With
                // nothing pending, the returned task is already complete.
                RetireCurrent();
                lock (_closings)
                {
                    return Task.WhenAll(_closings.ToArray());
                }
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // Repeated calls do nothing. StopAsync's own lock on _sync is re-entered by this
                // thread, which Monitor allows.
                if (_disposed) return;
                _disposed = true;
                // After disposal, RetiredSessionClosed stands for all pending closings, not only
                // the latest switch.
                _retiredSessionClosed = StopAsync();
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(StoreSwitcher));
            }
        }

        private int NextGeneration()
        {
            // Interlocked because Generation reads the counter without _sync.
            return Interlocked.Increment(ref _generation);
        }

        /// <summary>
        /// Готовит сессию магазина без запуска работы: сопоставляет видимые
        /// камеры с устройствами и окнами, создает клиентов и подписывается
        /// на обрывы связи. При ошибке клиенты освобождаются.
        /// </summary>
        private StoreSession CreateSession(
            IReadOnlyList<VisibleCamera> visible,
            IReadOnlyList<IntPtr> tileHwnds)
        {
            var session = new StoreSession();
            var byId = new Dictionary<Guid, DeviceSession>();

            try
            {
                // Cameras are grouped by device id in order of first appearance. For cameras A1,
                // B1, A2 the devices are [A, B], and device A owns tiles 0 and 2.
                for (int i = 0; i < visible.Count; i++)
                {
                    VisibleCamera cam = visible[i];
                    if (!byId.TryGetValue(cam.Device.Id, out DeviceSession device))
                    {
                        SemaphoreSlim slots = _openSlots.GetOrAdd(cam.Device.Id,
                            _ => new SemaphoreSlim(MaxParallelOpensPerDevice, MaxParallelOpensPerDevice));
                        device = new DeviceSession(cam.Device, _factory.Create(), slots);
                        byId.Add(cam.Device.Id, device);
                        session.Devices.Add(device);
                    }
                    var tile = new TileSession(device, i, cam.Camera.Channel, tileHwnds[i]);
                    device.Tiles.Add(tile);
                    session.Tiles.Add(tile);
                }

                foreach (DeviceSession device in session.Devices)
                {
                    // The delegate is kept on the device so Unsubscribe can remove exactly this
                    // handler later.
                    device.DisconnectedHandler = (_, e) => OnDisconnected(session, device);
                    device.Client.Disconnected += device.DisconnectedHandler;
                }
            }
            catch
            {
                // Only the clients created so far are unsubscribed and disposed before the
                // exception propagates.
                foreach (DeviceSession device in session.Devices)
                {
                    Unsubscribe(device);
                    DisposeClient(device);
                }

                session.Dispose();
                throw;
            }

            return session;
        }

        /// <summary>
        /// Отменяет текущий магазин и запускает его закрытие в фоне.
        /// Возвращает задачу закрытия или завершенную задачу, когда
        /// магазина нет.
        /// </summary>
        private Task RetireCurrent()
        {
            StoreSession old = _current;
            if (old == null) return Task.CompletedTask;

            // Cleared before cancelling, so no new view or reconnect can be started on the old
            // session through _current.
            _current = null;
            try
            {
                // A failing Cancel is only logged, so the closing below still starts.
                old.Cancel();
            }
            catch (Exception ex)
            {
                _log.Error("Отмена работы с магазином: ошибка", ex);
            }
            Task closing = Task.Run(() => CloseSessionAsync(old));
            lock (_closings)
            {
                // The task is added before the removal continuation is attached, so a removal can
                // never run before its add.
                _closings.Add(closing);
            }
            closing.ContinueWith(
                t =>
                {
                    lock (_closings)
                    {
                        _closings.Remove(t);
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return closing;
        }

        /// <summary>
        /// Переход к другому виду магазина: отменяет текущие проходы
        /// устройств, показывает состояние видимых окон и запускает новый
        /// проход на устройствах с входом.
        /// Возвращаемая задача завершается, когда по каждому такому
        /// устройству сделаны первые попытки открытия потоков.
        /// </summary>
        private Task ShowView(StoreSession session, StoreView view)
        {
            var passes = new List<Task>();
            // session.Sync is also taken by BeginReconnect, LoginAndOpenAsync and SetLoginStatus.
            // Under it, the view change, the device states read here and the runs started here
            // stay consistent with each other.
            lock (session.Sync)
            {
                session.View = view;
                foreach (DeviceSession device in session.Devices)
                {
                    // Every device's current run is cancelled, including devices that have no tile
                    // in the new view.
                    device.CancelRun();
                }

                foreach (TileSession tile in session.Tiles.Where(view.Shows))
                {
                    DeviceSession device = tile.Device;
                    // Connected devices show Connecting until their new run reports. Other devices
                    // keep their last login status, for example WrongCredentials or Reconnecting.
                    TileStatus status = device.State == DeviceState.Connected
                        ? TileStatus.Connecting
                        : device.LoginStatus;
                    Report(session.Token, view, tile.Index, status);
                }

                // Only connected devices start a run here. A device still logging in picks up
                // session.View when its login succeeds, because StartRun reads the view at that
                // moment.
                foreach (DeviceSession device in session.Devices.Where(d => d.State == DeviceState.Connected))
                {
                    passes.Add(StartRun(session, device));
                }
            }
            // An empty list yields a completed task, for example when every device is offline.
            return Task.WhenAll(passes);
        }

        private async Task RunDeviceAsync(StoreSession session, DeviceSession device)
        {
            try
            {
                // Exits early if the store was switched away before the pool thread started.
                if (session.Token.IsCancellationRequested) return;
                await LoginAndOpenAsync(session, device, reconnecting: false).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (session.Token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _log.Error("Устройство " + device.Address + ": непредвиденная ошибка", ex);
            }
            finally
            {
                // FirstPass завершается при любом исходе.
                device.FirstPass.TrySetResult(true);
            }
        }

        /// <summary>
        /// Обработчик обрыва связи с устройством.
        /// </summary>
        private void OnDisconnected(StoreSession session, DeviceSession device)
        {
            BeginReconnect(session, device, "Обрыв связи", sessionLost: false);
        }

        /// <summary>
        /// Переводит устройство с входом в переподключение (обрыв связи или
        /// потеря входа) и запускает ReconnectAsync. При повторных потерях
        /// входа подряд новый вход откладывается на паузу
        /// RetryPolicy.DeviceDelay (DeviceSession.SessionLostStreak).
        /// </summary>
        private void BeginReconnect(StoreSession session, DeviceSession device, string reason, bool sessionLost)
        {
            try
            {
                StoreView view;
                Task[] previous;
                TimeSpan? pause;
                lock (session.Sync)
                {
                    // Only a connected device of a live session starts a reconnect, and the state
                    // changes to LoggingIn below. Repeated disconnect events, or SessionLost
                    // errors from several tiles of one device, therefore start one reconnect only.
                    if (session.Token.IsCancellationRequested) return;
                    if (device.State != DeviceState.Connected) return;

                    pause = null;
                    if (sessionLost)
                    {
                        // Only session losses count; a plain disconnect leaves the streak
                        // unchanged. With consecutive losses, the first gives no pause, the second
                        // DeviceDelay(0) and the third DeviceDelay(1). A run that opens a stream
                        // resets the count.
                        int streak = Interlocked.Increment(ref device.SessionLostStreak);
                        if (streak >= 2)
                        {
                            pause = RetryPolicy.DeviceDelay(streak - 2);
                        }
                    }

                    device.State = DeviceState.LoggingIn;
                    device.LoginStatus = TileStatus.Reconnecting;
                    // Captured before the run is cancelled and the reconnect task is started;
                    // ReconnectAsync waits for this work before logging out.
                    previous = device.PendingWork();
                    device.CancelRun();
                    // Read under the lock, so the Reconnecting statuses belong to the view current
                    // at this moment.
                    view = session.View;

                    device.Track(Task.Run(() => ReconnectAsync(session, device, view, previous, reason, pause)));
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, because this runs from the client's Disconnected event
                // and from inside OpenTileOnceAsync.
                _log.Error("Устройство " + device.Address + ": ошибка начала переподключения (" + reason + ")", ex);
            }
        }

        private async Task ReconnectAsync(
            StoreSession session,
            DeviceSession device,
            StoreView view,
            Task[] previous,
            string reason,
            TimeSpan? pause)
        {
            try
            {
                _log.Info(reason + " " + device.Address
                    + (pause == null ? string.Empty : ", новый вход через " + ((int)pause.Value.TotalSeconds) + " с"));

                // Every tile's stream is closed first, each under its tile lock, and visible tiles
                // switch to Reconnecting.
                await Task.WhenAll(device.Tiles.Select(
                    tile => CloseForReconnectAsync(session, device, tile, view))).ConfigureAwait(false);
                await Task.WhenAll(previous).ConfigureAwait(false);
                if (session.Token.IsCancellationRequested) return;

                // Logging out happens only if a login had succeeded.
                if (device.LoggedIn)
                {
                    await LogoutAsync(device).ConfigureAwait(false);
                }

                if (session.Token.IsCancellationRequested) return;
                if (pause != null)
                {
                    // The pause is the one computed from the session-loss streak in
                    // BeginReconnect.
                    await _delay.Delay(pause.Value, session.Token).ConfigureAwait(false);
                    if (session.Token.IsCancellationRequested) return;
                }

                // reconnecting: true lets RetryPolicy pick the reconnect variant of the failure
                // status.
                await LoginAndOpenAsync(session, device, reconnecting: true).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (session.Token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _log.Error("Устройство " + device.Address + ": ошибка переподключения", ex);
            }
        }

        /// <summary>
        /// Закрывает поток окна при переподключении под замком окна и
        /// показывает «Переподключение…», если окно видно в виде view.
        /// </summary>
        private async Task CloseForReconnectAsync(
            StoreSession session,
            DeviceSession device,
            TileSession tile,
            StoreView view)
        {
            // The lock is taken without a token, so the stream is closed even after cancellation;
            // Report itself skips cancelled sessions.
            await tile.Lock.WaitAsync().ConfigureAwait(false);
            try
            {
                CloseTileStreamLocked(device, tile);
                if (view.Shows(tile))
                {
                    Report(session.Token, view, tile.Index, TileStatus.Reconnecting);
                }
            }
            finally
            {
                tile.Lock.Release();
            }
        }

        /// <summary>
        /// Входит на устройство, повторяя вход по RetryPolicy, и после входа
        /// запускает проход текущего вида.
        /// </summary>
        private async Task LoginAndOpenAsync(
            StoreSession session,
            DeviceSession device,
            bool reconnecting)
        {
            DeviceEndpoint endpoint = CreateEndpoint(session, device);
            // A null endpoint means the password could not be recovered. The status was already
            // set as stopped, so no login is tried.
            if (endpoint == null) return;

            int attempt = 0;
            while (true)
            {
                DeviceResult result = await LoginOnceAsync(session, device, endpoint).ConfigureAwait(false);
                // result is null only when LoginOnceAsync saw the session cancelled, and the next
                // check then returns.
                if (result != null && result.Success)
                {
                    // Флаг ставится до проверки отмены, чтобы выход с
                    // устройства выполнился и после отмены.
                    device.LoggedIn = true;
                }
                if (session.Token.IsCancellationRequested) return;

                if (result.Success)
                {
                    Task firstOpens;
                    // Setting Connected and starting the run under session.Sync pairs with
                    // ShowView. Either the view change sees this device connected and starts a run
                    // itself, or it happened first and StartRun here uses the new view.
                    lock (session.Sync)
                    {
                        if (session.Token.IsCancellationRequested) return;
                        device.State = DeviceState.Connected;
                        firstOpens = StartRun(session, device);
                    }
                    // Returning only after the first open attempts lets RunDeviceAsync set
                    // FirstPass after them.
                    await firstOpens.ConfigureAwait(false);
                    return;
                }

                // A non-retryable error marks the device Stopped, and the loop ends.
                bool retry = RetryPolicy.ShouldRetryLogin(result.Error);
                SetLoginStatus(session, device,
                    RetryPolicy.LoginFailureStatus(result.Error, reconnecting), !retry);
                if (!retry) return;

                // Первый проход считается выполненным уже после первой
                // неудачной попытки входа.
                Task wait = _delay.Delay(
                    RetryPolicy.LoginRetryDelay(result.Error, attempt), session.Token);
                device.FirstPass.TrySetResult(true);
                await wait.ConfigureAwait(false);
                if (session.Token.IsCancellationRequested) return;
                // attempt counts failures from 0, so the first retry uses LoginRetryDelay(error,
                // 0), the next 1, and so on.
                attempt++;
            }
        }

        private DeviceEndpoint CreateEndpoint(StoreSession session, DeviceSession device)
        {
            DeviceConfig cfg = device.Config;
            string password;
            try
            {
                // With no protected password, the login uses an empty password.
                password = cfg.PasswordProtected == null
                    ? string.Empty
                    : _secrets.Unprotect(cfg.PasswordProtected);
            }
            catch (SecretUnavailableException ex)
            {
                _log.Error("Вход " + device.Address +
                    ": пароль не расшифровывается (настройки с другого ПК или пользователя), вход не выполняется", ex);
                // A password that cannot be decrypted is shown as WrongCredentials and stops the
                // device; it is not retried.
                SetLoginStatus(session, device, TileStatus.WrongCredentials, stopped: true);
                return null;
            }

            return new DeviceEndpoint
            {
                Host = cfg.Host,
                Port = cfg.Port,
                User = cfg.User,
                Password = password
            };
        }

        private async Task<DeviceResult> LoginOnceAsync(
            StoreSession session,
            DeviceSession device,
            DeviceEndpoint endpoint)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            DeviceResult result;
            try
            {
                result = await device.Client.LoginAsync(endpoint, session.Token).ConfigureAwait(false);
                // A null result from the client counts as a failed login with error Unknown.
                if (result == null) result = new DeviceResult { Error = DeviceErrorKind.Unknown };
            }
            catch (OperationCanceledException) when (session.Token.IsCancellationRequested)
            {
                // null is returned only when the session's own token was cancelled. Any other
                // exception becomes an Unknown failure that RetryPolicy can judge.
                return null;
            }
            catch (Exception ex)
            {
                _log.Error("Вход " + device.Address + ": исключение клиента", ex);
                result = new DeviceResult { Error = DeviceErrorKind.Unknown };
            }
            string status = result.Success
                ? "OK"
                : "ошибка " + result.Error + " (" + result.SdkCode + ")";
            _log.Info("Вход " + device.Address + ": " + status + " за " + watch.ElapsedMilliseconds + " мс");
            return result;
        }

        /// <summary>
        /// State and view are read under session.Sync, and reporting happens outside it using that
        /// view snapshot.
        /// </summary>
        private void SetLoginStatus(StoreSession session, DeviceSession device, TileStatus status, bool stopped)
        {
            StoreView view;
            lock (session.Sync)
            {
                device.LoginStatus = status;
                if (stopped) device.State = DeviceState.Stopped;
                view = session.View;
            }

            foreach (TileSession tile in device.Tiles.Where(view.Shows))
            {
                Report(session.Token, view, tile.Index, status);
            }
        }

        /// <summary>
        /// Запускает проход текущего вида сессии на устройстве. Возвращает
        /// задачу, которая завершается после первых попыток открытия окон
        /// устройства.
        /// </summary>
        private Task StartRun(StoreSession session, DeviceSession device)
        {
            // Callers hold session.Sync, so the run is bound to the view current at that moment.
            DeviceRun run = device.NewRun(session.View);
            // Continuations run asynchronously, so code awaiting the first attempts never runs
            // inline on the thread that completes them.
            var firstAttempts = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // run.Task is set before tracking so the run object carries its own task.
            run.Task = Task.Run(() => RunViewAsync(session, device, run, firstAttempts));
            device.Track(run.Task);
            return firstAttempts.Task;
        }

        private async Task RunViewAsync(
            StoreSession session,
            DeviceSession device,
            DeviceRun run,
            TaskCompletionSource<bool> firstAttempts)
        {
            try
            {
                if (run.Token.IsCancellationRequested) return;

                Func<int, Task> beforeClose = BeforeRunClosesStreamsForTests;
                if (beforeClose != null)
                {
                    await beforeClose(run.View.Generation).ConfigureAwait(false);
                }
                // All of the device's streams are closed, including tiles the new view hides. For
                // example, expanding one tile first closes the grid streams of that tile's device.
                await CloseDeviceStreamsAsync(device, run.Token).ConfigureAwait(false);
                if (run.Token.IsCancellationRequested) return;

                // In an expanded view, devices other than the expanded tile's get an empty list,
                // and their first attempts complete at once.
                var tiles = device.Tiles.Where(run.View.Shows).ToList();
                var firstOpens = new Task[tiles.Count];
                var loops = new Task[tiles.Count];
                for (int i = 0; i < tiles.Count; i++)
                {
                    var firstOpen = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    firstOpens[i] = firstOpen.Task;
                    // The loops start directly without Task.Run; each runs until it opens a
                    // stream, hits SessionLost or is cancelled.
                    loops[i] = OpenTileWithRetriesAsync(
                        session, device, run, tiles[i], firstOpen);
                }

                await Task.WhenAll(firstOpens).ConfigureAwait(false);

                ResetSessionLostStreakIfProven(session, device, run);

                AfterRunFirstAttemptsForTests?.Invoke(run.View.Generation);

                // Signalled before waiting on the loops, since a failing tile may retry for as
                // long as the view lasts.
                firstAttempts.TrySetResult(true);

                await Task.WhenAll(loops).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Error("Устройство " + device.Address + ": непредвиденная ошибка", ex);
            }
            finally
            {
                // Also signalled on error or early return, so SwitchToAsync and ShowView never
                // hang on a run that stopped.
                firstAttempts.TrySetResult(true);
            }
        }

        private static void ResetSessionLostStreakIfProven(
            StoreSession session,
            DeviceSession device,
            DeviceRun run)
        {
            lock (session.Sync)
            {
                // The streak resets only when this run is still the device's current, uncancelled
                // run and has opened at least one stream.
                if (!run.Token.IsCancellationRequested
                    && ReferenceEquals(device.Run, run)
                    && Volatile.Read(ref run.Opened) == 1)
                {
                    Interlocked.Exchange(ref device.SessionLostStreak, 0);
                }
            }
        }

        private async Task OpenTileWithRetriesAsync(
            StoreSession session,
            DeviceSession device,
            DeviceRun run,
            TileSession tile,
            TaskCompletionSource<bool> firstAttempt)
        {
            try
            {
                while (true)
                {
                    DeviceErrorKind? retry = await OpenTileOnceAsync(session, device, run, tile)
                        .ConfigureAwait(false);
                    // null ends the loop on success, on cancellation and on SessionLost, which
                    // hands the device over to a reconnect.
                    if (retry == null) return;

                    // Первая попытка считается выполненной до ожидания повтора.
                    Task wait = _delay.Delay(RetryPolicy.OpenRetryDelay(retry.Value), run.Token);
                    firstAttempt.TrySetResult(true);
                    await wait.ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (run.Token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _log.Error("Канал " + (tile.Channel + 1) + " " + device.Config.Host + ": непредвиденная ошибка", ex);
            }
            finally
            {
                firstAttempt.TrySetResult(true);
            }
        }

        /// <summary>
        /// Одна попытка открыть поток окна. Возвращает ошибку, после которой
        /// попытка повторяется; null в остальных случаях.
        /// </summary>
        private async Task<DeviceErrorKind?> OpenTileOnceAsync(
            StoreSession session,
            DeviceSession device,
            DeviceRun run,
            TileSession tile)
        {
            // The device slot is taken before the tile lock; the reconnect and close paths take
            // only the tile lock. At most MaxParallelOpensPerDevice opens per device id are in
            // flight.
            await device.OpenSlots.WaitAsync(run.Token).ConfigureAwait(false);
            try
            {
                await tile.Lock.WaitAsync(run.Token).ConfigureAwait(false);
                try
                {
                    // Checked again because the view may have changed while waiting for the slot
                    // or the lock.
                    if (run.Token.IsCancellationRequested) return null;

                    // Any earlier stream of this tile is closed before it is opened into the
                    // view's window.
                    CloseTileStreamLocked(device, tile);

                    LiveOpenResult result = await CallOpenAsync(device, run.Token, tile.Channel, run.View.Kind, run.View.HwndFor(tile))
                        .ConfigureAwait(false);

                    if (run.Token.IsCancellationRequested)
                    {
                        // A stream that arrives after cancellation is disposed instead of being
                        // attached to the tile.
                        if (result.Success) DisposeStream(device, result.Stream);
                        return null;
                    }

                    if (result.Success)
                    {
                        tile.Stream = result.Stream;
                        // This mark lets ResetSessionLostStreakIfProven treat the login as
                        // working.
                        Volatile.Write(ref run.Opened, 1);
                        _log.Info("Открыт канал " + (tile.Channel + 1) + " (" + result.Stream.Kind + ") " + device.Config.Host);
                        Report(run.Token, run.View, tile.Index, TileStatus.Playing);
                        return null;
                    }

                    _log.Info("Канал " + (tile.Channel + 1) + " " + device.Config.Host + ": ошибка " + result.Error + " (" + result.SdkCode + ")");
                    if (result.Error == DeviceErrorKind.SessionLost)
                    {
                        // No retry here: BeginReconnect cancels this run and logs in again.
                        BeginReconnect(session, device,
                            "Вход на устройство потерян (канал " + (tile.Channel + 1) + ", код SDK " + result.SdkCode + ")",
                            sessionLost: true);
                        return null;
                    }

                    // The failure status is shown on the tile, and the error is returned so the
                    // loop waits OpenRetryDelay for it.
                    Report(run.Token, run.View, tile.Index, RetryPolicy.OpenFailureStatus(result.Error));
                    return result.Error;
                }
                finally
                {
                    tile.Lock.Release();
                }
            }
            finally
            {
                device.OpenSlots.Release();
            }
        }

        private async Task<LiveOpenResult> CallOpenAsync(
            DeviceSession device,
            CancellationToken token,
            int channel,
            StreamKind kind,
            IntPtr hwnd)
        {
            try
            {
                LiveOpenResult result = await device.Client.OpenLiveAsync(channel, kind, hwnd, token).ConfigureAwait(false);
                // Accepts only a failure, or a success that carries a stream. A null result or a
                // success without a stream becomes a retryable Unknown.
                if (result != null && (!result.Success || result.Stream != null))
                {
                    return result;
                }
                _log.Error("Канал " + (channel + 1) + " " + device.Config.Host +
                    ": клиент вернул успех без потока или пустой результат", null);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Отмена не считается ошибкой открытия.
            }
            catch (Exception ex)
            {
                _log.Error("Канал " + (channel + 1) + " " + device.Config.Host + ": исключение клиента", ex);
            }
            // This is also returned on cancellation, but OpenTileOnceAsync checks the run token
            // first and returns null instead.
            return new LiveOpenResult { Error = DeviceErrorKind.Unknown };
        }

        private async Task CloseSessionAsync(StoreSession session)
        {
            try
            {
                await Task.WhenAll(session.Devices.Select(CloseDeviceAsync)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Error("Закрытие магазина: ошибка", ex);
            }
            finally
            {
                // The session is disposed only after every device has finished closing, whatever
                // the outcome.
                session.Dispose();
            }
        }

        /// <summary>
        /// Отписывается от обрывов связи, закрывает все потоки устройства,
        /// дожидается его незавершенной работы, выходит, если вход удался,
        /// и освобождает клиента.
        /// </summary>
        private async Task CloseDeviceAsync(DeviceSession device)
        {
            try
            {
                // Unsubscribing first stops disconnect events from starting new reconnects while
                // the device closes.
                Unsubscribe(device);
                await CloseDeviceStreamsAsync(device, CancellationToken.None).ConfigureAwait(false);
                Task[] pending;
                // Repeated until no pending work remains, so work started while waiting is also
                // awaited before logout.
                while ((pending = device.PendingWork()).Length != 0)
                {
                    await Task.WhenAll(pending).ConfigureAwait(false);
                }
                if (device.LoggedIn)
                {
                    await LogoutAsync(device).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Устройство " + device.Address + ": ошибка при закрытии", ex);
            }
            finally
            {
                // The client is disposed even if closing or logout failed.
                DisposeClient(device);
            }
        }

        private Task CloseDeviceStreamsAsync(DeviceSession device, CancellationToken token)
        {
            return Task.WhenAll(device.Tiles.Select(tile => CloseTileStreamAsync(device, tile, token)));
        }

        private async Task CloseTileStreamAsync(DeviceSession device, TileSession tile, CancellationToken token)
        {
            await tile.Lock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The token is checked after the lock is taken. Closing passes
                // CancellationToken.None and always closes; a run passes its own token and skips
                // closing once cancelled.
                if (!token.IsCancellationRequested)
                {
                    CloseTileStreamLocked(device, tile);
                }
            }
            finally
            {
                tile.Lock.Release();
            }
        }

        /// <summary>
        /// Закрывает поток окна; вызывается под замком окна.
        /// </summary>
        private void CloseTileStreamLocked(DeviceSession device, TileSession tile)
        {
            ILiveStream stream = tile.Stream;
            if (stream == null) return;

            // Cleared before disposing, so the same stream is never disposed twice by another
            // holder of the tile lock.
            tile.Stream = null;
            DisposeStream(device, stream);
        }

        private void DisposeStream(DeviceSession device, ILiveStream stream)
        {
            try
            {
                // The description is built before Dispose, so no property of a disposed stream is
                // read.
                string description = (stream.Channel + 1) + " (" + stream.Kind + ") " + device.Config.Host;
                stream.Dispose();
                _log.Info("Закрыт канал " + description);
            }
            catch (Exception ex)
            {
                _log.Error("Закрытие канала на " + device.Config.Host + ": ошибка", ex);
            }
        }

        private async Task LogoutAsync(DeviceSession device)
        {
            try
            {
                await device.Client.LogoutAsync().ConfigureAwait(false);
                // LoggedIn is cleared only after a successful logout, so a failed logout is tried
                // again on the next close or reconnect.
                device.LoggedIn = false;
                _log.Info("Выход " + device.Address);
            }
            catch (Exception ex)
            {
                _log.Error("Выход " + device.Address + ": ошибка", ex);
            }
        }

        private void Unsubscribe(DeviceSession device)
        {
            try
            {
                device.Client.Disconnected -= device.DisconnectedHandler;
            }
            catch (Exception ex)
            {
                _log.Error("Устройство " + device.Address + ": ошибка отписки от обрыва связи", ex);
            }
        }

        private void DisposeClient(DeviceSession device)
        {
            try
            {
                device.Client.Dispose();
            }
            catch (Exception ex)
            {
                _log.Error("Устройство " + device.Address + ": ошибка освобождения клиента", ex);
            }
        }

        private void Report(CancellationToken token, StoreView view, int tileIndex, TileStatus status)
        {
            // Statuses from a cancelled session or run are dropped, and sink errors are only
            // logged.
            if (token.IsCancellationRequested) return;
            try
            {
                _sink.SetStatus(view.Generation, tileIndex, status);
            }
            catch (Exception ex)
            {
                _log.Error("Окно " + (tileIndex + 1) + ": ошибка показа состояния " + status, ex);
            }
        }
    }
}
