/*
 * Wraps one connection to a DVR device reached through the native NetSdk: login and logout,
 * disconnect notification, channel probing, live view, the recording calendar, per-day record
 * maps, archive playback and archive download. Each public async method takes a snapshot of the
 * login id and address under _sync, then runs the blocking native work on the thread pool. Every
 * native section sits between NetSdkRuntime.TryEnter and Exit, and returns a failed result when
 * TryEnter refuses. Login and logout are serialized per instance by _gate, while static locks
 * serialize logins, stream opens and archive queries across all instances. Unmanaged buffers are
 * freed in finally blocks unless ownership passes to the returned playback or download object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Logging;

namespace VideoConnect.XmSdk
{
    /// <summary>
    /// Holds at most one login id at a time, and zero means not logged in. Each query or open first
    /// reads the id under _sync and returns a failed result, or an empty probe list, when it is
    /// zero, so no native call is made with a dead id.
    /// </summary>
    internal sealed class XmDeviceClient : IDeviceClient, IDisposable
    {
        /// <summary>
        /// Wait time in milliseconds passed to H264_DVR_SearchCalendar when reading the recording
        /// calendar of a month.
        /// </summary>
        private const int CalendarWaitMs = 5000;
        /// <summary>
        /// Wait time in milliseconds passed to H264_DVR_FindFileByTime when reading the record map
        /// of one day.
        /// </summary>
        private const int DayRecordsWaitMs = 10000;
        /// <summary>
        /// Upper bound used three ways: it clamps the channel count taken from login, caps the
        /// width of the channel mask in WriteSearchByTime, and limits which channel indexes
        /// ReadDayRecords accepts.
        /// </summary>
        private const int MaxChannels = 64;

        /// <summary>
        /// Playback data sink passed to H264_DVR_PlayBackByTime_V2. It ignores every frame and
        /// returns 1. Because it is held in a static readonly field, the delegate stays reachable
        /// while native code may still call it.
        /// </summary>
        private static readonly NetSdkNative.PlaybackDataCallbackV2 NoPlaybackData =
            (handle, frame, user) => 1;

        /// <summary>
        /// Download-position callback for playback that does nothing. It is kept in a static field
        /// for the same reason as NoPlaybackData.
        /// </summary>
        private static readonly NetSdkNative.DownloadPosCallback NoDownloadPos =
            (downloadHandle, totalSize, downLoadSize, user) => { };

        /// <summary>
        /// Guards _loginId, _address and _disconnectRaised, and keeps them consistent with
        /// _channelCount. It is held only for short field updates and never around a NetSdkNative
        /// call.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Lets one LoginAsync or LogoutAsync run at a time on this instance, so taking the old
        /// login, closing it and publishing the new one cannot interleave. Dispose does not wait on
        /// it.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private readonly ILog _log;
        /// <summary>
        /// Current native login id, or 0 when there is none. It is set only in Publish and cleared
        /// only in TakeLogin.
        /// </summary>
        private int _loginId;
        private string _address = string.Empty;
        /// <summary>
        /// Set once a disconnect has been reported for the current login, so repeated native
        /// notifications raise Disconnected only once. Publish resets it for each new login.
        /// </summary>
        private bool _disconnectRaised;
        /// <summary>
        /// Channel count of the current login, already clamped to 0..MaxChannels. It is written
        /// with Volatile so ChannelCount can be read without taking _sync.
        /// </summary>
        private int _channelCount;
        /// <summary>
        /// 0 while alive and 1 after Dispose. Interlocked.Exchange in Dispose makes only the first
        /// call do the work.
        /// </summary>
        private int _disposed;

        // Сериализует H264_DVR_SearchCalendar и H264_DVR_FindFileByTime между собой.
        private static readonly object QueryLock = new object();

        /// <summary>
        /// Serializes H264_DVR_RealPlay, H264_DVR_PlayBackByTime_V2 and H264_DVR_GetFileByTime
        /// across all instances. Each call's GetLastError is read inside the same lock, so no other
        /// call guarded by it can overwrite the error code in between.
        /// </summary>
        private static readonly object RealPlayLock = new object();

        /// <summary>
        /// Lets only one H264_DVR_Login run at a time across all instances. Requests queue here,
        /// and cancellation is checked again once the lock is acquired.
        /// </summary>
        private static readonly object LoginLock = new object();

        public XmDeviceClient(ILog log)
        {
            _log = log;
        }

        public event EventHandler<DeviceDisconnectedEventArgs> Disconnected;

        /// <summary>
        /// Returns 0 when not logged in, because TakeLogin resets it.
        /// </summary>
        public int ChannelCount => Volatile.Read(ref _channelCount);

        /// <summary>
        /// Replaces any existing login with a new one. The old login is detached from this instance
        /// first and closed on the pool thread before the new login call. Cancellation seen before
        /// the native call surfaces as OperationCanceledException. A native failure returns Success
        /// false with the mapped error and SDK code. A login that finishes after Dispose is closed
        /// and reported as Unknown.
        /// </summary>
        public async Task<DeviceResult> LoginAsync(DeviceEndpoint endpoint, CancellationToken ct)
        {
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));
            ThrowIfDisposed();
            ct.ThrowIfCancellationRequested();

            // The gate wait ignores ct, so a queued login still waits its turn; the token is
            // checked again right after the gate is acquired.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();
                ct.ThrowIfCancellationRequested();

                // Detaching the old id here, under _sync, stops other methods from using it and
                // stops its disconnect notification from reaching this instance while it is being
                // closed.
                int previousLoginId = TakeLogin(out string previousAddress);
                var attempt = await Task.Run(() => LoginNative(
                    endpoint, previousLoginId, previousAddress, ct)).ConfigureAwait(false);

                // Set only when the token was cancelled while the call waited for LoginLock,
                // before the DLL was called. The previous login has already been closed by then.
                if (attempt.Cancelled)
                {
                    throw new OperationCanceledException(ct);
                }
                // LoginId 0 covers bad input, TryEnter refusal, a native failure and any exception
                // inside LoginNative.
                if (attempt.LoginId == 0)
                {
                    return new DeviceResult { Success = false, Error = attempt.Error, SdkCode = attempt.SdkCode };
                }
                // Publish refuses when Dispose ran during the native call. Nothing else would log
                // out the new id, so it is closed here.
                if (!Publish(attempt))
                {
                    await Task.Run(() => CloseLogin(attempt.LoginId, attempt.Address)).ConfigureAwait(false);
                    return new DeviceResult { Success = false, Error = DeviceErrorKind.Unknown };
                }
                return new DeviceResult { Success = true, Error = DeviceErrorKind.None };
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Detaches the current login under _sync and closes it on the pool thread. With no login
        /// it returns at once. It runs under _gate so it cannot overlap LoginAsync.
        /// </summary>
        public async Task LogoutAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                int loginId = TakeLogin(out string address);
                if (loginId == 0) return;
                await Task.Run(() => CloseLogin(loginId, address)).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Outcome of one native login, carried from the pool thread back to LoginAsync. A nonzero
        /// LoginId means success, and Cancelled is set only by CancelledInQueue.
        /// </summary>
        private sealed class LoginAttempt
        {
            public string Address { get; private set; }
            public int LoginId { get; private set; }
            public int ChannelCount { get; private set; }
            public DeviceErrorKind Error { get; private set; }
            public int SdkCode { get; private set; }
            public bool Cancelled { get; private set; }

            public static LoginAttempt CancelledInQueue(string address)
            {
                return new LoginAttempt { Address = address, Error = DeviceErrorKind.Unknown, Cancelled = true };
            }

            public static LoginAttempt Succeeded(string address, int loginId, int channelCount)
            {
                return new LoginAttempt { Address = address, LoginId = loginId, ChannelCount = channelCount, Error = DeviceErrorKind.None };
            }

            public static LoginAttempt Failed(string address, DeviceErrorKind error, int sdkCode)
            {
                return new LoginAttempt { Address = address, Error = error, SdkCode = sdkCode };
            }
        }

        /// <summary>
        /// Runs on a pool thread. It closes the previous login, checks the endpoint, performs the
        /// native login under LoginLock and reads the device info block. It never throws: every
        /// exception is logged and turned into a Failed attempt with Unknown, so LoginAsync sees
        /// cancellation only through the Cancelled flag.
        /// </summary>
        private LoginAttempt LoginNative(
            DeviceEndpoint endpoint, int previousLoginId, string previousAddress, CancellationToken ct)
        {
            string address = endpoint.Host + ":" + endpoint.Port;
            try
            {
                // The previous login is closed even when the new endpoint turns out to be invalid,
                // so a failed login always leaves the client logged out.
                if (previousLoginId != 0) CloseLogin(previousLoginId, previousAddress);

                // Ports outside 1..65535 are rejected before the cast to ushort below. Otherwise a
                // value such as 70000 would wrap to 4464 and reach another port.
                if (string.IsNullOrWhiteSpace(endpoint.Host) || endpoint.Port < 1 || endpoint.Port > 65535)
                {
                    _log.Error("NetSdk: вход " + address + " невозможен, неверный адрес или порт", null);
                    return LoginAttempt.Failed(address, DeviceErrorKind.Unknown, 0);
                }

                // Zeroed buffer that the login call fills with device info. CompleteLogin reads
                // it, and the outer finally frees it on every path, including exceptions.
                IntPtr deviceInfo = NetSdkNative.AllocZeroed(8192);
                try
                {
                    int loginId = 0;
                    int error = 0;
                    int sdkCode = 0;
                    bool cancelledInQueue = false;
                    // When TryEnter refuses, no NetSdk call is made and Exit must not be called,
                    // so the method returns before the try whose finally calls Exit.
                    if (!NetSdkRuntime.TryEnter())
                    {
                        _log.Error("NetSdk: вход " + address + " невозможен, SDK не инициализирован или выгружается", null);
                        return LoginAttempt.Failed(address, DeviceErrorKind.Unknown, 0);
                    }
                    long loginMs;
                    try
                    {
                        // The timer starts before LoginLock is taken, so loginMs includes queue
                        // time; the cancellation log reports it as the wait for the login queue.
                        var callTimer = Stopwatch.StartNew();
                        lock (LoginLock)
                        {
                            // Checked after LoginLock is acquired, so a request cancelled while it
                            // queued behind other logins skips the DLL call entirely.
                            if (ct.IsCancellationRequested)
                            {
                                cancelledInQueue = true;
                            }
                            else
                            {
                                loginId = NetSdkNative.H264_DVR_Login(
                                    endpoint.Host, (ushort)endpoint.Port,
                                    endpoint.User ?? string.Empty, endpoint.Password ?? string.Empty,
                                    deviceInfo, out error, 0);
                                // Both zero and negative ids count as failure. The out error is
                                // preferred, and GetLastError is read only when it is 0, still
                                // inside LoginLock so another login cannot replace it.
                                if (loginId <= 0)
                                {
                                    sdkCode = error != 0 ? error : NetSdkNative.H264_DVR_GetLastError();
                                }
                            }
                        }
                        loginMs = callTimer.ElapsedMilliseconds;
                    }
                    finally
                    {
                        NetSdkRuntime.Exit();
                    }
                    // Handled after Exit so the runtime section is left before logging and
                    // returning.
                    if (cancelledInQueue)
                    {
                        _log.Info("NetSdk: вход " + address + " отменён за " + loginMs
                            + " мс ожидания очереди входов, DLL не вызывалась");
                        return LoginAttempt.CancelledInQueue(address);
                    }

                    if (loginId <= 0)
                    {
                        DeviceErrorKind kind = XmErrorMap.Map(sdkCode);
                        _log.Info("NetSdk: вход " + address + " не удался за " + loginMs + " мс, код SDK "
                            + sdkCode + " (" + kind + ")");
                        return LoginAttempt.Failed(address, kind, sdkCode);
                    }
                    // If reading device info throws after a successful native login, the id is
                    // logged out before the exception reaches the outer catch, so no login is left
                    // open without an owner.
                    try
                    {
                        return CompleteLogin(address, loginId, error, loginMs, deviceInfo);
                    }
                    catch (Exception)
                    {
                        CloseLogin(loginId, address);
                        throw;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(deviceInfo);
                }
            }
            catch (Exception ex)
            {
                _log.Error("NetSdk: вход " + address + ": исключение", ex);
                return LoginAttempt.Failed(address, DeviceErrorKind.Unknown, 0);
            }
        }

        /// <summary>
        /// Reads channel counts and text fields from fixed offsets in the info buffer and picks the
        /// channel count: the value at 288 when positive, otherwise the digital count at 324,
        /// clamped to 0..MaxChannels. For example, 0 and 8 give 8, while 100 gives 64. The value at
        /// 312 is only logged.
        /// </summary>
        private LoginAttempt CompleteLogin(string address, int loginId, int sdkCode, long loginMs, IntPtr info)
        {
            int channelNumber = Marshal.ReadInt32(info, 288);
            int extraChannels = Marshal.ReadInt32(info, 312);
            int digitalChannels = Marshal.ReadInt32(info, 324);
            // Text is read as ANSI with fixed maximum lengths: 64 bytes each for software version
            // and serial number, and 16 for model.
            string softwareVersion = NetSdkNative.ReadAnsiString(info, 0, 64);
            string serialNumber = NetSdkNative.ReadAnsiString(info, 336, 64);
            string model = NetSdkNative.ReadAnsiString(info, 424, 16);
            int channels = Math.Max(0, Math.Min(MaxChannels, channelNumber > 0 ? channelNumber : digitalChannels));
            // When the model is empty, the log shows only the serial number; otherwise it shows
            // "serial / model".
            _log.Info("NetSdk: вход " + address + " выполнен за " + loginMs + " мс, код SDK " + sdkCode
                + ", loginId=" + loginId + ", ПО " + softwareVersion
                + ", модель " + (model.Length == 0 ? serialNumber : serialNumber + " / " + model)
                + ", каналов " + channels + " (byChanNum=" + channelNumber + ", iDigChannel=" + digitalChannels
                + ", iExtraChannel=" + extraChannels + ")");
            return LoginAttempt.Succeeded(address, loginId, channels);
        }

        /// <summary>
        /// Makes a finished login the current one unless Dispose has already run. The disposed
        /// check and the field writes share the _sync lock, which TakeLogin in Dispose also takes,
        /// so a login cannot be published after Dispose has taken the old one.
        /// </summary>
        private bool Publish(LoginAttempt attempt)
        {
            lock (_sync)
            {
                if (Volatile.Read(ref _disposed) != 0) return false;
                _loginId = attempt.LoginId;
                _address = attempt.Address;
                _disconnectRaised = false;
                Volatile.Write(ref _channelCount, attempt.ChannelCount);
                // A failed Register does not undo the login: the id is kept and true is returned.
                // Only the log records that the id was already registered to another client.
                if (!NetSdkRuntime.Register(attempt.LoginId, this))
                {
                    _log.Error("NetSdk: вход " + attempt.Address + " получил loginId=" + attempt.LoginId
                        + ", уже занятый другим устройством: окна могут показывать чужую камеру", null);
                }
                return true;
            }
        }

        /// <summary>
        /// Atomically detaches the current login: it unregisters the id, zeroes _loginId and the
        /// channel count, and returns the old id and address so the caller can close it outside the
        /// lock. It returns 0 when not logged in; the address is returned even then.
        /// </summary>
        private int TakeLogin(out string address)
        {
            lock (_sync)
            {
                int loginId = _loginId;
                address = _address;
                if (loginId != 0)
                {
                    NetSdkRuntime.Unregister(loginId, this);
                    _loginId = 0;
                    Volatile.Write(ref _channelCount, 0);
                }
                return loginId;
            }
        }

        /// <summary>
        /// Logs out one id. When TryEnter refuses, it returns silently without calling the SDK.
        /// Exceptions are logged and not rethrown, because it runs in cleanup paths and
        /// fire-and-forget tasks.
        /// </summary>
        private void CloseLogin(int loginId, string address)
        {
            if (!NetSdkRuntime.TryEnter()) return;
            try
            {
                // A return of 1 is logged plainly; any other value is appended to the log line,
                // but the method does not fail.
                int result = NetSdkNative.H264_DVR_Logout(loginId);
                _log.Info("NetSdk: выход " + address + ", loginId=" + loginId
                    + (result == 1 ? string.Empty : ", H264_DVR_Logout вернула " + result));
            }
            catch (Exception ex)
            {
                _log.Error("NetSdk: выход " + address + ": исключение", ex);
            }
            finally
            {
                NetSdkRuntime.Exit();
            }
        }

        /// <summary>
        /// Marks the client disposed, detaches the login and closes it on the pool thread without
        /// waiting. It does not take _gate, so a login in progress finishes and is then closed by
        /// LoginAsync after Publish refuses.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            int loginId = TakeLogin(out string address);
            if (loginId == 0) return;
            _ = Task.Run(() => CloseLogin(loginId, address));
        }

        /// <summary>
        /// Called with the id of a dropped connection. It is ignored when the id is not the current
        /// login (a stale or replaced one) or when the drop has already been reported. The handler
        /// is copied under _sync and invoked outside it, so subscriber code never runs while
        /// holding the lock.
        /// </summary>
        internal void OnNativeDisconnected(int loginId)
        {
            EventHandler<DeviceDisconnectedEventArgs> handler;
            string address;
            lock (_sync)
            {
                if (_loginId != loginId || _disconnectRaised) return;
                _disconnectRaised = true;
                handler = Disconnected;
                address = _address;
            }
            // Exceptions from the log or from subscribers are caught and logged, so they never
            // propagate back to the caller of this method.
            try
            {
                _log.Info("NetSdk: обрыв связи " + address + ", loginId=" + loginId);
                if (handler != null) handler(this, new DeviceDisconnectedEventArgs());
            }
            catch (Exception ex)
            {
                _log.Error("NetSdk: обработчик обрыва связи " + address + " завершился ошибкой", ex);
            }
        }

        /// <summary>
        /// Reads the login id and channel count together under _sync. With no login or no channels
        /// it returns an empty list without touching the SDK; otherwise it probes channels
        /// 0..count-1 on a pool thread.
        /// </summary>
        public async Task<IReadOnlyList<ChannelProbe>> ProbeChannelsAsync(CancellationToken ct)
        {
            int loginId;
            int channelCount;
            string address;
            ct.ThrowIfCancellationRequested();
            lock (_sync)
            {
                loginId = _loginId;
                channelCount = Volatile.Read(ref _channelCount);
                address = _address;
            }
            if (loginId == 0 || channelCount <= 0)
            {
                return new List<ChannelProbe>();
            }
            return await Task.Run(() => ProbeNative(loginId, channelCount, address, ct)).ConfigureAwait(false);
        }

        /// <summary>
        /// Probes channels in order and counts the available ones. ct is checked before each
        /// channel, so cancellation throws out of the loop and no partial list is returned.
        /// </summary>
        private IReadOnlyList<ChannelProbe> ProbeNative(int loginId, int channelCount, string address, CancellationToken ct)
        {
            var probes = new List<ChannelProbe>(channelCount);
            int available = 0;
            for (int channel = 0; channel < channelCount; channel++)
            {
                ct.ThrowIfCancellationRequested();
                ChannelProbe probe = ProbeChannel(loginId, address, channel);
                // Null means TryEnter refused. Probing stops there, the partial list is returned,
                // and the log reports the interruption with the full channel count.
                if (probe == null) break;
                if (probe.Available) available++;
                probes.Add(probe);
            }
            _log.Info("NetSdk: проверка каналов " + address + ": работает " + available + " из " + probes.Count
                + (probes.Count < channelCount
                    ? " (проверка прервана: SDK выгружается, всего каналов " + channelCount + ")"
                    : string.Empty));
            return probes;
        }

        /// <summary>
        /// Checks whether a channel can stream by opening its sub stream with no window and closing
        /// it at once. It returns null only when TryEnter refuses. A failed open returns Available
        /// false with the SDK code; a failure to stop is only logged and still counts as available.
        /// </summary>
        private ChannelProbe ProbeChannel(int loginId, string address, int channel)
        {
            if (!NetSdkRuntime.TryEnter()) return null;
            try
            {
                IntPtr clientInfo = NetSdkNative.AllocZeroed(256);
                try
                {
                    // Sub stream and IntPtr.Zero for the window, so the probe opens a stream
                    // without attaching it to any window.
                    WriteClientInfo(clientInfo, channel, StreamKind.Sub, IntPtr.Zero);
                    int handle;
                    int error = 0;
                    lock (RealPlayLock)
                    {
                        handle = NetSdkNative.H264_DVR_RealPlay(loginId, clientInfo);
                        if (handle == 0) error = NetSdkNative.H264_DVR_GetLastError();
                    }
                    if (handle == 0)
                    {
                        return new ChannelProbe { Channel = channel, Available = false, SdkCode = error };
                    }
                    try { NetSdkNative.H264_DVR_StopRealPlay(handle, IntPtr.Zero); }
                    catch (Exception ex)
                    {
                        _log.Error("NetSdk: проверка канала " + (channel + 1) + " на " + address
                            + ": закрытие потока", ex);
                    }
                    return new ChannelProbe { Channel = channel, Available = true, SdkCode = 0 };
                }
                finally
                {
                    Marshal.FreeHGlobal(clientInfo);
                }
            }
            finally
            {
                NetSdkRuntime.Exit();
            }
        }

        /// <summary>
        /// Reads the login under _sync and opens the channel on a pool thread. The token is checked
        /// only before that and is not passed on, so an open that has started cannot be cancelled.
        /// </summary>
        public async Task<LiveOpenResult> OpenLiveAsync(int channel, StreamKind kind, IntPtr hwnd, CancellationToken ct)
        {
            int loginId;
            string address;
            ct.ThrowIfCancellationRequested();
            lock (_sync)
            {
                loginId = _loginId;
                address = _address;
            }
            if (loginId == 0)
            {
                return new LiveOpenResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            return await Task.Run(() => OpenLiveNative(loginId, address, channel, kind, hwnd)).ConfigureAwait(false);
        }

        /// <summary>
        /// Fills the first 24 bytes of a zeroed client-info block: the channel at 0, the stream
        /// kind as an int at 4, zeros at 8 and 12, and the window handle at 16.
        /// </summary>
        private static void WriteClientInfo(IntPtr clientInfo, int channel, StreamKind kind, IntPtr hwnd)
        {
            Marshal.WriteInt32(clientInfo, 0, channel);
            Marshal.WriteInt32(clientInfo, 4, (int)kind);
            Marshal.WriteInt32(clientInfo, 8, 0);
            Marshal.WriteInt32(clientInfo, 12, 0);
            Marshal.WriteIntPtr(clientInfo, 16, hwnd);
        }

        /// <summary>
        /// Opens a live stream into hwnd. A zero handle becomes the mapped SDK error. A nonzero
        /// handle is passed to a new XmLiveStream, and that object is what the caller receives.
        /// Exceptions are logged and returned as Unknown, with Exit still called in finally.
        /// </summary>
        private LiveOpenResult OpenLiveNative(int loginId, string address, int channel, StreamKind kind, IntPtr hwnd)
        {
            if (!NetSdkRuntime.TryEnter())
            {
                return new LiveOpenResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            try
            {
                IntPtr clientInfo = NetSdkNative.AllocZeroed(256);
                try
                {
                    WriteClientInfo(clientInfo, channel, kind, hwnd);
                    int handle;
                    int error = 0;
                    lock (RealPlayLock)
                    {
                        handle = NetSdkNative.H264_DVR_RealPlay(loginId, clientInfo);
                        if (handle == 0) error = NetSdkNative.H264_DVR_GetLastError();
                    }
                    if (handle == 0)
                    {
                        return new LiveOpenResult { Success = false, Error = XmErrorMap.Map(error), SdkCode = error };
                    }
                    return new LiveOpenResult { Success = true, Stream = new XmLiveStream(handle, channel, kind, address, _log), Error = DeviceErrorKind.None };
                }
                finally
                {
                    Marshal.FreeHGlobal(clientInfo);
                }
            }
            catch (Exception ex)
            {
                _log.Error("NetSdk: открытие канала " + (channel + 1) + " на " + address + ": исключение", ex);
                return new LiveOpenResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            finally
            {
                NetSdkRuntime.Exit();
            }
        }

        /// <summary>
        /// Year and month are checked here, before DateTime.DaysInMonth in the native step could
        /// throw for them. A missing login gives Unknown.
        /// </summary>
        public async Task<RecordDaysResult> GetRecordDaysAsync(int year, int month, CancellationToken ct)
        {
            if (year < 1 || year > 9999) throw new ArgumentOutOfRangeException(nameof(year));
            if (month < 1 || month > 12) throw new ArgumentOutOfRangeException(nameof(month));
            ct.ThrowIfCancellationRequested();
            int loginId;
            string address;
            lock (_sync)
            {
                loginId = _loginId;
                address = _address;
            }
            if (loginId == 0)
            {
                return new RecordDaysResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            return await Task.Run(() => GetRecordDaysNative(loginId, address, year, month, ct)).ConfigureAwait(false);
        }

        /// <summary>
        /// Queries which days of a month have recordings. A NoRecords error is not a failure: it
        /// returns Success with an empty day array. Other errors return their mapped kind. Buffers
        /// are freed and Exit is called in finally on every path.
        /// </summary>
        private RecordDaysResult GetRecordDaysNative(int loginId, string address, int year, int month, CancellationToken ct)
        {
            if (!NetSdkRuntime.TryEnter())
            {
                return new RecordDaysResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            IntPtr query = IntPtr.Zero;
            IntPtr result = IntPtr.Zero;
            try
            {
                query = NetSdkNative.AllocZeroed(256);
                result = NetSdkNative.AllocZeroed(256);
                Marshal.WriteInt32(query, 0, year);
                Marshal.WriteInt32(query, 4, month);
                Marshal.WriteInt32(query, 8, 0);
                bool ok;
                int error = 0;
                // The token is checked inside QueryLock, so a request that waited behind another
                // query can stop before calling the device. The resulting
                // OperationCanceledException passes the catch filter below and reaches the caller.
                lock (QueryLock)
                {
                    ct.ThrowIfCancellationRequested();
                    ok = NetSdkNative.H264_DVR_SearchCalendar(loginId, query, result, CalendarWaitMs);
                    if (!ok) error = NetSdkNative.H264_DVR_GetLastError();
                }
                if (!ok)
                {
                    DeviceErrorKind kind = XmErrorMap.Map(error);
                    if (kind != DeviceErrorKind.NoRecords)
                    {
                        return new RecordDaysResult { Success = false, Error = kind, SdkCode = error };
                    }
                    _log.Info("NetSdk: календарь " + address + " за " + month.ToString("00", CultureInfo.InvariantCulture)
                        + "." + year.ToString(CultureInfo.InvariantCulture) + ": записей нет (код SDK " + error + ")");
                    return new RecordDaysResult { Success = true, Days = new int[0], Error = DeviceErrorKind.None };
                }
                // Bit d-1 of the first int marks day d. For example, 0b101 gives days 1 and 3. The
                // loop stops at the month's length, so for February in a non-leap year bits 28 and
                // above are ignored.
                int packed = Marshal.ReadInt32(result, 0);
                var days = new List<int>();
                int daysInMonth = DateTime.DaysInMonth(year, month);
                for (int day = 1; day <= daysInMonth; day++)
                {
                    if ((packed & (1 << (day - 1))) != 0) days.Add(day);
                }
                return new RecordDaysResult { Success = true, Days = days, Error = DeviceErrorKind.None };
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                _log.Error("NetSdk: календарь " + address + " за " + month.ToString("00", CultureInfo.InvariantCulture)
                    + "." + year.ToString(CultureInfo.InvariantCulture) + ": исключение", ex);
                return new RecordDaysResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            finally
            {
                // Both buffers start as IntPtr.Zero, so an allocation failure partway through
                // frees only what was allocated.
                FreeIfAllocated(query);
                FreeIfAllocated(result);
                NetSdkRuntime.Exit();
            }
        }

        /// <summary>
        /// Reads the login and channel count under _sync; both are needed, because the query mask
        /// is built from the channel count. day.Date drops the time of day, so the search always
        /// covers a whole calendar day.
        /// </summary>
        public async Task<DayRecordsResult> GetDayRecordsAsync(DateTime day, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            int loginId;
            int channelCount;
            string address;
            lock (_sync)
            {
                loginId = _loginId;
                channelCount = ChannelCount;
                address = _address;
            }
            if (loginId == 0 || channelCount <= 0)
            {
                return new DayRecordsResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            return await Task.Run(() => GetDayRecordsNative(loginId, channelCount, address, day.Date, ct)).ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches the 24-hour record map of every channel for one day. As with the calendar,
        /// NoRecords gives Success with DayRecords.Empty(day). A count of 0 or below reads the SDK
        /// error under QueryLock.
        /// </summary>
        private DayRecordsResult GetDayRecordsNative(int loginId, int channelCount, string address, DateTime day, CancellationToken ct)
        {
            if (!NetSdkRuntime.TryEnter())
            {
                return new DayRecordsResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            IntPtr query = IntPtr.Zero;
            IntPtr result = IntPtr.Zero;
            try
            {
                query = NetSdkNative.AllocZeroed(512);
                // Result buffer that FindFileByTime fills with a count followed by 724-byte
                // entries, which ReadDayRecords walks.
                result = NetSdkNative.AllocZeroed(50436);
                WriteSearchByTime(query, channelCount, day);
                int count;
                int error = 0;
                lock (QueryLock)
                {
                    ct.ThrowIfCancellationRequested();
                    count = NetSdkNative.H264_DVR_FindFileByTime(loginId, query, result, DayRecordsWaitMs);
                    if (count <= 0) error = NetSdkNative.H264_DVR_GetLastError();
                }
                if (count <= 0)
                {
                    DeviceErrorKind kind = XmErrorMap.Map(error);
                    if (kind != DeviceErrorKind.NoRecords)
                    {
                        return new DayRecordsResult { Success = false, Error = kind, SdkCode = error };
                    }
                    _log.Info("NetSdk: карта записей " + address + " за " + day.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
                        + ": записей нет (код SDK " + error + ")");
                    return new DayRecordsResult { Success = true, Records = DayRecords.Empty(day), Error = DeviceErrorKind.None };
                }
                return new DayRecordsResult { Success = true, Records = ReadDayRecords(result, day), Error = DeviceErrorKind.None };
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                _log.Error("NetSdk: карта записей " + address + " за " + day.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
                    + ": исключение", ex);
                return new DayRecordsResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            finally
            {
                FreeIfAllocated(query);
                FreeIfAllocated(result);
                NetSdkRuntime.Exit();
            }
        }

        /// <summary>
        /// Builds the search request: a channel bitmask split into two 32-bit words (high word at
        /// 0, low at 4), then the start and end of the day as system times at 12 and 44. For 5
        /// channels, low is 31 and high is 0. For 40 channels, low is all ones and high is 255.
        /// </summary>
        private static void WriteSearchByTime(IntPtr query, int channelCount, DateTime day)
        {
            int channels = Math.Min(channelCount, MaxChannels);
            // 32 or more channels take the all-ones branch because in C# 1 << 32 on an int shifts
            // by 0 and gives 1, which would produce a mask of 0.
            int maskLow = channels >= 32 ? unchecked((int)0xFFFFFFFF) : (1 << channels) - 1;
            int maskHigh = channels <= 32 ? 0 : (channels >= 64 ? unchecked((int)0xFFFFFFFF) : (int)((1L << (channels - 32)) - 1));
            Marshal.WriteInt32(query, 0, maskHigh);
            Marshal.WriteInt32(query, 4, maskLow);
            Marshal.WriteInt32(query, 8, 0);
            NetSdkNative.WriteSystemTime(query, 12, day);
            // The end is 23:59:59 of the same day, one second before the next midnight, so the
            // next day is not included.
            NetSdkNative.WriteSystemTime(query, 44, day.AddDays(1).AddSeconds(-1));
            Marshal.WriteInt32(query, 76, 0);
            Marshal.WriteInt32(query, 80, 0);
            Marshal.WriteInt32(query, 84, 0);
        }

        /// <summary>
        /// The first int is the entry count, clamped to 0..MaxChannels. Each entry is a 4-byte
        /// channel number followed by a 720-byte map, hence the 724-byte stride. An entry whose
        /// channel lies outside 0..MaxChannels-1 is skipped, and a repeated channel number
        /// overwrites the earlier map.
        /// </summary>
        private static DayRecords ReadDayRecords(IntPtr result, DateTime day)
        {
            int channels = Math.Max(0, Math.Min(MaxChannels, Marshal.ReadInt32(result, 0)));
            var map = new Dictionary<int, RecordKind[]>();
            for (int i = 0; i < channels; i++)
            {
                IntPtr entry = result + 4 + i * 724;
                int channel = Marshal.ReadInt32(entry, 0);
                if (channel < 0 || channel >= MaxChannels) continue;
                byte[] map24h = new byte[720];
                Marshal.Copy(entry + 4, map24h, 0, map24h.Length);
                map[channel] = RecordMapDecoder.Decode(map24h);
            }
            return new DayRecords(day, map);
        }

        private static void FreeIfAllocated(IntPtr buffer)
        {
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
        }

        /// <summary>
        /// Drops the sub-second part and keeps the Kind. For example, 12:00:05.750 becomes
        /// 12:00:05. Playback and download times go through it before being written to the native
        /// request.
        /// </summary>
        private static DateTime TruncateToSecond(DateTime moment)
        {
            return new DateTime(moment.Ticks - (moment.Ticks % TimeSpan.TicksPerSecond), moment.Kind);
        }

        /// <summary>
        /// Fills a zeroed find-info block: the channel at 0, zero at 4, the start and end times at
        /// 8 and 32, the window at 88 and zero at 92. Download passes IntPtr.Zero for the window.
        /// </summary>
        private static void WriteFindInfo(IntPtr findInfo, int channel, DateTime from, DateTime to, IntPtr hwnd)
        {
            Marshal.WriteInt32(findInfo, 0, channel);
            Marshal.WriteInt32(findInfo, 4, 0);
            NetSdkNative.WriteTime(findInfo, 8, from);
            NetSdkNative.WriteTime(findInfo, 32, to);
            Marshal.WriteIntPtr(findInfo, 88, hwnd);
            Marshal.WriteInt32(findInfo, 92, 0);
        }

        /// <summary>
        /// Truncates both bounds to whole seconds, reads the login under _sync and opens playback
        /// on a pool thread. Cancellation is checked both here and again inside RealPlayLock before
        /// the native call.
        /// </summary>
        public async Task<PlaybackOpenResult> OpenPlaybackAsync(int channel, DateTime from, DateTime to, IntPtr hwnd, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            from = TruncateToSecond(from);
            to = TruncateToSecond(to);
            int loginId;
            string address;
            lock (_sync)
            {
                loginId = _loginId;
                address = _address;
            }
            if (loginId == 0)
            {
                return new PlaybackOpenResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            return await Task.Run(() => OpenPlaybackNative(loginId, address, channel, from, to, hwnd, ct)).ConfigureAwait(false);
        }

        /// <summary>
        /// Process-wide counter that gives each playback request its own user value. It is shared
        /// by all instances and wraps around after int.MaxValue.
        /// </summary>
        private static int _lastPlaybackUser;

        /// <summary>
        /// Opens time-based playback into hwnd. On success the find-info buffer passes to
        /// XmPlayback and is not freed here. On a zero handle the mapped SDK error is returned; on
        /// any other exception the playback is disposed and Unknown is returned.
        /// </summary>
        private PlaybackOpenResult OpenPlaybackNative(
            int loginId, string address, int channel, DateTime from, DateTime to, IntPtr hwnd, CancellationToken ct)
        {
            if (!NetSdkRuntime.TryEnter())
            {
                return new PlaybackOpenResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            IntPtr findInfo = IntPtr.Zero;
            XmPlayback playback = null;
            try
            {
                findInfo = NetSdkNative.AllocZeroed(512);
                WriteFindInfo(findInfo, channel, from, to, hwnd);
                // The same user value is passed as the user argument of both callbacks in the call
                // below.
                int user = Interlocked.Increment(ref _lastPlaybackUser);
                int handle;
                int error = 0;
                long callMs;
                lock (RealPlayLock)
                {
                    ct.ThrowIfCancellationRequested();
                    var callTimer = Stopwatch.StartNew();
                    // Unlike login, the timer starts inside the lock, so callMs measures only the
                    // native call and not the wait for RealPlayLock.
                    handle = NetSdkNative.H264_DVR_PlayBackByTime_V2(loginId, findInfo, NoPlaybackData, user, NoDownloadPos, user);
                    if (handle == 0) error = NetSdkNative.H264_DVR_GetLastError();
                    callMs = callTimer.ElapsedMilliseconds;
                }

                string description = "NetSdk: архив канал " + (channel + 1) + " " + address + " с "
                    + from.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                if (handle == 0)
                {
                    DeviceErrorKind errorKind = XmErrorMap.Map(error);
                    _log.Info(description + ": ошибка, код SDK " + error + " (" + errorKind
                        + "), вызов " + callMs + " мс, окно 0x"
                        + hwnd.ToInt32().ToString("X", CultureInfo.InvariantCulture)
                        + ", до " + to.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
                    return new PlaybackOpenResult { Success = false, Error = errorKind, SdkCode = error };
                }
                // After XmPlayback takes the buffer, zeroing findInfo stops the finally block from
                // freeing memory the playback now owns.
                playback = new XmPlayback(handle, channel, from, to, findInfo, address, _log);
                findInfo = IntPtr.Zero;
                _log.Info(description + ": handle=" + handle + ", вызов " + callMs + " мс");
                return new PlaybackOpenResult { Success = true, Playback = playback, Error = DeviceErrorKind.None };
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Covers an exception thrown after the playback was created, such as from the log
                // call, so the open handle is not left without an owner.
                if (playback != null) playback.Dispose();
                _log.Error("NetSdk: архив канал " + (channel + 1) + " " + address + ": исключение", ex);
                return new PlaybackOpenResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            finally
            {
                FreeIfAllocated(findInfo);
                NetSdkRuntime.Exit();
            }
        }

        /// <summary>
        /// Used only at the start of LoginAsync and again after it acquires the gate; the other
        /// public methods rely on the login id being 0 after Dispose.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(XmDeviceClient));
        }

        /// <summary>
        /// Process-wide counter that gives each download its own user value, which
        /// XmDownload.Register uses as its key.
        /// </summary>
        private static int _lastDownloadUser;

        /// <summary>
        /// Rejects a null sink, truncates both times to whole seconds, reads the login under _sync
        /// and starts the download on a pool thread.
        /// </summary>
        public async Task<DownloadOpenResult> StartDownloadAsync(int channel, DateTime from, DateTime to, IDownloadSink sink, CancellationToken ct)
        {
            if (sink == null) throw new ArgumentNullException(nameof(sink));
            ct.ThrowIfCancellationRequested();
            from = TruncateToSecond(from);
            to = TruncateToSecond(to);
            int loginId;
            string address;
            lock (_sync)
            {
                loginId = _loginId;
                address = _address;
            }
            if (loginId == 0)
            {
                return new DownloadOpenResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            return await Task.Run(() => StartDownloadNative(loginId, address, channel, from, to, sink, ct)).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts an archive download whose data arrives through the static XmDownload callbacks
        /// keyed by user. On success the XmDownload is attached to the handle and owns the
        /// find-info buffer. On failure, cancellation or an exception, it is unregistered in
        /// finally, so late callbacks for that user find no registration.
        /// </summary>
        private DownloadOpenResult StartDownloadNative(int loginId, string address, int channel, DateTime from, DateTime to, IDownloadSink sink, CancellationToken ct)
        {
            if (!NetSdkRuntime.TryEnter())
            {
                return new DownloadOpenResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            IntPtr findInfo = IntPtr.Zero;
            XmDownload registered = null;
            XmDownload attached = null;
            try
            {
                findInfo = NetSdkNative.AllocZeroed(512);
                WriteFindInfo(findInfo, channel, from, to, IntPtr.Zero);
                int user = Interlocked.Increment(ref _lastDownloadUser);
                // Сначала регистрация по user, потом вызов: первый блок файла и статус завершения могут прийти до
                // ответа вызова, а регистрация после ответа их теряет.
                var download = new XmDownload(user, sink, channel, from, to, address, _log);
                registered = download;
                download.Register();
                int handle;
                int error = 0;
                long callMs;
                lock (RealPlayLock)
                {
                    ct.ThrowIfCancellationRequested();
                    var callTimer = Stopwatch.StartNew();
                    handle = NetSdkNative.H264_DVR_GetFileByTime(loginId, findInfo, null, true,
                        XmDownload.PosCallback, user, XmDownload.DataCallback);
                    if (handle == 0) error = NetSdkNative.H264_DVR_GetLastError();
                    callMs = callTimer.ElapsedMilliseconds;
                }

                string description = "NetSdk: выгрузка канал " + (channel + 1) + " " + address
                    + " с " + from.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                    + " до " + to.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                if (handle == 0)
                {
                    DeviceErrorKind errorKind = XmErrorMap.Map(error);
                    _log.Info(description + ": ошибка, код SDK " + error + " (" + errorKind + "), вызов " + callMs + " мс");
                    return new DownloadOpenResult { Success = false, Error = errorKind, SdkCode = error };
                }
                // Attach hands over both the handle and the buffer; zeroing findInfo stops the
                // finally block from freeing memory now owned by the download.
                download.Attach(handle, findInfo);
                findInfo = IntPtr.Zero;
                attached = download;
                _log.Info(description + ": handle=" + handle + ", вызов " + callMs + " мс");
                return new DownloadOpenResult { Success = true, Download = attached, Error = DeviceErrorKind.None };
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Only an attached download is disposed here. One that was registered but not
                // attached is handled by the Unregister in finally.
                if (attached != null) attached.Dispose();
                _log.Error("NetSdk: выгрузка канал " + (channel + 1) + " " + address + ": исключение", ex);
                return new DownloadOpenResult { Success = false, Error = DeviceErrorKind.Unknown };
            }
            finally
            {
                // Skipped once attached, because from then on the returned download, or its
                // Dispose in the catch above, is responsible for it.
                if (attached == null && registered != null) registered.Unregister();
                FreeIfAllocated(findInfo);
                NetSdkRuntime.Exit();
            }
        }
    }
}
