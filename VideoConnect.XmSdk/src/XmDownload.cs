using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Logging;

namespace VideoConnect.XmSdk
{
    /// <summary>
    /// Скачивание записи, открытое H264_DVR_GetFileByTime. SDK отдаёт данные и конец через
    /// статические обратные вызовы, а они находят скачивание по значению user.
    /// </summary>
    internal sealed class XmDownload : IRecordDownload
    {
        /// <summary>
        /// Static, so the collector never frees the delegates the SDK holds.
        /// </summary>
        internal static readonly NetSdkNative.DownloadPosCallback PosCallback = OnPos;

        internal static readonly NetSdkNative.DownloadDataCallback DataCallback = OnData;

        /// <summary>
        /// Downloads by user value; guarded by itself.
        /// </summary>
        private static readonly Dictionary<int, XmDownload> Registered = new Dictionary<int, XmDownload>();

        private readonly int _user;
        private readonly IDownloadSink _sink;
        private readonly int _channel;
        private readonly DateTime _from;
        private readonly DateTime _to;
        private readonly string _address;
        private readonly ILog _log;
        private int _handle;
        private IntPtr _findInfo;
        private volatile bool _endReported;
        private int _disposed;

        public XmDownload(int user, IDownloadSink sink, int channel, DateTime from, DateTime to, string address, ILog log)
        {
            _user = user;
            _sink = sink;
            _channel = channel;
            _from = from;
            _to = to;
            _address = address;
            _log = log;
        }

        public bool EndReported => _endReported;

        /// <summary>
        /// Makes the callbacks for user reach this download. A later download with the same user
        /// value replaces it.
        /// </summary>
        internal void Register()
        {
            lock (Registered)
            {
                Registered[_user] = this;
            }
        }

        /// <summary>
        /// Stops the callbacks for user reaching this download; another download under the same
        /// value keeps its registration.
        /// </summary>
        internal void Unregister()
        {
            lock (Registered)
            {
                XmDownload holder;
                if (Registered.TryGetValue(_user, out holder) && holder == this) Registered.Remove(_user);
            }
        }

        /// <summary>
        /// Takes the SDK handle and the findInfo buffer, which this download frees on Dispose.
        /// </summary>
        internal void Attach(int handle, IntPtr findInfo)
        {
            _handle = handle;
            _findInfo = findInfo;
        }

        /// <summary>
        /// The SDK's percent for the download; -1 once disposed or when the SDK is stopped.
        /// </summary>
        public Task<int> GetProgressAsync()
        {
            return Task.Run(() =>
            {
                if (Volatile.Read(ref _disposed) != 0 || !NetSdkRuntime.TryEnter()) return -1;
                try
                {
                    return NetSdkNative.H264_DVR_GetDownloadPos(_handle);
                }
                finally
                {
                    NetSdkRuntime.Exit();
                }
            });
        }

        /// <summary>
        /// Stops the download once, then unregisters it so late callbacks no longer reach the sink,
        /// and frees findInfo.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            NetSdkRuntime.Stop(() => NetSdkNative.H264_DVR_StopGetFile(_handle), _log, Description());
            Unregister();
            if (_findInfo != IntPtr.Zero) Marshal.FreeHGlobal(_findInfo);
            _findInfo = IntPtr.Zero;
        }

        private static XmDownload Find(int user)
        {
            lock (Registered)
            {
                XmDownload download;
                Registered.TryGetValue(user, out download);
                return download;
            }
        }

        /// <summary>
        /// A downLoadSize of -1 is the end: it is marked and handed to the sink once. Runs on an
        /// SDK thread, so nothing may escape into native code.
        /// </summary>
        private static void OnPos(int downloadHandle, int totalSize, int downLoadSize, int user)
        {
            XmDownload download = Find(user);
            if (download == null || downLoadSize != -1 || download._endReported) return;
            download._endReported = true;
            try
            {
                download._sink.OnEnd();
            }
            catch (Exception ex)
            {
                download._log.Error(download.Description() + ": приём конца: исключение", ex);
            }
        }

        /// <summary>
        /// Copies the SDK's bytes into a managed buffer for the sink. Returns 1, the SDK's sign
        /// that the bytes were taken.
        /// </summary>
        private static int OnData(int downloadHandle, int dataType, IntPtr buffer, int bufferSize, int user)
        {
            XmDownload download = Find(user);
            if (download == null || bufferSize <= 0) return 1;
            try
            {
                var bytes = new byte[bufferSize];
                Marshal.Copy(buffer, bytes, 0, bufferSize);
                download._sink.OnData(bytes, bufferSize);
            }
            catch (Exception ex)
            {
                download._log.Error(download.Description() + ": приём данных: исключение", ex);
            }
            return 1;
        }

        private string Description()
        {
            return "NetSdk: выгрузка канал " + (_channel + 1) + " " + _address
                + " с " + _from.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                + " до " + _to.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
