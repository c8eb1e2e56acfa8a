using System;
using System.Threading;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Logging;

namespace VideoConnect.XmSdk
{
    /// <summary>
    /// Живой поток канала, открытый H264_DVR_RealPlay; Dispose его останавливает.
    /// </summary>
    internal sealed class XmLiveStream : ILiveStream
    {
        private readonly int _handle;
        private readonly string _address;
        private readonly ILog _log;
        private int _disposed;

        public XmLiveStream(int handle, int channel, StreamKind kind, string address, ILog log)
        {
            _handle = handle;
            Channel = channel;
            Kind = kind;
            _address = address;
            _log = log;
        }

        public int Channel { get; }

        public StreamKind Kind { get; }

        /// <summary>
        /// Stops the stream once. When the SDK is already stopped, its streams are gone with it
        /// and nothing is called.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            string description = "NetSdk: канал " + (Channel + 1) + " " + _address;
            NetSdkRuntime.Stop(() =>
            {
                if (!NetSdkNative.H264_DVR_StopRealPlay(_handle, IntPtr.Zero))
                {
                    _log.Info(description + ": H264_DVR_StopRealPlay не удалась, код SDK " + NetSdkNative.H264_DVR_GetLastError());
                }
            }, _log, description);
        }
    }
}
