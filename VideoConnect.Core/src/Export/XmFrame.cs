/*
 * Immutable description of one frame: where its data lies in the stream by offset and length, its
 * kind, its time, and its picture size, frame rate and codec.
 */
using System;

namespace VideoConnect.Core.Export
{
    public sealed class XmFrame
    {
        public XmFrame(XmFrameKind kind, long dataOffset, int dataLength, DateTime time, int width, int height, int fps, int codec)
        {
            Kind = kind;
            DataOffset = dataOffset;
            DataLength = dataLength;
            Time = time;
            Width = width;
            Height = height;
            Fps = fps;
            Codec = codec;
        }

        public XmFrameKind Kind { get; }

        public long DataOffset { get; }

        public int DataLength { get; }

        public DateTime Time { get; }

        public int Width { get; }

        public int Height { get; }

        public int Fps { get; }

        public int Codec { get; }
    }
}
