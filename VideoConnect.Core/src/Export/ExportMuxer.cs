/*
 * Turns a raw recording into an MP4. Build rewinds the raw stream and scans it between start and
 * end. A clean scan passes its frames, frame rate and first timestamp, together with the same raw
 * stream, to the MP4 writer. The result holds either that success or the scan error, plus the
 * scan's statistics.
 */
using System;
using System.IO;

namespace VideoConnect.Core.Export
{
    public sealed class ExportMuxResult
    {
        public ExportMuxResult(bool success, XmScanError error, DateTime? first, DateTime? last,
            int keyFrames, double frameRate, int headerFps, int codec, Mp4Info info, string headHex)
        {
            Success = success;
            Error = error;
            First = first;
            Last = last;
            KeyFrames = keyFrames;
            FrameRate = frameRate;
            HeaderFps = headerFps;
            Codec = codec;
            Info = info;
            HeadHex = headHex;
        }

        public bool Success { get; }
        public XmScanError Error { get; }
        public DateTime? First { get; }
        public DateTime? Last { get; }
        public int KeyFrames { get; }
        public double FrameRate { get; }
        public int HeaderFps { get; }
        public int Codec { get; }
        public Mp4Info Info { get; }
        public string HeadHex { get; }
    }

    public static class ExportMuxer
    {
        public static ExportMuxResult Build(Stream raw, Stream mp4, DateTime start, DateTime end)
        {
            if (raw == null) throw new ArgumentNullException("raw");
            if (mp4 == null) throw new ArgumentNullException("mp4");
            // Seeking is required because the stream is rewound before the scan and then handed to
            // the writer.
            if (!raw.CanSeek)
            {
                throw new ArgumentException("Для сборки MP4 нужен поток с поиском", "raw");
            }

            raw.Position = 0;
            var scan = XmStreamReader.Scan(raw, start, end);
            if (scan.Error != XmScanError.None)
            {
                // Nothing is written to mp4 here; the codec and head hex are still returned.
                return new ExportMuxResult(false, scan.Error, null, null, 0, 0, 0,
                    scan.Codec, null, scan.HeadHex);
            }

            var info = Mp4Writer.Write(raw, scan.Frames, scan.FrameRate, scan.First.Value, mp4);
            return new ExportMuxResult(true, XmScanError.None, scan.First, scan.Last,
                scan.KeyFrames, scan.FrameRate, scan.HeaderFps, scan.Codec, info, scan.HeadHex);
        }
    }
}
