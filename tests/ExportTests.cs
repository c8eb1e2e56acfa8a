/*
 * Tests the export path end to end and in parts. An ExportQueue is wired with a fake device
 * serving generated streams, real file output into a fresh temporary folder, DPAPI secrets, and a
 * fake delay and clock. A run enqueues one request, waits for Done or Failed among the collected
 * states, then stops the queue so the last state is final. Further tests cover the span and
 * coverage rules, the stream scanner, the MP4 muxer and the progress-bar text. MP4 output is
 * checked both by reading box fields and by decoding it with ffprobe.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using VideoConnect.App.Views.Export;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Export;
using VideoConnect.Core.Model;
using VideoConnect.Core.Security;
using Xunit;

namespace VideoConnect.Tests
{
    public sealed class ExportTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2026, 12, 14, 10, 0, 0);
        /// <summary>
        /// Frames per second of the generated streams; expected frame counts are seconds times Fps.
        /// </summary>
        private const int Fps = 5;

        /// <summary>
        /// Unique to each test instance, so tests never share files; Dispose deletes it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "vc-export-" + Guid.NewGuid().ToString("N"));
        private readonly FakeDevice _device = new FakeDevice { Password = string.Empty };
        private readonly ConcurrentQueue<ExportJobState> _states = new ConcurrentQueue<ExportJobState>();
        private readonly ExportQueue _queue;

        public ExportTests()
        {
            // Joined as MainForm joins it: real files, the device factory, and a state listener.
            _queue = new ExportQueue(_device, new DpapiSecretProtector(), new ExportFiles(),
                new FakeDelay(), new FakeClock(), new ListLog());
            _queue.StateChanged += (sender, state) => _states.Enqueue(state);
            // By default, every download returns a generated stream starting at the requested
            // start and lasting the requested whole seconds at Fps.
            _device.Download = (channel, from, to) => XmTestStream.Build(from, (int)(to - from).TotalSeconds, Fps);
        }

        public void Dispose()
        {
            _queue.StopAsync().Wait(5000);
            // Releases any download held back by a test that closed the gate, so no worker stays
            // blocked after the test.
            _device.DownloadGate.Set();
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task Span_BecomesMp4_WhoseDurationMatchesItsFrames()
        {
            var done = await RunAsync(Start, Start.AddSeconds(10));

            Assert.Equal(ExportStage.Done, done.Stage);
            // The device is asked from 10 s earlier, for the key frame the first frames need.
            Assert.Equal(new[] { "download 1 2026-12-14 09:59:50 10:00:10" }, _device.CallsStartingWith("download "));
            Assert.Equal(
                new[] { ExportStage.Queued, ExportStage.Connecting, ExportStage.Downloading, ExportStage.Building, ExportStage.Done },
                _states.Select(s => s.Stage).Distinct().ToArray());
            // Only the finished file is left; the download and the draft are gone.
            Assert.Equal(new[] { done.FilePath }, Directory.GetFiles(_folder));
            // In stsz, the sample count comes after the size, type, version/flags and the fixed
            // sample size, which puts it at offset 16.
            var mp4 = File.ReadAllBytes(done.FilePath);
            // Keys 10:00:00..10:00:09 with their deltas: 50 frames at 5 fps make 10 s.
            Assert.Equal(10 * Fps, (int)Mp4.U32(mp4, Mp4.Find(mp4, "stsz") + 16));
            int mvhd = Mp4.Find(mp4, "mvhd");
            // In a version 0 mvhd, the timescale sits at offset 20 and the duration at 24, so
            // their quotient is the length in seconds.
            Assert.Equal(10.0, Mp4.U32(mp4, mvhd + 24) / (double)Mp4.U32(mp4, mvhd + 20));
            Assert.Equal("h264,64,64," + (10 * Fps), Mp4.Probe(mp4));
        }

        [Fact]
        public async Task Span_EndedThenLinkClosedBeforeThePoll_IsDone()
        {
            // Represents the link closing after the span has ended but before progress is polled;
            // the export must still finish as Done.
            _device.ProgressAfterEnd = -1;

            Assert.Equal(ExportStage.Done, (await RunAsync(Start, Start.AddSeconds(10))).Stage);
        }

        [Fact]
        public async Task CancelledExport_LeavesNoFile()
        {
            // With the gate closed the download is held, so the job stays in Downloading until it
            // is cancelled.
            _device.DownloadGate.Reset();
            int id = _queue.Enqueue(Request(Start, Start.AddSeconds(10)));
            Wait.Until(() => _states.Any(s => s.Stage == ExportStage.Downloading));

            // Cancellation targets the job through the id that Enqueue returned.
            _queue.CancelCurrent(id);
            await StoppedAsync();

            Assert.Equal(ExportStage.Cancelled, _states.Last().Stage);
            Assert.Empty(Directory.GetFiles(_folder));
        }

        [Theory]
        [InlineData("no records", "Записи в этом интервале нет")]
        [InlineData("no data", "Записи в этом интервале нет")]
        [InlineData("no key frame", "Записи в этом интервале нет")]
        [InlineData("other codec", "Формат записи этого регистратора не поддерживается")]
        [InlineData("wrong password", "Неверный логин/пароль")]
        public async Task FailedDevice_FailsWithItsReason(string device, string reason)
        {
            // Each case breaks the export in one way: no stream, an empty stream, deltas with no
            // key frame, a key frame with another codec value, or a refused login.
            switch (device)
            {
                case "no records": _device.Download = (channel, from, to) => null; break;
                case "no data": _device.Download = (channel, from, to) => new byte[0]; break;
                case "no key frame": _device.Download = (channel, from, to) => XmTestStream.Delta(); break;
                case "other codec": _device.Download = (channel, from, to) => XmTestStream.KeyOfCodec(from, 4); break;
                case "wrong password": _device.LoginError = DeviceErrorKind.WrongCredentials; break;
            }

            var failed = await RunAsync(Start, Start.AddSeconds(10));

            Assert.Equal(ExportStage.Failed, failed.Stage);
            // The first three cases share one reason text, so only the codec and login failures
            // are told apart.
            Assert.Equal(reason, failed.Error);
            // A failed job must leave no file behind.
            Assert.Empty(Directory.GetFiles(_folder));
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(-60, false)]
        [InlineData(1, true)]
        public void Validate_RejectsEmptyOrReversedSpan(int seconds, bool valid)
        {
            // Null means the span is valid: a zero or negative span is rejected, and one second is
            // accepted.
            Assert.Equal(valid, ExportRules.Validate(Start, Start.AddSeconds(seconds)) == null);
        }

        [Theory]
        [InlineData(true, 0, 5, RecordCoverage.Full)]
        [InlineData(true, 3, 8, RecordCoverage.Partial)]
        [InlineData(true, 60, 65, RecordCoverage.None)]
        [InlineData(false, 0, 5, RecordCoverage.Unknown)]
        public void Coverage_ReadsTheMinutesOfTheSpan(bool mapKnown, int fromMinute, int toMinute, RecordCoverage expected)
        {
            // Minutes 10:00..10:04 are recorded.
            var minutes = new RecordKind[1440];
            for (int i = 600; i < 605; i++) minutes[i] = RecordKind.Regular;

            // Start is minute 600, so 0 to 5 covers every recorded minute, 3 to 8 covers two of
            // five, and 60 to 65 covers none. A null minute map gives Unknown.
            Assert.Equal(expected, ExportRules.Coverage(mapKnown ? minutes : null, Start.AddMinutes(fromMinute), Start.AddMinutes(toMinute)));
        }

        [Fact]
        public void StreamStartingWithoutKeyFrame_IsReadFromItsFirstKey()
        {
            // Two delta frames placed before the real stream give data that begins partway through
            // a group of frames.
            var cut = XmTestStream.Delta().Concat(XmTestStream.Delta()).ToArray();
            var stream = new MemoryStream(cut.Concat(XmTestStream.Build(Start, 3, Fps)).ToArray());

            var scan = XmStreamReader.Scan(stream, Start, Start.AddSeconds(3));

            Assert.Equal(XmScanError.None, scan.Error);
            Assert.Equal(XmFrameKind.Key, scan.Frames[0].Kind);
            Assert.Equal(Start, scan.First);
            // The scanner skips the leading deltas, so 3 s at 5 fps give 15 frames counted from
            // the first key.
            Assert.Equal(3 * Fps, scan.Frames.Count);
            // Deltas alone never give a frame to start from.
            Assert.Equal(XmScanError.NoKeyFrame, XmStreamReader.Scan(new MemoryStream(cut), Start, Start.AddSeconds(3)).Error);
        }

        [Fact]
        public void Muxer_WritesHevcMp4ThatDecodes()
        {
            var raw = new MemoryStream(XmTestStream.Build(Start, 4, Fps, XmCodec.H265));
            var mp4 = new MemoryStream();

            var result = ExportMuxer.Build(raw, mp4, Start, Start.AddSeconds(4));

            Assert.True(result.Success);
            // H.265 takes its size from the SPS, cropped by the conformance window (coded 64×40).
            var bytes = mp4.ToArray();
            int tkhd = Mp4.Find(bytes, "tkhd");
            // The tkhd width and height are 16.16 fixed-point values at offsets 84 and 88, so the
            // top 16 bits hold the pixel size.
            Assert.Equal(new[] { 64, 36 }, new[] { (int)(Mp4.U32(bytes, tkhd + 84) >> 16), (int)(Mp4.U32(bytes, tkhd + 88) >> 16) });
            Assert.Equal("hevc,64,36," + (4 * Fps), Mp4.Probe(bytes));
        }

        [Theory]
        [InlineData(ExportStage.Queued, "В очереди…")]
        [InlineData(ExportStage.Connecting, "Подключение…")]
        [InlineData(ExportStage.Downloading, "Скачивание 40 %")]
        [InlineData(ExportStage.Building, "Сборка файла…")]
        [InlineData(ExportStage.Cancelled, "Отменено")]
        public void Bar_ShowsEveryStageTheQueueReports(ExportStage stage, string phase)
        {
            // Only the phase after the dash is checked, so the part naming the store and camera is
            // free to vary.
            var state = new ExportJobState(1, Request(Start, Start.AddMinutes(5)), stage, 40, null, null, null, 0);

            Assert.EndsWith(" — " + phase, ExportBar.TextFor(state));
        }

        private async Task<ExportJobState> RunAsync(DateTime start, DateTime end)
        {
            _queue.Enqueue(Request(start, end));
            // Either end stage stops the wait, and the caller then checks which one came last.
            Wait.Until(() => _states.Any(s => s.Stage == ExportStage.Done || s.Stage == ExportStage.Failed));
            await StoppedAsync();
            return _states.Last();
        }

        /// <summary>Waits until the job has ended and its states are delivered.</summary>
        private async Task StoppedAsync()
        {
            var stop = _queue.StopAsync();
            // StopAsync must finish within 5 s; racing it against a delay fails the test instead
            // of hanging it.
            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(5000)));
        }

        private ExportRequest Request(DateTime start, DateTime end)
        {
            // A fresh device id for each request; channel 1 is what appears as "download 1" in the
            // device calls.
            var device = new DeviceConfig { Id = Guid.NewGuid(), Host = "dvr", Port = 34567, User = "admin" };
            return new ExportRequest
            {
                StoreName = "Магазин",
                CameraName = "Касса",
                Camera = new VisibleCamera { Device = device, Camera = new CameraConfig { DeviceId = device.Id, Channel = 1 } },
                Start = start,
                End = end,
                Folder = _folder,
            };
        }

        /// <summary>Reads the few MP4 fields the tests check.</summary>
        private static class Mp4
        {
            /// <summary>Offset of the box with this type (its size field).</summary>
            public static int Find(byte[] data, string type)
            {
                var name = Encoding.ASCII.GetBytes(type);
                // Scans the bytes rather than walking boxes, taking the first place the four type
                // letters appear. The box starts 4 bytes earlier, where its size field is.
                for (int i = 4; i + 4 <= data.Length; i++)
                {
                    if (data[i] == name[0] && data[i + 1] == name[1] && data[i + 2] == name[2] && data[i + 3] == name[3]) return i - 4;
                }
                throw new InvalidDataException("no " + type);
            }

            public static uint U32(byte[] data, int at)
            {
                // Big-endian read, as MP4 stores its integers.
                return (uint)(data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]);
            }

            /// <summary>"codec,width,height,decoded frames" from ffprobe, which .ci/run installs.</summary>
            public static string Probe(byte[] mp4)
            {
                var path = Path.GetTempFileName();
                try
                {
                    File.WriteAllBytes(path, mp4);
                    // ffprobe decodes every frame (-count_frames) and prints codec, width, height
                    // and the decoded frame count as one CSV line. The temporary file is deleted
                    // whether or not this succeeds.
                    var start = new ProcessStartInfo("ffprobe", "-v error -count_frames -select_streams v:0 " +
                        "-show_entries stream=codec_name,width,height,nb_read_frames -of csv=p=0 \"" + path + "\"")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                    };
                    using (var process = Process.Start(start))
                    {
                        var output = process.StandardOutput.ReadToEnd().Trim();
                        process.WaitForExit();
                        return output;
                    }
                }
                finally
                {
                    File.Delete(path);
                }
            }
        }
    }
}
