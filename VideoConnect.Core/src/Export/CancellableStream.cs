using System.IO;
using System.Threading;

namespace VideoConnect.Core.Export
{
    /// <summary>
    /// Поток, который перед каждым чтением и записью проверяет отмену, так что долгая сборка
    /// прерывается посреди файла. Сам поток остаётся у того, кто его создал.
    /// </summary>
    internal sealed class CancellableStream : KeepOpenStream
    {
        private readonly CancellationToken _token;

        public CancellableStream(Stream inner, CancellationToken token)
            : base(inner)
        {
            _token = token;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            _token.ThrowIfCancellationRequested();
            return base.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _token.ThrowIfCancellationRequested();
            base.Write(buffer, offset, count);
        }
    }
}
