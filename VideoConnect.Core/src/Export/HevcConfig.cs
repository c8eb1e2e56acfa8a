using System;
using System.IO;

namespace VideoConnect.Core.Export
{
    /// <summary>
    /// Запись настройки декодера H.265 (hvcC) из VPS, SPS и PPS первого ключевого кадра, и размер
    /// кадра из SPS.
    /// </summary>
    public sealed class HevcConfig
    {
        // NAL types of the parameter sets, in the order hvcC lists its arrays.
        private const int NalVps = 32;
        private const int NalSps = 33;
        private const int NalPps = 34;

        // The general profile, tier and level take 12 bytes after the first SPS payload byte.
        private const int GeneralPtlBytes = 12;

        private HevcConfig(byte[] record, int width, int height)
        {
            Record = record;
            Width = width;
            Height = height;
        }

        /// <summary>The HEVCDecoderConfigurationRecord that goes into the hvcC box.</summary>
        public byte[] Record { get; }

        /// <summary>Frame width after the SPS conformance window.</summary>
        public int Width { get; }

        public int Height { get; }

        /// <summary>NAL unit type from the first header byte: six bits after the forbidden bit.</summary>
        public static int NalType(byte first)
        {
            return (first >> 1) & 0x3F;
        }

        /// <summary>
        /// Builds the record from NAL units without start codes. A SPS that ends too early throws
        /// <see cref="InvalidDataException"/>.
        /// </summary>
        public static HevcConfig Build(byte[] vps, byte[] sps, byte[] pps)
        {
            if (vps == null) throw new ArgumentNullException(nameof(vps));
            if (sps == null) throw new ArgumentNullException(nameof(sps));
            if (pps == null) throw new ArgumentNullException(nameof(pps));

            // The SPS is read without its 2-byte NAL header and without emulation prevention
            // bytes.
            var rbsp = Unescape(sps, 2);
            if (rbsp.Length < 1 + GeneralPtlBytes)
                throw new InvalidDataException("SPS H.265 слишком короткий");
            var bits = new BitReader(rbsp);
            bits.Skip(4); // sps_video_parameter_set_id
            int maxSubLayersMinus1 = bits.Bits(3);
            bool temporalIdNesting = bits.Bits(1) == 1;
            SkipProfileTierLevel(bits, maxSubLayersMinus1);
            bits.Ue(); // sps_seq_parameter_set_id
            int chroma = bits.Ue();
            if (chroma == 3) bits.Skip(1); // separate_colour_plane_flag
            int width = bits.Ue();
            int height = bits.Ue();
            if (bits.Bits(1) == 1)
            {
                // The conformance window is counted in chroma samples: 4:2:0 has two luma
                // samples per chroma sample across and down, 4:2:2 only across.
                int unitX = chroma == 1 || chroma == 2 ? 2 : 1;
                int unitY = chroma == 1 ? 2 : 1;
                int left = bits.Ue();
                int right = bits.Ue();
                int top = bits.Ue();
                int bottom = bits.Ue();
                width -= unitX * (left + right);
                height -= unitY * (top + bottom);
            }
            int bitDepthLuma = bits.Ue();
            int bitDepthChroma = bits.Ue();

            var record = new MemoryStream();
            record.WriteByte(1); // configurationVersion
            // Profile space, tier, profile, compatibility flags, constraint flags and level are
            // byte aligned in the SPS and are copied as they are.
            record.Write(rbsp, 1, GeneralPtlBytes);
            WriteU16(record, 0xF000);  // reserved, min_spatial_segmentation_idc 0
            record.WriteByte(0xFC);    // reserved, parallelismType 0 (unknown)
            record.WriteByte((byte)(0xFC | (chroma & 0x03)));
            record.WriteByte((byte)(0xF8 | (bitDepthLuma & 0x07)));
            record.WriteByte((byte)(0xF8 | (bitDepthChroma & 0x07)));
            WriteU16(record, 0);       // avgFrameRate unknown
            // constantFrameRate 0, the temporal layers from the SPS, and 4-byte NAL lengths.
            record.WriteByte((byte)(((maxSubLayersMinus1 + 1) & 0x07) << 3 | (temporalIdNesting ? 0x04 : 0) | 0x03));
            record.WriteByte(3); // numOfArrays
            WriteArray(record, NalVps, vps);
            WriteArray(record, NalSps, sps);
            WriteArray(record, NalPps, pps);
            return new HevcConfig(record.ToArray(), width, height);
        }

        private static void SkipProfileTierLevel(BitReader bits, int maxSubLayersMinus1)
        {
            bits.Skip(GeneralPtlBytes * 8);
            var profilePresent = new bool[maxSubLayersMinus1];
            var levelPresent = new bool[maxSubLayersMinus1];
            for (int i = 0; i < maxSubLayersMinus1; i++)
            {
                profilePresent[i] = bits.Bits(1) == 1;
                levelPresent[i] = bits.Bits(1) == 1;
            }
            // The sub-layer flags are padded with two reserved bits per missing layer up to 8.
            if (maxSubLayersMinus1 > 0)
                bits.Skip(2 * (8 - maxSubLayersMinus1));
            for (int i = 0; i < maxSubLayersMinus1; i++)
            {
                if (profilePresent[i]) bits.Skip(88);
                if (levelPresent[i]) bits.Skip(8);
            }
        }

        private static void WriteArray(MemoryStream record, int type, byte[] nal)
        {
            if (nal.Length > ushort.MaxValue)
                throw new InvalidDataException("Слишком длинный набор параметров H.265");
            // array_completeness 1: all sets of this type are in the record.
            record.WriteByte((byte)(0x80 | type));
            WriteU16(record, 1);
            WriteU16(record, nal.Length);
            record.Write(nal, 0, nal.Length);
        }

        private static void WriteU16(MemoryStream stream, int value)
        {
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }

        /// <summary>Drops the 03 of every 00 00 03 sequence, from <paramref name="from"/> on.</summary>
        private static byte[] Unescape(byte[] nal, int from)
        {
            var output = new MemoryStream(Math.Max(0, nal.Length - from));
            int zeros = 0;
            for (int i = from; i < nal.Length; i++)
            {
                if (zeros >= 2 && nal[i] == 3)
                {
                    zeros = 0;
                    continue;
                }
                zeros = nal[i] == 0 ? zeros + 1 : 0;
                output.WriteByte(nal[i]);
            }
            return output.ToArray();
        }

        /// <summary>Reads bits most significant first, and Exp-Golomb numbers.</summary>
        private sealed class BitReader
        {
            private readonly byte[] _data;
            private long _position;

            public BitReader(byte[] data)
            {
                _data = data;
            }

            public void Skip(int count)
            {
                _position += count;
            }

            public int Bits(int count)
            {
                int value = 0;
                for (int i = 0; i < count; i++)
                {
                    value = value << 1 | Bit();
                }
                return value;
            }

            /// <summary>ue(v): leading zeros n, then n bits; the value is 2^n − 1 + those bits.</summary>
            public int Ue()
            {
                int zeros = 0;
                while (Bit() == 0)
                {
                    // Values used here fit far below 31 bits; more zeros mean broken data.
                    if (++zeros > 30) throw new InvalidDataException("Неверное число в SPS H.265");
                }
                return (1 << zeros) - 1 + Bits(zeros);
            }

            private int Bit()
            {
                long index = _position >> 3;
                if (index >= _data.Length) throw new InvalidDataException("SPS H.265 обрывается");
                int bit = (_data[index] >> (7 - (int)(_position & 7))) & 1;
                _position++;
                return bit;
            }
        }
    }
}
