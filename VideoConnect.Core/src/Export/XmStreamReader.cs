using System;
using System.Collections.Generic;
using System.IO;

namespace VideoConnect.Core.Export
{
    /// <summary>
    /// Разбор потока данных записи XM: поиск границ кадров по всему файлу,
    /// разбор их заголовков и отбор кадров заданного интервала.
    ///
    /// Из потока исключены все записанные под сигнатурой данные — звук,
    /// служебные блоки и невоспроизводимые тела кадров: в итоге остаются одни
    /// ключевые и дельта-кадры, готовые встать дорожкой видео.
    /// </summary>
    public static class XmStreamReader
    {
        /// <summary>ID кодека H.264 в поле кадра заголовка.</summary>
        public const int CodecH264 = 0x2;

        /// <summary>ID кодека H.265 (HEVC) в поле кадра заголовка.</summary>
        public const int CodecH265 = 0x3;

        /// <summary>Размер окна чтения — 64 КБ; хватает на любую границу кадра с ее заголовком.</summary>
        private const int BufferSize = 1024 * 64;

        /// <summary>Длина начала записи, сохраняемого в шестнадцатеричном виде для диагностики.</summary>
        private const int HeadLength = 64;

        /// <summary>Допустимый размер тела кадра — не больше 8 МБ.</summary>
        private const int MaxPayload = 8388608;

        /// <summary>Длина расширенного заголовка кадра.</summary>
        private const int KeyHeaderSize = 16;

        /// <summary>Длина заголовка кадра-дельты и пометки.</summary>
        private const int ShortHeaderSize = 8;

        /// <summary>Тип кадра с информацией о потоке.</summary>
        private const byte TypeInfo = 0xF9;

        /// <summary>Тип пометки с кадром звука.</summary>
        private const byte TypeAudio = 0xFA;

        /// <summary>Тип ключевого кадра.</summary>
        private const byte TypeKey = 0xFC;

        /// <summary>Тип кадра-дельты.</summary>
        private const byte TypeDelta = 0xFD;

        /// <summary>
        /// Длина расширенного заголовка ключевого кадра. Минимальный кадр потока —
        /// и всякий вырезанный диапазон начинается именно с него.
        /// </summary>
        internal const int KeyHeaderLength = KeyHeaderSize;

        /// <summary>
        /// Читает записанный день целиком, потоком: память занята одним окном чтения,
        /// сколько бы день ни весил.
        /// </summary>
        public static XmScanResult Scan(Stream source, DateTime start, DateTime end)
        {
            if (source == null) throw new ArgumentNullException("source");

            // With long.MaxValue, the read is bounded only by the end of the stream.
            var read = ReadFrames(source, long.MaxValue, start);
            if (read.Error == XmScanError.UnsupportedCodec) return Unsupported(read);

            var frames = read.Frames;
            // frames[0] is always a key frame, and a key's rate is never zero. An empty list gives
            // 0.
            int headerFps = frames.Count > 0 ? frames[0].Fps : 0;

            double frameRate = MeasureFrameRate(frames, headerFps);
            // Retime depends on the measured rate, so measuring must come first.
            Retime(frames, frameRate);

            return Trim(frames, start, end, frameRate, headerFps, read.Codec, read.HeadHex);
        }

        /// <summary>
        /// Разбирает кадры потока потоком, в памяти одно окно чтения.
        ///
        /// read.Codec — кодек последней ключевой цепочки. read.CodecChangedAt —
        /// начало цепочки под новым кодеком, если кодек сменился после начала интервала.
        /// </summary>
        private static ReadResult ReadFrames(Stream source, long length, DateTime start)
        {
            var window = new ByteWindow(source, length);
            window.Fill(HeadLength);

            var read = new ReadResult();
            // If the stream holds fewer than HeadLength bytes, only the bytes present go into
            // HeadHex.
            read.HeadHex = BitConverter.ToString(
                window.Buffer, window.Start, Math.Min(HeadLength, window.Available));

            var frames = read.Frames;
            var keySeen = false;
            var keyTime = default(DateTime);
            int width = 0;
            int height = 0;
            int fps = 0;
            int codec = 0;

            // Four bytes are needed to test a start code and its type byte.
            while (window.Fill(4))
            {
                var buffer = window.Buffer;
                int at = window.Start;

                if (!IsStartCode(buffer, at))
                {
                    // The search stops 4 bytes before End so IsStartCode never reads past the
                    // filled data. The last three bytes stay in the window in case a start code
                    // straddles the refill.
                    int next = at + 1;
                    int limit = window.End - 4;
                    while (next <= limit && !IsStartCode(buffer, next)) next++;
                    window.Advance(next - at);
                    continue;
                }

                int size = buffer[at + 3] == TypeKey ? KeyHeaderSize : ShortHeaderSize;
                if (!window.Fill(size))
                {
                    // Too few bytes remain for a full header, so the code steps past this start
                    // code and keeps scanning what is left.
                    window.Advance(1);
                    continue;
                }

                Header header;
                if (!TryParseHeader(window.Buffer, window.Start, out header))
                {
                    // A header that fails validation is taken as a false start code inside payload
                    // bytes, and scanning resumes one byte further.
                    window.Advance(1);
                    continue;
                }

                if (header.Type == TypeKey)
                {
                    // An unsupported codec aborts the read; frames gathered so far stay in
                    // read.Frames, but the result is marked as an error.
                    if (header.Codec != CodecH264 && header.Codec != CodecH265)
                    {
                        read.Error = XmScanError.UnsupportedCodec;
                        read.Codec = header.Codec;
                        return read;
                    }

                    if (codec != 0 && header.Codec != codec)
                    {
                        // Кодек сменился после начала интервала — разбор останавливается
                        // на этой цепочке; до начала интервала — прежние кадры отбрасываются.
                        if (header.Time > start)
                        {
                            // The loop breaks before this key's body is skipped, so the new chain
                            // contributes no frames.
                            read.CodecChangedAt = header.Time;
                            break;
                        }

                        // keySeen stays true and this key is added next, so the list still begins
                        // with a key frame.
                        frames.Clear();
                    }

                    codec = header.Codec;
                }

                window.Advance(header.Size);
                // dataOffset is an absolute position in the source, because the window starts
                // counting from the stream's position.
                long dataOffset = window.Position;
                // A payload cut off by the end of the stream or piece ends the read without adding
                // that frame.
                if (!window.Skip(header.Length)) break;

                if (header.Type == TypeKey)
                {
                    keySeen = true;
                    keyTime = header.Time;
                    width = header.Width;
                    height = header.Height;
                    fps = header.Fps;
                    frames.Add(new XmFrame(
                        XmFrameKind.Key, dataOffset, header.Length, header.Time,
                        width, height, fps, codec));
                }
                else if (header.Type == TypeDelta && keySeen)
                {
                    frames.Add(new XmFrame(
                        XmFrameKind.Delta, dataOffset, header.Length, keyTime,
                        width, height, fps, codec));
                }
            }

            read.Codec = codec;
            return read;
        }

        /// <summary>Результат разбора для ошибки о неподдерживаемом кодеке.</summary>
        private static XmScanResult Unsupported(ReadResult read)
        {
            return new XmScanResult(new XmFrame[0], XmScanError.UnsupportedCodec, null, null, 0, 0, 0,
                read.Codec, read.HeadHex);
        }

        /// <summary>
        /// Узнает истинную частоту кадров по интервалам между соседними ключевыми кадрами.
        /// Время ключевых кадров записано с точностью до секунды, поэтому каждый интервал
        /// дает не число, а допустимый разброс частоты.
        /// </summary>
        private static double MeasureFrameRate(List<XmFrame> frames, int headerFps)
        {
            // Вне этого просвета пара выдает разве что ошибку записи, не ее частоту.
            double lowest = headerFps / 4.0;
            // For example, a header rate of 25 fps allows 6.25 to 50 fps.
            double highest = headerFps * 2.0;

            // Интервалы между соседними ключевыми кадрами: число кадров, длительность
            // в целых секундах и разброс частоты. Неправдоподобные интервалы записываются
            // пустыми, чтобы их соседи не считались одной непрерывной серией.
            var intervals = new List<RateInterval>();
            int previousKey = -1;
            for (int i = 0; i < frames.Count; i++)
            {
                if (frames[i].Kind != XmFrameKind.Key) continue;

                if (previousKey >= 0)
                {
                    // Frames counts the key and every delta up to the next key. Number is the
                    // position in intervals, rejected entries included, so a rejected interval
                    // leaves a gap in the numbering.
                    var interval = new RateInterval { Number = intervals.Count, Frames = i - previousKey };
                    interval.Seconds = (frames[i].Time - frames[previousKey].Time).Ticks / TimeSpan.TicksPerSecond;
                    // Timestamps are whole seconds, so the true gap between two keys lies strictly
                    // between Seconds-1 and Seconds+1, which gives a rate range. For example, 50
                    // frames over 2 s gives a range from 50/3 ≈ 16.7 to 50/1 = 50 fps. At one
                    // second or less, the upper bound is unbounded.
                    interval.Lowest = interval.Frames / (interval.Seconds + 1.0);
                    interval.Highest = interval.Seconds > 1
                        ? interval.Frames / (interval.Seconds - 1.0) : Double.PositiveInfinity;

                    // A negative Seconds means the clock went backwards. Such intervals, and those
                    // whose range misses the plausible band entirely, become null.
                    if (interval.Seconds >= 0 && interval.Lowest <= highest && interval.Highest >= lowest)
                        intervals.Add(interval);
                    else
                        intervals.Add(null);
                }

                previousKey = i;
            }

            // Интервалы с одинаковым числом кадров и одинаковой длительностью
            // сводятся в одну группу.
            var groups = new List<RateGroup>();
            var byValue = new Dictionary<ValueTuple<int, long>, RateGroup>();
            foreach (RateInterval interval in intervals)
            {
                if (interval == null) continue;
                RateGroup group;
                if (!byValue.TryGetValue(new ValueTuple<int, long>(interval.Frames, interval.Seconds), out group))
                {
                    group = new RateGroup { Interval = interval };
                    byValue.Add(new ValueTuple<int, long>(interval.Frames, interval.Seconds), group);
                    groups.Add(group);
                }
                group.Frames += interval.Frames;
            }

            // Выбирается частота, согласная с наибольшим числом кадров; частота
            // из заголовка остается при равенстве.
            double rate = headerFps;
            long best = Coverage(groups, rate);
            // The best-covered rate is always reached at some interval's lower bound, so testing
            // each group's Lowest is enough. The strict comparison keeps the header rate on ties,
            // and then the earlier group.
            foreach (RateGroup group in groups)
            {
                long coverage = Coverage(groups, group.Interval.Lowest);
                if (coverage > best)
                {
                    rate = group.Interval.Lowest;
                    best = coverage;
                }
            }

            // Итоговая оценка по интервалам, согласным с выбранной частотой; каждая
            // непрерывная серия интервалов добавляет секунду погрешности.
            long totalFrames = 0;
            long seconds = 0;
            int runs = 0;
            // Starting at -2 makes the first accepted interval always open a run.
            int lastNumber = -2;
            foreach (RateInterval interval in intervals)
            {
                if (interval == null || !interval.Contains(rate)) continue;
                totalFrames += interval.Frames;
                seconds += interval.Seconds;
                // Inside a run of consecutive intervals the shared key timestamps cancel, so each
                // run carries only one second of error at its ends. For example, one run of 75
                // frames over 3 s gives 75/4 = 18.75 up to 75/2 = 37.5 fps.
                if (interval.Number != lastNumber + 1) runs++;
                lastNumber = interval.Number;
            }
            // No interval agrees with the rate, or all of them span zero seconds. Returning here
            // also avoids dividing by zero below.
            if (seconds == 0) return headerFps;

            // Частота из заголовка остается, если укладывается в погрешность;
            // иначе берется измеренная, если она правдоподобна.
            double rangeLow = (double)totalFrames / (seconds + runs);
            double rangeHigh = seconds > runs ? (double)totalFrames / (seconds - runs) : Double.PositiveInfinity;
            if (headerFps >= rangeLow && headerFps <= rangeHigh)
                return headerFps;

            // The measured rate is used only within the plausible band of a quarter to twice the
            // header rate.
            double sample = (double)totalFrames / seconds;
            if (sample >= lowest && sample <= highest)
                return sample;

            return headerFps;
        }

        /// <summary>
        /// Сколько кадров в группах, чей разброс частоты включает rate.
        /// </summary>
        private static long Coverage(List<RateGroup> groups, double rate)
        {
            long covered = 0;
            foreach (RateGroup group in groups)
            {
                if (group.Interval.Contains(rate)) covered += group.Frames;
            }

            return covered;
        }

        /// <summary>
        /// Заново выставляет отметки времени дельта-кадров по измеренной частоте,
        /// отсчитывая от предыдущего ключевого кадра.
        /// </summary>
        private static void Retime(List<XmFrame> frames, double frameRate)
        {
            DateTime keyTime = default(DateTime);
            double elapsed = 0;

            for (int i = 0; i < frames.Count; i++)
            {
                var frame = frames[i];
                if (frame.Kind == XmFrameKind.Key)
                {
                    keyTime = frame.Time;
                    elapsed = 0;
                }
                else
                {
                    // Delta n after a key is placed n/frameRate seconds after it; at 25 fps the
                    // third delta lands 120 ms after the key. Keys keep their recorded
                    // whole-second time.
                    elapsed += 1.0;
                    var time = keyTime.AddTicks((long)Math.Round(elapsed * TimeSpan.TicksPerSecond / frameRate));
                    frames[i] = new XmFrame(
                        XmFrameKind.Delta, frame.DataOffset, frame.DataLength, time,
                        frame.Width, frame.Height, frame.Fps, frame.Codec);
                }
            }
        }

        /// <summary>Оставляет кадры дня, попадающие в заданный интервал, начиная с ключевого.</summary>
        private static XmScanResult Trim(
            List<XmFrame> frames, DateTime start, DateTime end,
            double frameRate, int headerFps, int codec, string headHex)
        {
            if (frames.Count == 0)
            {
                return new XmScanResult(new XmFrame[0], XmScanError.NoKeyFrame, null, null, 0, 0, 0, 0, headHex);
            }

            // The range begins at a key, so it can be decoded on its own.
            int startIndex = StartIndex(frames, start);

            int endIndex = startIndex;
            while (endIndex < frames.Count && frames[endIndex].Time <= end) endIndex++;
            // The chosen key already lies after end, so the interval holds no decodable frame.
            if (endIndex == startIndex)
            {
                return new XmScanResult(new XmFrame[0], XmScanError.NoKeyFrame, null, null, 0, 0, 0, 0, headHex);
            }

            var range = frames.GetRange(startIndex, endIndex - startIndex);

            int keyCount = 0;
            foreach (var frame in range)
            {
                if (frame.Kind == XmFrameKind.Key) keyCount++;
            }

            return new XmScanResult(
                range, XmScanError.None,
                range[0].Time, range[range.Count - 1].Time,
                keyCount, frameRate, headerFps, codec, headHex);
        }

        /// <summary>
        /// Ключевой кадр, с которого начинается интервал: последний ключевой не позднее
        /// начала заданного диапазона, а если все они позднее — первый.
        /// </summary>
        private static int StartIndex(List<XmFrame> frames, DateTime start)
        {
            int startIndex = 0;
            for (int i = 0; i < frames.Count; i++)
            {
                if (frames[i].Kind != XmFrameKind.Key) continue;
                // This assumes keys are in time order and stops at the first key after start.
                if (frames[i].Time > start) break;
                startIndex = i;
            }

            return startIndex;
        }

        /// <summary>
        /// Разбирает день, записанный несколькими кусками одного файла, и склеивает их кадры.
        /// Склейка останавливается на переломе формата — смене кодека или размера кадра.
        /// </summary>
        public static XmDayScanResult ScanPieces(Stream source, IReadOnlyList<RecordPiece> pieces, DateTime start, DateTime end)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (pieces == null) throw new ArgumentNullException("pieces");
            // Each piece is read from its own Offset, which needs seeking.
            if (!source.CanSeek) throw new ArgumentException("Для разбора кусков нужен поток с поиском", "source");

            var day = new List<XmFrame>();
            string headHex = null;
            ReadResult previous = null;
            RecordPiece previousPiece = null;

            foreach (RecordPiece piece in pieces)
            {
                source.Position = piece.Offset;
                // piece.Length bounds the read. piece.Start decides whether a codec change keeps
                // the earlier frames or ends the piece.
                var read = ReadFrames(source, piece.Length, piece.Start);
                headHex = headHex ?? read.HeadHex;

                if (read.Error == XmScanError.UnsupportedCodec)
                {
                    // An unsupported codec in the first piece with frames fails the whole day.
                    // Later in the day, the pieces read so far are kept and the day is cut there.
                    if (previous == null) return new XmDayScanResult(Unsupported(read), null);

                    // Without a format break in the previous piece, the cut is reported at the
                    // failing piece's Start.
                    DateTime? cut = AppendPiece(day, previous, previousPiece.End);
                    return FinishDay(day, cut ?? piece.Start, start, end, headHex);
                }

                // This drops frames before the last key that is not later than the piece's start.
                // If no key is that early, nothing is removed.
                read.Frames.RemoveRange(0, StartIndex(read.Frames, piece.Start));
                if (read.Frames.Count == 0) continue;

                // A piece is appended only once the next one is read. Its limit is then the
                // earlier of its own End and the next piece's first frame, so overlapping time is
                // taken from the later piece.
                if (previous != null)
                {
                    DateTime first = read.Frames[0].Time;
                    DateTime? cutAt = AppendPiece(day, previous, first < previousPiece.End ? first : previousPiece.End);
                    if (cutAt.HasValue) return FinishDay(day, cutAt, start, end, headHex);
                }

                previous = read;
                previousPiece = piece;
            }

            // The last piece has no successor, so it is appended without a limit.
            DateTime? last = previous == null ? null : AppendPiece(day, previous, null);
            return FinishDay(day, last, start, end, headHex);
        }

        /// <summary>
        /// Добавляет кадры куска к дню до ключевого кадра не раньше limit.
        /// Возвращает момент перелома формата или null, если его нет.
        /// </summary>
        private static DateTime? AppendPiece(List<XmFrame> day, ReadResult piece, DateTime? limit)
        {
            foreach (XmFrame frame in piece.Frames)
            {
                if (frame.Kind == XmFrameKind.Key)
                {
                    // Reaching limit is not a break; the remaining frames are left to the next
                    // piece.
                    if (limit.HasValue && frame.Time >= limit.Value) return null;
                    // Frames are compared with the day's first frame, so every frame kept shares
                    // one codec and one frame size.
                    if (day.Count > 0 && !SameFormat(frame, day[0])) return frame.Time;
                }

                day.Add(frame);
            }

            DateTime? changedAt = piece.CodecChangedAt;
            // A codec change inside the piece counts only if it lies before limit.
            if (!changedAt.HasValue || (limit.HasValue && changedAt.Value >= limit.Value)) return null;
            return changedAt;
        }

        private static bool SameFormat(XmFrame a, XmFrame b)
        {
            return a.Codec == b.Codec && a.Width == b.Width && a.Height == b.Height;
        }

        /// <summary>
        /// Измеряет частоту склеенного дня, выставляет время кадров и отбирает интервал.
        /// Перелом позже конца интервала не учитывается.
        /// </summary>
        private static XmDayScanResult FinishDay(List<XmFrame> day, DateTime? cutAt, DateTime start, DateTime end, string headHex)
        {
            // An empty day gives a rate and codec of 0; Trim then reports NoKeyFrame.
            int headerFps = day.Count > 0 ? day[0].Fps : 0;
            int codec = day.Count > 0 ? day[0].Codec : 0;

            double frameRate = MeasureFrameRate(day, headerFps);
            Retime(day, frameRate);

            // headHex is null only when no piece was read.
            var scan = Trim(day, start, end, frameRate, headerFps, codec, headHex ?? string.Empty);
            // This is a lifted comparison: null stays null, and a cut after end is dropped.
            return new XmDayScanResult(scan, cutAt > end ? null : cutAt);
        }

        /// <summary>
        /// Группа интервалов с одинаковым числом кадров и длительностью и общее число их кадров.
        /// </summary>
        private sealed class RateGroup
        {
            public RateInterval Interval;
            /// <summary>
            /// This is the sum of frames over all intervals in the group.
            /// </summary>
            public long Frames;
        }

        /// <summary>
        /// Интервал между соседними ключевыми кадрами и допустимый разброс его частоты.
        /// </summary>
        private sealed class RateInterval
        {
            public int Number;
            public int Frames;
            public long Seconds;
            public double Lowest;
            public double Highest;

            public bool Contains(double rate)
            {
                return rate >= Lowest && rate <= Highest;
            }
        }

        /// <summary>
        /// Читает время ключевого кадра, заголовок которого начинается в at.
        /// false — в этом месте нет корректного заголовка ключевого кадра.
        /// </summary>
        internal static bool TryReadKeyTime(byte[] buffer, int at, out DateTime time)
        {
            time = default(DateTime);
            // The buffer must hold KeyHeaderLength bytes from at; shorter input throws
            // IndexOutOfRangeException.
            if (buffer[at] != 0 || buffer[at + 1] != 0 || buffer[at + 2] != 1 || buffer[at + 3] != TypeKey)
                return false;

            Header header;
            if (!TryParseHeader(buffer, at, out header)) return false;

            time = header.Time;
            return true;
        }

        /// <summary>
        /// Результат разбора потока. Codec — кодек последней ключевой цепочки.
        /// CodecChangedAt — начало цепочки под новым кодеком.
        /// </summary>
        private sealed class ReadResult
        {
            public XmScanError Error;
            public int Codec;
            public DateTime? CodecChangedAt;
            public string HeadHex;
            public readonly List<XmFrame> Frames = new List<XmFrame>();
        }

        /// <summary>
        /// Начинается ли в at начальный код кадра одного из известных типов.
        /// </summary>
        private static bool IsStartCode(byte[] buffer, int at)
        {
            if (buffer[at] != 0 || buffer[at + 1] != 0 || buffer[at + 2] != 1) return false;
            byte type = buffer[at + 3];
            return type == TypeKey || type == TypeDelta || type == TypeAudio || type == TypeInfo;
        }

        /// <summary>Разбор заголовка кадра, начинающегося в at: начальный код, тип и приложение.</summary>
        private static bool TryParseHeader(byte[] buffer, int at, out Header header)
        {
            header = new Header();
            header.Type = buffer[at + 3];

            uint length;
            switch (header.Type)
            {
                case TypeKey:
                    header.Size = KeyHeaderSize;
                    length = ReadUInt32(buffer, at + 12);
                    // The length and time checks reject false start codes found inside payloads.
                    if (length > MaxPayload || !TryDecodeTime(ReadUInt32(buffer, at + 8), out header.Time))
                        return false;
                    header.Fps = buffer[at + 5];
                    // A zero rate is rejected, which keeps headerFps above zero for
                    // MeasureFrameRate.
                    if (header.Fps == 0) return false;
                    header.Codec = buffer[at + 4] & 0x0F;
                    // Ширина — 12 бит: старшие 4 из верхней половины байта 4, младшие 8 из байта 6;
                    // ширина и высота записаны в единицах по 8 пикселей.
                    header.Width = ((buffer[at + 4] >> 4 & 0x0F) << 8 | buffer[at + 6]) * 8;
                    // For example, a zero upper nibble with byte 6 = 240 gives width 1920, and
                    // byte 7 = 135 gives height 1080. Height therefore tops out at 2040.
                    header.Height = buffer[at + 7] * 8;
                    break;
                case TypeDelta:
                    header.Size = ShortHeaderSize;
                    length = ReadUInt32(buffer, at + 4);
                    break;
                default:
                    header.Size = ShortHeaderSize;
                    // Other types carry a 16-bit little-endian length in bytes 6 and 7.
                    length = (uint)(buffer[at + 6] | buffer[at + 7] << 8);
                    break;
            }

            if (length > MaxPayload) return false;
            header.Length = (int)length;
            return true;
        }

        private static uint ReadUInt32(byte[] buffer, int at)
        {
            return (uint)(buffer[at] | buffer[at + 1] << 8 | buffer[at + 2] << 16 | buffer[at + 3] << 24);
        }

        /// <summary>Разбор времени из 32-битового промежутка закодированного числа.</summary>
        private static bool TryDecodeTime(uint value, out DateTime time)
        {
            time = default(DateTime);
            // From the lowest bit, the fields are 6 bits of second, 6 of minute, 5 of hour, 5 of
            // day and 4 of month. The top 6 bits count years from 2000, giving 2000 to 2063.
            int second = (int)(value & 0x3F);
            int minute = (int)((value >> 6) & 0x3F);
            int hour = (int)((value >> 12) & 0x1F);
            int day = (int)((value >> 17) & 0x1F);
            int month = (int)((value >> 22) & 0x0F);
            int year = 2000 + (int)(value >> 26);

            // Any field out of range makes the header invalid rather than being clamped.
            if (month < 1 || month > 12 || day < 1 || hour > 23 || minute > 59 || second > 59)
                return false;
            if (day > DateTime.DaysInMonth(year, month)) return false;

            time = new DateTime(year, month, day, hour, minute, second);
            return true;
        }

        /// <summary>Разобранный заголовок кадра.</summary>
        private struct Header
        {
            public byte Type;
            public int Size;
            public int Length;
            public DateTime Time;
            public int Codec;
            public int Width;
            public int Height;
            public int Fps;
        }

        /// <summary>
        /// Окно чтения потока: хранит непрочитанный остаток буфера и позицию его начала в потоке.
        /// </summary>
        private sealed class ByteWindow
        {
            private readonly Stream _source;
            private long _bufferOffset;
            private long _left;

            public ByteWindow(Stream source, long length)
            {
                _source = source;
                // _left caps all reads at length bytes, so a piece never reads into the next one.
                _left = length;
                Buffer = new byte[BufferSize];
                // For a seekable source, offsets are absolute stream positions; otherwise they
                // count from where reading began.
                _bufferOffset = source.CanSeek ? source.Position : 0;
            }

            public byte[] Buffer { get; private set; }
            public int Start { get; private set; }
            public int End { get; private set; }
            public int Available { get { return End - Start; } }

            /// <summary>Позиция в потоке байта, который начинается в Start.</summary>
            public long Position { get { return _bufferOffset + Start; } }

            /// <summary>Дочитывает окно так, чтобы в нем было не меньше count байтов. false — поток кончился раньше.</summary>
            public bool Fill(int count)
            {
                if (End - Start >= count) return true;

                // Compacting moves unread bytes to the front so that count bytes fit. A count
                // above BufferSize makes Fill return false.
                if (Start > 0)
                {
                    System.Buffer.BlockCopy(Buffer, Start, Buffer, 0, End - Start);
                    _bufferOffset += Start;
                    End -= Start;
                    Start = 0;
                }

                while (End < count)
                {
                    int read = Read(End, Buffer.Length - End);
                    if (read <= 0) return false;
                    End += read;
                }

                return true;
            }

            public void Advance(int count)
            {
                Start += count;
            }

            /// <summary>
            /// Пропускает count байтов, дочитывая поток за пределами окна. false — поток кончился раньше.
            /// </summary>
            public bool Skip(long count)
            {
                int buffered = End - Start;
                if (count <= buffered)
                {
                    Start += (int)count;
                    return true;
                }

                count -= buffered;
                // Everything buffered is consumed, and _bufferOffset now points at the first
                // unread byte.
                _bufferOffset += End;
                Start = 0;
                End = 0;

                while (count > 0)
                {
                    // Skipping reads rather than seeks, so _left is honoured and non-seekable
                    // streams work.
                    int read = Read(0, (int)Math.Min(count, Buffer.Length));
                    if (read <= 0) return false;
                    _bufferOffset += read;
                    count -= read;
                }

                return true;
            }

            private int Read(int at, int count)
            {
                // With no budget left, Read returns 0 without touching the source.
                if (count > _left) count = (int)_left;
                if (count == 0) return 0;

                int read = _source.Read(Buffer, at, count);
                if (read > 0) _left -= read;
                return read;
            }
        }
    }

    /// <summary>День, разобранный вместе с точкой его склейки.</summary>
    public sealed class XmDayScanResult
    {
        public XmDayScanResult(XmScanResult scan, DateTime? cutAt)
        {
            Scan = scan;
            CutAt = cutAt;
        }

        /// <summary>Разбор дня — кадры, начиная с ключевого, как XmStreamReader.Scan.</summary>
        public XmScanResult Scan { get; private set; }

        /// <summary>
        /// Момент перелома формата — начала ключевой цепочки под новым кодеком
        /// или размером кадра. null — день не рвется.
        /// </summary>
        public DateTime? CutAt { get; private set; }
    }
}
