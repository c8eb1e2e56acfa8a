/*
 * Produces in-memory byte streams in the XM recording layout so that XmStreamReader can be fed in
 * tests. Two sets of pre-encoded frames are decoded from Base64 and cut into per-frame arrays by
 * AccessUnits when the class is first used. Build writes, for each second, a key frame and then
 * delta frames taken in order from one set. WriteKey and WriteDelta both emit a four-byte start
 * code, a little-endian length and the payload; the key header also adds codec, rate, size and
 * packed time. Delta and KeyOfCodec give single frames for building streams that start mid-chain
 * or name a different codec.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VideoConnect.Core.Export;

namespace VideoConnect.Tests
{
    /// <summary>
    /// Builds recordings in the XM stream format that XmStreamReader reads: one key frame per
    /// second (16-byte header with codec, rate, size, time and length), then delta frames (8-byte
    /// header). Payloads are real Annex B frames of a 64×64 H.264 or 64×36 H.265 picture made
    /// with ffmpeg (testsrc, keyint 25, no B-frames, SEI removed).
    /// </summary>
    internal static class XmTestStream
    {
        /// <summary>
        /// This is the upper bound on fps in Build: each second uses frames[0] through frames[fps −
        /// 1], and each encoded set holds 25 frames.
        /// </summary>
        public const int MaxFps = 25;

        // ffmpeg -f lavfi -i testsrc=s=64x64:r=25 -frames:v 25 -c:v libx264 -g 25 -bf 0
        //   -bsf:v h264_mp4toannexb,filter_units=remove_types=6 -f h264
        private static readonly byte[][] H264Frames = AccessUnits(Convert.FromBase64String(
            "AAAAAWdkAAqssghNgIgAAAMACAAAAwGQeJEyQAAAAAFo68PLIsAAAAABZYiEN9/XS1hH/BZg/XLjj+elZ1KL4YjYoGfLEb+p" +
            "dVQnzaA6BCuJLZxWmz/FWe/amBHwmXQlV8CDqblh0NvmHPwen/9c0YiNLGPMRPxQk2pf+tjohFHPeQwyddYLWu+tkjaauHtu" +
            "ksWbsHoCAh1o2fH5jvrEmsk767AM4I274wyxw4FwKjN8HSBbbClUtODrvK397ih4RaA0S0/sjojEdFH6WCu9W6tuOM4+j5v1" +
            "K8cpGu6nDvrUGryFO0q/pbTyu2Vrpl+FZrakjG6JKJ2L6YKK0pl3TI7OQhzRlWjVY7G4Rtdc7TMF4X0zRT7Cq/LSfFhAJ4Oj" +
            "e/06FLSNqTIAYtH7M6roAwWmBpe5I8WRB0hFgzTreqNz3BLV0+DDaXVFvFiaM0FQtOv+86o/KE7zwF5oOGUH87SG9L2Co8uG" +
            "C9PYCsLxHicwwNVZMu8rbtFOlfP2lFo5cd5I8Wz8ScuoiyWBEBTL43luLYPdVUKie5xManHMLtN77xEQZ3rJAZG2weAcpx8N" +
            "6EUIJByx0sgebqguz2q14NF8Ay2PYlDQXWsQ3k9vASKG1UYXbPo3pGzRV+Gh1Zz3qIZUjBSYok8+YXjPCC/iQrzyhM8eI7QM" +
            "D48F6vCxzL8ei4dlOi2YkcHInrEgJGc4dKo98s1nVPeoo+I5iip6GozNQVaIJBFohOKNyH7mKO7zPGHerSp+W28/Achfi6RK" +
            "/kLEH1IEXGP1nm3MI7bbukRuaE//kIGdKNcf8tZdRmlcO0/6neIYGhgbkaa5nYw6Tezso33FRMOIUlOTMbO1Z6vKabBb4Qx0" +
            "1opE1QwHTduE8jXLIrMriai5WcAad0DmKv9t5TtNWqIqXqT4VbJZ6voXOmgedlvcnshfiKYHqw3IJYqmUuUS+Urlur7RO1y6" +
            "Gkl0Opp215WBWaZFiCGOxNY/LldcDkSasFxkk+UDii4XAfr2RzYfdz5BLVi6z/C+CfETQXHE/G7bphcagCEQLd5v4N6qY7K9" +
            "2wTAphNzMUj9UWNjdkd7MWPUnGuQQqlRfvWoOBS4C3dnlCq6irM3TmEAAAABQZo7E38m6mbCnMUsFechmGWnCNJToK2Ro/ye" +
            "5xrwbC7gOSXAvwAAAAFBmk8IZMphNwQA0qoD0u+gtWVPS5h9uWMQiIs5Sy5N4QAAAAFBmnJ4Q8mUwJv/BAGSjZ9zqxdd1bn4" +
            "AAAAAUGaknhDyZTAm/8EANLJ5X4r+mtMXYsaTQQaZZtBAAAAAUGasnhDyZTAm/8EANK4U4lskftok/4NTZ3ioKDXtk12A2lE" +
            "/xLaxEEAAAABQZrSeEPJlMCb/wO/H/RXHIaZuiRg3wOqetBxSf9lv9sRukUh/4AeXcHBC79Yno3oGFdBAAAAAUGa8nhDyZTA" +
            "m/8EANKRcmOa3QZky+sOzwVElQAAAAFBmxJ4Q8mUwIj/BbgO/+tiNSLbc0fvp0Gq9UwjJb2tUJseX97vx9nC7FR03AhfgYAA" +
            "AAABQZsyeEPJlMCI/wW9eWgsY2HTFlQqFP+7OL/tgwP65KnqVy4ivAYAAAABQZtSeEPJlMCI/wXJw6YGZHuFY+Eb+YWAlHTO" +
            "6I9R8tK0QQAAAAFBm3J4Q8mUwIj/BcjIaET8eK1HA7SHR0/0BzgDsnM6E1sReCsNoJ8IerpEYAAAAAFBm5J4Q8mUwIj/Bb16" +
            "z5nkZd83xGAqQDXRXbq8eh6+Imvyilx4AAAAAUGbsnhDyZTAiv8JGunvkjhymkHq0nJp3HE4bIg+7EL1yAcQ3fkAAAABQZvS" +
            "eEPJlMCK/wkGBIa7OMaVfN7U+tcGFIhmQRo4EaJoxvUSHABbAAAAAUGb8nhDyZTAiv8JBD5rZMl70cFYfTjON/xR8S0hu9Zp" +
            "AAAAAUGaEnhDyZTAiv8JBD8DcXTZTXAwR1xnk08UrvjPULrkc9vTw+iONdcWQ/qMd8AAAAABQZoyeEPJlMCM/wqbujxfQ9YR" +
            "O6chnD3TRd3VgAAAAAFBmlJ4Q8mUwIz/CpH00TJLkOTW8KZnU4r76GdOSxhBTb0lfNPs4xfBAAAAAUGacnhDyZTAjv8OVAsl" +
            "4TwFb9YpmEsfR65u3ihIAAAAAUGaknhDyZTAjv8MHFS3TsYlYmqmYVwuuVsAAAABQZqyeEPJlMCEPxCulYgw9zRUtiVuw1Qx" +
            "FD7hAAAAAUGa0nhDyZTAhL8XRYOSiHMIA8Ng31ObYJ5NfnAAAAABQZryeEPJlMCFPxbpzg/NR7OPAnAngQAAAAFBmxJ4Q8mU" +
            "wIY/GtDKoQ=="), XmCodec.H264);

        // ffmpeg -f lavfi -i testsrc=s=64x36:r=25 -frames:v 25 -c:v libx265
        //   -x265-params keyint=25:bframes=0 -f hevc, SEI NAL units dropped; coded 64×40 with a
        //   conformance window down to 64×36.
        private static readonly byte[][] H265Frames = AccessUnits(Convert.FromBase64String(
            "AAAAAUABDAH//wFgAAADAJAAAAMAAAMAHpKAkAAAAAFCAQEBYAAAAwCQAAADAAADAB6gIIKfeWSrkyvAWgIAAAMAAgAAAwAy" +
            "EAAAAAFEAcFz0IkAAAABKAGvHYC576Abf/inH8Ls0skAULKsfzA0DYl9lYJxf/MEb4vvakgGBA/nn/7EfjQMdLiQdE+TAw4I" +
            "bbsfqSuVaZqP1pqfEz9hWNw19gE9v2B+Qn9WwVGQrdk3XUoSpbYCfi1jCAc6hAiwHgwRizqSKFckh/aR3t18MiyeQmAnb2+a" +
            "s03NvlVQMM8Ac3kH445GxxHLxQC8c5Fkwwn3QqxhMwRN9hOgmN9jBNQHJ5wNsj/MuooHevKU1dYqy96NG1PPDDn9Rh4vf/Xy" +
            "6K/dzhQygdT6v3MSw1FWWFBiqMJ4z3BwZiwjQMNpoPmzw9z3NfwqR3QVk9dUo92aXrCsM6rOCLAa8YFmYTSiGd4vtIvZfagu" +
            "vy+eS65e8GIAb8qpATwzXnhZldClFFSRSSKJpVdbhV/SjRgJqCBXzF/ukt3GXwZKoE6/P9xYh0llQlaYPwm5s60CnK3OpnTq" +
            "Hls10Qxxgb4Zv4iRS/rPjH53I7oqo6a7yFNV/9F73F3BJVc+rkie/f2Y9HLQcdJqURjcOZR9fJUS352+suPcV+6FSrv4BThV" +
            "D/I9eAVraibGRAxyBdnLKk2pya48AAAAAQIB0Al+EMY7/aLN0I0ou2pZI/Bg4mAAAAABAgHQEf/UQwY5/bq4Cg4iwjJe9Dui" +
            "IVCMGP9ggs/x+DVICIzAZ0wzgAAAAAECAdAYn/3EMBjk/bq4ChefCYgG1HXHG4cH/DycWcAAAAABAgHQIJ/9xDAY7P26rJDO" +
            "7c3b6S5brIsHP6AO8Vo89klM/81hxnXz9GnjsiD23yMJWAAAAAECAdAon/3EMBjk/bqyDWDYPNLo+qR7BI5RgxOiC4AAAAAB" +
            "AgHQMJ/9xDAY7P26rJDW8BSlUpEuVA01StoMAiF1WuuDFAyFxQFVQQmI4awByBSq2LhAAAAAAQIB0Dif/cQwGOT9ullesSvp" +
            "4MSMr59038XHSe/XgAAAAAECAdBAn/3EMBjk/bq4ChH9JrOuRBOMkBDLGKCyjt9xVWgr2U2yPi6AUS5JL5yF7Bu5cIAAAAAB" +
            "AgHQSJ/9xDAY7P26rMIaBferug3fOIYszhwAAAABAgHQUJ/9xDAY5P26uBAp4B75agnYm79n+T0onfUUgylb8PRyr2JXXgzy" +
            "zG2AAAAAAQIB0Fif/cQwGOz9uqzBKDShH+tJTLhyBgJ4QWsDr7g8gs5fnp/Jjsquo4QwQAAAAAECAdBgn/3EMBjk/bqsulHu" +
            "1VT0Hp146OIKY9a8vAa9t+AAAAABAgHQaJ/9xDAY5P26uBBWeiuGdmCNYEhnvwLjVI/GvOJHPmTGVLyCkws14uEAAAABAgHQ" +
            "cJ/9xDAY7P23UEB16v4P8soLAAAAAQIB0Hif/cQwGOT9uqzwDtSHxp8iwpcmVQcyrV3AiwBjfBlfMJwjCvBDzb6ZJGXP0hfN" +
            "lAAAAAECAdCAn/3EMBjk/bphFszrzYlh5zxNhCpnpgvrbrNoHiVhBoAAAAABAgHQiJ/9xDAY7P26uBY7MKkCFVOhWLj2DM53" +
            "p/s4AAAAAQIB0JCf/cQwGOz9uq1YBkjdqG2NJ+B39VzFp25j0BZn4tPAAAAAAQIB0Jif/cQwGOz9uQZKhyHfqxH7C2tWbGWh" +
            "MLlyhcPnHIQAAAABAgHQoJ/9xDAY5P26rh9B+E6LZFAAAAABAgHQqJ/9xDAY5P25AoncMsOyM8UUawv/7Ub+j6RKdwkYc8J/" +
            "IBhjh+0AAAABAgHQsJ/9xDAY7Pl2pgAAAAECAdC4n/3EMBjklL89qYAAAAABAgHQwJ/9xDAY7Pl2pg=="), XmCodec.H265);

        /// <summary>
        /// <paramref name="seconds"/> seconds from <paramref name="start"/>: a key frame at every
        /// whole second followed by fps − 1 delta frames, so the stream holds seconds × fps frames.
        /// </summary>
        public static byte[] Build(DateTime start, int seconds, int fps, int codec = XmCodec.H264)
        {
            // With fps = 25, one second writes key frame frames[0] and then deltas frames[1]
            // through frames[24]. When seconds ≤ 0, the result is an empty array.
            if (fps < 1 || fps > MaxFps) throw new ArgumentOutOfRangeException(nameof(fps));
            var frames = codec == XmCodec.H265 ? H265Frames : H264Frames;
            int width = 64;
            // For H.265 the height of 36 is stored as (36 + 7) / 8 = 5 units, i.e. 40 pixels,
            // which matches the coded size.
            int height = codec == XmCodec.H265 ? 36 : 64;
            var output = new MemoryStream();
            for (int second = 0; second < seconds; second++)
            {
                // Every second restarts at frames[0], so each key frame carries the same picture
                // plus the stream's parameter sets. This lets each second decode without the
                // seconds before it.
                WriteKey(output, start.AddSeconds(second), fps, codec, width, height, frames[0]);
                for (int i = 1; i < fps; i++) WriteDelta(output, frames[i]);
            }
            return output.ToArray();
        }

        /// <summary>One delta frame, as a stream cut in the middle of a key chain begins.</summary>
        public static byte[] Delta()
        {
            var output = new MemoryStream();
            // Uses the second H.264 frame, which depends on a key frame that this output does not
            // contain.
            WriteDelta(output, H264Frames[1]);
            return output.ToArray();
        }

        /// <summary>A key frame header naming another codec, followed by a small payload.</summary>
        public static byte[] KeyOfCodec(DateTime time, int codec)
        {
            var output = new MemoryStream();
            // Only the low four bits of codec are written; the rate of 25 and the 64×64 size are
            // fixed.
            WriteKey(output, time, 25, codec, 64, 64, new byte[] { 0, 0, 0, 1, 0x40, 1, 2, 3 });
            return output.ToArray();
        }

        private static void WriteKey(Stream output, DateTime time, int fps, int codec, int width, int height, byte[] payload)
        {
            // Width is stored in 8-pixel units across 12 bits. The low byte goes in header byte 6
            // and bits 8 and up go into the high nibble of byte 4; for width 64 these are 8 and 0.
            // Byte 5 holds fps and byte 7 holds the height units.
            int widthUnits = width / 8;
            output.Write(new byte[] { 0, 0, 1, 0xFC }, 0, 4);
            output.WriteByte((byte)((codec & 0x0F) | (widthUnits >> 8) << 4));
            output.WriteByte((byte)fps);
            output.WriteByte((byte)widthUnits);
            output.WriteByte((byte)((height + 7) / 8));
            // Time packs second (bits 0–5), minute (6–11), hour (12–16), day (17–21), month
            // (22–25) and year − 2000 (26 and up). For example, 01:02:03 fills the low bits with 3
            // | 2<<6 | 1<<12 = 4227.
            WriteUInt32(output, (uint)(time.Second | time.Minute << 6 | time.Hour << 12 | time.Day << 17
                | time.Month << 22 | (time.Year - 2000) << 26));
            // The length field counts payload bytes only; the 16-byte header is not included.
            WriteUInt32(output, (uint)payload.Length);
            output.Write(payload, 0, payload.Length);
        }

        private static void WriteDelta(Stream output, byte[] payload)
        {
            // A delta header is just the start code and the length, 8 bytes in all.
            output.Write(new byte[] { 0, 0, 1, 0xFD }, 0, 4);
            WriteUInt32(output, (uint)payload.Length);
            output.Write(payload, 0, payload.Length);
        }

        private static void WriteUInt32(Stream output, uint value)
        {
            // Writes the least significant byte first (little-endian), whatever the machine's byte
            // order.
            for (int i = 0; i < 4; i++) output.WriteByte((byte)(value >> (8 * i)));
        }

        /// <summary>Splits Annex B data into frames: each frame ends with its slice NAL unit.</summary>
        private static byte[][] AccessUnits(byte[] data, int codec)
        {
            var starts = new List<int>();
            // Only four-byte start codes (00 00 00 01) are recognised, and the NAL header is taken
            // as the byte after them.
            for (int i = 0; i + 3 < data.Length; i++)
            {
                if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 0 && data[i + 3] == 1) starts.Add(i);
            }
            var frames = new List<byte[]>();
            int frameStart = 0;
            for (int n = 0; n < starts.Count; n++)
            {
                byte header = data[starts[n] + 4];
                // H.265 keeps the NAL type in bits 1–6 of the first header byte, H.264 in bits
                // 0–4.
                int type = codec == XmCodec.H265 ? (header >> 1) & 0x3F : header & 0x1F;
                // VCL NAL types: 1..5 for H.264, 0..31 for H.265.
                bool slice = codec == XmCodec.H265 ? type < 32 : type >= 1 && type <= 5;
                // Non-slice units such as parameter sets are skipped here but not lost. They stay
                // in the span that the next slice's frame takes, so the first frame carries the
                // stream headers.
                if (!slice) continue;
                // A frame runs from the end of the previous frame to the next start code or the
                // end of the data. Non-slice units after the last slice belong to no frame and are
                // dropped.
                int end = n + 1 < starts.Count ? starts[n + 1] : data.Length;
                var frame = new byte[end - frameStart];
                Buffer.BlockCopy(data, frameStart, frame, 0, frame.Length);
                frames.Add(frame);
                frameStart = end;
            }
            return frames.ToArray();
        }
    }
}
