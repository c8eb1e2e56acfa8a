/*
 * Wraps one playback handle and the findInfo buffer it reads. SetPaused and SetSpeed both go
 * through Control, which sends a control action only while the playback is not disposed and
 * NetSdkRuntime admits the call. Dispose sets the shared _disposed flag, so later control calls
 * return false, then stops the playback through NetSdkRuntime.Stop and frees the buffer.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Logging;

namespace VideoConnect.XmSdk
{
    /// <summary>
    /// Воспроизведение архива канала, открытое H264_DVR_PlayBackByTime_V2. Владеет буфером
    /// условий поиска, который SDK читает, пока воспроизведение идёт.
    /// </summary>
    internal sealed class XmPlayback : IPlayback
    {
        private readonly int _handle;
        private readonly DateTime _from;
        private readonly DateTime _to;
        private readonly string _address;
        private readonly ILog _log;
        private IntPtr _findInfo;
        /// <summary>
        /// 0 while live, 1 after Dispose; Control reads it and Dispose swaps it.
        /// </summary>
        private int _disposed;

        public XmPlayback(int handle, int channel, DateTime from, DateTime to, IntPtr findInfo, string address, ILog log)
        {
            _handle = handle;
            Channel = channel;
            _from = from;
            _to = to;
            _findInfo = findInfo;
            _address = address;
            _log = log;
        }

        public int Channel { get; }

        public bool SetPaused(bool paused)
        {
            return Control(paused ? NetSdkNative.PlayBackPause : NetSdkNative.PlayBackContinue, 0,
                paused ? "пауза" : "продолжение");
        }

        public bool SetSpeed(PlaybackSpeed speed)
        {
            // Half is step -1 and Normal step 0, so each step up doubles the speed.
            return Control(NetSdkNative.PlayBackSetSpeed, (int)speed - (int)PlaybackSpeed.Normal, "скорость " + speed);
        }

        private bool Control(int action, int value, string what)
        {
            // The disposed check comes first, so a disposed playback never calls TryEnter; a false
            // return here skips the try block and needs no Exit.
            if (Volatile.Read(ref _disposed) != 0 || !NetSdkRuntime.TryEnter()) return false;
            try
            {
                if (NetSdkNative.H264_DVR_PlayBackControl(_handle, action, value)) return true;
                // The error code is read while the call is still admitted, so Shutdown cannot stop
                // the SDK in between.
                _log.Info(Description() + ": " + what + " не принята, код SDK " + NetSdkNative.H264_DVR_GetLastError());
                return false;
            }
            catch (Exception ex)
            {
                _log.Error(Description() + ": " + what + ": исключение", ex);
                return false;
            }
            finally
            {
                // Pairs with TryEnter; Shutdown waits until every admitted call has left.
                NetSdkRuntime.Exit();
            }
        }

        /// <summary>
        /// Stops playback once and then frees findInfo, which the SDK no longer reads. When the SDK
        /// is already stopped, only the buffer is freed.
        /// </summary>
        public void Dispose()
        {
            // The exchange lets only the first of concurrent Dispose calls go on.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            NetSdkRuntime.Stop(() => NetSdkNative.H264_DVR_StopPlayBack(_handle), _log, Description());
            // Freed only after Stop has returned, and also when Stop skipped the call because the
            // SDK was not running.
            Marshal.FreeHGlobal(_findInfo);
            _findInfo = IntPtr.Zero;
        }

        private string Description()
        {
            // The channel is shown one-based: channel 0 reads as 1.
            return "NetSdk: архив канал " + (Channel + 1) + " " + _address + " " + _from.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                + "-" + _to.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ", handle=" + _handle;
        }
    }
}
