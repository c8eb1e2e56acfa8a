/*
 * Integration tests drive the XM device client end to end against the SDK runtime that
 * NetSdkFixture initialises once for the class, and unit tests cover SDK error-code mapping and
 * day-map decoding. Each device test logs in through LoggedIn and then exercises one area: channel
 * probing, the record calendar, the per-minute day map, download, playback control or disconnect
 * callbacks. Each test disposes its client at the end. The shared ListLog collects runtime output,
 * which serves both as assertion text on failure and as the source of the login id in the
 * disconnect test. Async client calls are blocked on with .Result.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Export;
using VideoConnect.XmSdk;
using Xunit;

namespace VideoConnect.Tests
{
    /// <summary>Starts the SDK (the stand-in from stubs/netsdk under Mono) once for the class.</summary>
    public sealed class NetSdkFixture
    {
        /// <summary>
        /// One log is shared by every client the tests create, so the disconnect test can search
        /// lines written during any login.
        /// </summary>
        internal readonly ListLog Log = new ListLog();

        public NetSdkFixture()
        {
            // These variables are set before Init, and the tests depend on them: LoggedIn uses the
            // same user and password, the wrong-password test uses a different one, and the probe
            // test expects exactly four channels.
            Environment.SetEnvironmentVariable("VC_STUB_USER", "admin");
            Environment.SetEnvironmentVariable("VC_STUB_PASSWORD", "secret");
            Environment.SetEnvironmentVariable("VC_STUB_CHANNELS", "4");
            Environment.SetEnvironmentVariable("VC_STUB_SPEED", "600");
            // If initialisation fails, every log line gathered so far becomes the assertion
            // message.
            Assert.True(NetSdkRuntime.Init(Log), string.Join("\n", Log.Lines));
        }
    }

    public class XmSdkTests : IClassFixture<NetSdkFixture>
    {
        /// <summary>
        /// The calendar test expects this day of the month to be listed and the day before it not
        /// to be.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2025, 3, 5);
        private readonly NetSdkFixture _sdk;

        public XmSdkTests(NetSdkFixture sdk) { _sdk = sdk; }

        /// <summary>
        /// Creates a client and logs in with the configured password. If login fails, the test
        /// fails with the error kind and SDK code in the message. The caller owns the returned
        /// client and must dispose it.
        /// </summary>
        private IDeviceClient LoggedIn()
        {
            var client = new XmDeviceClientFactory(_sdk.Log).Create();
            var login = client.LoginAsync(Endpoint("secret"), CancellationToken.None).Result;
            Assert.True(login.Success, login.Error + " " + login.SdkCode);
            return client;
        }

        private static DeviceEndpoint Endpoint(string password) =>
            new DeviceEndpoint { Host = "127.0.0.1", Port = 34567, User = "admin", Password = password };

        [Fact]
        public void Login_probe_calendar_and_day_map_come_from_the_device()
        {
            using (var client = LoggedIn())
            {
                var probes = client.ProbeChannelsAsync(CancellationToken.None).Result;
                Assert.Equal(4, probes.Count);
                Assert.All(probes, probe => Assert.True(probe.Available));

                var days = client.GetRecordDaysAsync(2025, 3, CancellationToken.None).Result;
                Assert.True(days.Success);
                Assert.Contains(5, days.Days);
                Assert.DoesNotContain(4, days.Days);

                // An afternoon time is passed, yet the result covers the whole day: 24 × 60 = 1440
                // minute slots per channel.
                var map = client.GetDayRecordsAsync(Day.AddHours(15), CancellationToken.None).Result;
                Assert.True(map.Success);
                // Channel 0 must show all three recording kinds, while channel 3 must have no
                // recording in any minute.
                RecordKind[] minutes = map.Records.Minutes(0);
                Assert.Equal(1440, minutes.Length);
                Assert.Contains(RecordKind.Regular, minutes);
                Assert.Contains(RecordKind.Motion, minutes);
                Assert.Contains(RecordKind.Alarm, minutes);
                Assert.All(map.Records.Minutes(3), kind => Assert.Equal(RecordKind.None, kind));
            }
        }

        [Fact]
        public void Wrong_password_is_wrong_credentials()
        {
            using (var client = new XmDeviceClientFactory(_sdk.Log).Create())
            {
                var login = client.LoginAsync(Endpoint("nope"), CancellationToken.None).Result;
                Assert.False(login.Success);
                // Failure must be classified, not just reported: the error kind has to be
                // WrongCredentials.
                Assert.Equal(DeviceErrorKind.WrongCredentials, login.Error);
            }
        }

        /// <summary>
        /// Collects downloaded bytes. Writes lock on the stream because data may arrive on a thread
        /// other than the test's. Ended is volatile so that the waiting loop sees the flag once
        /// OnEnd sets it.
        /// </summary>
        private sealed class Sink : IDownloadSink
        {
            public readonly MemoryStream Data = new MemoryStream();
            public volatile bool Ended;
            public void OnData(byte[] buffer, int count) { lock (Data) Data.Write(buffer, 0, count); }
            public void OnEnd() { Ended = true; }
        }

        [Fact]
        public void Download_streams_readable_frames_to_the_sink_and_reports_the_end()
        {
            DateTime from = Day.AddHours(12);
            DateTime to = from.AddSeconds(20);
            var sink = new Sink();
            using (var client = LoggedIn())
            {
                var open = client.StartDownloadAsync(0, from, to, sink, CancellationToken.None).Result;
                Assert.True(open.Success, open.Error.ToString());
                using (IRecordDownload download = open.Download)
                {
                    // Blocks until the sink has seen OnEnd; only then are the end flag and a
                    // progress of 100 checked.
                    Wait.Until(() => sink.Ended);
                    Assert.True(download.EndReported);
                    Assert.Equal(100, download.GetProgressAsync().Result);
                }
            }

            // Rewinds the collected bytes so the scan starts at the first frame. The first and
            // last timestamps must equal the requested bounds exactly.
            sink.Data.Position = 0;
            XmScanResult scan = XmStreamReader.Scan(sink.Data, from, to);
            Assert.Equal(XmScanError.None, scan.Error);
            Assert.Equal(from, scan.First);
            Assert.Equal(to, scan.Last);
            // There is one key frame per second over a closed 20-second range: seconds 0 through
            // 20 give 21.
            Assert.Equal(21, scan.KeyFrames);
        }

        [Fact]
        public void Playback_takes_pause_and_every_speed_until_disposed()
        {
            using (var client = LoggedIn())
            {
                // Opens channel 1 for a one-hour range, with IntPtr.Zero as the native handle
                // argument.
                var open = client.OpenPlaybackAsync(1, Day.AddHours(12), Day.AddHours(13), IntPtr.Zero, CancellationToken.None).Result;
                Assert.True(open.Success, open.Error.ToString());
                IPlayback playback = open.Playback;
                Assert.True(playback.SetPaused(true));
                // Every value of PlaybackSpeed must be accepted, so a speed added to the enum must
                // also be supported by the client.
                Assert.All(Enum.GetValues(typeof(PlaybackSpeed)).Cast<PlaybackSpeed>(), speed => Assert.True(playback.SetSpeed(speed)));
                // After disposal the playback must refuse further control, so SetPaused returns
                // false.
                playback.Dispose();
                Assert.False(playback.SetPaused(false));
            }
        }

        [Fact]
        public void Native_disconnect_reaches_its_client_once()
        {
            using (var client = LoggedIn())
            {
                int raised = 0;
                client.Disconnected += (sender, e) => raised++;
                // The login id is read from the shared log: the last line with "loginId=<digits>"
                // followed by the fixed text. Tests in one class run one after another under
                // xUnit, so that line belongs to this test's login.
                int loginId = int.Parse(Regex.Matches(string.Join("\n", _sdk.Log.Lines), @"loginId=(\d+), ПО")
                    .Cast<Match>().Last().Groups[1].Value);

                // The callback for an unknown id (offset by 1000) must be ignored. A repeated
                // callback for the real id must not raise the event again, so the count ends at 1.
                NetSdkRuntime.OnDisconnect(loginId + 1000, IntPtr.Zero, 0, IntPtr.Zero);
                NetSdkRuntime.OnDisconnect(loginId, IntPtr.Zero, 0, IntPtr.Zero);
                NetSdkRuntime.OnDisconnect(loginId, IntPtr.Zero, 0, IntPtr.Zero);

                Assert.Equal(1, raised);
            }
        }

        /// <summary>
        /// Several SDK codes collapse onto one kind: locked and blacklisted both become UserLocked,
        /// network and connect failures both become Unreachable. Code 0 maps to Unknown.
        /// </summary>
        [Theory]
        [InlineData(XmErrorMap.NoSuchUser, DeviceErrorKind.WrongCredentials)]
        [InlineData(XmErrorMap.UserLocked, DeviceErrorKind.UserLocked)]
        [InlineData(XmErrorMap.UserBlacklisted, DeviceErrorKind.UserLocked)]
        [InlineData(XmErrorMap.TooManyConnections, DeviceErrorKind.LimitReached)]
        [InlineData(XmErrorMap.NetworkError, DeviceErrorKind.Unreachable)]
        [InlineData(XmErrorMap.ConnectFailed, DeviceErrorKind.Unreachable)]
        [InlineData(XmErrorMap.Timeout, DeviceErrorKind.Timeout)]
        [InlineData(XmErrorMap.InvalidHandle, DeviceErrorKind.SessionLost)]
        [InlineData(XmErrorMap.NotLoggedIn, DeviceErrorKind.SessionLost)]
        [InlineData(XmErrorMap.NoFiles, DeviceErrorKind.NoRecords)]
        [InlineData(0, DeviceErrorKind.Unknown)]
        public void Sdk_codes_map_to_error_kinds(int code, DeviceErrorKind kind)
        {
            Assert.Equal(kind, XmErrorMap.Map(code));
        }

        [Fact]
        public void Day_map_holds_two_minutes_a_byte_low_nibble_first_strongest_kind_wins()
        {
            // 720 bytes at two minutes per byte give 1440 minutes. Byte n holds minute 2n in its
            // low nibble and minute 2n + 1 in its high nibble, so map[719] covers minutes 1438 and
            // 1439.
            var map = new byte[720];
            map[0] = 0x21;   // minute 0 regular, minute 1 alarm
            map[1] = 0x53;   // minute 2 alarm with regular, minute 3 motion with regular
            map[2] = 0x60;   // minute 4 none, minute 5 alarm with motion
            map[719] = 0x80; // minute 1438 none, minute 1439 another bit alone: regular

            RecordKind[] minutes = RecordMapDecoder.Decode(map);

            Assert.Equal(1440, minutes.Length);
            Assert.Equal(new[] { RecordKind.Regular, RecordKind.Alarm, RecordKind.Alarm, RecordKind.Motion, RecordKind.None, RecordKind.Alarm },
                minutes.Take(6).ToArray());
            Assert.Equal(new[] { RecordKind.None, RecordKind.Regular }, minutes.Skip(1438).ToArray());
            // Only minutes 0, 1, 2, 3, 5 and 1439 are set, so exactly six are not None; every zero
            // byte must decode to two Nones.
            Assert.Equal(6, minutes.Count(kind => kind != RecordKind.None));
        }
    }
}
