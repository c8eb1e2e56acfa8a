using System;
using System.IO;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Devices;

namespace VideoConnect.Core.Export
{
    /// <summary>
    /// Пишет скачиваемые данные в файл и считает их: байты, время последних данных и время
    /// последнего ключевого кадра. Данные приходят из потоков SDK, поэтому всё под замком.
    /// </summary>
    internal sealed class DownloadFileSink : IDownloadSink
    {
        private readonly object _sync = new object();
        private readonly Stream _stream;
        private readonly IClock _clock;
        private readonly XmKeyTimeTracker _keys;
        private long _bytes;
        private DateTime? _lastDataAt;
        private Exception _error;
        private bool _closed;

        /// <summary>The sink owns the stream and disposes it in Close.</summary>
        public DownloadFileSink(Stream stream, IClock clock, XmKeyTimeTracker keys)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _keys = keys ?? throw new ArgumentNullException(nameof(keys));
        }

        /// <summary>Bytes written to the stream.</summary>
        public long Bytes
        {
            get { lock (_sync) { return _bytes; } }
        }

        /// <summary>When data last came, or null before the first data.</summary>
        public DateTime? LastDataAt
        {
            get { lock (_sync) { return _lastDataAt; } }
        }

        /// <summary>The latest key-frame time seen in the data within the requested span.</summary>
        public DateTime? LastKeyTime
        {
            get { lock (_sync) { return _keys.LastKeyTime; } }
        }

        /// <summary>The first write or close error, or null.</summary>
        public Exception Error
        {
            get { lock (_sync) { return _error; } }
        }

        public void OnData(byte[] buffer, int count)
        {
            lock (_sync)
            {
                // After a write error or the close nothing more is written, so Bytes stays the
                // count of bytes that really reached the stream.
                if (_closed || _error != null || count <= 0)
                {
                    return;
                }
                try
                {
                    _stream.Write(buffer, 0, count);
                }
                catch (Exception ex)
                {
                    _error = ex;
                    return;
                }
                _bytes += count;
                _lastDataAt = _clock.Now;
                _keys.Feed(buffer, count);
            }
        }

        public void OnEnd()
        {
            // The end is read from IRecordDownload.EndReported; the file needs nothing here.
        }

        /// <summary>Closes the stream once; later data is dropped.</summary>
        public void Close()
        {
            lock (_sync)
            {
                if (_closed)
                {
                    return;
                }
                _closed = true;
                try
                {
                    _stream.Dispose();
                }
                catch (Exception ex)
                {
                    // A failed flush on close loses data, so it counts as a write error.
                    if (_error == null)
                    {
                        _error = ex;
                    }
                }
            }
        }
    }
}
