using System;
using System.Collections.Generic;
using System.IO;

namespace VideoConnect.Core.Export.Period
{
    /// <summary>
    /// Результат сборки дня: итог записи MP4 и момент перелома формата.
    /// </summary>
    public sealed class DayMuxResult
    {
        public DayMuxResult(ExportMuxResult mux, DateTime? cutAt)
        {
            Mux = mux;
            CutAt = cutAt;
        }

        /// <summary>Итог сборки MP4.</summary>
        public ExportMuxResult Mux { get; private set; }

        /// <summary>
        /// Момент перелома формата — начала ключевой цепочки под новым кодеком
        /// или размером кадра. null — день не рвется.
        /// </summary>
        public DateTime? CutAt { get; private set; }
    }

    /// <summary>
    /// Builds one day's MP4 from its pieces, stopping at a format break, which is reported in
    /// CutAt.
    /// </summary>
    public static class DayMuxer
    {
        /// <summary>
        /// День целиком или отрезок из середины: разбирает куски записанного дня
        /// и пишет кадры интервала в mp4.
        /// </summary>
        public static DayMuxResult Build(Stream raw, IReadOnlyList<RecordPiece> pieces, Stream mp4, DateTime start, DateTime end)
        {
            if (raw == null) throw new ArgumentNullException("raw");
            if (pieces == null) throw new ArgumentNullException("pieces");
            if (mp4 == null) throw new ArgumentNullException("mp4");
            // ScanPieces seeks to each piece, and frame offsets refer to positions in raw.
            if (!raw.CanSeek) throw new ArgumentException("Для сборки MP4 нужен поток с поиском", "raw");

            var scan = XmStreamReader.ScanPieces(raw, pieces, start, end);
            var result = scan.Scan;
            // CutAt is passed on even on failure, so callers still see where the format broke.
            if (result.Error != XmScanError.None)
            {
                return new DayMuxResult(new ExportMuxResult(
                    false, result.Error, null, null, 0, 0, 0, result.Codec, null, result.HeadHex), scan.CutAt);
            }

            // First has a value here, because a result without an error always holds at least one
            // frame.
            var info = Mp4Writer.Write(raw, result.Frames, result.FrameRate, result.First.Value, mp4);
            return new DayMuxResult(new ExportMuxResult(
                true, XmScanError.None, result.First, result.Last, result.KeyFrames,
                result.FrameRate, result.HeaderFps, result.Codec, info, result.HeadHex), scan.CutAt);
        }
    }
}
