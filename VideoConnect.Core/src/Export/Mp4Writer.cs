/*
 * Repackages H.264 or H.265 frames from a seekable source stream into a single-track MP4 without
 * re-encoding. Write makes two passes over the frames through one FrameReader. The first pass
 * converts each Annex B frame to length-prefixed form to learn sample sizes and sync points. The
 * moov box is then built and written ahead of mdat, and the second pass converts each frame again
 * and streams it out. BoxWriter builds every box in memory. The SplitNals results go into a single
 * shared list that each later step reads, so steps on one frame must run in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VideoConnect.Core.Export
{
    /// <summary>Собирает фреймы в MP4 без перекодирования, разделяя потоковые заголовки.</summary>
    public static class Mp4Writer
    {
        /// <summary>
        /// Every sample has the same duration in these ticks. At 25 fps that is 90000 / 25 = 3600
        /// ticks.
        /// </summary>
        private const int TrackTimeScale = 90000;  // 90 kHz: стандарт для видеодорожек MP4
        private const int MovieTimeScale = 1000;   // миллисекунды в mvhd и tkhd
        private const int NalAud = 9;              // access unit delimiter
        private const int NalSps = 7;
        private const int NalPps = 8;
        /// <summary>
        /// A header with size field 1, the type and a 64-bit largesize, used once mdat no longer
        /// fits a 32-bit size.
        /// </summary>
        private const int LargeMdatHeaderSize = 16;

        // Тип NAL: 5 бит у H.264 и 6 бит у HEVC.
        private static readonly int[] AvcParameterSets = { NalSps, NalPps };
        private static readonly int[] HevcParameterSets = { 32, 33, 34 }; // VPS, SPS, PPS

        private static readonly DateTime Epoch1904 = new DateTime(1904, 1, 1);

        /// <summary>
        /// Uses the full 32-bit range as the threshold for switching to 64-bit mdat sizes and chunk
        /// offsets.
        /// </summary>
        public static Mp4Info Write(Stream source, IReadOnlyList<XmFrame> frames, double frameRate,
            DateTime created, Stream target)
        {
            return Write(source, frames, frameRate, created, target, uint.MaxValue);
        }

        /// <summary>
        /// offsetLimit lowers the threshold at which 64-bit mdat sizes and chunk offsets are used.
        /// It is capped at uint.MaxValue.
        /// </summary>
        internal static Mp4Info Write(Stream source, IReadOnlyList<XmFrame> frames, double frameRate,
            DateTime created, Stream target, long offsetLimit)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (frames == null) throw new ArgumentNullException("frames");
            if (target == null) throw new ArgumentNullException("target");
            if (!source.CanSeek) throw new ArgumentException("Для записи MP4 нужен поток с поиском", "source");
            if (frames.Count == 0) throw new ArgumentException("Нет кадров для записи MP4", "frames");
            var first = frames[0];
            if (first.Kind != XmFrameKind.Key)
                throw new InvalidDataException("Первый кадр MP4 должен быть ключевым");
            if (first.Codec != XmCodec.H264 && first.Codec != XmCodec.H265)
                throw new InvalidDataException("Кодек не поддерживается: " + first.Codec);

            // NaN, zero, negative and infinite rates give 0 and are rejected. 29.97 fps rounds
            // 3003.003 to 3003 ticks. A rate above 180000 rounds to 0 and is also rejected.
            var frameTicks = frameRate > 0 && !double.IsInfinity(frameRate) ? Math.Round(TrackTimeScale / frameRate) : 0;
            if (!(frameTicks >= 1 && frameTicks <= int.MaxValue))
                throw new InvalidDataException("Неверное число кадров в секунду: " + frameRate);
            int delta = (int)frameTicks;
            long limit = Math.Min(offsetLimit, uint.MaxValue);

            var reader = new FrameReader(source);
            var nals = new List<Nal>();
            int length = reader.Read(first);
            // The decoder configuration comes only from the first frame. Later frames are never
            // consulted for parameter sets.
            SplitNals(reader.Buffer, length, nals);
            var format = ReadFormat(first, reader.Buffer, nals);
            // Width and height must fit the 16-bit fields of the sample entry and the 16.16
            // fixed-point fields of tkhd.
            if (format.Width <= 0 || format.Width > ushort.MaxValue ||
                format.Height <= 0 || format.Height > ushort.MaxValue)
                throw new InvalidDataException("Неверный размер кадра: " + format.Width + "x" + format.Height);

            // Первый проход: таблицы, размеры и точки доступа без полной выгрузки
            // данных — в памяти только 64 KiB буфера чтения и буфер одного кадра.
            var sizes = new int[frames.Count];
            var syncSamples = new List<int>();
            long data = 0;
            var sample = new MemoryStream();
            for (int i = 0; i < frames.Count; i++)
            {
                length = reader.Read(frames[i]);
                sample.SetLength(0);
                ConvertSample(reader.Buffer, length, format, nals, sample);
                // The checked cast throws OverflowException rather than wrapping if a sample ever
                // exceeds int range.
                sizes[i] = checked((int)sample.Length);
                data += sizes[i];
                // Кадр I — точка доступа; для H.265 нужен кадр IRAP, без него после
                // перемотки декодер не может дать первую картинку.
                if (frames[i].Kind == XmFrameKind.Key &&
                    (!format.Hevc || HasIrap(reader.Buffer, nals, format)))
                    syncSamples.Add(i + 1);
            }
            // MovieDuration rounds half up to milliseconds. For example, 250 frames of 3600 ticks
            // give 900000 ticks, and (900000000 + 45000) / 90000 = 10000 ms.
            long trackTicks = frames.Count * (long)delta;
            var track = new Track
            {
                Created = ToMp4Time(created),
                Format = format,
                SampleDelta = delta,
                TrackTicks = trackTicks,
                MovieDuration = (trackTicks * MovieTimeScale + TrackTimeScale / 2) / TrackTimeScale,
                Sizes = sizes,
                SyncSamples = syncSamples,
            };

            var ftyp = BuildFtyp(format.Hevc);
            // The mdat size includes its own 8-byte header. A data size above limit - 16 therefore
            // switches to the 16-byte form.
            int headerSize = data > limit - LargeMdatHeaderSize ? LargeMdatHeaderSize : 8;
            bool co64 = false;
            // The moov is first built with zero offsets only to measure it. Its length depends on
            // the sample count and the offset width, not on the offset values.
            var moov = BuildMoov(track, co64, 0);
            // Размер moov не зависит от значений смещений.
            long chunk = ftyp.Length + moov.Length + headerSize;
            // With one sample per chunk, the last chunk starts at chunk + data - lastSize. If that
            // start is past the limit, co64 is needed. co64 adds 4 bytes per sample to moov, so
            // chunk is recomputed.
            if (chunk + data - sizes[sizes.Length - 1] > limit)
            {
                // Чанки, начинающиеся за гранью 32 бит, не разместить в stco.
                co64 = true;
                moov = BuildMoov(track, co64, 0);
                chunk = ftyp.Length + moov.Length + headerSize;
            }
            int moovLength = moov.Length;
            // The real build places the first sample right after ftyp, moov and the mdat header.
            // The length check guards the assumption that the offsets did not change its size.
            moov = BuildMoov(track, co64, chunk);
            if (moov.Length != moovLength)
                throw new InvalidOperationException("Размер moov изменился при подстановке смещений");

            // A non-seekable target is written from its current position. A seekable one is
            // rewritten from the start.
            if (target.CanSeek) target.Position = 0;
            target.Write(ftyp, 0, ftyp.Length);
            target.Write(moov, 0, moov.Length);
            // Размер известен сразу — mdat не требует перезаписи байт у резервного места.
            var header = BuildMdatHeader(data, headerSize);
            target.Write(header, 0, header.Length);

            // Второй проход с проверкой — подмена данных между проходами даст явную ошибку.
            for (int i = 0; i < frames.Count; i++)
            {
                length = reader.Read(frames[i]);
                sample.SetLength(0);
                ConvertSample(reader.Buffer, length, format, nals, sample);
                // Sizes in stsz and offsets in stco/co64 are already written. A frame that
                // converts to a different length would corrupt them, so the write is aborted.
                if (sample.Length != sizes[i])
                    throw new InvalidDataException("Данные кадра изменились между проходами: кадр " + (i + 1));
                target.Write(sample.GetBuffer(), 0, (int)sample.Length);
            }
            target.Flush();
            // 900000 ticks * 10^7 / 90000 gives 10^8 TimeSpan ticks, which is 10 seconds.
            var duration = TimeSpan.FromTicks(trackTicks * TimeSpan.TicksPerSecond / TrackTimeScale);
            return new Mp4Info(frames.Count, syncSamples.Count, format.Width, format.Height, frameRate,
                duration, ftyp.Length + moov.Length + headerSize + data);
        }

        /// <summary>
        /// Each required parameter-set type is taken from the first NAL of that type in the frame.
        /// An absent type throws. For H.264 the size comes from the frame metadata; for H.265 it
        /// comes from HevcConfig.
        /// </summary>
        private static Format ReadFormat(XmFrame first, byte[] data, List<Nal> nals)
        {
            var format = new Format { Hevc = first.Codec == XmCodec.H265 };
            format.ParameterSetTypes = format.Hevc ? HevcParameterSets : AvcParameterSets;
            format.ParameterSets = new byte[format.ParameterSetTypes.Length][];
            for (int i = 0; i < format.ParameterSets.Length; i++)
            {
                format.ParameterSets[i] = FindNal(data, nals, format, format.ParameterSetTypes[i]);
                if (format.ParameterSets[i] == null)
                    throw new InvalidDataException(format.Hevc
                        ? "В первом ключевом кадре нет VPS, SPS или PPS"
                        : "В первом ключевом кадре нет SPS или PPS");
            }
            if (format.Hevc)
            {
                var hevc = HevcConfig.Build(format.ParameterSets[0], format.ParameterSets[1], format.ParameterSets[2]);
                format.SampleEntry = "hvc1";
                format.ConfigBox = "hvcC";
                format.Config = hevc.Record;
                format.Width = hevc.Width;
                format.Height = hevc.Height;
                return format;
            }
            var sps = format.ParameterSets[0];
            var pps = format.ParameterSets[1];
            // The avcC record reads SPS bytes 1 to 3 and stores each set length in 16 bits. That
            // is why these bounds are checked.
            if (sps.Length < 4 || sps.Length > ushort.MaxValue || pps.Length > ushort.MaxValue)
                throw new InvalidDataException("Неверная длина SPS или PPS");
            format.SampleEntry = "avc1";
            format.ConfigBox = "avcC";
            format.Config = BuildAvcConfig(sps, pps);
            format.Width = first.Width;
            format.Height = first.Height;
            return format;
        }

        /// <summary>
        /// Fields follow the avcC layout: version, profile, compatibility and level copied from SPS
        /// bytes 1 to 3. Then come one SPS and one PPS, each with a 16-bit length.
        /// </summary>
        private static byte[] BuildAvcConfig(byte[] sps, byte[] pps)
        {
            var box = new BoxWriter();
            box.U8(1); // версия конфигурации
            box.U8(sps[1]);
            box.U8(sps[2]);
            box.U8(sps[3]);
            // The reserved bits are set and the length size minus one is 3. This matches the
            // 4-byte lengths written by ConvertSample.
            box.U8(0xFF); // длина размера NAL: 4 байта
            box.U8(0xE1); // один SPS
            box.U16((ushort)sps.Length);
            box.Bytes(sps, 0, sps.Length);
            box.U8(1);
            box.U16((ushort)pps.Length);
            box.Bytes(pps, 0, pps.Length);
            return box.ToArray();
        }

        /// <summary>
        /// Finds 00 00 01 start codes and records the bytes between them as NALs. Bytes before the
        /// first start code are dropped. A frame shorter than three bytes yields no NALs.
        /// </summary>
        private static void SplitNals(byte[] data, int length, List<Nal> nals)
        {
            nals.Clear();
            int currentStart = -1;
            int index = 0;
            while (index + 2 < length)
            {
                // Every start-code window that contains byte index+2 needs it to be 0 or 1. A
                // value above 1 lets the scan skip three positions at once.
                if (data[index + 2] > 1)
                {
                    index += 3;
                    continue;
                }
                if (data[index] == 0 && data[index + 1] == 0 && data[index + 2] == 1)
                {
                    if (currentStart >= 0) AddNal(data, currentStart + 3, index, nals);
                    currentStart = index;
                    index += 3;
                    continue;
                }
                index++;
            }
            if (currentStart >= 0) AddNal(data, currentStart + 3, length, nals);
        }

        /// <summary>
        /// Trailing zeros are cut off. This removes the extra leading zero of a 4-byte start code
        /// 00 00 00 01 that precedes the next NAL. NALs that end up empty are skipped.
        /// </summary>
        private static void AddNal(byte[] data, int start, int end, List<Nal> nals)
        {
            while (end > start && data[end - 1] == 0) end--;
            if (end > start)
                nals.Add(new Nal { Start = start, Length = end - start });
        }

        private static bool HasIrap(byte[] data, List<Nal> nals, Format format)
        {
            foreach (var nal in nals)
            {
                int type = format.NalType(data[nal.Start]);
                // H.265 NAL types 16 to 23 are the IRAP range.
                if (type >= 16 && type <= 23) return true; // BLA, IDR, CRA
            }
            return false;
        }

        private static byte[] FindNal(byte[] data, List<Nal> nals, Format format, int type)
        {
            foreach (var nal in nals)
            {
                if (format.NalType(data[nal.Start]) != type) continue;
                var result = new byte[nal.Length];
                Buffer.BlockCopy(data, nal.Start, result, 0, nal.Length);
                return result;
            }
            return null;
        }

        /// <summary>
        /// Converts Annex B to the length-prefixed form that MP4 samples need, using a 4-byte
        /// big-endian length before each NAL. Access unit delimiters are dropped. Parameter sets
        /// byte-identical to the ones in the config box are dropped. Any that differ stay inline.
        /// </summary>
        private static void ConvertSample(byte[] data, int length, Format format, List<Nal> nals, MemoryStream output)
        {
            SplitNals(data, length, nals);
            foreach (var nal in nals)
            {
                int type = format.NalType(data[nal.Start]);
                if (type == format.AudType) continue;
                int parameterSet = Array.IndexOf(format.ParameterSetTypes, type);
                if (parameterSet >= 0 && Same(data, nal, format.ParameterSets[parameterSet]))
                    continue;
                output.WriteByte((byte)(nal.Length >> 24));
                output.WriteByte((byte)(nal.Length >> 16));
                output.WriteByte((byte)(nal.Length >> 8));
                output.WriteByte((byte)nal.Length);
                output.Write(data, nal.Start, nal.Length);
            }
        }

        private static bool Same(byte[] data, Nal nal, byte[] other)
        {
            if (nal.Length != other.Length) return false;
            for (int i = 0; i < other.Length; i++)
                if (data[nal.Start + i] != other[i]) return false;
            return true;
        }

        /// <summary>Секунды с 1 января 1904; вне диапазона 32 бит значение зажимается.</summary>
        private static uint ToMp4Time(DateTime time)
        {
            // Times before 1904 give 0. Times beyond the 32-bit range give uint.MaxValue, so
            // Created always fits the 32-bit header fields.
            long seconds = (time.Ticks - Epoch1904.Ticks) / TimeSpan.TicksPerSecond;
            if (seconds < 0) return 0;
            return seconds > uint.MaxValue ? uint.MaxValue : (uint)seconds;
        }

        /// <summary>
        /// The major brand is isom with minor version 0x200, followed by the compatible brands.
        /// avc1 is listed only for H.264.
        /// </summary>
        private static byte[] BuildFtyp(bool hevc)
        {
            var box = new BoxWriter();
            int start = box.Begin("ftyp");
            box.Ascii("isom");
            box.U32(0x200);
            box.Ascii("isom");
            box.Ascii("iso2");
            if (!hevc) box.Ascii("avc1");
            box.Ascii("mp41");
            box.End(start);
            return box.ToArray();
        }

        /// <summary>
        /// In the large form, size 1 tells readers that a 64-bit size follows the type. Both forms
        /// count the header in the size.
        /// </summary>
        private static byte[] BuildMdatHeader(long dataSize, int headerSize)
        {
            var box = new BoxWriter();
            if (headerSize == LargeMdatHeaderSize)
            {
                box.U32(1);
                box.Ascii("mdat");
                box.U64((ulong)(dataSize + LargeMdatHeaderSize));
            }
            else
            {
                box.U32((uint)(dataSize + 8));
                box.Ascii("mdat");
            }
            return box.ToArray();
        }

        /// <summary>
        /// Begin and End calls must nest in reverse order. Each End patches the size of the box
        /// opened by the matching Begin.
        /// </summary>
        private static byte[] BuildMoov(Track t, bool co64, long dataStart)
        {
            var box = new BoxWriter();
            int moov = box.Begin("moov");
            WriteMvhd(box, t);
            int trak = box.Begin("trak");
            WriteTkhd(box, t);
            int mdia = box.Begin("mdia");
            WriteMdhd(box, t);
            WriteHdlr(box);
            int minf = box.Begin("minf");
            WriteVmhd(box);
            WriteDinf(box);
            int stbl = box.Begin("stbl");
            WriteStsd(box, t);
            WriteStts(box, t);
            WriteStss(box, t);
            WriteStsc(box);
            WriteStsz(box, t);
            WriteChunkOffsets(box, t, co64, dataStart);
            box.End(stbl);
            box.End(minf);
            box.End(mdia);
            box.End(trak);
            box.End(moov);
            return box.ToArray();
        }

        /// <summary>
        /// The identity transform: 1.0 in 16.16 fixed point on the diagonal and 1.0 in 2.30 fixed
        /// point in the last cell.
        /// </summary>
        private static void WriteMatrix(BoxWriter box)
        {
            box.U32(0x00010000); box.U32(0); box.U32(0);
            box.U32(0); box.U32(0x00010000); box.U32(0);
            box.U32(0); box.U32(0); box.U32(0x40000000);
        }

        private static void WriteMvhd(BoxWriter box, Track t)
        {
            int start = box.Begin("mvhd");
            box.FullBox(t.HeaderVersion, 0);
            WriteTimes(box, t, MovieTimeScale, t.MovieDuration);
            box.U32(0x00010000); // rate 1.0
            box.U16(0x0100);     // volume 1.0
            box.Zeros(10);
            WriteMatrix(box);
            box.Zeros(24);       // preview, poster, selection, current time
            // The only track uses ID 1.
            box.U32(2);          // идентификатор следующей дорожки
            box.End(start);
        }

        private static void WriteTkhd(BoxWriter box, Track t)
        {
            int start = box.Begin("tkhd");
            box.FullBox(t.HeaderVersion, 0x000003); // дорожка включена и участвует в проигрывании
            // В версии 1 даты и длительность 64-битные.
            if (t.LongHeaders)
            {
                // Creation and modification times are both set to Created.
                box.U64(t.Created);
                box.U64(t.Created);
            }
            else
            {
                box.U32(t.Created);
                box.U32(t.Created);
            }
            box.U32(1);          // идентификатор дорожки
            box.Zeros(4);
            if (t.LongHeaders) box.U64((ulong)t.MovieDuration);
            else box.U32((uint)t.MovieDuration);
            box.Zeros(8);        // слоты и группы
            box.U16(0);          // громкость: у видеодорожки ноль
            box.U16(0);          // слои
            box.U16(0);          // бит дополнения и вариант дорожки
            box.Zeros(2);
            WriteMatrix(box);
            // Width and height are 16.16 fixed point. They were checked to be at most 65535, so
            // the shifted bits fit 32 bits after the uint cast.
            box.U32((uint)(t.Format.Width << 16));
            box.U32((uint)(t.Format.Height << 16));
            box.End(start);
        }

        private static void WriteMdhd(BoxWriter box, Track t)
        {
            int start = box.Begin("mdhd");
            box.FullBox(t.HeaderVersion, 0);
            // The media duration is the exact tick total in the 90 kHz track scale. The movie and
            // track headers use the rounded milliseconds.
            WriteTimes(box, t, TrackTimeScale, t.TrackTicks);
            box.U16(0x55C4); // язык und
            box.U16(0);
            box.End(start);
        }

        /// <summary>Даты и длительность в версии заголовка 0 (32 бита) или 1 (64 бита).</summary>
        private static void WriteTimes(BoxWriter box, Track t, uint timeScale, long duration)
        {
            if (t.LongHeaders)
            {
                box.U64(t.Created);
                box.U64(t.Created);
                box.U32(timeScale);
                box.U64((ulong)duration);
            }
            else
            {
                box.U32(t.Created);
                box.U32(t.Created);
                box.U32(timeScale);
                box.U32((uint)duration);
            }
        }

        /// <summary>
        /// Fields: pre_defined, handler type vide, 12 reserved bytes, then a zero-terminated name.
        /// </summary>
        private static void WriteHdlr(BoxWriter box)
        {
            int start = box.Begin("hdlr");
            box.FullBox(0, 0);
            box.Zeros(4);
            box.Ascii("vide");
            box.Zeros(12);
            box.Ascii("VideoConnect");
            box.U8(0);
            box.End(start);
        }

        private static void WriteVmhd(BoxWriter box)
        {
            int start = box.Begin("vmhd");
            // vmhd carries flag 1, followed by graphics mode and opcolor set to zero.
            box.FullBox(0, 1);
            box.Zeros(8);
            box.End(start);
        }

        private static void WriteDinf(BoxWriter box)
        {
            int start = box.Begin("dinf");
            int dref = box.Begin("dref");
            box.FullBox(0, 0);
            // A single data reference entry. Its flag 1 marks the media as stored in this same
            // file.
            box.U32(1);
            int url = box.Begin("url ");
            box.FullBox(0, 1); // данные в этом же файле
            box.End(url);
            box.End(dref);
            box.End(start);
        }

        /// <summary>
        /// One visual sample entry (avc1 or hvc1) holding the config box.
        /// </summary>
        private static void WriteStsd(BoxWriter box, Track t)
        {
            int start = box.Begin("stsd");
            box.FullBox(0, 0);
            box.U32(1);
            int sample = box.Begin(t.Format.SampleEntry);
            // Reserved bytes, data reference index 1, then 16 bytes of pre_defined and reserved
            // fields before width and height.
            box.Zeros(6);
            box.U16(1);
            box.Zeros(16);
            box.U16((ushort)t.Format.Width);
            box.U16((ushort)t.Format.Height);
            box.U32(0x00480000); // 72 dpi
            box.U32(0x00480000);
            box.U32(0);
            // The entry holds 1 frame per sample, a 32-byte empty compressor name, depth 24 and
            // pre_defined -1.
            box.U16(1);
            box.Zeros(32);
            box.U16(24);
            box.U16(0xFFFF);
            int config = box.Begin(t.Format.ConfigBox);
            box.Bytes(t.Format.Config, 0, t.Format.Config.Length);
            box.End(config);
            box.End(sample);
            box.End(start);
        }

        private static void WriteStts(BoxWriter box, Track t)
        {
            int start = box.Begin("stts");
            box.FullBox(0, 0);
            // A single entry: every sample has SampleDelta ticks.
            box.U32(1); // постоянная частота кадров
            box.U32((uint)t.Sizes.Length);
            box.U32((uint)t.SampleDelta);
            box.End(start);
        }

        private static void WriteStss(BoxWriter box, Track t)
        {
            int start = box.Begin("stss");
            box.FullBox(0, 0);
            // The sync sample list holds the 1-based numbers gathered in the first pass. For
            // H.265, key frames without an IRAP NAL are missing from it.
            box.U32((uint)t.SyncSamples.Count);
            foreach (int sample in t.SyncSamples) box.U32((uint)sample);
            box.End(start);
        }

        /// <summary>
        /// One entry: from chunk 1 on, each chunk holds 1 sample described by entry 1. Every sample
        /// is its own chunk, so the offset table has one offset per sample.
        /// </summary>
        private static void WriteStsc(BoxWriter box)
        {
            int start = box.Begin("stsc");
            box.FullBox(0, 0);
            box.U32(1);
            box.U32(1);
            box.U32(1);
            box.U32(1);
            box.End(start);
        }

        private static void WriteStsz(BoxWriter box, Track t)
        {
            int start = box.Begin("stsz");
            box.FullBox(0, 0);
            // Sample size 0 means the sizes differ and are listed one per sample.
            box.U32(0);
            box.U32((uint)t.Sizes.Length);
            foreach (int size in t.Sizes) box.U32((uint)size);
            box.End(start);
        }

        /// <summary>
        /// Offsets accumulate from dataStart. With dataStart 1000 and sizes 500 and 300, the
        /// entries are 1000 and 1500. With co64 false, each offset must fit 32 bits, which Write
        /// ensures.
        /// </summary>
        private static void WriteChunkOffsets(BoxWriter box, Track t, bool co64, long dataStart)
        {
            int start = box.Begin(co64 ? "co64" : "stco");
            box.FullBox(0, 0);
            box.U32((uint)t.Sizes.Length);
            long position = dataStart;
            foreach (int size in t.Sizes)
            {
                if (co64) box.U64((ulong)position);
                else box.U32((uint)position);
                position += size;
            }
            box.End(start);
        }

        private sealed class Track
        {
            public uint Created;
            public Format Format;
            public int SampleDelta;
            public long TrackTicks;
            public long MovieDuration;
            public int[] Sizes;
            public List<int> SyncSamples;

            /// <summary>Даты и длительности не помещаются в 32 бита: нужна версия заголовка 1.</summary>
            public bool LongHeaders
            {
                // Created is already clamped to 32 bits, so only the two durations can require
                // version 1.
                get { return TrackTicks > uint.MaxValue || MovieDuration > uint.MaxValue; }
            }

            public byte HeaderVersion
            {
                get { return LongHeaders ? (byte)1 : (byte)0; }
            }
        }

        private struct Nal
        {
            public int Start;
            public int Length;
        }

        private sealed class Format
        {
            public bool Hevc;
            public int[] ParameterSetTypes;
            public byte[][] ParameterSets;
            public string SampleEntry;
            public string ConfigBox;
            public byte[] Config;
            public int Width;
            public int Height;

            /// <summary>
            /// The H.264 AUD type is 9; the H.265 AUD type is 35.
            /// </summary>
            public int AudType { get { return Hevc ? 35 : NalAud; } }

            public int NalType(byte first)
            {
                // For H.264 the type is the low 5 bits of the NAL header byte. H.265 uses
                // HevcConfig.NalType.
                return Hevc ? HevcConfig.NalType(first) : first & 0x1F;
            }
        }

        /// <summary>Кадр целиком в одном буфере, выросшем до самого большого кадра.</summary>
        private sealed class FrameReader
        {
            private readonly Stream _source;

            public FrameReader(Stream source)
            {
                _source = source;
                Buffer = new byte[64 * 1024];
            }

            public byte[] Buffer { get; private set; }

            /// <summary>
            /// The buffer grows to the larger of the frame length and twice its size, and never
            /// shrinks. Callers must use the returned length, not Buffer.Length.
            /// </summary>
            public int Read(XmFrame frame)
            {
                int required = frame.DataLength;
                if (required < 0) throw new InvalidDataException("Неверная длина кадра: " + required);
                if (Buffer.Length < required) Buffer = new byte[Math.Max(required, Buffer.Length * 2)];
                // The seek is skipped when frames lie back to back in the source.
                if (_source.Position != frame.DataOffset) _source.Position = frame.DataOffset;
                int done = 0;
                // Stream.Read may return fewer bytes than requested. The loop continues until the
                // frame is complete, and a return of 0 throws.
                while (done < required)
                {
                    int read = _source.Read(Buffer, done, required - done);
                    if (read <= 0) throw new EndOfStreamException(
                        "Данные кадра обрываются: смещение " + frame.DataOffset + ", длина " + required);
                    done += read;
                }
                return required;
            }
        }

        private sealed class BoxWriter
        {
            private readonly MemoryStream _out = new MemoryStream();

            /// <summary>
            /// Writes a zero size placeholder and the four-character type. It returns the box start
            /// for End to patch.
            /// </summary>
            public int Begin(string type)
            {
                int start = (int)_out.Position;
                U32(0);
                Ascii(type);
                return start;
            }

            /// <summary>
            /// The size written covers the whole box from its start, including the 8-byte header.
            /// The position returns to the end so writing can continue.
            /// </summary>
            public void End(int start)
            {
                int end = (int)_out.Position;
                _out.Position = start;
                U32((uint)(end - start));
                _out.Position = end;
            }

            /// <summary>
            /// version goes in the top byte and the low 24 bits of flags follow.
            /// </summary>
            public void FullBox(byte version, int flags)
            {
                U32(((uint)version << 24) | (uint)(flags & 0xFFFFFF));
            }

            public void U8(byte value) { _out.WriteByte(value); }

            /// <summary>
            /// All integers are written big-endian, as MP4 requires.
            /// </summary>
            public void U16(ushort value)
            {
                _out.WriteByte((byte)(value >> 8));
                _out.WriteByte((byte)value);
            }

            public void U32(uint value)
            {
                _out.WriteByte((byte)(value >> 24));
                _out.WriteByte((byte)(value >> 16));
                _out.WriteByte((byte)(value >> 8));
                _out.WriteByte((byte)value);
            }

            public void U64(ulong value)
            {
                U32((uint)(value >> 32));
                U32((uint)value);
            }

            public void Ascii(string text)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                _out.Write(bytes, 0, bytes.Length);
            }

            public void Bytes(byte[] data, int offset, int count) { _out.Write(data, offset, count); }

            public void Zeros(int count)
            {
                for (int i = 0; i < count; i++) _out.WriteByte(0);
            }

            public byte[] ToArray() { return _out.ToArray(); }
        }
    }
}
