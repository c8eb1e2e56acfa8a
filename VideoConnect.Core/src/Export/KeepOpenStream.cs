/*
 * Passes every read, write, seek, length change and flush straight to a wrapped stream, except
 * that disposing the wrapper only flushes the inner stream instead of closing it, so the inner
 * stream stays usable after the wrapper is closed.
 */
using System;
using System.IO;

namespace VideoConnect.Core.Export
{
    /// <summary>
    /// Поток-обёртка, которая при закрытии только сбрасывает данные: сам поток остаётся открытым
    /// у того, кто его создал.
    /// </summary>
    internal class KeepOpenStream : Stream
    {
        private readonly Stream _inner;

        public KeepOpenStream(Stream inner)
        {
            // A null inner stream is refused here, so every member below can call it without a
            // check.
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public override bool CanRead { get { return _inner.CanRead; } }

        public override bool CanSeek { get { return _inner.CanSeek; } }

        public override bool CanWrite { get { return _inner.CanWrite; } }

        public override long Length { get { return _inner.Length; } }

        public override long Position
        {
            get { return _inner.Position; }
            // The wrapper keeps no position of its own, so anyone else using the inner stream sees
            // the same offset.
            set { _inner.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _inner.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _inner.Write(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _inner.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _inner.SetLength(value);
        }

        public override void Flush()
        {
            _inner.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            // Closing the wrapper pushes the written data on but leaves the stream to its owner.
            if (disposing)
            {
                _inner.Flush();
            }
            // The base dispose does not touch the inner stream, which stays open.
            base.Dispose(disposing);
        }
    }
}
