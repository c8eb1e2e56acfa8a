/*
 * Checks the app's foundation against real files in a private temp folder, real loopback sockets
 * and the real Windows data protection. The tests cover startup with no stores, how settings and
 * state files save, load and survive damage, dated log files and their pruning, the admin password
 * and secret protection, the reachability monitor's change events, and the store-list and camera
 * layouts. Each test instance has its own folder, which Dispose deletes, so tests never share
 * files. JsonOf compares objects by their serialized form under the app's JSON settings. StoreOn
 * and Listener give stores whose devices point at loopback ports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using VideoConnect.App.Views;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Logging;
using VideoConnect.Core.Model;
using VideoConnect.Core.Reachability;
using VideoConnect.Core.Security;
using VideoConnect.Core.Storage;
using VideoConnect.XmSdk;
using Xunit;

namespace VideoConnect.Tests
{
    /// <summary>The start, settings and state files, log files, secrets, the admin password, reachability and the store list.</summary>
    public sealed class FoundationTests : IDisposable
    {
        /// <summary>
        /// Created once for the whole run and shared by the tests as group and device ids.
        /// </summary>
        private static readonly Guid G1 = Guid.NewGuid();
        private static readonly Guid G2 = Guid.NewGuid();
        private static readonly Guid G3 = Guid.NewGuid();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder name; the
        /// folder itself exists only once something creates it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "vc-foundation-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Deleted recursively, and only when a test actually created the folder.
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        // ---------- start ----------

        [Fact]
        public void StartWithoutStoresShowsTheNoStoresTextAndCloses()
        {
            // AppPaths puts the data folder under this test's folder.
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Restored in the finally block, so later tests see the variable's earlier value, even
            // when that value was unset.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
            try
            {
                // Joined as Program.Main joins it.
                var log = new FileLog(Path.Combine(AppPaths.DataDir, "logs"), () => DateTime.Now);
                var settingsStore = new SettingsStore(AppPaths.DataDir);
                // Loading from an empty folder gives no stores, so the form may show nothing but
                // the no-stores label.
                var form = new MainForm(settingsStore.Load(), settingsStore, new StateStore(AppPaths.DataDir, log),
                    new DpapiSecretProtector(), new XmDeviceClientFactory(log), log);

                form.Show();
                // The form posts its UI updates, so the wait pumps messages until the label
                // appears.
                Wait.UntilPumped(() => Shown(form).OfType<Label>().Any(label => label.Text.StartsWith("Нет магазинов", StringComparison.Ordinal)));

                Assert.Equal("Нет магазинов. Откройте ⚙ Настройки, чтобы добавить магазин.",
                    Shown(form).OfType<Label>().Single(label => label.Text.Length > 0).Text);
                Assert.Empty(Shown(form).OfType<CameraGridView>());
                form.Close();
                // Pumps until Close has disposed the modeless form, so no window outlives the
                // test.
                Wait.UntilPumped(() => form.IsDisposed);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            }
        }

        /// <summary>
        /// In WinForms, Visible is false whenever a parent is hidden, so only controls actually on
        /// screen count.
        /// </summary>
        private static IEnumerable<Control> Shown(Form form) => ArchiveTests.Descendants(form).Where(control => control.Visible);

        // ---------- settings ----------

        [Fact]
        public void SettingsSavedAndLoadedKeepStoresGroupsCamerasAndPassword()
        {
            var store = new SettingsStore(_dir);
            var settings = new AppSettings();
            var device = new DeviceConfig { Id = Guid.NewGuid(), Name = "DVR", Host = "10.0.0.5", Port = 34567, User = "admin", PasswordProtected = "xyz" };
            settings.Groups.Add(new StoreGroup { Id = G1, Name = "Север" });
            settings.Stores.Add(new StoreConfig
            {
                Id = Guid.NewGuid(), Name = "Магазин 1", GroupId = G1,
                Devices = { device },
                Cameras = { new CameraConfig { DeviceId = device.Id, Channel = 2, Name = "Касса", Enabled = true } },
            });
            // Saves an empty file first, so the save that follows has to replace an existing one.
            store.Save(new AppSettings());
            settings.AdminPassword = AdminPassword.Create("1234");
            // The second save replaces an existing file.
            store.Save(settings);

            var loaded = store.Load();

            // Compares serialized forms, because the settings types are not compared by value
            // here.
            Assert.Equal(JsonOf(settings), JsonOf(loaded));
            Assert.True(AdminPassword.Verify(loaded.AdminPassword, "1234"));
            // Exactly one file remains after two saves, so nothing is left behind beside the
            // settings file.
            Assert.Equal(new[] { SettingsStore.FileName }, Directory.GetFiles(_dir).Select(Path.GetFileName));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("null")]
        [InlineData("{\"Stores\":null,\"Groups\":null}")]
        public void LoadedSettingsAlwaysHaveBothLists(string file)
        {
            Directory.CreateDirectory(_dir);
            // Three cases: no file at all, a JSON null literal, and lists written explicitly as
            // null.
            if (file != null) File.WriteAllText(Path.Combine(_dir, SettingsStore.FileName), file);

            var loaded = new SettingsStore(_dir).Load();

            // Each case has to yield empty, non-null lists, never null.
            Assert.Empty(loaded.Stores);
            Assert.Empty(loaded.Groups);
        }

        [Fact]
        public void DamagedSettingsThrowAndStayOnDisk()
        {
            Directory.CreateDirectory(_dir);
            var path = Path.Combine(_dir, SettingsStore.FileName);
            File.WriteAllText(path, "{ \"Stores\": [");

            // ThrowsAny also accepts derived JSON exceptions, such as reader errors on truncated
            // input.
            Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => new SettingsStore(_dir).Load());
            // The failed load must leave the damaged file byte for byte as it was.
            Assert.Equal("{ \"Stores\": [", File.ReadAllText(path));
        }

        // ---------- state ----------

        [Fact]
        public void StateKeepsEveryValueAcrossSavesOfTheOthers()
        {
            var state = new StateStore(_dir, new ListLog());
            var storeId = Guid.NewGuid();
            var window = new PeriodWindowMemory { FirstDay = new DateTime(2026, 1, 2), LastDay = new DateTime(2026, 1, 5), From = TimeSpan.FromHours(8), To = TimeSpan.FromHours(21) };

            // Each value goes through its own save; later saves must not erase earlier ones.
            state.SaveLastStoreId(storeId);
            state.SaveCollapsedGroups(new[] { G1, G2 });
            state.SaveExportFolder(@"D:\Выгрузки");
            state.SaveArchiveCameras(storeId, new[] { new ArchiveCameraKey { DeviceId = G3, Channel = 3 } });
            state.SavePeriodWindow(window);

            // A new instance reads from disk, so these checks prove the values were persisted and
            // are not merely cached in memory.
            var again = new StateStore(_dir, new ListLog());
            Assert.Equal(storeId, again.LoadLastStoreId());
            Assert.Equal(new HashSet<Guid> { G1, G2 }, again.LoadCollapsedGroups());
            Assert.Equal(@"D:\Выгрузки", again.LoadExportFolder());
            Assert.Equal(JsonOf(new[] { new ArchiveCameraKey { DeviceId = G3, Channel = 3 } }), JsonOf(again.LoadArchiveCameras(storeId)));
            // A store that was never saved gives null rather than an empty list.
            Assert.Null(again.LoadArchiveCameras(Guid.NewGuid()));
            Assert.Equal(JsonOf(window), JsonOf(again.LoadPeriodWindow()));
        }

        [Theory]
        [InlineData("")]
        [InlineData("{ \"LastStoreId\": ")]
        public void DamagedStateReadsAsEmptyAndIsOverwritten(string file)
        {
            Directory.CreateDirectory(_dir);
            // Covers an empty file and a truncated object.
            File.WriteAllText(Path.Combine(_dir, StateStore.FileName), file);
            var state = new StateStore(_dir, new ListLog());

            // A damaged file reads as defaults without throwing.
            Assert.Null(state.LoadLastStoreId());
            Assert.Empty(state.LoadCollapsedGroups());
            Assert.Null(state.LoadPeriodWindow());

            // The next save replaces the damaged file with one that a new instance can read.
            state.SaveExportFolder(@"C:\x");
            Assert.Equal(@"C:\x", new StateStore(_dir, new ListLog()).LoadExportFolder());
        }

        [Fact]
        public void StateSavesFromThePoolLoseNothing()
        {
            var state = new StateStore(_dir, new ListLog());
            var stores = Enumerable.Range(0, 16).Select(_ => Guid.NewGuid()).ToList();

            // Sixteen saves run on one instance, up to eight at a time, each under a different
            // store key.
            Parallel.ForEach(stores, new ParallelOptions { MaxDegreeOfParallelism = 8 }, id =>
                state.SaveArchiveCameras(id, new[] { new ArchiveCameraKey { DeviceId = id, Channel = 1 } }));

            // Every key must survive, so concurrent saves must not overwrite each other's entries.
            Assert.All(stores, id => Assert.Equal(id, state.LoadArchiveCameras(id).Single().DeviceId));
        }

        // ---------- log files ----------

        [Fact]
        public void LogWritesToTheClocksDayAndOnADaysFirstRecordDropsFilesOlderThanKeepDays()
        {
            // One second before midnight, so two seconds later the clock is in the next day.
            var now = new DateTime(2026, 12, 15, 23, 59, 59);
            // The delegate captures the local variable, so changing now later moves the log's
            // clock too.
            var log = new FileLog(_dir, () => now);
            Directory.CreateDirectory(_dir);
            // Two dated files, and one whose name holds no date; that one must survive pruning.
            foreach (string name in new[] { "app-2026-12-01.log", "app-2026-12-02.log", "app-старый.log" })
            {
                File.WriteAllText(Path.Combine(_dir, name), "");
            }

            // On the 15th the file of the 1st is exactly 14 days old and stays.
            log.Info("вечер");
            Assert.True(File.Exists(Path.Combine(_dir, "app-2026-12-01.log")));
            // The first record of the 16th drops the 1st; the 2nd is now exactly 14 days old.
            now = now.AddSeconds(2);
            log.Error("ночь");

            // After the second day's first record, the oldest dated file is gone, the one exactly
            // fourteen days old stays, each written day has its own file, and the undated file is
            // untouched.
            Assert.Equal(new[] { "app-2026-12-02.log", "app-2026-12-15.log", "app-2026-12-16.log", "app-старый.log" },
                Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            // Each line holds the time with milliseconds, the level in brackets, the message and a
            // newline, and it goes to the file of the clock's day.
            Assert.Equal("23:59:59.000 [INFO] вечер" + Environment.NewLine, File.ReadAllText(Path.Combine(_dir, "app-2026-12-15.log")));
            Assert.Equal("00:00:01.000 [ERROR] ночь" + Environment.NewLine, File.ReadAllText(Path.Combine(_dir, "app-2026-12-16.log")));
        }

        // ---------- security ----------

        [Fact]
        public void AdminPasswordAcceptsTheRightOneOnly()
        {
            var hash = AdminPassword.Create("секрет");

            Assert.True(AdminPassword.Verify(hash, "секрет"));
            // Changing only the case of the first letter must fail, so the check is
            // case-sensitive.
            Assert.False(AdminPassword.Verify(hash, "Секрет"));
        }

        [Theory]
        // Well-formed text that this user never protected.
        [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
        // Not even base64.
        [InlineData("не base64!")]
        public void ForeignSecretThrowsSecretUnavailable(string stored)
        {
            // Well-formed and malformed input both have to end in this one exception type.
            Assert.Throws<SecretUnavailableException>(() => new DpapiSecretProtector().Unprotect(stored));
        }

        // ---------- reachability ----------

        [Fact]
        public void MonitorReportsOnlineDegradedOfflineOnlyOnChange()
        {
            using (var a = new Listener())
            using (var b = new Listener())
            using (var monitor = new ReachabilityMonitor(new TcpProbe(), new FakeDelay(), new ListLog()))
            {
                // Two devices in one store: both up gives Online, one up gives Degraded, none up
                // gives Offline.
                var shop = StoreOn(a.Port, b.Port);
                // A store without devices never raises an event.
                var empty = new StoreConfig { Id = Guid.NewGuid(), Name = "Пустой" };
                var events = new ConcurrentQueue<(Guid, StoreReachability)>();
                monitor.Changed += (id, r) => events.Enqueue((id, r));

                monitor.Start(new[] { shop, empty });
                Wait.Until(() => events.Count == 1);
                // Closing one listener leaves one device of two reachable.
                b.Dispose();
                Wait.Until(() => events.Count == 2);
                a.Dispose();
                Wait.Until(() => events.Count == 3);
                // Further rounds with the same result raise nothing.
                Task.Delay(300).Wait();

                Assert.Equal(new[]
                {
                    (shop.Id, StoreReachability.Online),
                    (shop.Id, StoreReachability.Degraded),
                    (shop.Id, StoreReachability.Offline),
                }, events.ToArray());
            }
        }

        [Fact]
        public void UpdatedStoresAreProbedAtOnceAndReturningOnesReportedAgain()
        {
            using (var a = new Listener())
            using (var monitor = new ReachabilityMonitor(new TcpProbe(), new FakeDelay { Hang = true }, new ListLog()))
            {
                var shop = StoreOn(a.Port);
                // The port comes from a listener that has already stopped, so connecting to it
                // fails.
                var dead = StoreOn(Listener.FreePort());
                var events = new ConcurrentQueue<(Guid, StoreReachability)>();
                monitor.Changed += (id, r) => events.Enqueue((id, r));

                monitor.Start(new[] { shop });
                Wait.Until(() => events.Count == 1);
                // Probed at once despite the hanging wait, since the event arrives without another
                // round.
                monitor.UpdateStores(new[] { dead });
                Wait.Until(() => events.Count == 2);
                // The returning store is reported again, even though its previous report was also
                // Online.
                monitor.UpdateStores(new[] { shop });
                Wait.Until(() => events.Count == 3);

                Assert.Equal(new[]
                {
                    (shop.Id, StoreReachability.Online),
                    (dead.Id, StoreReachability.Offline),
                    (shop.Id, StoreReachability.Online),
                }, events.ToArray());
            }
        }

        // ---------- store list and layout ----------

        [Theory]
        [InlineData("", "S Угол | G ▾ Север (2) | S Ёлка | S Дом | G ▸ Юг (1)")]
        [InlineData("  ЕЛК ", "G ▾ Север (1 из 2) | S Ёлка")]
        [InlineData("скл", "G ▾ Юг (1) | S Склад")]
        [InlineData("север", "G ▾ Север (2) | S Ёлка | S Дом")]
        public void StoreListShowsGroupsCollapseAndSearch(string query, string expected)
        {
            // G2 is collapsed. An empty search shows the ungrouped store first, then the groups in
            // settings order with their stores in insertion order, the collapsed group marked ▸
            // and the empty group left out. The query is trimmed and matched without regard to
            // case, and "ЕЛК" finds "Ёлка". The header shows matched over total stores when a
            // search hits only some of them. A hit inside a collapsed group shows it open, and a
            // hit on a group name shows all its stores.
            var settings = new AppSettings
            {
                Groups =
                {
                    new StoreGroup { Id = G1, Name = "Север" },
                    new StoreGroup { Id = G2, Name = "Юг" },
                    new StoreGroup { Id = G3, Name = "Пустая" },
                },
                Stores =
                {
                    new StoreConfig { Id = Guid.NewGuid(), Name = "Ёлка", GroupId = G1 },
                    new StoreConfig { Id = Guid.NewGuid(), Name = "Склад", GroupId = G2 },
                    // A group id that names no group leaves the store ungrouped.
                    new StoreConfig { Id = Guid.NewGuid(), Name = "Угол", GroupId = Guid.NewGuid() },
                    new StoreConfig { Id = Guid.NewGuid(), Name = "Дом", GroupId = G1 },
                },
            };

            // Only G2 is in the collapsed set, so the expected strings show it as collapsed
            // whenever no search opens it.
            var rows = StoreListLayout.Build(settings, new HashSet<Guid> { G2 }, query);

            // Group rows are rendered through HeaderText and store rows by the store's name.
            Assert.Equal(expected, string.Join(" | ", rows.Select(r =>
                r.Kind == StoreListRowKind.Group ? "G " + StoreListLayout.HeaderText(r) : "S " + r.Store.Name)));
        }

        [Fact]
        public void VisibleCamerasAreTheEnabledOnesWithTheirDevicesInOrder()
        {
            // The ports serve only as markers that identify each device in the output.
            var store = StoreOn(1, 2);
            var d1 = store.Devices[0];
            var d2 = store.Devices[1];
            store.Cameras.AddRange(new[]
            {
                new CameraConfig { DeviceId = d2.Id, Channel = 0, Name = "B", Enabled = true },
                new CameraConfig { DeviceId = d1.Id, Channel = 1, Name = "off", Enabled = false },
                new CameraConfig { DeviceId = Guid.NewGuid(), Channel = 0, Name = "orphan", Enabled = true },
                new CameraConfig { DeviceId = d1.Id, Channel = 3, Name = "A", Enabled = true },
            });

            // The result B@2, A@1 shows that cameras keep their settings order, while disabled
            // ones and those whose device is gone are left out.
            var visible = StoreLayout.VisibleCameras(store);

            Assert.Equal(new[] { "B@2", "A@1" }, visible.Select(v => v.Camera.Name + "@" + v.Device.Port));

            // Removing a device also removes every camera on it.
            store.RemoveDevice(d1.Id);
            Assert.Equal(new[] { d2 }, store.Devices);
            Assert.DoesNotContain(store.Cameras, c => c.DeviceId == d1.Id);
        }

        [Theory]
        [InlineData("store name", false)]
        [InlineData("hidden camera name", false)]
        [InlineData("camera name", true)]
        [InlineData("host", true)]
        [InlineData("password", true)]
        public void ShowSignatureChangesWithWhatTheShowUses(string edit, bool changes)
        {
            var store = StoreOn(1);
            var device = store.Devices[0];
            // Two enabled cameras and one disabled camera on one device, so a hidden camera is
            // there to edit.
            store.Cameras.Add(new CameraConfig { DeviceId = device.Id, Channel = 0, Name = "A", Enabled = true });
            store.Cameras.Add(new CameraConfig { DeviceId = device.Id, Channel = 1, Name = "B", Enabled = true });
            store.Cameras.Add(new CameraConfig { DeviceId = device.Id, Channel = 2, Name = "C", Enabled = false });
            var before = StoreLayout.ShowSignature(store);

            switch (edit)
            {
                case "store name": store.Name = "Другой"; break;
                case "hidden camera name": store.Cameras[2].Name = "D"; break;
                case "camera name": store.Cameras[0].Name = "Вход"; break;
                case "host": device.Host = "10.0.0.9"; break;
                case "password": device.PasswordProtected = "new"; break;
            }

            // A new store name or a hidden camera's name leaves the signature as it was; a visible
            // camera's name, the host or the password changes it.
            Assert.Equal(changes, StoreLayout.ShowSignature(store) != before);
        }

        // ---------- helpers ----------

        private static string JsonOf(object value)
        {
            // Uses the app's own JSON settings, so the comparison sees what the app would store.
            return Newtonsoft.Json.JsonConvert.SerializeObject(value, JsonSetup.Settings);
        }

        private static StoreConfig StoreOn(params int[] ports)
        {
            var store = new StoreConfig { Id = Guid.NewGuid(), Name = "Магазин" };
            foreach (var port in ports)
            {
                // Devices point at loopback, named by their port, and no cameras are added.
                store.Devices.Add(new DeviceConfig { Id = Guid.NewGuid(), Name = "DVR" + port, Host = "127.0.0.1", Port = port });
            }

            return store;
        }

        /// <summary>A listener on an ephemeral port that accepts and drops every connection, so its backlog never fills.</summary>
        private sealed class Listener : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free ephemeral port; the constructor reads back the
            /// port it was given.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private bool _stopped;

            public Listener()
            {
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                // The accept loop is started but never awaited; it ends when Dispose stops the
                // listener.
                Task.Run(AcceptAsync);
            }

            public int Port { get; }

            /// <summary>A port nothing listens on.</summary>
            public static int FreePort()
            {
                // The listener is stopped when this returns, so nothing accepts on the port it
                // reports.
                using (var listener = new Listener())
                {
                    return listener.Port;
                }
            }

            public void Dispose()
            {
                // Safe to call twice, because tests dispose early and the using block disposes
                // again.
                if (_stopped) return;
                _stopped = true;
                // Stopping makes the pending accept throw, which ends the loop.
                _listener.Stop();
            }

            private async Task AcceptAsync()
            {
                // The exception is swallowed only after Dispose has set the flag; an earlier one
                // faults the unawaited task.
                try
                {
                    // Each accepted connection is closed at once, because a probe only needs the
                    // connect to succeed.
                    while (true)
                    {
                        (await _listener.AcceptTcpClientAsync()).Dispose();
                    }
                }
                catch (Exception) when (_stopped)
                {
                }
            }
        }
    }
}
