/*
 * These tests drive ArchivePlayer through a fake device, clock and delay. They check the device
 * calls it makes, the tile statuses it posts to an ITileSink, and the ArchiveState it reports,
 * along with the view, day-map and camera-selection rules around it. Each test gets a fresh store
 * with one device and six enabled cameras on channels 0 to 5, plus a day map that records all day
 * on every channel unless the test replaces it. Device calls are compared as text. Statuses are
 * kept with their generation, so a check reads only those of the current playback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VideoConnect.App.Views;
using VideoConnect.App.Views.Archive;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Model;
using VideoConnect.Core.Security;
using VideoConnect.Core.Storage;
using VideoConnect.Core.Viewing;
using Xunit;

namespace VideoConnect.Tests
{
    /// <summary>The archive player as the archive screen drives it, and the archive's rules.</summary>
    public sealed class ArchiveTests : IDisposable
    {
        private static readonly DateTime Today = new DateTime(2026, 12, 15);
        /// <summary>
        /// The moment 11 hours into the reference day (minute 660) that most tests start from.
        /// </summary>
        private static readonly DateTime At = Today.AddHours(11);

        private readonly FakeDevice _device = new FakeDevice();
        /// <summary>
        /// Tests move this clock forward to make playback time pass for the player.
        /// </summary>
        private readonly FakeClock _clock = new FakeClock();
        /// <summary>
        /// Records each delay the player asks for in Asked, so retry waits can be checked without
        /// sleeping.
        /// </summary>
        private readonly FakeDelay _delay = new FakeDelay();
        private readonly Sink _sink = new Sink();
        private readonly StoreConfig _store;
        private readonly IReadOnlyList<VisibleCamera> _visible;
        private readonly ArchivePlayer _player;

        public ArchiveTests()
        {
            // The password is stored in the prefixed form that Secrets below can open.
            var device = new DeviceConfig { Id = Guid.NewGuid(), Host = "10.0.0.7", Port = 34567, User = "admin", PasswordProtected = "p:pass" };
            _store = new StoreConfig { Id = Guid.NewGuid(), Name = "Магазин", Devices = { device } };
            for (int channel = 0; channel < 6; channel++)
            {
                _store.Cameras.Add(new CameraConfig { DeviceId = device.Id, Channel = channel, Name = "Кам" + channel, Enabled = true });
            }
            _visible = StoreLayout.VisibleCameras(_store);
            // Unless a test says otherwise, every camera records all day.
            _device.Days = day => Map(day, 0, DayRecords.MinutesPerDay, 0, 1, 2, 3, 4, 5);
            // Every test starts from this player; Dispose stops it and then disposes it.
            _player = new ArchivePlayer(_device, new Secrets(), _sink, _delay, _clock, new ListLog());
        }

        public void Dispose()
        {
            // Stop is given at most 5 s before disposal, so a stuck stop cannot hold up the test
            // run.
            _player.StopAsync().Wait(5000);
            _player.Dispose();
        }

        /// <summary>Protected texts start with "p:"; any other text cannot be opened.</summary>
        private sealed class Secrets : ISecretProtector
        {
            public string Protect(string secret) => "p:" + secret;
            /// <summary>
            /// Any text without the prefix throws SecretUnavailableException, which the
            /// bad-credentials test uses for a password that cannot be opened.
            /// </summary>
            public string Unprotect(string text) => text.StartsWith("p:", StringComparison.Ordinal)
                ? text.Substring(2)
                : throw new SecretUnavailableException("чужой компьютер", null);
        }

        /// <summary>
        /// Records every status the player posts, across threads, in arrival order. Of filters for
        /// one tile of one generation, so statuses from an earlier playback never enter a check.
        /// </summary>
        private sealed class Sink : ITileSink
        {
            public readonly ConcurrentQueue<(int Generation, int Tile, TileStatus Status)> Seen = new ConcurrentQueue<(int, int, TileStatus)>();
            public void SetStatus(int generation, int tileIndex, TileStatus status) { Seen.Enqueue((generation, tileIndex, status)); }
            public TileStatus[] Of(int generation, int tile) => Seen.Where(s => s.Generation == generation && s.Tile == tile).Select(s => s.Status).ToArray();
        }

        /// <summary>A day map with regular recording from one minute to another on the channels.</summary>
        private static DayRecords Map(DateTime day, int fromMinute, int toMinute, params int[] channels)
        {
            // Minutes outside fromMinute to toMinute (end excluded) keep the array's default, and
            // unlisted channels get no entry. For example, Map(day, 600, 720, 0) marks minutes 600
            // to 719 on channel 0 only.
            var map = new Dictionary<int, RecordKind[]>();
            foreach (int channel in channels)
            {
                map[channel] = new RecordKind[DayRecords.MinutesPerDay];
                for (int i = fromMinute; i < toMinute; i++) map[channel][i] = RecordKind.Regular;
            }
            return new DayRecords(day, map);
        }

        private void Start(DateTime at, params int[] channels)
        {
            VisibleCamera[] cameras = channels.Select(c => _visible[c]).ToArray();
            // Each camera gets a fake window handle (100, 101, and so on), and StartAsync must
            // complete within 5 s.
            Assert.True(_player.StartAsync(_store, cameras, cameras.Select((c, i) => new IntPtr(100 + i)).ToArray(), at).Wait(5000));
        }

        /// <summary>
        /// Seconds are part of the text, so a playback from a shifted moment never matches one from
        /// the original moment.
        /// </summary>
        private static string Playback(int channel, DateTime from) => "playback " + channel + " " + from.ToString("yyyy-MM-dd HH:mm:ss");

        [Fact]
        public void Start_OpensEachCameraAtTheMomentAndReportsTheDayMap()
        {
            // Channel 0 records minutes 600 to 719, so minute 650 is recorded and At (minute 660)
            // falls inside. Channel 2 gets no entry at all.
            _device.Days = day => Map(day, 600, 720, 0);
            var states = new ConcurrentQueue<ArchiveState>();
            _player.StateChanged += states.Enqueue;

            Start(At, 0, 2);

            // The calls are sorted because the two cameras may open in either order.
            Assert.Equal(new[] { Playback(0, At), Playback(2, At) }, _device.CallsStartingWith("playback ").OrderBy(c => c));
            ArchiveState state = _player.State;
            Assert.Equal(MapStatus.Loaded, state.Map);
            Assert.Equal(new[] { true, true }, state.TileMapKnown);
            Assert.Equal(RecordKind.Regular, state.TileMinutes[0][650]);
            Assert.All(state.TileMinutes[1], kind => Assert.Equal(RecordKind.None, kind));
            Assert.Equal(At, state.Position);
            // Loading must have been reported on the way to Loaded.
            Assert.Contains(states, s => s.Map == MapStatus.Loading);
            // Channel 2 has nothing that day, so its tile says so once the map is in.
            Assert.Equal(new[] { TileStatus.Connecting, TileStatus.Playing }, _sink.Of(_player.Generation, 0));
            Assert.Equal(TileStatus.Connecting, _sink.Of(_player.Generation, 1).First());
            Assert.Equal(TileStatus.NoRecord, _sink.Of(_player.Generation, 1).Last());
        }

        [Fact]
        public void ArchiveView_PlaysTheChosenCamerasThroughItsPlayer()
        {
            using (var form = new Form())
            {
                var view = new ArchiveView(_device, new Secrets(), new StateStore(Path.GetTempPath(), new ListLog()), _clock, new ListLog());
                form.Controls.Add(view);
                // The form stays hidden, so the handle the tile sink posts through is made here.
                _ = view.Handle;

                // OpenAsync is not awaited here, so the captions can be checked while the
                // connection is still under way.
                Task open = view.OpenAsync(_store, new[] { _visible[0], _visible[2] }, At);
                // The captions carry each tile's status text until it plays.
                CameraTile[] tiles = Descendants(view).OfType<CameraTile>().ToArray();
                Assert.Equal("Кам0 · " + TileStatusText.For(TileStatus.Connecting), tiles[0].Title);
                // UntilPumped keeps the message loop running, because status changes reach the
                // tiles through the view's handle. The wait ends once both captions have lost
                // their status text and every export camera has its minute map.
                Wait.UntilPumped(() => open.IsCompleted && tiles[0].Title == "Кам0" && tiles[1].Title == "Кам2"
                    && view.GetExportContext().Cameras.All(camera => camera.Minutes != null));

                Assert.Equal(At, view.GetExportContext().Moment);
                Assert.True(view.CloseAsync().Wait(5000));
                // Closing the view must end with logout as the last device call.
                Assert.Equal("logout", _device.Calls.Last());
            }
        }

        /// <summary>
        /// A depth-first walk in which each child is followed by all of its own descendants.
        /// </summary>
        internal static IEnumerable<Control> Descendants(Control control) =>
            control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

        [Fact]
        public void SeekAndSpeed_ReachThePlayback_AndTheSpeedOutlivesTheSeek()
        {
            Start(At, 0);
            int first = _player.Generation;

            Assert.True(_player.SetSpeedAsync(PlaybackSpeed.Double).Wait(5000));
            DateTime later = At.AddMinutes(30);
            Assert.True(_player.SeekAsync(later).Wait(5000));

            string[] calls = _device.Calls.ToArray();
            // The expected order is the speed change, then a stop, then the new playback at the
            // later moment. The speed is sent again as the very last call, so a seek keeps the
            // chosen speed.
            int stop = Array.IndexOf(calls, "stop 0");
            Assert.True(stop > Array.IndexOf(calls, "speed 0 Double"));
            Assert.True(Array.IndexOf(calls, Playback(0, later)) > stop);
            Assert.Equal("speed 0 Double", calls.Last());
            // A seek starts a new generation, and its tile shows Seeking then Playing instead of
            // Connecting.
            Assert.True(_player.Generation > first);
            Assert.Equal(new[] { TileStatus.Seeking, TileStatus.Playing }, _sink.Of(_player.Generation, 0));
            Assert.Equal(later, _player.State.Position);
        }

        [Fact]
        public void Position_FollowsTheClockTimesTheSpeed_AndHoldsWhilePaused()
        {
            Start(At, 0);

            _clock.Now += TimeSpan.FromSeconds(10);
            Assert.Equal(At.AddSeconds(10), _player.State.Position);

            // Ten clock seconds at normal speed moved the position 10 s. At Quad the next ten move
            // it 40 s, giving 10 + 40 = 50 s, and while paused it stays at 50.
            _player.SetSpeedAsync(PlaybackSpeed.Quad).Wait(5000);
            _clock.Now += TimeSpan.FromSeconds(10);
            Assert.Equal(At.AddSeconds(50), _player.State.Position);

            Assert.True(_player.SetPausedAsync(true).Wait(5000));
            _clock.Now += TimeSpan.FromSeconds(10);
            Assert.Equal(At.AddSeconds(50), _player.State.Position);
            Assert.True(_player.State.Paused);
            Assert.Contains("pause 0 True", _device.Calls);
        }

        [Theory]
        // Yesterday's end moves on to today at midnight; today's end has no next day to go to.
        [InlineData(-1, true)]
        [InlineData(0, false)]
        public void DayEnd_MovesOnToTheNextDay_ButNotPastToday(int dayOffset, bool moves)
        {
            DateTime day = Today.AddDays(dayOffset);
            // Starts one minute before the day's end (minute 1439 of 1440), so two clock minutes
            // carry the position past that end.
            Start(day.AddMinutes(1439), 0);

            _clock.Now += TimeSpan.FromMinutes(2);

            if (moves)
            {
                // For yesterday, the player moves on by itself: the day changes, the new day's map
                // loads, and playback restarts at its start.
                Wait.Until(() => _player.State.Day == day.AddDays(1) && _player.State.Map == MapStatus.Loaded);
                Assert.Contains(Playback(0, day.AddDays(1)), _device.Calls);
                Assert.Contains("day " + day.AddDays(1).ToString("yyyy-MM-dd"), _device.Calls);
            }
            else
            {
                // Gives the player time to act. The position must stay clamped at the day end,
                // with no second playback started.
                Thread.Sleep(200);
                Assert.Equal(ArchiveMoments.DayEnd(day), _player.State.Position);
                Assert.Single(_device.CallsStartingWith("playback "));
            }
        }

        [Fact]
        public void TileStatus_SaysRecordEnded_WhenTheDayMapHasNoRecordsLeft()
        {
            // Recording stops at minute 650 while the start is minute 660, so the tile ends with
            // RecordEnded without any clock movement.
            _device.Days = day => Map(day, 600, 650, 0);

            Start(At, 0);

            Wait.Until(() => _sink.Of(_player.Generation, 0).LastOrDefault() == TileStatus.RecordEnded);
        }

        [Fact]
        public void RecordEnds_WhileThePositionRunsPastTheLastRecordedMinute()
        {
            // Recording runs through minute 660; two clock minutes later the position is past it,
            // so the tile turns RecordEnded.
            _device.Days = day => Map(day, 600, 661, 0);
            Start(At, 0);

            _clock.Now += TimeSpan.FromMinutes(2);

            Wait.Until(() => _sink.Of(_player.Generation, 0).LastOrDefault() == TileStatus.RecordEnded);
        }

        [Fact]
        public void PlaybackWithoutRecord_ShowsNoRecord()
        {
            // Channel 1 goes into the fake device's failing set; the other tile must still reach
            // Playing.
            _device.FailingChannels.Add(1);

            Start(At, 0, 1);

            Assert.Equal(TileStatus.NoRecord, _sink.Of(_player.Generation, 1).Last());
            Assert.Equal(TileStatus.Playing, _sink.Of(_player.Generation, 0).Last());
        }

        [Theory]
        [InlineData("p:wrong", 1)]
        // A password that cannot be unprotected is never sent.
        [InlineData("from-another-pc", 0)]
        public void BadCredentials_ShowOnEveryTile_WithoutPlaybackOrRetry(string protectedPassword, int logins)
        {
            // The prefixed value opens, so one login is attempted and refused. The other value
            // cannot be opened, so no login is made at all.
            _store.Devices[0].PasswordProtected = protectedPassword;

            Start(At, 0, 1);

            Assert.Equal(logins, _device.LoginCount);
            Assert.Empty(_device.CallsStartingWith("playback "));
            Assert.Equal(TileStatus.WrongCredentials, _sink.Of(_player.Generation, 0).Last());
            Assert.Equal(TileStatus.WrongCredentials, _sink.Of(_player.Generation, 1).Last());
            // Without a login, the map is unavailable and the position stays unknown.
            Assert.Equal(MapStatus.Unavailable, _player.State.Map);
            Assert.Null(_player.State.Position);
        }

        [Fact]
        public void UnreachableDevice_IsLoggedInAgainAfterTheRetryDelay()
        {
            // The first login fails. The player waits RetryPolicy.DeviceDelay(0), the second login
            // succeeds, and NoConnection is shown in between.
            _device.FailLogins = 1;

            Start(At, 0);

            Assert.Equal(2, _device.LoginCount);
            Assert.Contains(RetryPolicy.DeviceDelay(0), _delay.Asked);
            Assert.Equal(new[] { TileStatus.Connecting, TileStatus.NoConnection, TileStatus.Playing }, _sink.Of(_player.Generation, 0));
        }

        [Fact]
        public void SetCameras_ReplacesThePlaybackAtThePlayedMoment()
        {
            Start(At, 0);
            _clock.Now += TimeSpan.FromSeconds(30);

            // Camera 0 is replaced by camera 3 on the same handle. The new playback starts at the
            // position already reached, 30 s in, after the old one is stopped, and reuses the
            // existing login.
            Assert.True(_player.SetCamerasAsync(new[] { _visible[3] }, new[] { new IntPtr(100) }).Wait(5000));

            string[] calls = _device.Calls.ToArray();
            Assert.True(Array.IndexOf(calls, Playback(3, At.AddSeconds(30))) > Array.IndexOf(calls, "stop 0"));
            Assert.Equal(1, _device.LoginCount);
        }

        [Fact]
        public void RecordDays_ComeFromTheDeviceForTheCalendar()
        {
            // Only days 3 and 17 have records, so those must be exactly the record days reported
            // for the month.
            _device.Days = day => day.Day == 3 || day.Day == 17 ? Map(day, 0, 10, 0) : DayRecords.Empty(day);
            Start(At, 0);

            Assert.Equal(new[] { 3, 17 }, _player.GetRecordDaysAsync(2026, 12).Result);
        }

        [Fact]
        public void Stop_EndsPlaybackAndLogsOut_AndMakesTheShownStatusesStale()
        {
            Start(At, 0);
            int playing = _player.Generation;

            Assert.True(_player.StopAsync().Wait(5000));

            Assert.Contains("stop 0", _device.Calls);
            Assert.Equal("logout", _device.Calls.Last());
            // Stopping moves the generation on, so statuses posted for the old playback no longer
            // count as current.
            Assert.NotEqual(playing, _player.Generation);
            // Nothing is open any more, so a late seek does nothing.
            Assert.True(_player.SeekAsync(At).IsCompleted);
            Assert.Single(_device.CallsStartingWith("playback "));
        }

        [Theory]
        // Nothing remembered: the first four visible cameras.
        [InlineData(null, new[] { 0, 1, 2, 3 })]
        // Remembered cameras come in the order they are shown, not the order saved.
        [InlineData(new[] { 5, 1 }, new[] { 1, 5 })]
        // A camera no longer shown is skipped; when none is left, the first four again.
        [InlineData(new[] { 9 }, new[] { 0, 1, 2, 3 })]
        // At most four, again in the shown order.
        [InlineData(new[] { 5, 4, 3, 2, 1, 0 }, new[] { 0, 1, 2, 3 })]
        public void Selection_ResolvesRememberedCamerasAgainstTheShownOnes(int[] saved, int[] expected)
        {
            // Keys are built from the device id and channel alone, as remembered keys would be; a
            // null saved array stands for nothing remembered.
            List<ArchiveCameraKey> keys = saved?.Select(channel => ArchiveSelection.KeyOf(new VisibleCamera
            {
                Camera = new CameraConfig { DeviceId = _store.Devices[0].Id, Channel = channel },
            })).ToList();

            IReadOnlyList<VisibleCamera> chosen = ArchiveSelection.Resolve(_visible, keys);

            Assert.Equal(expected, chosen.Select(c => c.Camera.Channel));
        }
    }
}
