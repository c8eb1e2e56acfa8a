/*
 * Drives the live view end to end. Open builds a store, lays out the grid's tiles and hands their
 * handles to StoreSwitcher. The switcher's statuses pass through Recorder into UiTileSink, which
 * posts them onto CameraGridView. Each test reads the same traffic twice: _sent keeps every status
 * in send order, and Shown reads what the grid finally displays. Wait.UntilPumped pumps messages
 * so that posted updates land. FakeDevice and FakeDelay steer logins, channel failures and retry
 * waits, and their call logs are checked afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Forms;
using VideoConnect.App.Views;
using VideoConnect.Core.Model;
using VideoConnect.Core.Security;
using VideoConnect.Core.Viewing;
using Xunit;

namespace VideoConnect.Tests
{
    /// <summary>
    /// The live view as MainForm joins it: StoreSwitcher reports to a UiTileSink that shows the
    /// statuses on a CameraGridView, against a FakeDevice.
    /// </summary>
    public sealed class LiveViewTests : IDisposable
    {
        private readonly FakeDevice _device = new FakeDevice();
        private readonly FakeDelay _delay = new FakeDelay();
        private readonly Form _form = new Form();
        private readonly CameraGridView _grid = new CameraGridView { Dock = DockStyle.Fill };
        /// <summary>Every status the switcher sent, in order, before the sink posts it.</summary>
        private readonly ConcurrentQueue<(int Tile, TileStatus Status)> _sent = new ConcurrentQueue<(int, TileStatus)>();
        private readonly UiTileSink _sink;
        private readonly StoreSwitcher _switcher;
        /// <summary>
        /// Counts PlayingShown events; the first test expects exactly one, however many tiles reach
        /// Playing.
        /// </summary>
        private int _playingShown;

        public LiveViewTests()
        {
            _form.Controls.Add(_grid);
            // The form stays hidden, so the grid's handle, which the sink posts through, is made here.
            _ = _grid.Handle;
            // The sink is built before the switcher because Recorder forwards to it; it reads the
            // generation and expanded index through lambdas, so _switcher may still be null here
            // and is only read when a status arrives.
            _sink = new UiTileSink(_grid, () => _switcher.Generation, () => _switcher.ExpandedIndex);
            _sink.PlayingShown += () => _playingShown++;
            // Recorder sits between switcher and sink, so _sent keeps each status even when the
            // sink later drops it as stale.
            _switcher = new StoreSwitcher(_device, new DpapiSecretProtector(), new Recorder(_sent, _sink), _delay, new ListLog());
        }

        public void Dispose()
        {
            // Opened before stopping, because a logout held at this gate keeps the retired session
            // from closing and StopAsync would use up its five seconds.
            _device.LogoutGate.Set();
            _switcher.StopAsync().Wait(5000);
            _switcher.Dispose();
            _form.Dispose();
        }

        [Fact]
        public void StoreOpensWithOneTilePerCameraConnectingThenPlaying()
        {
            Open(3);
            Wait.UntilPumped(() => Shown.All(s => s == TileStatus.Playing));

            // The third camera has an empty name, so its title falls back to a channel caption
            // numbered from one: channel 2 shows as 3.
            Assert.Equal(new[] { "Касса", "Зал", "Канал 3" }, _grid.Controls.OfType<CameraTile>().Select(t => t.Title));
            for (int tile = 0; tile < 3; tile++)
            {
                // Each tile gets exactly two statuses, Connecting then Playing, with nothing in
                // between.
                Assert.Equal(new[] { TileStatus.Connecting, TileStatus.Playing }, SentTo(tile));
            }

            // One live call per tile, each on the sub stream.
            Assert.Equal(3, _device.CallsStartingWith("live").Count(c => c.EndsWith("Sub")));
            Assert.Equal(1, _playingShown);
        }

        [Fact]
        public void FailingChannelShowsItsFailureText()
        {
            _device.FailingChannels.Add(1);
            // The retry wait never ends, so tile 1 stays CameraNotResponding while tile 2 plays,
            // and exactly one wait is asked.
            _delay.Hang = true;
            Open(3);
            Wait.UntilPumped(() => Shown[1] == TileStatus.CameraNotResponding && Shown[2] == TileStatus.Playing);

            Assert.Equal("Камера не отвечает", TileStatusText.For(Shown[1]));
            Assert.Equal(RetryPolicy.ChannelRetry, Assert.Single(_delay.Asked));
        }

        [Fact]
        public void FailedLoginRetriesUntilPlaying()
        {
            // Two failed logins and a third that succeeds: LoginCount 3, waits DeviceDelay(0) and
            // DeviceDelay(1), and tile 0 sees NoConnection once per failure.
            _device.FailLogins = 2;
            Open(2);
            Wait.UntilPumped(() => Shown.All(s => s == TileStatus.Playing));

            Assert.Equal(3, _device.LoginCount);
            Assert.Equal(new[] { RetryPolicy.DeviceDelay(0), RetryPolicy.DeviceDelay(1) }, _delay.Asked);
            Assert.Equal(new[] { TileStatus.Connecting, TileStatus.NoConnection, TileStatus.NoConnection, TileStatus.Playing }, SentTo(0));
        }

        [Fact]
        public void WrongPasswordShowsOnEveryTileWithoutRetry()
        {
            // A password the device rejects is final: one login, no retry wait, no live call, and
            // WrongCredentials on every tile.
            _device.Password = "другой";
            Open(3);
            Wait.UntilPumped(() => Shown.All(s => s == TileStatus.WrongCredentials));

            Assert.Equal(1, _device.LoginCount);
            Assert.Empty(_delay.Asked);
            Assert.Empty(_device.CallsStartingWith("live"));
            // Re-clicking the open store reopens it (MainForm.OnSelectedStoreClicked).
            Assert.True(_grid.VisibleStatuses.Any(RetryPolicy.ReopenOnReselect));
        }

        [Fact]
        public void OlderGenerationStatusIsDropped()
        {
            Open(2);
            Wait.UntilPumped(() => Shown.All(s => s == TileStatus.Playing));

            // A status one generation back stands for a superseded switch and must leave tile 0
            // Playing.
            _sink.SetStatus(_switcher.Generation - 1, 0, TileStatus.NoConnection);
            // Posted after the stale one, so once it shows the stale one has been handled.
            _sink.SetStatus(_switcher.Generation, 1, TileStatus.Reconnecting);
            Wait.UntilPumped(() => Shown[1] == TileStatus.Reconnecting);

            Assert.Equal(TileStatus.Playing, Shown[0]);
        }

        [Fact]
        public void ExpandShowsMainStreamOnItsSurfaceAndCollapseRetiresIt()
        {
            Open(3);
            Wait.UntilPumped(() => Shown.All(s => s == TileStatus.Playing));

            // The surface is shown first so that its handle exists when ExpandAsync asks for it.
            _grid.ShowExpanded(1);
            _switcher.ExpandAsync(1, _grid.ExpandedSurface.Handle);
            // While expanded, the grid shows only the one surface, so Shown holds a single status
            // once channel 1's main stream has been asked for exactly once.
            Wait.UntilPumped(() => _device.CallsStartingWith("live 1 Main").Length == 1 && Shown.SequenceEqual(new[] { TileStatus.Playing }));
            Assert.Equal(TileStatus.Playing, _grid.ExpandedSurface.Status);

            VideoSurface expanded = _grid.ExpandedSurface;
            _grid.ShowGrid();
            _switcher.CollapseAsync();
            // Sealing after the collapse gathers the expanded surface into a batch; the batch
            // number is non-zero while something is retired.
            int batch = _grid.SealRetired();
            Wait.UntilPumped(() => Shown.Length == 3 && Shown.All(s => s == TileStatus.Playing));

            Assert.NotEqual(0, batch);
            // The retired surface lives until its batch is released, so video can still draw into
            // it while the stream closes.
            Assert.False(expanded.IsDisposed);
            _grid.ReleaseRetired(batch);
            Assert.True(expanded.IsDisposed);
            // With nothing left retired, sealing returns 0.
            Assert.Equal(0, _grid.SealRetired());
        }

        [Fact]
        public void DisposeWhileShown_RetiredSessionClosedEndsAfterTheLogout()
        {
            Open(2);
            Wait.UntilPumped(() => Shown.All(s => s == TileStatus.Playing));

            // Holds logout so that Dispose returns while the old session is still closing.
            _device.LogoutGate.Reset();
            _switcher.Dispose();

            // Within 200 ms the event stays unset because logout is held; it completes only after
            // the gate opens.
            Assert.False(_switcher.RetiredSessionClosed.Wait(200));
            _device.LogoutGate.Set();
            Assert.True(_switcher.RetiredSessionClosed.Wait(5000));
            Assert.Single(_device.CallsStartingWith("logout"));
        }

        [Fact]
        public void EveryStatusHasAText()
        {
            foreach (TileStatus status in Enum.GetValues(typeof(TileStatus)))
            {
                // Only Playing clears the tile; every other status says something.
                Assert.Equal(status == TileStatus.Playing, TileStatusText.For(status).Length == 0);
            }
        }

        /// <summary>
        /// What the grid shows now, tile by tile; read only from the test thread after pumping.
        /// </summary>
        private TileStatus[] Shown => _grid.VisibleStatuses.ToArray();

        /// <summary>
        /// Statuses sent to one tile, in the order the switcher sent them.
        /// </summary>
        private TileStatus[] SentTo(int tile) => _sent.Where(s => s.Tile == tile).Select(s => s.Status).ToArray();

        /// <summary>Opens a store of one device with the given number of cameras, as MainForm.SwitchTo does.</summary>
        private void Open(int cameras)
        {
            // The device password goes in protected through DPAPI, as it would come from stored
            // settings.
            var device = new DeviceConfig { Id = Guid.NewGuid(), Host = "10.0.0.5", Port = 34567, User = "admin",
                PasswordProtected = new DpapiSecretProtector().Protect("pass") };
            // Three names, so Open takes at most three cameras; the empty one tests the fallback
            // title.
            string[] names = { "Касса", "Зал", "" };
            var store = new StoreConfig { Id = Guid.NewGuid(), Name = "Магазин", Devices = { device } };
            store.Cameras.AddRange(Enumerable.Range(0, cameras)
                .Select(c => new CameraConfig { DeviceId = device.Id, Channel = c, Name = names[c], Enabled = true }));

            // The grid is built first so that TileHandles exists for the switcher; the switch is
            // not awaited, and tests wait on the grid instead.
            _grid.Build(StoreLayout.VisibleCameras(store));
            _switcher.SwitchToAsync(store, _grid.TileHandles);
        }

        /// <summary>Keeps what the switcher sends and passes it on to the sink under test.</summary>
        private sealed class Recorder : ITileSink
        {
            private readonly ConcurrentQueue<(int, TileStatus)> _sent;
            private readonly ITileSink _next;

            public Recorder(ConcurrentQueue<(int, TileStatus)> sent, ITileSink next)
            {
                _sent = sent;
                _next = next;
            }

            public void SetStatus(int generation, int tileIndex, TileStatus status)
            {
                // Queued before forwarding, so the record keeps send order even if the sink drops
                // the status.
                _sent.Enqueue((tileIndex, status));
                _next.SetStatus(generation, tileIndex, status);
            }
        }
    }
}
