using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Logging;
using VideoConnect.Core.Model;
using VideoConnect.Core.Security;
using VideoConnect.Core.Viewing;

namespace VideoConnect.Core.Archive
{
    /// <summary>
    /// Проигрыватель архива магазина: до четырёх камер на одном моменте, карта записей суток,
    /// пауза, скорость, перемотка и переход на следующие сутки.
    ///
    /// Вход на каждое устройство выполняется один раз на открытие магазина (с повторами по
    /// RetryPolicy). Каждое открытие, перемотка и смена камер — новый проход со своим номером
    /// (Generation): воспроизведение окон открывается заново, а статусы и ответы прежних проходов
    /// отбрасываются.
    /// </summary>
    public sealed class ArchivePlayer : IDisposable
    {
        /// <summary>Как часто пересчитывается воспроизводимый момент.</summary>
        public static readonly TimeSpan FollowInterval = TimeSpan.FromMilliseconds(500);

        private readonly IDeviceClientFactory _factory;
        private readonly ISecretProtector _secrets;
        private readonly ITileSink _sink;
        private readonly IDelay _delay;
        private readonly IClock _clock;
        private readonly ILog _log;

        private readonly object _sync = new object();

        /// <summary>Closes of retired sessions that have not finished yet.</summary>
        private readonly List<Task> _closings = new List<Task>();

        private Session _session;
        private int _generation;
        private bool _disposed;

        // The play state below is read and written under _sync. The position runs from
        // _anchorMoment at _anchorClock; it is null until a tile of the current pass has opened.
        private DateTime _target;
        private DateTime? _anchorMoment;
        private DateTime _anchorClock;
        private bool _paused;
        private PlaybackSpeed _speed = PlaybackSpeed.Normal;

        public ArchivePlayer(
            IDeviceClientFactory factory,
            ISecretProtector secrets,
            ITileSink sink,
            IDelay delay,
            IClock clock,
            ILog log)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
            _sink = sink ?? throw new ArgumentNullException(nameof(sink));
            _delay = delay ?? throw new ArgumentNullException(nameof(delay));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>Состояние изменилось; вызывается из фоновых потоков.</summary>
        public event Action<ArchiveState> StateChanged;

        /// <summary>Номер текущего прохода; статусы окон с другим номером устарели.</summary>
        public int Generation => Volatile.Read(ref _generation);

        public ArchiveState State
        {
            get
            {
                lock (_sync)
                {
                    return Snapshot();
                }
            }
        }

        /// <summary>
        /// Открывает архив магазина на моменте <paramref name="at"/>: камеры <paramref name="cameras"/>
        /// в окна <paramref name="tileHwnds"/> (по порядку). Прежний архив закрывается в фоне.
        /// Задача завершается, когда по каждой камере сделана попытка открыть воспроизведение.
        /// </summary>
        public Task StartAsync(StoreConfig store, IReadOnlyList<VisibleCamera> cameras, IReadOnlyList<IntPtr> tileHwnds, DateTime at)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            CheckCameras(cameras, tileHwnds);

            Pass pass;
            lock (_sync)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ArchivePlayer));

                RetireCurrent();
                var session = new Session();
                _session = session;
                _paused = false;
                _speed = PlaybackSpeed.Normal;
                _log.Info("Архив: " + store.Name + ", " + cameras.Count + " кам., с " + at.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));

                pass = BeginPass(session, CreateTiles(session, cameras, tileHwnds), at, TileStatus.Connecting);
                session.Track(Task.Run(() => FollowAsync(session)));
            }

            Raise();
            return pass.Task;
        }

        /// <summary>Другие камеры того же магазина с текущего момента.</summary>
        public Task SetCamerasAsync(IReadOnlyList<VisibleCamera> cameras, IReadOnlyList<IntPtr> tileHwnds)
        {
            CheckCameras(cameras, tileHwnds);

            Pass pass;
            lock (_sync)
            {
                Session session = _session ?? throw new InvalidOperationException("Архив не открыт.");
                pass = BeginPass(session, CreateTiles(session, cameras, tileHwnds), PositionNow() ?? _target, TileStatus.Connecting);
            }

            Raise();
            return pass.Task;
        }

        /// <summary>Переход к моменту: воспроизведение окон открывается заново.</summary>
        public Task SeekAsync(DateTime at)
        {
            Pass pass;
            lock (_sync)
            {
                Session session = _session;
                if (session == null) return Task.CompletedTask;

                pass = BeginPass(session, session.Pass.Tiles, at, TileStatus.Seeking);
            }

            Raise();
            return pass.Task;
        }

        public Task SetPausedAsync(bool paused)
        {
            IReadOnlyList<PlayTile> tiles;
            lock (_sync)
            {
                if (_session == null) return Task.CompletedTask;

                // The position is fixed at the moment of the change, so it neither jumps nor runs
                // on while paused.
                Reanchor();
                _paused = paused;
                tiles = _session.Pass.Tiles;
            }

            Raise();
            return Task.Run(() => ApplyAsync(tiles, playback => playback.SetPaused(paused), paused ? "пауза" : "продолжение"));
        }

        public Task SetSpeedAsync(PlaybackSpeed speed)
        {
            IReadOnlyList<PlayTile> tiles;
            lock (_sync)
            {
                if (_session == null) return Task.CompletedTask;

                Reanchor();
                _speed = speed;
                tiles = _session.Pass.Tiles;
            }

            Raise();
            return Task.Run(() => ApplyAsync(tiles, playback => playback.SetSpeed(speed), "скорость " + speed));
        }

        /// <summary>
        /// Дни месяца (1..31), в которых есть записи на устройствах показанных камер; пусто, если
        /// архив не открыт или устройства не ответили.
        /// </summary>
        public async Task<IReadOnlyCollection<int>> GetRecordDaysAsync(int year, int month)
        {
            Session session;
            List<DeviceLink> devices;
            lock (_sync)
            {
                session = _session;
                if (session == null) return new int[0];
                devices = session.Pass.Tiles.Select(tile => tile.Device).Distinct().ToList();
            }

            RecordDaysResult[] answers = await Task.WhenAll(devices.Select(
                device => RecordDaysAsync(session, device, year, month))).ConfigureAwait(false);

            // A day with records on any device counts once.
            return answers.Where(answer => answer != null && answer.Success && answer.Days != null)
                .SelectMany(answer => answer.Days).Distinct().OrderBy(day => day).ToList();
        }

        /// <summary>
        /// Закрывает архив. Задача завершается, когда закрыты все прежние архивы: воспроизведение
        /// остановлено, выход с устройств выполнен, клиенты освобождены.
        /// </summary>
        public Task StopAsync()
        {
            lock (_sync)
            {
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
                if (_disposed) return;
                _disposed = true;
                // Does not wait; StopAsync tells when the close has finished.
                RetireCurrent();
            }
        }

        private static void CheckCameras(IReadOnlyList<VisibleCamera> cameras, IReadOnlyList<IntPtr> tileHwnds)
        {
            if (cameras == null) throw new ArgumentNullException(nameof(cameras));
            if (tileHwnds == null) throw new ArgumentNullException(nameof(tileHwnds));
            if (cameras.Count < 1 || cameras.Count > ArchiveSelection.MaxCameras)
            {
                throw new ArgumentException("В архиве смотрят от 1 до " + ArchiveSelection.MaxCameras + " камер.", nameof(cameras));
            }
            if (tileHwnds.Count != cameras.Count)
            {
                throw new ArgumentException(
                    $"Число окон ({tileHwnds.Count}) не совпадает с числом камер ({cameras.Count}).", nameof(tileHwnds));
            }
        }

        private static double Factor(PlaybackSpeed speed)
        {
            switch (speed)
            {
                case PlaybackSpeed.Half: return 0.5;
                case PlaybackSpeed.Double: return 2;
                case PlaybackSpeed.Quad: return 4;
                case PlaybackSpeed.Octa: return 8;
                case PlaybackSpeed.Hexadecuple: return 16;
                default: return 1;
            }
        }

        /// <summary>Called under _sync: a new client per device not met yet in this session.</summary>
        private IReadOnlyList<PlayTile> CreateTiles(Session session, IReadOnlyList<VisibleCamera> cameras, IReadOnlyList<IntPtr> tileHwnds)
        {
            var tiles = new List<PlayTile>(cameras.Count);
            for (int i = 0; i < cameras.Count; i++)
            {
                DeviceConfig config = cameras[i].Device;
                if (!session.Devices.TryGetValue(config.Id, out DeviceLink device))
                {
                    device = new DeviceLink(config, _factory.Create());
                    session.Devices.Add(config.Id, device);
                }

                var tile = new PlayTile(i, device, cameras[i].Camera.Channel, tileHwnds[i]);
                session.AllTiles.Add(tile);
                tiles.Add(tile);
            }

            return tiles;
        }

        /// <summary>
        /// Called under _sync: cancels the current pass and starts a new one at
        /// <paramref name="target"/> with a new generation; its tiles show <paramref name="first"/>.
        /// </summary>
        private Pass BeginPass(Session session, IReadOnlyList<PlayTile> tiles, DateTime target, TileStatus first)
        {
            Pass previous = session.Pass;
            previous?.Cancel();

            var pass = new Pass(Interlocked.Increment(ref _generation), target, tiles, session.Token);
            session.Pass = pass;
            _target = target;
            _anchorMoment = null;

            foreach (PlayTile tile in tiles)
            {
                tile.Opened = false;
                Report(pass, tile, first);
            }

            // The previous pass's tiles are closed first, so a window never gets two playbacks.
            IReadOnlyList<PlayTile> closing = previous?.Tiles ?? new PlayTile[0];
            pass.Task = Task.Run(() => RunPassAsync(session, pass, closing));
            session.Track(pass.Task);
            return pass;
        }

        private async Task RunPassAsync(Session session, Pass pass, IReadOnlyList<PlayTile> closing)
        {
            try
            {
                await Task.WhenAll(closing.Select(ClosePlaybackAsync)).ConfigureAwait(false);
                if (pass.Token.IsCancellationRequested) return;

                await Task.WhenAll(pass.Tiles.Select(tile => tile.Device).Distinct()
                    .Select(device => RunDeviceAsync(session, pass, device))).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (pass.Token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _log.Error("Архив: непредвиденная ошибка прохода", ex);
            }
        }

        private async Task RunDeviceAsync(Session session, Pass pass, DeviceLink device)
        {
            bool loggedIn = await LoginAsync(session, device).ConfigureAwait(false);
            if (pass.Token.IsCancellationRequested) return;

            List<PlayTile> tiles = pass.Tiles.Where(tile => tile.Device == device).ToList();
            if (!loggedIn)
            {
                // The login loop has shown its failure to the tiles of the pass current then; this
                // pass shows it again, and the day's map stays unknown.
                lock (_sync)
                {
                    foreach (PlayTile tile in tiles)
                    {
                        Report(pass, tile, device.LoginStatus);
                    }
                    device.MapDay = pass.Target.Date;
                }
                SetMap(device, pass.Target.Date, null);
                Raise();
                return;
            }

            await Task.WhenAll(tiles.Select(tile => OpenTileAsync(session, pass, tile))
                .Concat(new[] { LoadMapAsync(session, device, pass.Target.Date) })).ConfigureAwait(false);
        }

        /// <summary>The device's login task, started on first need; false when it failed for good.</summary>
        private Task<bool> LoginAsync(Session session, DeviceLink device)
        {
            lock (_sync)
            {
                if (device.Login == null)
                {
                    device.Login = Task.Run(() => LoginLoopAsync(session, device));
                    session.Track(device.Login);
                }
                return device.Login;
            }
        }

        private async Task<bool> LoginLoopAsync(Session session, DeviceLink device)
        {
            try
            {
                DeviceConfig config = device.Config;
                string password;
                try
                {
                    // A null protected password logs in with an empty password.
                    password = config.PasswordProtected == null ? string.Empty : _secrets.Unprotect(config.PasswordProtected);
                }
                catch (SecretUnavailableException ex)
                {
                    _log.Error("Архив: вход " + device.Address + ": пароль не расшифровывается, вход не выполняется", ex);
                    ReportDevice(session, device, TileStatus.WrongCredentials);
                    return false;
                }

                var endpoint = new DeviceEndpoint { Host = config.Host, Port = config.Port, User = config.User, Password = password };
                for (int attempt = 0; ; attempt++)
                {
                    DeviceResult result;
                    try
                    {
                        result = await device.Client.LoginAsync(endpoint, session.Token).ConfigureAwait(false)
                            ?? new DeviceResult { Error = DeviceErrorKind.Unknown };
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        _log.Error("Архив: вход " + device.Address + ": исключение клиента", ex);
                        result = new DeviceResult { Error = DeviceErrorKind.Unknown };
                    }

                    if (result.Success)
                    {
                        // Set before the cancel check, so the close logs out even after a cancel.
                        device.LoggedIn = true;
                        _log.Info("Архив: вход " + device.Address + ": OK");
                        return !session.Token.IsCancellationRequested;
                    }

                    _log.Info("Архив: вход " + device.Address + ": ошибка " + result.Error + " (" + result.SdkCode + ")");
                    if (session.Token.IsCancellationRequested) return false;

                    ReportDevice(session, device, RetryPolicy.LoginFailureStatus(result.Error, reconnecting: false));
                    if (!RetryPolicy.ShouldRetryLogin(result.Error)) return false;

                    await _delay.Delay(RetryPolicy.LoginRetryDelay(result.Error, attempt), session.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (session.Token.IsCancellationRequested)
            {
                return false;
            }
        }

        private async Task OpenTileAsync(Session session, Pass pass, PlayTile tile)
        {
            await tile.Lock.WaitAsync(pass.Token).ConfigureAwait(false);
            try
            {
                if (pass.Token.IsCancellationRequested) return;
                ClosePlaybackLocked(tile);

                DateTime day = pass.Target.Date;
                PlaybackOpenResult result;
                try
                {
                    result = await tile.Device.Client.OpenPlaybackAsync(
                        tile.Channel, pass.Target, ArchiveMoments.DayEnd(day), tile.Hwnd, pass.Token).ConfigureAwait(false);
                    // A success without a playback counts as a failure.
                    if (result == null || (result.Success && result.Playback == null)) result = new PlaybackOpenResult { Error = DeviceErrorKind.Unknown };
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    _log.Error("Архив: канал " + (tile.Channel + 1) + " " + tile.Device.Address + ": исключение клиента", ex);
                    result = new PlaybackOpenResult { Error = DeviceErrorKind.Unknown };
                }

                // A playback that opened for a superseded pass is stopped, not kept.
                if (pass.Token.IsCancellationRequested)
                {
                    if (result.Success) DisposePlayback(tile, result.Playback);
                    return;
                }

                if (!result.Success)
                {
                    _log.Info("Архив: канал " + (tile.Channel + 1) + " " + tile.Device.Address + ": ошибка " + result.Error + " (" + result.SdkCode + ")");
                    if (result.Error == DeviceErrorKind.SessionLost)
                    {
                        // The next pass logs in again.
                        lock (_sync)
                        {
                            tile.Device.Login = null;
                        }
                    }
                    Report(pass, tile, OpenFailureStatus(result.Error));
                    return;
                }

                tile.Playback = result.Playback;
                _log.Info("Архив: открыт канал " + (tile.Channel + 1) + " " + tile.Device.Address + " с " + pass.Target.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));

                bool paused;
                PlaybackSpeed speed;
                lock (_sync)
                {
                    // The clock starts with the first window that plays.
                    if (ReferenceEquals(session.Pass, pass))
                    {
                        tile.Opened = true;
                        if (_anchorMoment == null)
                        {
                            _anchorMoment = pass.Target;
                            _anchorClock = _clock.Now;
                        }
                    }
                    paused = _paused;
                    speed = _speed;
                    Report(pass, tile, RecordStatus(tile, PositionNow() ?? pass.Target, day) ?? TileStatus.Playing);
                }

                // Read after the playback was stored, under the tile lock that SetPausedAsync and
                // SetSpeedAsync take too, so no change is lost between the two.
                if (speed != PlaybackSpeed.Normal) Apply(tile, playback => playback.SetSpeed(speed), "скорость " + speed);
                if (paused) Apply(tile, playback => playback.SetPaused(true), "пауза");

                Raise();
            }
            finally
            {
                tile.Lock.Release();
            }
        }

        private static TileStatus OpenFailureStatus(DeviceErrorKind error)
        {
            switch (error)
            {
                case DeviceErrorKind.NoRecords: return TileStatus.NoRecord;
                // Nothing reconnects by itself here, so a lost login shows as no connection.
                case DeviceErrorKind.SessionLost: return TileStatus.NoConnection;
                default: return RetryPolicy.OpenFailureStatus(error);
            }
        }

        /// <summary>Loads the device's map of the day unless it is loaded or loading already.</summary>
        private async Task LoadMapAsync(Session session, DeviceLink device, DateTime day)
        {
            lock (_sync)
            {
                // A failed map is asked again by the next pass on the same day.
                if (device.MapDay == day && (!device.MapAnswered || device.Map != null)) return;
                device.MapDay = day;
                device.MapAnswered = false;
                device.Map = null;
            }
            Raise();

            DayRecords records = null;
            try
            {
                DayRecordsResult result = await device.Client.GetDayRecordsAsync(day, session.Token).ConfigureAwait(false);
                if (result != null && result.Success)
                {
                    records = result.Records ?? DayRecords.Empty(day);
                }
                else if (result != null && result.Error == DeviceErrorKind.NoRecords)
                {
                    records = DayRecords.Empty(day);
                }
                else
                {
                    _log.Info("Архив: карта записей " + device.Address + " за " + day.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + " не получена: "
                        + (result == null ? "пустой ответ" : result.Error + " (" + result.SdkCode + ")"));
                }
            }
            catch (OperationCanceledException) when (session.Token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.Error("Архив: карта записей " + device.Address + ": исключение клиента", ex);
            }

            SetMap(device, day, records);
            Raise();
        }

        /// <summary>
        /// Stores the answer for the day, if the device still waits for that day, and updates the
        /// record status of its playing tiles.
        /// </summary>
        private void SetMap(DeviceLink device, DateTime day, DayRecords records)
        {
            lock (_sync)
            {
                if (device.MapDay != day) return;
                device.MapAnswered = true;
                device.Map = records;

                Pass pass = _session?.Pass;
                if (pass != null && pass.Target.Date == day)
                {
                    ReportRecordStatuses(pass, PositionNow(), day, tile => tile.Device == device);
                }
            }
        }

        /// <summary>
        /// Called under _sync: NoRecord when the tile's map has no recorded minute that day,
        /// RecordEnded when none is left from <paramref name="position"/> on, Playing otherwise;
        /// null while the map is unknown.
        /// </summary>
        private static TileStatus? RecordStatus(PlayTile tile, DateTime position, DateTime day)
        {
            DayRecords map = KnownMap(tile.Device, day);
            if (map == null) return null;

            RecordKind[] minutes = map.Minutes(tile.Channel);
            int from = (int)(position - day).TotalMinutes;
            bool any = false;
            for (int i = 0; i < minutes.Length; i++)
            {
                if (minutes[i] == RecordKind.None) continue;
                if (i >= from) return TileStatus.Playing;
                any = true;
            }

            return any ? TileStatus.RecordEnded : TileStatus.NoRecord;
        }

        /// <summary>Called under _sync: shows the record status of playing tiles where it changed.</summary>
        private void ReportRecordStatuses(Pass pass, DateTime? position, DateTime day, Func<PlayTile, bool> which)
        {
            if (position == null) return;

            foreach (PlayTile tile in pass.Tiles.Where(which))
            {
                // Only tiles whose playback opened are judged by the map; failures keep their own status.
                if (!tile.Opened) continue;

                TileStatus? status = RecordStatus(tile, position.Value, day);
                if (status != null && status != tile.Status) Report(pass, tile, status.Value);
            }
        }

        private static DayRecords KnownMap(DeviceLink device, DateTime day)
        {
            return device.MapDay == day && device.MapAnswered ? device.Map : null;
        }

        /// <summary>
        /// Follows the played position on the clock while the session lives: raises StateChanged
        /// when it moves, marks tiles whose record has ended, and moves on to the next day at the
        /// day's end (not past today).
        /// </summary>
        private async Task FollowAsync(Session session)
        {
            DateTime? shown = null;
            try
            {
                while (true)
                {
                    await _delay.Delay(FollowInterval, session.Token).ConfigureAwait(false);

                    DateTime? position;
                    lock (_sync)
                    {
                        if (!ReferenceEquals(_session, session)) return;

                        position = PositionNow();
                        DateTime day = _target.Date;
                        if (position != null && position.Value >= ArchiveMoments.DayEnd(day) && day.AddDays(1) <= _clock.Now.Date)
                        {
                            _log.Info("Архив: конец суток " + day.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + ", переход на следующие");
                            BeginPass(session, session.Pass.Tiles, day.AddDays(1), TileStatus.Seeking);
                            position = null;
                        }
                        else
                        {
                            ReportRecordStatuses(session.Pass, position, day, tile => true);
                        }
                    }

                    if (position != shown)
                    {
                        shown = position;
                        Raise();
                    }
                }
            }
            catch (OperationCanceledException) when (session.Token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _log.Error("Архив: ошибка слежения за временем", ex);
            }
        }

        /// <summary>Called under _sync: the played moment, kept within the shown day.</summary>
        private DateTime? PositionNow()
        {
            if (_anchorMoment == null) return null;
            if (_paused) return _anchorMoment;

            DateTime moment = _anchorMoment.Value + TimeSpan.FromTicks((long)((_clock.Now - _anchorClock).Ticks * Factor(_speed)));
            DateTime end = ArchiveMoments.DayEnd(_target);
            return moment > end ? end : moment;
        }

        /// <summary>Called under _sync before a pause or speed change: the position restarts from now.</summary>
        private void Reanchor()
        {
            _anchorMoment = PositionNow();
            _anchorClock = _clock.Now;
        }

        private async Task ApplyAsync(IReadOnlyList<PlayTile> tiles, Func<IPlayback, bool> change, string what)
        {
            foreach (PlayTile tile in tiles)
            {
                await tile.Lock.WaitAsync().ConfigureAwait(false);
                try
                {
                    Apply(tile, change, what);
                }
                finally
                {
                    tile.Lock.Release();
                }
            }
        }

        /// <summary>Called under the tile lock.</summary>
        private void Apply(PlayTile tile, Func<IPlayback, bool> change, string what)
        {
            IPlayback playback = tile.Playback;
            if (playback == null) return;

            try
            {
                if (!change(playback))
                {
                    _log.Info("Архив: канал " + (tile.Channel + 1) + " " + tile.Device.Address + ": устройство отклонило: " + what);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Архив: канал " + (tile.Channel + 1) + " " + tile.Device.Address + ": ошибка: " + what, ex);
            }
        }

        private async Task<RecordDaysResult> RecordDaysAsync(Session session, DeviceLink device, int year, int month)
        {
            try
            {
                if (!await LoginAsync(session, device).ConfigureAwait(false)) return null;

                RecordDaysResult result = await device.Client.GetRecordDaysAsync(year, month, session.Token).ConfigureAwait(false);
                if (result != null && !result.Success)
                {
                    _log.Info("Архив: дни с записями " + device.Address + " за " + month + "." + year + ": ошибка " + result.Error + " (" + result.SdkCode + ")");
                }
                return result;
            }
            catch (OperationCanceledException) when (session.Token.IsCancellationRequested)
            {
                return null;
            }
            catch (Exception ex)
            {
                _log.Error("Архив: дни с записями " + device.Address + ": исключение клиента", ex);
                return null;
            }
        }

        /// <summary>Called under _sync: cancels the session and closes it in the background.</summary>
        private void RetireCurrent()
        {
            Session old = _session;
            if (old == null) return;

            _session = null;
            // Statuses still queued for the closed archive become stale.
            Interlocked.Increment(ref _generation);
            old.Cancel();

            Task closing = Task.Run(() => CloseSessionAsync(old));
            lock (_closings)
            {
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
        }

        /// <summary>
        /// Stops every playback of the session, waits for its work, logs out and frees the clients.
        /// </summary>
        private async Task CloseSessionAsync(Session session)
        {
            try
            {
                await Task.WhenAll(session.AllTiles.Select(ClosePlaybackAsync)).ConfigureAwait(false);

                Task[] pending;
                // Repeats until nothing is left, because work can be tracked while earlier work is awaited.
                while ((pending = session.PendingWork()).Length != 0)
                {
                    try
                    {
                        await Task.WhenAll(pending).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Архив: ошибка при закрытии", ex);
                    }
                }

                // A playback opened after the first close would already have been stopped by its
                // cancelled pass; this second round only makes sure.
                await Task.WhenAll(session.AllTiles.Select(ClosePlaybackAsync)).ConfigureAwait(false);

                foreach (DeviceLink device in session.Devices.Values)
                {
                    await CloseDeviceAsync(device).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Архив: ошибка при закрытии", ex);
            }
            finally
            {
                session.Dispose();
            }
        }

        private async Task CloseDeviceAsync(DeviceLink device)
        {
            try
            {
                if (device.LoggedIn)
                {
                    await device.Client.LogoutAsync().ConfigureAwait(false);
                    device.LoggedIn = false;
                    _log.Info("Архив: выход " + device.Address);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Архив: выход " + device.Address + ": ошибка", ex);
            }

            try
            {
                device.Client.Dispose();
            }
            catch (Exception ex)
            {
                _log.Error("Архив: освобождение клиента " + device.Address + ": ошибка", ex);
            }
        }

        private async Task ClosePlaybackAsync(PlayTile tile)
        {
            // No token: the playback must stop even when everything is cancelled.
            await tile.Lock.WaitAsync().ConfigureAwait(false);
            try
            {
                ClosePlaybackLocked(tile);
            }
            finally
            {
                tile.Lock.Release();
            }
        }

        private void ClosePlaybackLocked(PlayTile tile)
        {
            IPlayback playback = tile.Playback;
            if (playback == null) return;

            tile.Playback = null;
            DisposePlayback(tile, playback);
        }

        private void DisposePlayback(PlayTile tile, IPlayback playback)
        {
            try
            {
                playback.Dispose();
            }
            catch (Exception ex)
            {
                _log.Error("Архив: остановка канала " + (tile.Channel + 1) + " " + tile.Device.Address + ": ошибка", ex);
            }
        }

        /// <summary>Shows a login status on the device's tiles in the current pass.</summary>
        private void ReportDevice(Session session, DeviceLink device, TileStatus status)
        {
            lock (_sync)
            {
                device.LoginStatus = status;
                foreach (PlayTile tile in session.Pass.Tiles.Where(tile => tile.Device == device))
                {
                    Report(session.Pass, tile, status);
                }
            }
        }

        /// <summary>
        /// The sink is told under _sync, so statuses reach it in the order they were decided; it
        /// only posts them on.
        /// </summary>
        private void Report(Pass pass, PlayTile tile, TileStatus status)
        {
            lock (_sync)
            {
                // A superseded pass reports nothing, so it cannot overwrite the tiles now shown.
                if (pass.Token.IsCancellationRequested) return;
                tile.Status = status;

                try
                {
                    _sink.SetStatus(pass.Generation, tile.Index, status);
                }
                catch (Exception ex)
                {
                    _log.Error("Архив: окно " + (tile.Index + 1) + ": ошибка показа состояния " + status, ex);
                }
            }
        }

        private void Raise()
        {
            Action<ArchiveState> handler = StateChanged;
            if (handler == null) return;

            ArchiveState state;
            lock (_sync)
            {
                state = Snapshot();
            }

            try
            {
                handler(state);
            }
            catch (Exception ex)
            {
                _log.Error("Архив: ошибка обработчика состояния", ex);
            }
        }

        /// <summary>Called under _sync.</summary>
        private ArchiveState Snapshot()
        {
            DateTime day = _target.Date;
            IReadOnlyList<PlayTile> tiles = _session?.Pass.Tiles ?? new PlayTile[0];
            DayRecords[] maps = tiles.Select(tile => KnownMap(tile.Device, day)).ToArray();

            // Loading while any shown device has not answered for the day; Loaded when at least
            // one map is known.
            MapStatus map = tiles.Any(tile => tile.Device.MapDay != day || !tile.Device.MapAnswered)
                ? MapStatus.Loading
                : maps.Any(known => known != null) ? MapStatus.Loaded : MapStatus.Unavailable;

            return new ArchiveState
            {
                Day = day,
                Target = _target,
                Position = PositionNow(),
                Paused = _paused,
                Speed = _speed,
                Map = map,
                TileMinutes = tiles.Select((tile, i) => maps[i]?.Minutes(tile.Channel)).ToArray(),
                TileMapKnown = maps.Select(known => known != null).ToArray(),
            };
        }

        /// <summary>One open archive: logins and clients per device, and the current pass.</summary>
        private sealed class Session : IDisposable
        {
            private readonly CancellationTokenSource _cts = new CancellationTokenSource();
            private readonly List<Task> _work = new List<Task>();

            public Session()
            {
                Token = _cts.Token;
            }

            public CancellationToken Token { get; }

            public Dictionary<Guid, DeviceLink> Devices { get; } = new Dictionary<Guid, DeviceLink>();

            /// <summary>Every tile the session has had, so the close stops all their playbacks.</summary>
            public List<PlayTile> AllTiles { get; } = new List<PlayTile>();

            public Pass Pass { get; set; }

            public void Cancel()
            {
                _cts.Cancel();
                Pass?.Cancel();
            }

            public void Track(Task task)
            {
                lock (_work)
                {
                    _work.RemoveAll(t => t.IsCompleted);
                    _work.Add(task);
                }
            }

            public Task[] PendingWork()
            {
                lock (_work)
                {
                    return _work.Where(t => !t.IsCompleted).ToArray();
                }
            }

            public void Dispose()
            {
                _cts.Dispose();
            }
        }

        /// <summary>One opening of the tiles at a moment, with its own generation and token.</summary>
        private sealed class Pass
        {
            private readonly CancellationTokenSource _cts;

            public Pass(int generation, DateTime target, IReadOnlyList<PlayTile> tiles, CancellationToken session)
            {
                Generation = generation;
                Target = target;
                Tiles = tiles;
                _cts = CancellationTokenSource.CreateLinkedTokenSource(session);
                Token = _cts.Token;
            }

            public int Generation { get; }

            public DateTime Target { get; }

            public IReadOnlyList<PlayTile> Tiles { get; }

            public CancellationToken Token { get; }

            public Task Task { get; set; }

            public void Cancel()
            {
                _cts.Cancel();
            }
        }

        private sealed class DeviceLink
        {
            public DeviceLink(DeviceConfig config, IDeviceClient client)
            {
                Config = config;
                Client = client;
                Address = config.Host + ":" + config.Port;
            }

            public DeviceConfig Config { get; }

            public IDeviceClient Client { get; }

            public string Address { get; }

            /// <summary>Under _sync; null until first needed and after a lost login.</summary>
            public Task<bool> Login { get; set; }

            public bool LoggedIn { get; set; }

            public TileStatus LoginStatus { get; set; } = TileStatus.NoConnection;

            // The day map, under _sync: the day asked, whether it was answered, and the answer
            // (null when it failed).
            public DateTime? MapDay { get; set; }

            public bool MapAnswered { get; set; }

            public DayRecords Map { get; set; }
        }

        private sealed class PlayTile
        {
            public PlayTile(int index, DeviceLink device, int channel, IntPtr hwnd)
            {
                Index = index;
                Device = device;
                Channel = channel;
                Hwnd = hwnd;
            }

            public int Index { get; }

            public DeviceLink Device { get; }

            public int Channel { get; }

            public IntPtr Hwnd { get; }

            /// <summary>Under Lock.</summary>
            public IPlayback Playback { get; set; }

            /// <summary>The status last shown, under _sync.</summary>
            public TileStatus Status { get; set; }

            /// <summary>Under _sync: the current pass opened the tile's playback.</summary>
            public bool Opened { get; set; }

            public SemaphoreSlim Lock { get; } = new SemaphoreSlim(1, 1);
        }
    }
}
