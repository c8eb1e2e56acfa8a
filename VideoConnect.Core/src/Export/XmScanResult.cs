/*
 * Immutable result of scanning a stream: the frames found, an error kind, the first and last
 * times, counts and rates, the codec and a head string, all set once in the constructor.
 */
using System;
using System.Collections.Generic;
namespace VideoConnect.Core.Export
{
    public sealed class XmScanResult
    {
        public XmScanResult(IReadOnlyList<XmFrame> frames, XmScanError error, DateTime? first, DateTime? last, int keyFrames, double frameRate, int headerFps, int codec, string headHex)
        {
            Frames = frames;
            Error = error;
            First = first;
            Last = last;
            KeyFrames = keyFrames;
            FrameRate = frameRate;
            HeaderFps = headerFps;
            Codec = codec;
            HeadHex = headHex;
        }

        public IReadOnlyList<XmFrame> Frames { get; }

        public XmScanError Error { get; }

        public DateTime? First { get; }

        public DateTime? Last { get; }

        public int KeyFrames { get; }

        public double FrameRate { get; }

        public int HeaderFps { get; }

        public int Codec { get; }

        public string HeadHex { get; }
    }
}
