/*
 * Scans streamed bytes for key-frame headers and keeps the latest key time that lies within one
 * minute of the requested range and moves forward. Feed copies each chunk into a fixed buffer
 * after the bytes carried over, and Scan checks every position. The last up to 15 bytes are then
 * moved to the buffer start, so a header split across chunks can still be found.
 */
using System;
using VideoConnect.Core.Archive;

namespace VideoConnect.Core.Export
{
    internal sealed class XmKeyTimeTracker
    {
        private static readonly TimeSpan Margin = TimeSpan.FromMinutes(1);
        private readonly DateTime _earliest;
        private readonly DateTime _latest;
        private readonly byte[] _buffer = new byte[XmStreamReader.KeyHeaderLength + 65535];
        private int _carry;

        public XmKeyTimeTracker(DateTime from, DateTime to)
        {
            _earliest = from - Margin;
            _latest = to + Margin;
        }

        public DateTime? LastKeyTime { get; private set; }

        public void Feed(byte[] chunk, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                // A chunk larger than the free space is taken in several passes, each one scanned
                // before the next copy.
                int take = Math.Min(count - offset, _buffer.Length - _carry);
                Buffer.BlockCopy(chunk, offset, _buffer, _carry, take);
                offset += take;
                Scan(_carry + take);
            }
        }

        private void Scan(int length)
        {
            int limit = length - XmStreamReader.KeyHeaderLength;
            for (int at = 0; at <= limit; at++)
            {
                // A cheap check of one byte skips most positions before the full header parse.
                if (_buffer[at + 3] != 0xFC)
                {
                    continue;
                }
                DateTime time;
                if (!XmStreamReader.TryReadKeyTime(_buffer, at, out time))
                {
                    continue;
                }
                if (time < _earliest || time > _latest)
                {
                    continue;
                }
                // Equal or earlier times are ignored, so LastKeyTime only increases.
                if (LastKeyTime.HasValue && time <= LastKeyTime.Value)
                {
                    continue;
                }
                LastKeyTime = time;
            }
            _carry = Math.Min(length, 15);
            Buffer.BlockCopy(_buffer, length - _carry, _buffer, 0, _carry);
        }
    }
}
