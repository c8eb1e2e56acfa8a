/*
 * Immutable byte range of a record, as offset and length, with its start and end times, all set
 * once in the constructor.
 */
using System;

namespace VideoConnect.Core.Export
{
    public sealed class RecordPiece
    {
        public RecordPiece(long offset, long length, DateTime start, DateTime end)
        {
            Offset = offset;
            Length = length;
            Start = start;
            End = end;
        }

        public long Offset { get; }

        public long Length { get; }

        public DateTime Start { get; }

        public DateTime End { get; }
    }
}
