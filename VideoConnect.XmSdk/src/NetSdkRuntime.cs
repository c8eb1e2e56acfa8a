using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using VideoConnect.Core.Logging;

namespace VideoConnect.XmSdk
{
    /// <summary>
    /// Жизненный цикл библиотеки NetSdk: запуск при старте программы, остановка при выходе,
    /// учёт идущих вызовов и рассылка обрывов связи клиентам по loginId.
    /// </summary>
    public static class NetSdkRuntime
    {
        /// <summary>
        /// Kept in a static field so the collector never frees the delegate the SDK calls.
        /// </summary>
        private static readonly NetSdkNative.DisconnectCallback DisconnectHandler = OnDisconnect;

        /// <summary>
        /// Guards every field below.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly Dictionary<int, XmDeviceClient> Logins = new Dictionary<int, XmDeviceClient>();
        private static bool _initialized;
        private static bool _stopping;
        private static int _active;
        private static ILog _log;

        /// <summary>
        /// Starts the SDK; a call while it already runs returns true at once.
        /// False when the library is missing or refuses to start, so no device can be reached.
        /// </summary>
        public static bool Init(ILog log)
        {
            if (log == null) throw new ArgumentNullException(nameof(log));
            lock (Sync)
            {
                if (_initialized) return true;
                _log = log;
                bool ok;
                try
                {
                    ok = NetSdkNative.H264_DVR_Init(DisconnectHandler, IntPtr.Zero);
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException)
                {
                    log.Error("NetSdk: библиотека SDK не загружена", ex);
                    return false;
                }
                if (!ok)
                {
                    log.Error("NetSdk: H264_DVR_Init не удалась, код SDK " + NetSdkNative.H264_DVR_GetLastError());
                    return false;
                }
                _initialized = true;
                log.Info("NetSdk: SDK запущен");
                return true;
            }
        }

        /// <summary>
        /// Refuses new calls, waits for the calls in flight to leave and stops the SDK. Does nothing
        /// when the SDK was never started. The SDK is stopped outside the lock, so a download
        /// callback it waits for can still reach the runtime.
        /// </summary>
        public static void Shutdown()
        {
            ILog log;
            lock (Sync)
            {
                if (!_initialized || _stopping) return;
                _stopping = true;
                while (_active > 0) Monitor.Wait(Sync);
                Logins.Clear();
                log = _log;
            }
            try
            {
                NetSdkNative.H264_DVR_Cleanup();
                log.Info("NetSdk: SDK остановлен");
            }
            catch (Exception ex)
            {
                log.Error("NetSdk: остановка SDK: исключение", ex);
            }
            finally
            {
                lock (Sync)
                {
                    _initialized = false;
                    _stopping = false;
                }
            }
        }

        /// <summary>
        /// Admits one native call. False when the SDK is not started or is stopping; every true
        /// must be paired with Exit.
        /// </summary>
        internal static bool TryEnter()
        {
            lock (Sync)
            {
                if (!_initialized || _stopping) return false;
                _active++;
                return true;
            }
        }

        internal static void Exit()
        {
            lock (Sync)
            {
                _active--;
                if (_active == 0) Monitor.PulseAll(Sync);
            }
        }

        /// <summary>
        /// Runs a call that stops a stream, playback or download. Skipped when the SDK is not
        /// running, since its handles are gone with it; an exception is logged, not thrown.
        /// </summary>
        internal static void Stop(Action stop, ILog log, string description)
        {
            if (!TryEnter()) return;
            try
            {
                stop();
            }
            catch (Exception ex)
            {
                log.Error(description + ": остановка: исключение", ex);
            }
            finally
            {
                Exit();
            }
        }

        /// <summary>
        /// Routes the disconnects of loginId to client. False when another client already holds
        /// the id; the earlier client keeps it.
        /// </summary>
        internal static bool Register(int loginId, XmDeviceClient client)
        {
            lock (Sync)
            {
                XmDeviceClient holder;
                if (Logins.TryGetValue(loginId, out holder)) return holder == client;
                Logins.Add(loginId, client);
                return true;
            }
        }

        /// <summary>
        /// Removes the id only while it still belongs to client.
        /// </summary>
        internal static void Unregister(int loginId, XmDeviceClient client)
        {
            lock (Sync)
            {
                XmDeviceClient holder;
                if (Logins.TryGetValue(loginId, out holder) && holder == client) Logins.Remove(loginId);
            }
        }

        /// <summary>
        /// Called on an SDK thread. The client is looked up under the lock and told outside it, so
        /// its handlers may call back into the runtime. Nothing may escape into native code.
        /// </summary>
        internal static void OnDisconnect(int loginId, IntPtr address, int port, IntPtr user)
        {
            XmDeviceClient client;
            ILog log;
            lock (Sync)
            {
                Logins.TryGetValue(loginId, out client);
                log = _log;
            }
            try
            {
                if (client != null)
                {
                    client.OnNativeDisconnected(loginId);
                }
                else if (log != null)
                {
                    log.Info("NetSdk: обрыв связи " + Marshal.PtrToStringAnsi(address) + ":" + port
                        + ", loginId=" + loginId + " не принадлежит ни одному устройству");
                }
            }
            catch (Exception ex)
            {
                if (log != null) log.Error("NetSdk: обрыв связи loginId=" + loginId + ": исключение", ex);
            }
        }
    }
}
