/*
 * Runs PeriodExportRunner as the application does: against FakeDevice, with real files under a
 * per-test temporary folder and a PeriodExportStore there. Tasks are watched through Snapshot and
 * the Changed event. Each task covers one or two days of a one-minute window for two cameras, so
 * it has one item per camera and day. WaitFor polls a snapshot until the wanted status appears.
 * DownloadGate holds downloads in flight so that pause, cancel, stop and restart can happen
 * mid-download. FakeDelay shapes retry waits. A final theory checks how PeriodExportsForm and
 * PeriodExportBar show each status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using VideoConnect.App.Views.Export;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Export;
using VideoConnect.Core.Export.Period;
using VideoConnect.Core.Model;
using VideoConnect.Core.Security;
using Xunit;

namespace VideoConnect.Tests
{
    public sealed class PeriodExportTests : IDisposable
    {
        private static readonly DateTime Day1 = new DateTime(2026, 12, 10);
        private static readonly DateTime Day2 = Day1.AddDays(1);
        /// <summary>
        /// The window is one minute, so every download asks for 60 seconds.
        /// </summary>
        private static readonly TimeSpan From = new TimeSpan(10, 0, 0);
        private static readonly TimeSpan To = new TimeSpan(10, 1, 0);
        /// <summary>
        /// Frame rate passed to XmTestStream for every recording.
        /// </summary>
        private const int Fps = 2;
        private const string StoreName = "Магазин";

        /// <summary>
        /// A fresh root per test instance holds both the output folder and the task store, so no
        /// test sees another's files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "vc-period-" + Guid.NewGuid().ToString("N"));
        private readonly string _folder;
        /// <summary>
        /// The devices here carry no protected password, so the login matches only an empty one.
        /// </summary>
        private readonly FakeDevice _device = new FakeDevice { Password = string.Empty };
        private readonly FakeDelay _delay = new FakeDelay();
        private readonly ListLog _log = new ListLog();
        private readonly AppSettings _settings = new AppSettings();
        private readonly StoreConfig _store;
        /// <summary>
        /// Every runner started is kept so that Dispose can stop it.
        /// </summary>
        private readonly List<PeriodExportRunner> _runners = new List<PeriodExportRunner>();
        /// <summary>
        /// Statuses from every Changed event, so a test can see Removed after the task has left the
        /// snapshot.
        /// </summary>
        private readonly ConcurrentQueue<PeriodTaskStatus> _seen = new ConcurrentQueue<PeriodTaskStatus>();

        public PeriodExportTests()
        {
            _folder = Path.Combine(_root, "out");
            var device = new DeviceConfig { Id = Guid.NewGuid(), Host = "10.0.0.5", Port = 34567, User = "admin" };
            _store = new StoreConfig { Id = Guid.NewGuid(), Name = StoreName, Devices = { device } };
            _store.Cameras.Add(new CameraConfig { DeviceId = device.Id, Channel = 0, Name = "Касса", Enabled = true });
            _store.Cameras.Add(new CameraConfig { DeviceId = device.Id, Channel = 1, Name = "Дверь", Enabled = true });
            _settings.Stores.Add(_store);
            // Both channels recorded through the window on every day; downloads stream what was asked.
            _device.Days = day => Recorded(day);
            // Each download returns a stream spanning exactly the range asked.
            _device.Download = (channel, from, to) => Recording(from, to);
        }

        public void Dispose()
        {
            // Each runner gets up to five seconds to stop; the gate is opened afterwards for any
            // download still held.
            foreach (var runner in _runners) runner.StopAsync().Wait(5000);
            _device.DownloadGate.Set();
            // A task seen Done may still be saving its last state, so the folder is retried.
            Wait.Until(() =>
            {
                // An IOException means a file is still in use, so false makes Wait.Until try
                // again.
                try { if (Directory.Exists(_root)) Directory.Delete(_root, true); return true; }
                catch (IOException) { return false; }
            });
        }

        [Fact]
        public void TwoDaysOfTwoCameras_GiveOneMp4PerCameraADay()
        {
            var runner = StartRunner();
            // A request with no single day covers both days: 2 days × 2 cameras = 4 items.
            int id = runner.Add(Request());

            var done = WaitFor(runner, id, PeriodTaskStatus.Done);

            // Expected order is day by day, cameras in store order, and the items must come in
            // that same order.
            var expected = new[] { Day1, Day2 }
                .SelectMany(day => new[] { "Касса", "Дверь" }.Select(camera =>
                    PeriodExportRules.FilePath(_folder, StoreName, camera, day + From, day + To)))
                .ToArray();
            Assert.Equal(expected, done.Items.Select(i => i.FilePath).ToArray());
            Assert.Equal(4, done.DoneCount);
            // Only the finished MP4s are left: no download or draft files.
            Assert.Equal(expected.OrderBy(p => p), Directory.GetFiles(_folder, "*", SearchOption.AllDirectories).OrderBy(p => p));
            // Bytes 4 to 7 of an MP4 hold the ftyp box type, so each file is a finished MP4 rather
            // than a raw download.
            Assert.All(expected, path => Assert.Equal("ftyp", Encoding.ASCII.GetString(File.ReadAllBytes(path), 4, 4)));
            // One map per day for the device, one download per camera and day.
            Assert.Equal(2, _device.CallsStartingWith("day ").Length);
            Assert.Equal(4, _device.CallsStartingWith("download ").Length);
        }

        [Fact]
        public async Task PauseResumeAndCancel_ChangeTheStatusAsTheFormExpects()
        {
            var runner = StartRunner();
            // Reset after Start so that the first download blocks at the gate.
            _device.DownloadGate.Reset();
            int id = runner.Add(Request(Day1));
            WaitFor(runner, id, PeriodTaskStatus.Running);
            Wait.Until(() => _device.CallsStartingWith("download ").Length == 1);

            runner.Pause(id);
            // Pause shows in the snapshot at once, even with the download still held.
            Assert.Equal(PeriodTaskStatus.Paused, Snapshot(runner, id).Status);

            runner.Resume(id);
            // Resume puts the task back in the queue, and the runner may already have picked it
            // up.
            Assert.Contains(Snapshot(runner, id).Status, new[] { PeriodTaskStatus.Queued, PeriodTaskStatus.Running });
            _device.DownloadGate.Set();
            // Two items, one per camera, finish once the gate opens.
            Assert.Equal(2, WaitFor(runner, id, PeriodTaskStatus.Done).DoneCount);
            // The piece cut by the pause is asked again.
            Assert.Equal(3, _device.CallsStartingWith("download ").Length);

            _device.DownloadGate.Reset();
            int second = runner.Add(Request(Day2));
            WaitFor(runner, second, PeriodTaskStatus.Running);
            // Four calls: three from the first task plus this task's first download, now held at
            // the gate.
            Wait.Until(() => _device.CallsStartingWith("download ").Length == 4);
            await runner.CancelAsync(second);

            // A cancelled task leaves the snapshot entirely, so its last status is read from
            // _seen.
            Assert.DoesNotContain(runner.Snapshot(), t => t.Id == second);
            Wait.Until(() => _seen.Contains(PeriodTaskStatus.Removed));
            // The cancelled day leaves no temporary files; the first task's files stay.
            Assert.Equal(2, Directory.GetFiles(_folder, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void WrongPassword_StopsTheTask_AndRetryGoesOn()
        {
            // A password the device rejects stops the task instead of waiting to retry.
            _device.Password = "другой";
            var runner = StartRunner();
            int id = runner.Add(Request(Day1));

            var stopped = WaitFor(runner, id, PeriodTaskStatus.Stopped);
            Assert.Equal(ExportRules.LoginFailureText(DeviceErrorKind.WrongCredentials), stopped.StopReason);
            // A login failure stops the task without marking any item failed.
            Assert.Equal(0, stopped.FailedCount);

            // Once the password matches again, Retry restarts the same task and it finishes both
            // cameras.
            _device.Password = string.Empty;
            runner.Retry(id);
            Assert.Equal(2, WaitFor(runner, id, PeriodTaskStatus.Done).DoneCount);
        }

        [Fact]
        public void NoConnection_WaitsToRetry_AndCanBePausedThere()
        {
            // Every login fails as unreachable, which leads to a timed retry.
            _device.LoginError = DeviceErrorKind.Unreachable;
            // Waits from RetryPause(1) on hang, holding the task in WaitingRetry.
            _delay.HangFrom = PeriodExportRules.RetryPause(1);
            var runner = StartRunner();
            int id = runner.Add(Request(Day1));

            var waiting = WaitFor(runner, id, PeriodTaskStatus.WaitingRetry);
            // A new FakeClock reads the same Now as the runner's, so RetryAt is that instant plus
            // RetryPause(1).
            Assert.Equal(new FakeClock().Now + PeriodExportRules.RetryPause(1), waiting.RetryAt);

            // Pausing works from WaitingRetry too; the login error is cleared before Resume so the
            // resumed task can finish.
            runner.Pause(id);
            WaitFor(runner, id, PeriodTaskStatus.Paused);
            _device.LoginError = null;
            runner.Resume(id);
            Assert.Equal(2, WaitFor(runner, id, PeriodTaskStatus.Done).DoneCount);
        }

        [Fact]
        public async Task StoredTask_GoesOnAfterRestart_WhereItStopped()
        {
            // The second day's first download hangs, so the program "closes" in the middle of it.
            _device.Download = (channel, from, to) =>
            {
                // Resetting inside the callback holds exactly the second day's first download,
                // while the first day's run through.
                if (from.Date == Day2) _device.DownloadGate.Reset();
                return Recording(from, to);
            };
            var first = StartRunner();
            int id = first.Add(Request());
            // Three calls: the two first-day downloads plus the held one.
            Wait.Until(() => _device.CallsStartingWith("download ").Length == 3, 20000);
            await first.StopAsync();
            _device.DownloadGate.Set();

            // A store reopened on the same root reads what the stopped runner saved.
            var stored = new PeriodExportStore(_root, _log).Load().Single();
            Assert.Equal(PeriodTaskState.Active, stored.State);
            // Items are day by day: the first day's two are done, the second day's two still
            // pending.
            Assert.Equal(new[] { PeriodItemState.Done, PeriodItemState.Done, PeriodItemState.Pending, PeriodItemState.Pending },
                stored.Items.Select(i => i.State).ToArray());
            // new DateTime of a date has Unspecified kind, and the reloaded day keeps that kind,
            // so it still compares equal to the days the test built.
            Assert.Equal(DateTimeKind.Unspecified, stored.Items[2].Day.Kind);

            // Plain downloads again, so the second run does not hang.
            _device.Download = (channel, from, to) => Recording(from, to);
            var second = StartRunner();
            // The second runner takes up the stored task under its old id without any Add.
            var done = WaitFor(second, id, PeriodTaskStatus.Done);

            Assert.Equal(4, done.DoneCount);
            // After the restart only the second day is fetched.
            Assert.All(_device.CallsStartingWith("download ").Skip(3), call => Assert.Contains(" 2026-12-11 ", call));
            // Four MP4s in all, with nothing left over from the cut download.
            Assert.Equal(4, Directory.GetFiles(_folder, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void StopFromAChangedHandler_EndsWhileATaskWorks()
        {
            var runner = StartRunner();
            _device.DownloadGate.Reset();
            runner.Add(Request(Day1));
            // The first task's first download is now held, so the runner is mid-task.
            Wait.Until(() => _device.CallsStartingWith("download ").Length == 1);
            var stopped = new TaskCompletionSource<bool>();
            // The handler stops the runner from inside its own Changed event and blocks up to five
            // seconds; the IsCompleted check keeps later events from stopping again.
            runner.Changed += (sender, task) => { if (!stopped.Task.IsCompleted) stopped.TrySetResult(runner.StopAsync().Wait(5000)); };

            // Adding a task raises Changed, which runs the handler.
            runner.Add(Request(Day2));

            // Result waits for the handler; true means StopAsync finished within its five seconds.
            Assert.True(stopped.Task.Result);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DayWithoutRecords_CountsAsNoRecords_NotFailed(bool mapKnown)
        {
            if (mapKnown)
            {
                // The map shows the second day empty: nothing is downloaded for it.
                _device.Days = day => day == Day2 ? DayRecords.Empty(day) : Recorded(day);
            }
            else
            {
                // No map: the whole window is asked, and the recorder has nothing for the second day.
                _device.Days = day => null;
                // With no map every camera and day is downloaded, and a null stream for the second
                // day stands for no recording there.
                _device.Download = (channel, from, to) =>
                    from.Date == Day2 ? null : Recording(from, to);
            }
            var runner = StartRunner();
            int id = runner.Add(Request());

            var done = WaitFor(runner, id, PeriodTaskStatus.Done);

            // Trace: the first day's 2 items are done and the second day's 2 count as no records,
            // with none failed.
            Assert.Equal(2, done.DoneCount);
            Assert.Equal(2, done.NoRecordsCount);
            Assert.Equal(0, done.FailedCount);
            Assert.All(done.Items.Where(i => i.Day == Day2), item => Assert.Equal("нет записи", PeriodExportRules.CellText(item)));
            Assert.Equal(mapKnown ? 2 : 4, _device.CallsStartingWith("download ").Length);
        }

        /// <summary>
        /// Columns: status, pause button text (null when hidden), retry visible, remove visible,
        /// bar in error colour.
        /// </summary>
        [Theory]
        [InlineData(PeriodTaskStatus.Running, "Пауза", false, false, false)]
        [InlineData(PeriodTaskStatus.WaitingRetry, "Пауза", false, false, false)]
        [InlineData(PeriodTaskStatus.Paused, "Продолжить", false, false, false)]
        [InlineData(PeriodTaskStatus.Stopped, null, true, false, true)]
        [InlineData(PeriodTaskStatus.Done, null, false, true, false)]
        public void RunnerStatuses_ShowTheirButtonsAndBarColour(
            PeriodTaskStatus status, string pause, bool retry, bool remove, bool errorColour)
        {
            var tasks = new[] { new PeriodTaskSnapshot { Id = 1, StoreName = StoreName, Status = status, StopReason = "причина" } };
            using (var form = new PeriodExportsForm())
            using (var bar = new PeriodExportBar())
            {
                // The form is shown because a control's Visible reads false while its form is
                // hidden.
                form.Show();
                form.ShowTasks(tasks);
                bar.ShowTasks(tasks);

                // In the button row, index 0 is pause or continue, 1 is retry and 4 is remove.
                var buttons = form.Controls.OfType<FlowLayoutPanel>().Single().Controls;
                Assert.Equal(pause != null, buttons[0].Visible);
                if (pause != null) Assert.Equal(pause, buttons[0].Text);
                Assert.Equal(retry, buttons[1].Visible);
                Assert.Equal(remove, buttons[4].Visible);
                // Any fore colour but white on the bar's label means the error colour.
                Assert.Equal(errorColour, bar.Controls.OfType<Label>().Single().ForeColor != Color.White);
            }
        }

        private PeriodExportRunner StartRunner()
        {
            // Joined as MainForm joins it: real files, a store in the data folder, settings read
            // through a delegate.
            var runner = new PeriodExportRunner(_device, new DpapiSecretProtector(), new ExportFiles(),
                new PeriodExportStore(_root, _log), () => _settings, _delay, new FakeClock(), _log);
            // Handlers are attached before Start, so _seen gets every Changed this runner raises.
            runner.Changed += (sender, task) => _seen.Enqueue(task.Status);
            _runners.Add(runner);
            runner.Start();
            return runner;
        }

        private PeriodExportRequest Request(DateTime? only = null)
        {
            // With a single day the task covers only that day; otherwise both days.
            var request = new PeriodExportRequest
            {
                StoreId = _store.Id,
                StoreName = StoreName,
                FirstDay = only ?? Day1,
                LastDay = only ?? Day2,
                From = From,
                To = To,
                Folder = _folder,
            };
            // The request carries the store's cameras in store order, which sets the item order.
            request.Cameras.AddRange(_store.Cameras.Select(c => new PeriodCamera { DeviceId = c.DeviceId, Channel = c.Channel, Name = c.Name }));
            return request;
        }

        private static DayRecords Recorded(DateTime day)
        {
            // One entry per minute of the day; only the window's first minute, index 600 for
            // 10:00, is marked recorded.
            var minutes = new RecordKind[DayRecords.MinutesPerDay];
            minutes[(int)From.TotalMinutes] = RecordKind.Regular;
            // The same array serves channels 0 and 1, so both cameras have the window recorded.
            return new DayRecords(day, new Dictionary<int, RecordKind[]> { { 0, minutes }, { 1, minutes } });
        }

        /// <summary>
        /// The seconds come from the asked range, 60 for this window.
        /// </summary>
        private static byte[] Recording(DateTime from, DateTime to) => XmTestStream.Build(from, (int)(to - from).TotalSeconds, Fps);

        private static PeriodTaskSnapshot Snapshot(PeriodExportRunner runner, int id) => runner.Snapshot().Single(t => t.Id == id);

        private static PeriodTaskSnapshot WaitFor(PeriodExportRunner runner, int id, PeriodTaskStatus status)
        {
            // Up to 20 seconds, then the snapshot is read again for the caller.
            Wait.Until(() => Snapshot(runner, id).Status == status, 20000);
            return Snapshot(runner, id);
        }
    }
}
