using System;

namespace VideoConnect.Core.Export
{
    /// <summary>Что записано в файл MP4.</summary>
    public sealed class Mp4Info
    {
        public Mp4Info(int samples, int syncSamples, int width, int height, double frameRate,
            TimeSpan duration, long bytes)
        {
            Samples = samples;
            SyncSamples = syncSamples;
            Width = width;
            Height = height;
            FrameRate = frameRate;
            Duration = duration;
            Bytes = bytes;
        }

        /// <summary>Frames written.</summary>
        public int Samples { get; }

        /// <summary>Frames a player can start decoding from.</summary>
        public int SyncSamples { get; }

        public int Width { get; }

        public int Height { get; }

        public double FrameRate { get; }

        public TimeSpan Duration { get; }

        /// <summary>Length of the whole file.</summary>
        public long Bytes { get; }
    }
}
