/*
 * Runs the main window of a camera-viewing app: a store list with search and collapsible groups on
 * the left, and on the right either a live camera grid driven by the store switcher or an archive
 * view. Picking a store (by click, debounced keyboard, search or settings change) goes through
 * SwitchTo, which rebuilds the grid and starts a new live show. Each show gets an epoch whose stop
 * task decides when that show's retired tile windows may be destroyed. Single and period exports
 * run in their own queues and report back through events posted to the UI thread. Closing first
 * stops every worker within a timeout, then closes the window a second time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Logging;
using VideoConnect.Core.Export;
using VideoConnect.Core.Export.Period;
using VideoConnect.Core.Model;
using VideoConnect.Core.Reachability;
using VideoConnect.Core.Security;
using VideoConnect.Core.Storage;
using VideoConnect.Core.Viewing;
using VideoConnect.App.Dialogs;
using VideoConnect.App.Views.Archive;
using VideoConnect.App.Views.Export;
using VideoConnect.Core.Archive;
using System.Runtime.InteropServices;
using Timer = System.Windows.Forms.Timer;

namespace VideoConnect.App.Views
{
    /// <summary>
    /// Main window: stores on the left, camera grid on the right.
    /// </summary>
    public class MainForm : Form
    {
        private const int ModeButtonWidth = 80;

        private static readonly Color ModeButtonBackColor = Color.FromArgb(63, 63, 70);
        private static readonly Color ModeSelectedBackColor = Color.FromArgb(0, 122, 204);
        /// <summary>
        /// Upper bound on how long StopAndClose waits for the switcher, archive, export queue and
        /// period runner to stop together before closing anyway.
        /// </summary>
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Total time retired tile windows may be held for one batch, measured by a stopwatch that
        /// keeps running across every re-wait in WaitAndRelease.
        /// </summary>
        private static readonly TimeSpan RetiredReleaseTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Static, so every MainForm instance shares these fonts for the header, the no-stores
        /// message and all header buttons.
        /// </summary>
        private static readonly Font HeaderFont = new Font("Segoe UI", 12f, FontStyle.Bold);
        private static readonly Font NoStoresFont = new Font("Segoe UI", 12f);
        private static readonly Font CollapseFont = new Font("Segoe UI", 10f);
        private static readonly Color HeaderBackColor = Color.FromArgb(32, 32, 32);
        /// <summary>
        /// Single source of "now" for this window: archive entry moments are computed from it, and
        /// the archive view, export queue, period runner and period dialog all receive the same
        /// instance.
        /// </summary>
        private readonly IClock _clock = new SystemClock();
        private readonly ArchiveView _archive;
        private readonly Button _liveButton;
        private readonly Button _archiveButton;
        /// <summary>
        /// True while the archive view replaces the live grid; it routes hotkeys, picks the header
        /// text and panel visibility, and tells LeaveArchive whether anything needs closing.
        /// </summary>
        private bool _archiveMode;
        /// <summary>
        /// Stop task of the live show that OpenArchive ended; LeaveArchive hands it to SwitchTo so
        /// the next show's predecessor is retired on it, then clears it.
        /// </summary>
        private Task _liveStop;

        /// <summary>
        /// Also the title of every message box this window shows.
        /// </summary>
        private const string Caption = "VideoConnect";

        /// <summary>
        /// SetThreadExecutionState flags: keep the system and the display awake
        /// while the main window is shown.
        /// </summary>
        private const uint EsContinuous = 0x80000000;
        private const uint EsSystemRequired = 0x00000001;
        private const uint EsDisplayRequired = 0x00000002;

        /// <summary>
        /// Returns the previous execution state, or 0 when the call fails; SetKeepAwake checks for
        /// 0.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        /// <summary>
        /// Not readonly: ApplySettings replaces it after a successful save, and the period runner
        /// reads it through a lambda so it always sees the current object.
        /// </summary>
        private AppSettings _settings;
        private readonly SettingsStore _settingsStore;
        private readonly StateStore _stateStore;
        private readonly ISecretProtector _secrets;
        private readonly IDeviceClientFactory _devices;
        private readonly ILog _log;

        private readonly Panel _leftPanel;
        private readonly StoreListBox _storeList;
        private readonly Button _settingsButton;
        private readonly Panel _headerPanel;
        private readonly Label _header;
        private readonly Button _collapseButton;
        private readonly CameraGridView _grid;
        private readonly Label _noStoresLabel;

        /// <summary>
        /// Debounce for keyboard navigation in the store list: each keyboard selection restarts it,
        /// and only a tick after KeyboardSwitchDelayMs of quiet switches store.
        /// </summary>
        private readonly Timer _keyboardSwitchTimer;

        /// <summary>
        /// Receives tile status from the switcher; it reads the switcher's generation and expanded
        /// index through lambdas, so the values are read at call time rather than at construction.
        /// </summary>
        private readonly UiTileSink _sink;
        private readonly StoreSwitcher _switcher;
        /// <summary>
        /// Probes store reachability away from the UI thread; its Changed event is marshalled in
        /// OnReachabilityChanged.
        /// </summary>
        private readonly ReachabilityMonitor _monitor;

        /// <summary>
        /// Store whose cameras the grid or archive shows; null only while there are no stores.
        /// SwitchTo sets it, ShowNoStores clears it, ApplySettings swaps in the instance from the
        /// new settings.
        /// </summary>
        private StoreConfig _openStore;
        /// <summary>
        /// Visible cameras of the open store in tile order, so a tile index is also an index here;
        /// ExpandCamera and OpenCameraArchive check indices against both this and the grid.
        /// </summary>
        private IReadOnlyList<VisibleCamera> _cameras = Array.Empty<VisibleCamera>();
        /// <summary>
        /// False only when ShowNoStores is shown; ApplyChromeVisibility and SetFullMonitor read it.
        /// </summary>
        private bool _hasStores = true;

        /// <summary>
        /// True while the window is borderless over the whole monitor with the left panel, header
        /// and captions hidden.
        /// </summary>
        private bool _fullMonitor;
        /// <summary>
        /// These three hold the window state, border style and normal bounds from before full
        /// monitor, restored when it ends.
        /// </summary>
        private FormWindowState _savedWindowState;
        private FormBorderStyle _savedBorderStyle;
        private Rectangle _savedBounds;

        private const int KeyboardSwitchDelayMs = 300;
        /// <summary>
        /// Incremented by every SwitchTo and ShowNoStores. A switch saves its store as the last one
        /// only if no newer one began meanwhile: switching to A takes 5, then B takes 6; when A's
        /// show finishes, 5 is not 6, so A is not saved.
        /// </summary>
        private int _switchNumber;

        /// <summary>
        /// How one live show ends: the task whose completion means the show's
        /// device sessions have stopped and its retired windows can be released.
        /// </summary>
        private sealed class ShowEpoch
        {
            public ShowEpoch(Task lastViewChange)
            {
                LastViewChange = lastViewChange;
            }

            /// <summary>The latest switch, expand or collapse of this show.</summary>
            public Task LastViewChange { get; set; }

            /// <summary>Set when the show is retired; takes precedence over the last view change.</summary>
            public Task Closed { get; set; }

            /// <summary>
            /// Closed wins once set; until then the latest view change is the signal.
            /// WaitAndRelease compares this property to the task it waited on to notice that the
            /// signal was replaced.
            /// </summary>
            public Task StopSignal => Closed ?? LastViewChange;
        }

        /// <summary>
        /// Epoch of the current live show; null while the archive is open, while there are no
        /// stores, or after a show failed to start. SwitchTo, OpenArchive and ShowNoStores pass the
        /// old value to RetireShow.
        /// </summary>
        private ShowEpoch _show;

        /// <summary>
        /// Mirrors the last state requested from SetThreadExecutionState so repeated requests for
        /// the same state make no call.
        /// </summary>
        private bool _keepingAwake;
        /// <summary>
        /// Set once an exit is under way; most handlers return early on it, and OnFormClosing keeps
        /// cancelling close requests while StopAndClose runs.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Set by StopAndClose after stopping, so its own Close call passes straight through
        /// OnFormClosing.
        /// </summary>
        private bool _readyToClose;

        /// <summary>
        /// Consumed once by OnShown, which opens the settings dialog after the first store is
        /// opened.
        /// </summary>
        private bool _openSettingsOnShown;

        private const string ExitDuringExportQuestion = "Идёт выгрузка. Прервать и выйти?";
        private const string ExitDuringPeriodExportQuestion = "Идёт выгрузка. Прервать и выйти? Задания за период продолжатся при следующем запуске.";

        private readonly ExportQueue _exports;
        private readonly ExportBar _exportBar;
        /// <summary>
        /// Job ids already retried from the export bar; HashSet.Add returns false for a repeat, so
        /// a second click on the same job does nothing.
        /// </summary>
        private readonly HashSet<int> _retriedExports = new HashSet<int>();
        /// <summary>
        /// True while the exit question is on screen; a second close request in that time is
        /// refused instead of stacking another dialog.
        /// </summary>
        private bool _askingExit;
        /// <summary>
        /// Guards OnExportRequested against re-entry across its awaits and modal dialog.
        /// </summary>
        private bool _exportRequestActive;

        /// <summary>Folder already reported missing, while it stays the remembered one.</summary>
        private string _loggedMissingFolder;
        /// <summary>
        /// ResolveExportFolder runs on thread-pool threads from export requests, period requests
        /// and startup cleanup, so _loggedMissingFolder is read and written under this lock.
        /// </summary>
        private readonly object _missingFolderSync = new object();

        private const int PeriodButtonWidth = 100;

        private readonly PeriodExportRunner _periodRunner;
        private readonly Button _periodButton;
        private readonly PeriodExportBar _periodBar;
        private readonly ExportFiles _periodFiles = new ExportFiles();
        private PeriodExportsForm _periodForm;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so bursts of runner events from other threads collapse
        /// into a single posted UI refresh.
        /// </summary>
        private int _periodRefreshPosted;
        /// <summary>
        /// Guards OnPeriodExportClicked against re-entry across its await and dialog.
        /// </summary>
        private bool _periodRequestActive;

        private readonly StoreSearchBox _search;
        /// <summary>
        /// Ids of collapsed groups; loaded in WireStorePanel, changed by toggles and RevealStore,
        /// and saved filtered to groups that still exist.
        /// </summary>
        private ISet<Guid> _collapsed = new HashSet<Guid>();

        /// <summary>
        /// Builds controls and workers only; no device connection, monitoring or period work starts
        /// until OnShown.
        /// </summary>
        public MainForm(
            AppSettings settings,
            SettingsStore settingsStore,
            StateStore stateStore,
            ISecretProtector secrets,
            IDeviceClientFactory devices,
            ILog log,
            bool openSettingsOnShown = false)
        {
            _openSettingsOnShown = openSettingsOnShown;
            _settings = settings;
            _settingsStore = settingsStore;
            _stateStore = stateStore;
            _secrets = secrets;
            _devices = devices;
            _log = log;
            Text = Caption;
            AppIcon.Apply(this);
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(800, 500);

            _storeList = new StoreListBox { Dock = DockStyle.Fill };
            _storeList.StoreChosen += OnStoreChosen;
            _storeList.SelectedStoreClicked += OnSelectedStoreClicked;

            _settingsButton = new Button { Text = "⚙ Настройки", Dock = DockStyle.Bottom, Height = 36 };
            _settingsButton.Click += OnSettingsClick;

            _search = new StoreSearchBox { Dock = DockStyle.Top };

            // The fill-docked list is added first so it is docked last and takes only the space
            // the search box and settings button leave.
            _leftPanel = new Panel { Dock = DockStyle.Left, Width = 220 };
            _leftPanel.Controls.Add(_storeList);
            _leftPanel.Controls.Add(_search);
            _leftPanel.Controls.Add(_settingsButton);
            // Also loads the collapsed groups, which must happen before RebuildStoreList below
            // uses them.
            WireStorePanel();

            // UseMnemonic is off so an ampersand in a store or camera name shows literally instead
            // of underlining the next letter.
            _header = new Label
            {
                Dock = DockStyle.Fill,
                Font = HeaderFont,
                ForeColor = Color.White,
                BackColor = HeaderBackColor,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0),
                AutoEllipsis = true,
                UseMnemonic = false
            };

            // TabStop is off so the header button never takes focus from the store list or the
            // grid.
            _collapseButton = new NonFocusButton
            {
                Dock = DockStyle.Right,
                Width = 110,
                Text = "⊞ К сетке",
                Font = CollapseFont,
                ForeColor = Color.White,
                BackColor = ModeButtonBackColor,
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                Visible = false
            };
            _collapseButton.FlatAppearance.BorderSize = 0;
            _collapseButton.Click += (s, e) => CollapseCamera();

            _periodButton = CreatePeriodButton(OnPeriodExportClicked);

            _liveButton = CreateModeButton("Живое", (s, e) => ShowLive());
            _archiveButton = CreateModeButton("Архив", (s, e) => OpenStoreArchive());
            // Sets the initial colours: with _archiveMode false, Live is highlighted; Archive
            // starts disabled because there is no open store yet.
            UpdateModeButtons();

            // Right-docked buttons are laid out from the last added, so Archive ends up rightmost,
            // then Live, the period button and the collapse button, with the header label filling
            // the rest.
            _headerPanel = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = HeaderBackColor };
            _headerPanel.Controls.Add(_header);
            _headerPanel.Controls.Add(_collapseButton);
            _headerPanel.Controls.Add(_periodButton);
            _headerPanel.Controls.Add(_liveButton);
            _headerPanel.Controls.Add(_archiveButton);

            _grid = new CameraGridView { Dock = DockStyle.Fill };
            _grid.ExpandRequested += ExpandCamera;
            _grid.CollapseRequested += CollapseCamera;
            _grid.ArchiveRequested += OpenCameraArchive;

            // Hidden until OpenArchive; it shares the device factory, secrets, state store and
            // clock with the live side.
            _archive = new ArchiveView(devices, secrets, stateStore, _clock, log)
            {
                Dock = DockStyle.Fill,
                Visible = false
            };
            _archive.ExportRequested += OnExportRequested;

            // The single-export queue gets its own ExportFiles, while the period runner shares
            // _periodFiles with the period dialog.
            _exports = new ExportQueue(
                devices, secrets, new ExportFiles(),
                new SystemDelay(), _clock, log);
            _exports.StateChanged += OnExportStateChanged;
            _exportBar = CreateExportBar();

            // Settings are passed as a lambda so the runner picks up the object ApplySettings
            // installs later.
            _periodRunner = new PeriodExportRunner(
                devices,
                secrets,
                _periodFiles,
                new PeriodExportStore(AppPaths.DataDir, log),
                () => _settings,
                new SystemDelay(),
                _clock,
                log);
            _periodRunner.Changed += OnPeriodExportChanged;
            _periodBar = CreatePeriodBar();

            _noStoresLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Нет магазинов. Откройте ⚙ Настройки, чтобы добавить магазин.",
                Font = NoStoresFont,
                ForeColor = Color.Gainsboro,
                TextAlign = ContentAlignment.MiddleCenter,
                UseMnemonic = false,
                Visible = false
            };

            // The fill controls (grid, archive, no-stores label) are added before the bars and
            // header, so those top or bottom docks are laid out first and the fill gets the
            // remainder.
            Panel right = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            right.Controls.Add(_grid);
            right.Controls.Add(_archive);
            right.Controls.Add(_noStoresLabel);
            right.Controls.Add(_periodBar);
            right.Controls.Add(_exportBar);
            right.Controls.Add(_headerPanel);

            Controls.Add(right);
            Controls.Add(_leftPanel);

            _keyboardSwitchTimer = new Timer { Interval = KeyboardSwitchDelayMs };
            _keyboardSwitchTimer.Tick += OnKeyboardSwitchTimerTick;

            // The sink exists before the switcher, so its lambdas must not run before _switcher is
            // assigned on the next lines.
            _sink = new UiTileSink(_grid, () => _switcher.Generation, () => _switcher.ExpandedIndex);
            // Handled once: OnFirstPlayingShown unsubscribes itself on the first playing tile.
            _sink.PlayingShown += OnFirstPlayingShown;
            _switcher = new StoreSwitcher(devices, secrets, _sink, new SystemDelay(), log);
            _monitor = new ReachabilityMonitor(new TcpProbe(), new SystemDelay(), log);
            _monitor.Changed += OnReachabilityChanged;

            // The list is built and logged from the constructor's settings; the first store is
            // opened only in OnShown, once the window has a handle.
            RebuildStoreList();
            LogStoreList();
            ActiveControl = _storeList;
        }

        /// <summary>
        /// Starts everything that needs a visible window, in this order: keep awake, reachability
        /// probes, the first store, leftover cleanup in the background, the period runner, then the
        /// settings dialog if requested.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            SetKeepAwake(true);
            _monitor.Start(_settings.Stores);
            // FindStore returns null for no saved id or a store that no longer exists, which falls
            // back to the first store; with no stores at all OpenStore shows the empty message.
            OpenStore(FindStore(LoadLastStoreId()) ?? FirstStore());

            CleanupExportLeftovers();
            _periodRunner.Start();

            if (_openSettingsOnShown)
            {
                _openSettingsOnShown = false;
                ShowSettings();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // A close already cancelled by someone else is left alone, and once _readyToClose is
            // set the second, real close proceeds.
            if (e.Cancel || _readyToClose) return;

            if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                // The system is going down with us; a dialog would only delay the shutdown.
                if (!_closing)
                {
                    _closing = true;
                    StopAndClose();
                }

                return;
            }

            // The export question is asked only for the first close request; refusing it cancels
            // and leaves _closing false, so a later close asks again.
            if (!_closing && !ConfirmExitDuringExport())
            {
                e.Cancel = true;
                return;
            }

            // Every close that reaches here is cancelled: StopAndClose hides the window, stops
            // workers and closes it later itself.
            e.Cancel = true;

            // Close requests arriving while StopAndClose runs are just swallowed.
            if (_closing) return;
            _closing = true;
            StopAndClose();
        }

        /// <summary>Window-wide hotkeys: the window, not the focused control, handles them.</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (!_closing)
            {
                // The archive gets the key first, except while the search box has focus, so typing
                // a query is not taken as archive shortcuts.
                if (_archiveMode && !SearchFocused && _archive.HandleKey(keyData))
                {
                    return true;
                }

                switch (keyData)
                {
                    case Keys.Control | Keys.F:
                        // In full monitor the search box is hidden, so Ctrl+F falls through to the
                        // base handling.
                        if (_fullMonitor) break;
                        FocusSearch();
                        return true;

                    case Keys.F11:
                        // Left to the archive while one of its inputs has focus.
                        if (ArchiveInputFocused) break;
                        SetFullMonitor(!_fullMonitor);
                        return true;

                    case Keys.Escape:
                        // Escape backs out one level at a time: archive steps first, then an
                        // expanded live camera, then full monitor.
                        if (_archiveMode)
                        {
                            EscapeInArchive();
                            return true;
                        }

                        if (_grid.ExpandedIndex >= 0)
                        {
                            CollapseCamera();
                            return true;
                        }

                        if (_fullMonitor) { SetFullMonitor(false); return true; }
                        break;

                    case Keys.Enter:
                        // Enter expands the selected tile only in the live grid with nothing
                        // expanded yet.
                        if (!_archiveMode && _openStore != null
                            && _grid.ExpandedIndex < 0 && _grid.SelectedIndex >= 0)
                        {
                            ExpandCamera(_grid.SelectedIndex);
                            return true;
                        }

                        break;
                }

                // Runs after the switch, so keys handled above still work; remaining navigation
                // keys are swallowed in full monitor.
                if (_fullMonitor && IsHiddenControlKey(keyData) && !ArchiveInputFocused)
                {
                    return true;
                }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// True when focus is inside the archive view while it is shown.
        /// </summary>
        private bool ArchiveInputFocused => _archiveMode && _archive.ContainsFocus;

        /// <summary>
        /// Tab, Enter, space, arrows and the page keys move focus or press the focused
        /// control, and in full monitor the controls sit under the hidden chrome, so a
        /// key press would act on something the user cannot see. Alt chords are kept:
        /// they carry the system keys (Alt+F4 closes the window).
        /// </summary>
        private static bool IsHiddenControlKey(Keys keyData)
        {
            if ((keyData & Keys.Alt) != 0) return false;

            // Masking with KeyCode drops Shift and Control, so Shift+Tab and Ctrl+arrows are
            // swallowed too: Shift|Tab masks to Tab.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Tab:
                case Keys.Return:
                case Keys.Space:
                case Keys.PageUp:
                case Keys.PageDown:
                case Keys.End:
                case Keys.Home:
                case Keys.Left:
                case Keys.Up:
                case Keys.Right:
                case Keys.Down:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Restores normal sleep behaviour once the window is gone.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            SetKeepAwake(false);
            base.OnFormClosed(e);
        }

        /// <summary>Switched on when the window is first shown and off when it closes.</summary>
        private void SetKeepAwake(bool on)
        {
            // The flag changes before the call, so a failed call is logged once and not retried by
            // a repeat request for the same state.
            if (on == _keepingAwake) return;
            _keepingAwake = on;

            // On sets continuous system and display requirements; off passes EsContinuous alone,
            // which clears them.
            uint result = SetThreadExecutionState(
                on ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous);

            // Zero is the call's failure result; only a successful switch-on is logged.
            if (result == 0)
            {
                _log.Error("SetThreadExecutionState(" + (on ? "не засыпать" : "обычный режим") + ") не удался");
            }
            else if (on)
            {
                _log.Info("Пока открыто главное окно, экран не гаснет и компьютер не засыпает");
            }
        }

        /// <summary>
        /// Disposes the timer and the long-lived workers; StopAndClose may already have disposed
        /// some of them before Close ran.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _keyboardSwitchTimer.Dispose();
                _monitor.Dispose();
                _switcher.Dispose();
                _archive.Dispose();
                _exports.Dispose();
                _periodRunner.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Hides the window and stops every device before closing, waiting at most
        /// <see cref="StopTimeout"/>.
        /// </summary>
        private async void StopAndClose()
        {
            // Stopped first so a pending debounced keyboard switch cannot start a new show while
            // stopping.
            _keyboardSwitchTimer.Stop();
            Hide();

            try
            {
                // The four stops run concurrently; one combined task completes when all have.
                Task stop = Task.WhenAll(_switcher.StopAsync(), _archive.CloseAsync(), _exports.StopAsync(),
                    _periodRunner.StopAsync());
                // WhenAny returns the delay when the stops outlast StopTimeout; that case is
                // logged and closing goes on.
                if (await Task.WhenAny(stop, Task.Delay(StopTimeout)) != stop)
                {
                    _log.Info("Выход: устройства не закрылись за " + StopTimeout.TotalSeconds
                        + " с, программа завершается без ожидания");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Выход: ошибка остановки показа", ex);
            }

            // Disposed whether or not the stops finished in time.
            _monitor.Dispose();
            _switcher.Dispose();
            _exports.Dispose();
            _periodRunner.Dispose();
            // Must be set before Close so OnFormClosing lets this close through instead of
            // cancelling it again.
            _readyToClose = true;
            if (!IsDisposed) Close();
        }

        /// <summary>
        /// A mouse choice switches at once; a keyboard choice only restarts the debounce. The timer
        /// is always stopped first, so pressing Down three times 100 ms apart gives one switch, 300
        /// ms after the last press.
        /// </summary>
        private void OnStoreChosen(StoreConfig store, bool viaKeyboard)
        {
            _keyboardSwitchTimer.Stop();

            if (viaKeyboard)
            {
                _keyboardSwitchTimer.Start();
                return;
            }

            RequestStore(store);
        }

        private void OnKeyboardSwitchTimerTick(object sender, EventArgs e)
        {
            _keyboardSwitchTimer.Stop();
            // Reads the selection at tick time, which is the row the keyboard last landed on.
            RequestStore(_storeList.SelectedStore);
        }

        /// <summary>
        /// A click on another store switches to it; re-clicking the open store in live
        /// view reconnects it when some of its windows show an error.
        /// </summary>
        private void OnSelectedStoreClicked(StoreConfig store)
        {
            if (_closing) return;

            // A click on any store other than the open one is an ordinary immediate choice.
            if (_openStore == null || _openStore.Id != store.Id)
            {
                OnStoreChosen(store, false);
                return;
            }

            // Which tile statuses justify reopening is decided by RetryPolicy.ReopenOnReselect; in
            // archive mode a re-click does nothing.
            if (_archiveMode || !_grid.VisibleStatuses.Any(RetryPolicy.ReopenOnReselect))
            {
                return;
            }

            _log.Info("Магазин " + store.Name + " открывается заново: щелчок по открытому магазину с ошибкой в окнах");
            // Calls SwitchTo directly, bypassing RequestStore's same-store check, so the open
            // store's show restarts.
            SwitchTo(store);
        }

        /// <summary>Plain store switch; ignores the store already shown.</summary>
        private void RequestStore(StoreConfig store)
        {
            if (store == null || _closing) return;
            // Compared by id, since ApplySettings can install a new object for the same store.
            if (_openStore != null && _openStore.Id == store.Id) return;

            SwitchTo(store);
        }

        private void OpenStore(StoreConfig store)
        {
            if (store == null)
            {
                ShowNoStores();
                return;
            }

            // Expands the store's group and selects its row before showing it.
            RevealStore(store);
            SwitchTo(store);
        }

        /// <summary>
        /// Starts a live show for the store and retires the previous one. Async void: the awaited
        /// show only decides whether the store is remembered as the last one. The order matters:
        /// archive is left and the grid reset before building, the new epoch is set before the old
        /// is retired, and the save is skipped if a newer switch began.
        /// </summary>
        private async void SwitchTo(StoreConfig store)
        {
            _keyboardSwitchTimer.Stop();
            int number = ++_switchNumber;
            _openStore = store;
            _storeList.OpenStoreId = store.Id;

            // Non-null only when coming from archive: then the retired show ends with the stop
            // OpenArchive started, not with the switcher's retired session.
            Task liveBeingRetired = LeaveArchive();
            _grid.ShowGrid();

            IReadOnlyList<VisibleCamera> cameras = StoreLayout.VisibleCameras(store);
            _cameras = cameras;
            UpdateHeader();
            ShowStorePanels(true);

            // Captured before _show is replaced so RetireShow can mark it closed.
            ShowEpoch previous = _show;
            Task showTask;
            try
            {
                // The grid must be built first: SwitchToAsync receives the new tiles' window
                // handles.
                _grid.Build(cameras);
                showTask = _switcher.SwitchToAsync(store, _grid.TileHandles);
            }
            catch (Exception ex)
            {
                // The UI-thread half of SwitchToAsync throws before its first await
                // (grid not built, window not created): one store fails, the show keeps going.
                _log.Error("Магазин " + store.Name + ": не удалось начать показ", ex);
                // After a failed start there is no current show; the previous one is retired on a
                // full stop of the switcher and every tile reads as having no connection.
                _show = null;
                RetireShow(previous, _switcher.StopAsync());
                for (int i = 0; i < _grid.TileCount; i++)
                {
                    _grid.SetStatus(i, TileStatus.NoConnection);
                }

                return;
            }

            // The new epoch exists before the previous show is retired, so windows sealed during
            // retirement are tied to the right epoch.
            _show = new ShowEpoch(showTask);
            RetireShow(previous, liveBeingRetired ?? _switcher.RetiredSessionClosed);

            try
            {
                await showTask;
            }
            catch (Exception ex)
            {
                // Per-camera failures are shown as ошибка; this is the unexpected rest.
                _log.Error("Магазин " + store.Name + ": ошибка показа", ex);
                return;
            }

            // Only the newest switch is remembered; see _switchNumber.
            if (number == _switchNumber)
            {
                SaveLastStoreId(store.Id);
            }
        }

        // ---------- expanded camera view ----------

        private void ExpandCamera(int index)
        {
            // Only in live view, with a store open and nothing expanded yet.
            if (_closing || _archiveMode || _openStore == null || _grid.ExpandedIndex >= 0) return;
            // The index must be valid for both the grid and _cameras, since both are indexed by it
            // below.
            if (index < 0 || index >= _grid.TileCount || index >= _cameras.Count) return;

            Task viewChange;
            try
            {
                // The expanded surface exists only after ShowExpanded, and its handle is what the
                // switcher renders into.
                _grid.ShowExpanded(index);
                UpdateHeader();
                viewChange = _switcher.ExpandAsync(index, _grid.ExpandedSurface.Handle);
            }
            catch (Exception ex)
            {
                _log.Error("Не удалось развернуть камеру " + _cameras[index].Camera.Name, ex);
                // On failure the grid view comes back and any windows retired by the attempt are
                // released against the current epoch.
                _grid.ShowGrid();
                UpdateHeader();
                ReleaseRetiredWhenStopped(_grid.SealRetired(), _show);
                return;
            }

            // Records the change on the epoch, then logs any later failure of the task without
            // blocking.
            OnViewChanged(viewChange);
            LogFailure(viewChange, "Развёрнутая камера " + _cameras[index].Camera.Name + ": ошибка показа");
        }

        private void CollapseCamera()
        {
            if (_closing || _grid.ExpandedIndex < 0) return;

            // Unlike expanding, the grid is shown before asking the switcher, so the view returns
            // to the grid even if the switcher call throws.
            _grid.ShowGrid();
            UpdateHeader();

            Task viewChange;
            try
            {
                viewChange = _switcher.CollapseAsync();
            }
            catch (Exception ex)
            {
                _log.Error("Не удалось вернуться к сетке", ex);
                ReleaseRetiredWhenStopped(_grid.SealRetired(), _show);
                return;
            }

            OnViewChanged(viewChange);
            LogFailure(viewChange, "Возврат к сетке: ошибка показа");
        }

        /// <summary>
        /// Windows sealed by this change wait for the epoch's stop signal, which is now this view
        /// change unless the show has already been retired.
        /// </summary>
        private void OnViewChanged(Task viewChange)
        {
            if (_show != null) _show.LastViewChange = viewChange;
            ReleaseRetiredWhenStopped(_grid.SealRetired(), _show);
        }

        /// <summary>
        /// Marks the previous show as ending with <paramref name="closed"/> and releases
        /// its retired windows once that task finishes.
        /// </summary>
        private void RetireShow(ShowEpoch previous, Task closed)
        {
            // With no previous epoch a completed one stands in, so the retired windows still wait
            // for the closed task.
            ShowEpoch show = previous ?? new ShowEpoch(Task.CompletedTask);
            show.Closed = closed;
            ReleaseRetiredWhenStopped(_grid.SealRetired(), show);
        }

        /// <summary>
        /// A batch of 0 means nothing was sealed. With no epoch, as when expanding or collapsing
        /// fails while no show is running, the windows are released at once.
        /// </summary>
        private void ReleaseRetiredWhenStopped(int batch, ShowEpoch show)
        {
            if (batch == 0) return;
            if (show == null)
            {
                _grid.ReleaseRetired(batch);
                return;
            }

            // The stopwatch starts here and is carried through every re-wait, so
            // RetiredReleaseTimeout bounds the whole wait.
            WaitAndRelease(batch, show, Stopwatch.StartNew());
        }

        /// <summary>
        /// Holds the retired windows until the show's stop signal completes. The wait is
        /// bounded by <see cref="RetiredReleaseTimeout"/>: after it the windows are
        /// released without waiting for the device threads.
        /// </summary>
        private void WaitAndRelease(int batch, ShowEpoch show, Stopwatch waited)
        {
            // Snapshot of the current signal; the continuation compares against it to see if the
            // epoch moved on.
            Task signal = show.StopSignal;
            // Time left in the shared budget: if 10 s went by waiting on a signal that was then
            // replaced, the next wait gets 5 s.
            TimeSpan left = RetiredReleaseTimeout - waited.Elapsed;
            if (left <= TimeSpan.Zero)
            {
                _log.Info("Снятые окна камер уничтожаются без ожидания: потоки не закрылись за "
                    + RetiredReleaseTimeout.TotalSeconds + " с");
                _grid.ReleaseRetired(batch);
                return;
            }

            // The continuation runs on the thread pool and posts back to the UI thread. When the
            // delay won, the re-entered call finds the budget spent and releases with a log line;
            // when the signal changed, it waits on the new one.
            Task.WhenAny(signal, Task.Delay(left)).ContinueWith(
                done => PostToUi(() =>
                {
                    // A later ending may have replaced the epoch while this timer ran.
                    if (!ReferenceEquals(done.Result, signal) || !ReferenceEquals(show.StopSignal, signal))
                    {
                        WaitAndRelease(batch, show, waited);
                        return;
                    }

                    _grid.ReleaseRetired(batch);
                }),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Marshals an action to the UI thread; before the window has a handle or after it is
        /// disposed the action is dropped.
        /// </summary>
        private void PostToUi(Action action)
        {
            if (IsDisposed || !IsHandleCreated) return;

            try
            {
                BeginInvoke((MethodInvoker)(() =>
                {
                    // Checked again when the action runs, since the window or grid may be disposed
                    // between the post and its execution.
                    if (!IsDisposed && !_grid.IsDisposed) action();
                }));
            }
            catch (InvalidOperationException)
            {
                // The handle died between the check and the post; the show is over anyway.
            }
        }

        /// <summary>
        /// Async void observer: awaits the task only to log its exception under the given text;
        /// callers continue at once.
        /// </summary>
        private async void LogFailure(Task task, string what)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                _log.Error(what, ex);
            }
        }

        /// <summary>
        /// Toggles a borderless window covering the monitor it is on, saving and restoring the
        /// previous state, then updates captions, archive chrome and panel visibility and moves
        /// focus.
        /// </summary>
        private void SetFullMonitor(bool on)
        {
            if (on == _fullMonitor) return;

            SuspendLayout();
            try
            {
                if (on)
                {
                    _savedWindowState = WindowState;
                    _savedBorderStyle = FormBorderStyle;
                    // The monitor bounds are read while still maximized, before the state changes.
                    Rectangle monitor = Screen.FromControl(this).Bounds;
                    _fullMonitor = true;
                    WindowState = FormWindowState.Normal;
                    // Taken after switching to Normal, so these are the normal bounds and
                    // restoring them does not leave a maximized-size normal window.
                    _savedBounds = Bounds;
                    FormBorderStyle = FormBorderStyle.None;
                    Bounds = monitor;
                }
                else
                {
                    _fullMonitor = false;
                    FormBorderStyle = _savedBorderStyle;
                    Bounds = _savedBounds;
                    // Maximized again only if it was; the normal bounds were restored first so
                    // un-maximizing later returns to them.
                    if (_savedWindowState != FormWindowState.Normal) WindowState = _savedWindowState;
                }

                _grid.CaptionsVisible = !_fullMonitor;
                _archive.ChromeVisible = !_fullMonitor;
                ApplyChromeVisibility();
            }
            finally
            {
                // Layout was suspended so the border, bounds and panel changes are laid out once
                // together.
                ResumeLayout(performLayout: true);
            }

            // In full monitor the window itself takes the keys; otherwise focus
            // returns to the store list.
            if (_fullMonitor)
            {
                // With no active control the form itself holds focus, so ProcessCmdKey sees keys
                // before any hidden control.
                ActiveControl = null;
                Focus();
            }
            else if (_hasStores)
            {
                _storeList.Focus();
            }
        }

        // ---------- archive ----------

        private static NonFocusButton CreateModeButton(string text, EventHandler click)
        {
            NonFocusButton button = new NonFocusButton
            {
                Dock = DockStyle.Right,
                Width = ModeButtonWidth,
                Text = text,
                Font = CollapseFont,
                ForeColor = Color.White,
                BackColor = ModeButtonBackColor,
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                UseMnemonic = false
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Opens the archive for the open store with the camera choice remembered for it, starting
        /// ArchiveMoments.EntryOffset before now.
        /// </summary>
        private void OpenStoreArchive()
        {
            if (!CanOpenArchive()) return;

            StoreConfig store = _openStore;
            // Resolve combines the current visible cameras with the saved selection; a saved
            // selection that could not be read arrives as null.
            IReadOnlyList<VisibleCamera> cameras = ArchiveSelection.Resolve(
                StoreLayout.VisibleCameras(store), LoadArchiveCameras(store));
            OpenArchive(cameras, _clock.Now - ArchiveMoments.EntryOffset);
        }

        private void OpenCameraArchive(int index)
        {
            if (!CanOpenArchive() || index < 0 || index >= _cameras.Count) return;

            // A single tile's camera, starting ArchiveMoments.QuickReplayOffset before now.
            OpenArchive(new[] { _cameras[index] }, _clock.Now - ArchiveMoments.QuickReplayOffset);
        }

        private bool CanOpenArchive()
        {
            return !_closing && !_archiveMode && _openStore != null && _cameras.Count > 0;
        }

        /// <summary>
        /// Stops the live show and shows the archive in its place. The stop task is kept in
        /// _liveStop so a later SwitchTo retires the old show on it; if opening throws
        /// synchronously, the store goes straight back to live.
        /// </summary>
        private void OpenArchive(IReadOnlyList<VisibleCamera> cameras, DateTime at)
        {
            if (cameras.Count == 0) return;

            StoreConfig store = _openStore;
            _keyboardSwitchTimer.Stop();
            // The list may have moved to another row without a switch, for example during a
            // pending keyboard debounce.
            _storeList.SelectStore(store.Id);

            ShowEpoch previous = _show;
            // No epoch while the archive is open; view changes made meanwhile release their
            // windows at once.
            _show = null;
            _liveStop = _switcher.StopAsync();
            _grid.ShowGrid();
            RetireShow(previous, _liveStop);

            _archiveMode = true;
            UpdateHeader();
            ApplyChromeVisibility();

            Task opening;
            try
            {
                opening = _archive.OpenAsync(store, cameras, at);
            }
            catch (Exception ex)
            {
                _log.Error("Архив: не удалось открыть магазин " + store.Name, ex);
                // SwitchTo leaves archive mode and restarts the live show for the same store.
                SwitchTo(store);
                return;
            }

            LogFailure(opening, "Архив: ошибка открытия");
        }

        private void ShowLive()
        {
            if (_closing || !_archiveMode || _openStore == null) return;

            _keyboardSwitchTimer.Stop();
            _storeList.SelectStore(_openStore.Id);
            SwitchTo(_openStore);
        }

        /// <summary>
        /// Escape in archive closes an expanded archive camera first, then leaves full monitor, and
        /// only then returns to live.
        /// </summary>
        private void EscapeInArchive()
        {
            if (_archive.IsExpanded)
            {
                _archive.Collapse();
                return;
            }

            if (_fullMonitor)
            {
                SetFullMonitor(false);
                return;
            }

            ShowLive();
        }

        /// <summary>Returns the stop of the live show the archive replaced, or null outside archive.</summary>
        private Task LeaveArchive()
        {
            // Outside archive there is nothing to close and no stop to hand over.
            if (!_archiveMode) return null;

            _archiveMode = false;
            Task liveStop = _liveStop;
            _liveStop = null;
            // The archive close is not awaited here; StopAndClose awaits CloseAsync separately on
            // exit.
            _archive.CloseAsync();
            return liveStop;
        }

        private void UpdateModeButtons()
        {
            _liveButton.BackColor = _archiveMode ? ModeButtonBackColor : ModeSelectedBackColor;
            _archiveButton.BackColor = _archiveMode ? ModeSelectedBackColor : ModeButtonBackColor;
            // Archive needs an open store with at least one visible camera.
            _archiveButton.Enabled = _openStore != null && _cameras.Count > 0;
        }

        private IReadOnlyList<ArchiveCameraKey> LoadArchiveCameras(StoreConfig store)
        {
            try
            {
                return _stateStore.LoadArchiveCameras(store.Id);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log.Error("Архив: не удалось прочитать выбор камер магазина " + store.Name, ex);
                // Returning null lets ArchiveSelection.Resolve work without a saved selection
                // instead of failing the open.
                return null;
            }
        }

        /// <summary>
        /// Refreshes the collapse, mode and period buttons, then the title. With no open store the
        /// buttons update but the title text stays as it was.
        /// </summary>
        private void UpdateHeader()
        {
            int expanded = _grid.ExpandedIndex;
            _collapseButton.Visible = !_archiveMode && expanded >= 0;
            UpdateModeButtons();
            UpdatePeriodButton();

            if (_openStore == null) return;

            if (_archiveMode)
            {
                _header.Text = _openStore.Name + " · Архив";
            }
            else if (expanded >= 0 && expanded < _cameras.Count)
            {
                _header.Text = _openStore.Name + " · " + _cameras[expanded].Camera.Name;
            }
            else
            {
                // For example a store "Центр" with 4 cameras shows its name, a dot and
                // RussianPlural's wording for 4 cameras.
                _header.Text = _openStore.Name + " · " + RussianPlural.Cameras(_cameras.Count);
            }
        }

        /// <summary>
        /// Empties the view: no open store, no cameras, archive left, empty grid, and the running
        /// show retired on a full switcher stop.
        /// </summary>
        private void ShowNoStores()
        {
            _keyboardSwitchTimer.Stop();

            // Bumped so a SwitchTo still awaiting its show does not save its store as the last
            // one.
            _switchNumber++;
            _openStore = null;
            _storeList.OpenStoreId = null;
            _cameras = Array.Empty<VisibleCamera>();

            LeaveArchive();
            _grid.ShowGrid();
            UpdateHeader();

            ShowStorePanels(false);
            _grid.Build(Array.Empty<VisibleCamera>());

            ShowEpoch previous = _show;
            _show = null;
            RetireShow(previous, _switcher.StopAsync());
        }

        private void ShowStorePanels(bool hasStores)
        {
            _hasStores = hasStores;
            ApplyChromeVisibility();
        }

        /// <summary>
        /// Sets every panel's visibility from whether there are stores, archive mode
        /// and full monitor.
        /// </summary>
        private void ApplyChromeVisibility()
        {
            _leftPanel.Visible = !_fullMonitor;
            _headerPanel.Visible = _hasStores && !_fullMonitor;
            _grid.Visible = _hasStores && !_archiveMode;
            _archive.Visible = _hasStores && _archiveMode;
            _noStoresLabel.Visible = !_hasStores;
        }

        private StoreConfig FindStore(Guid? id)
        {
            // Matches by id against the current settings; a null id gives null.
            return id == null ? null : _settings.Stores.FirstOrDefault(s => s.Id == id.Value);
        }

        private Guid? LoadLastStoreId()
        {
            try
            {
                return _stateStore.LoadLastStoreId();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log.Error("Не удалось прочитать последний выбранный магазин", ex);
                return null;
            }
        }

        private void SaveLastStoreId(Guid id)
        {
            try
            {
                _stateStore.SaveLastStoreId(id);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log.Error("Не удалось запомнить выбранный магазин", ex);
            }
        }

        /// <summary>
        /// Raised on the monitor's thread; the update is posted, and dropped when the window has no
        /// handle or is disposed.
        /// </summary>
        private void OnReachabilityChanged(Guid storeId, StoreReachability reachability)
        {
            // The probe thread must never touch the UI without marshalling.
            if (IsDisposed || !IsHandleCreated) return;

            try
            {
                BeginInvoke((MethodInvoker)(() =>
                {
                    if (!_storeList.IsDisposed) _storeList.SetReachability(storeId, reachability);
                }));
            }
            catch (InvalidOperationException)
            {
                // The handle died between the check and the post; the window is closing.
            }
        }

        /// <summary>
        /// Unsubscribes itself, so the module list is logged once per window, on a thread-pool
        /// thread.
        /// </summary>
        private void OnFirstPlayingShown()
        {
            _sink.PlayingShown -= OnFirstPlayingShown;

            Task.Run(LogProgramFolderModules);
        }

        private void LogProgramFolderModules()
        {
            try
            {
                // The trailing separator keeps the prefix match to the program folder itself: a
                // module in a sibling folder whose name starts with the same text does not match.
                string folder = Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar;
                using (Process process = Process.GetCurrentProcess())
                {
                    IEnumerable<string> names = process.Modules
                        .Cast<ProcessModule>()
                        .Where(m => m.FileName != null
                                    && m.FileName.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                        .Select(m => m.ModuleName);

                    _log.Info("Загруженные модули из папки программы: " + string.Join(", ", names));
                }
            }
            catch (Exception ex)
            {
                _log.Error("Не удалось получить список загруженных модулей", ex);
            }
        }

        /// <summary>
        /// Opens settings only after the administrator check; focus goes back to the store list
        /// either way.
        /// </summary>
        private void OnSettingsClick(object sender, EventArgs e)
        {
            try
            {
                if (ConfirmAdministrator())
                {
                    ShowSettings();
                }
            }
            finally
            {
                FocusStoreList();
            }
        }

        /// <summary>
        /// The dialog edits a copy; a cancelled dialog changes nothing, and the edit is applied
        /// only after it was saved.
        /// </summary>
        private void ShowSettings()
        {
            try
            {
                AppSettings edited;
                using (SettingsForm form = new SettingsForm(CloneSettings(_settings), _secrets, _devices, _log))
                {
                    if (form.ShowDialog(this) != DialogResult.OK) return;
                    edited = form.Result;
                }

                if (edited != null && TrySaveSettings(edited)) ApplySettings(edited);
            }
            finally
            {
                FocusStoreList();
            }
        }

        /// <summary>Returns keyboard focus to the store list unless closing or in full monitor.</summary>
        private void FocusStoreList()
        {
            if (!_closing && !_fullMonitor && !_storeList.IsDisposed) _storeList.Focus();
        }

        /// <returns>True when settings may open.</returns>
        private bool ConfirmAdministrator()
        {
            // With no password yet, the first-time setup runs instead of a prompt, and settings
            // open only if it succeeds.
            if (_settings.AdminPassword == null) return SetAdministratorPassword();

            string password = PasswordPromptForm
                .AskOnce(this, "Пароль администратора");
            // Null means the prompt was dismissed.
            if (password == null) return false;

            // Verifying can take a moment; without feedback the window reads as
            // frozen after pressing Enter.
            bool accepted;
            Cursor savedCursor = Cursor;
            Cursor = Cursors.WaitCursor;
            try
            {
                // The cursor is restored in finally even if verification throws.
                accepted = AdminPassword.Verify(_settings.AdminPassword, password);
            }
            finally
            {
                Cursor = savedCursor;
            }

            if (!accepted)
            {
                MessageBox.Show(this, "Неверный пароль администратора",
                    Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return accepted;
        }

        /// <returns>True when the first administrator password was set.</returns>
        private bool SetAdministratorPassword()
        {
            // Null means the user cancelled setting a password.
            PasswordHash hash = AdminPasswordFlow.AskNew(this, "Пароль администратора");
            if (hash == null) return false;

            // The new hash goes onto a copy, which becomes current only after it is saved.
            AppSettings updated = CloneSettings(_settings);
            updated.AdminPassword = hash;
            if (!TrySaveSettings(updated)) return false;

            ApplySettings(updated);
            return true;
        }

        /// <summary>
        /// Any save failure is logged and shown, and the caller gets false so nothing unsaved is
        /// applied.
        /// </summary>
        private bool TrySaveSettings(AppSettings settings)
        {
            try
            {
                _settingsStore.Save(settings);
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Не удалось сохранить настройки", ex);
                MessageBox.Show(this, "Не удалось сохранить настройки: " + ex.Message,
                    Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Installs saved settings and brings the view in line: the list is rebuilt with the search
        /// cleared, the monitor gets the new stores, and the open store is kept, restarted or
        /// replaced.
        /// </summary>
        private void ApplySettings(AppSettings settings)
        {
            // Computed from the old store object before _settings changes, to compare with the
            // same store in the new settings.
            string oldSignature = _openStore == null ? null : StoreLayout.ShowSignature(_openStore);

            _settings = settings;
            // While closing, the new settings are kept but the UI is left alone.
            if (_closing) return;

            _keyboardSwitchTimer.Stop();
            ResetStoreList();
            _monitor.UpdateStores(settings.Stores);

            StoreConfig open = _openStore == null ? null : FindStore(_openStore.Id);
            if (open == null)
            {
                // The open store was deleted: open the first store, or show the empty message when
                // none remain.
                OpenStore(FirstStore());
                return;
            }

            RevealStore(open);
            // A differing signature restarts the show; otherwise the new object is adopted and
            // only the header refreshes.
            if (StoreLayout.ShowSignature(open) != oldSignature)
            {
                SwitchTo(open);
                return;
            }

            _openStore = open;
            UpdateHeader();
        }

        /// <summary>
        /// Settings are edited on a private copy and persisted first, so the running app
        /// never acts on a configuration it failed to save.
        /// </summary>
        private static AppSettings CloneSettings(AppSettings settings)
        {
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(settings, JsonSetup.Settings);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<AppSettings>(json, JsonSetup.Settings);
        }

        private ExportBar CreateExportBar()
        {
            ExportBar bar = new ExportBar();
            bar.CancelClicked += CancelExport;
            bar.RetryClicked += RetryExport;
            bar.ShowInFolderClicked += ShowExportInFolder;
            return bar;
        }

        /// <summary>
        /// Collects an export request from the archive's visible context, asks for options in a
        /// dialog, and queues it. The archive context is read again after the await, since the
        /// archive may have closed or changed while the folder was resolved.
        /// </summary>
        private async void OnExportRequested(object sender, EventArgs e)
        {
            if (_closing || _exportRequestActive) return;

            ExportContext probe = _archive.GetExportContext();
            // Nothing exportable is visible, so no folder lookup or dialog happens.
            if (probe == null) return;

            _exportRequestActive = true;
            try
            {
                // The folder lookup, including Directory.Exists checks, runs on the thread pool.
                string defaultFolder = await Task.Run(ResolveExportFolder);
                if (_closing) return;

                ExportContext stillVisible = _archive.GetExportContext();
                if (stillVisible == null) return;

                ExportRequest request;
                using (ExportDialog dialog = new ExportDialog(stillVisible, defaultFolder))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    request = dialog.Result;
                    // The chosen folder is remembered as soon as the dialog is confirmed, even if
                    // queueing then fails.
                    SaveExportFolder(dialog.Folder);
                }

                if (_closing) return;

                try
                {
                    _exports.Enqueue(request);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is ObjectDisposedException)
                {
                    // The queue shut down between the check and the post — only possible
                    // while closing the window; say so instead of crashing.
                    _log.Error("Выгрузка: не удалось поставить в очередь", ex);
                    MessageBox.Show(this, "Не удалось поставить выгрузку в очередь: " + ex.Message,
                        Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                _exportRequestActive = false;
            }
        }

        /// <summary>
        /// The queue may raise this off the UI thread, so the bar is updated through PostToUi.
        /// </summary>
        private void OnExportStateChanged(object sender, ExportJobState state)
        {
            PostToUi(() =>
            {
                if (!_exportBar.IsDisposed) _exportBar.ShowState(state);
            });
        }

        /// <summary>
        /// Cancellation runs on the thread pool so the UI thread does not wait on the queue;
        /// failures are only logged.
        /// </summary>
        private void CancelExport(int jobId)
        {
            Task.Run(() =>
            {
                try
                {
                    _exports.CancelCurrent(jobId);
                }
                catch (Exception ex)
                {
                    _log.Error("Выгрузка: ошибка отмены", ex);
                }
            });
        }

        /// <summary>
        /// Retry re-resolves the camera against the current settings, so a changed
        /// password is used; when that fails the queue retries the original job.
        /// </summary>
        private void RetryExport(int jobId)
        {
            // Ignored while closing, and only the first retry of a given job id goes further.
            if (_closing || !_retriedExports.Add(jobId)) return;

            int remaining;
            try
            {
                ExportJobState displayed = _exportBar.CurrentState;
                // A fresh request is built only when the bar still shows the failed job, since
                // that state carries the original request.
                ExportRequest fresh = displayed != null && displayed.JobId == jobId
                    ? ResolveRetryRequest(displayed.Request)
                    : null;

                if (fresh != null)
                {
                    _log.Info("Выгрузка: повтор #" + jobId + " с текущими настройками");
                    _exports.Enqueue(fresh);
                    return;
                }

                // Falls back to retrying the original job in the queue; its result is the count
                // used below, where 0 is logged as nothing re-queued.
                remaining = _exports.Retry(jobId);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is ObjectDisposedException)
            {
                _log.Error("Выгрузка: не удалось повторить #" + jobId, ex);
                return;
            }

            if (remaining == 0)
            {
                _log.Info("Выгрузка: повтор #" + jobId + " не поставлен: выгрузка уже повторена или не закончилась ошибкой");
            }
        }

        /// <summary>
        /// Looks the failed camera up again by device id and channel in the current settings. The
        /// first store that owns the device decides: if it has no camera on that channel, the
        /// result is null and the caller falls back to the queue's own retry.
        /// </summary>
        private ExportRequest ResolveRetryRequest(ExportRequest failed)
        {
            Guid deviceId = failed.Camera.Device.Id;
            int channel = failed.Camera.Camera.Channel;

            foreach (StoreConfig store in _settings.Stores)
            {
                DeviceConfig device = store.Devices.FirstOrDefault(d => d.Id == deviceId);
                if (device == null) continue;

                CameraConfig camera = store.Cameras.FirstOrDefault(c => c.DeviceId == deviceId && c.Channel == channel);
                if (camera == null) return null;

                // Start, end and folder come from the failed request; store name, camera name and
                // device come from the current settings.
                VisibleCamera resolved = new VisibleCamera { Camera = camera, Device = device };
                return new ExportRequest
                {
                    StoreName = store.Name,
                    CameraName = CameraPicker.NameOf(resolved),
                    Camera = resolved,
                    Start = failed.Start,
                    End = failed.End,
                    Folder = failed.Folder
                };
            }

            return null;
        }

        /// <summary>
        /// Selects the exported file in Explorer when it exists, otherwise opens its folder,
        /// otherwise reports that the file is missing.
        /// </summary>
        private void ShowExportInFolder(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // /select reveals the file in its folder; the path is quoted for commas and spaces.
                    StartExplorer("/select,\"" + path + "\"");
                    return;
                }

                string folder = Path.GetDirectoryName(path);
                if (folder != null && Directory.Exists(folder))
                {
                    StartExplorer("\"" + folder + "\"");
                    return;
                }

                MessageBox.Show(this, "Файл не найден: " + path,
                    Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                _log.Error("Выгрузка: не удалось открыть Проводник для " + path, ex);
            }
        }

        private static void StartExplorer(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("explorer.exe", arguments);
            start.UseShellExecute = true;
            // The Process object is disposed at once; Explorer keeps running on its own.
            using (Process.Start(start)) {}
        }

        /// <summary>
        /// Returns true when nothing is exporting or the user answers Yes. The period runner is
        /// checked first, so its question wins when both are busy; No is the default button.
        /// </summary>
        private bool ConfirmExitDuringExport()
        {
            // A close request that arrives while the question is already shown is refused.
            if (_askingExit) return false;

            string question;
            if (_periodRunner.Busy)
            {
                question = ExitDuringPeriodExportQuestion;
            }
            else if (_exports.Busy)
            {
                question = ExitDuringExportQuestion;
            }
            else
            {
                return true;
            }

            _askingExit = true;
            try
            {
                return MessageBox.Show(this, question,
                           Caption, MessageBoxButtons.YesNo,
                           MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                       == DialogResult.Yes;
            }
            finally
            {
                _askingExit = false;
            }
        }

        /// <summary>
        /// Offers the remembered folder when it exists, otherwise the folder
        /// <see cref="ExportRules.ChooseFolder"/> picks; a missing folder is logged once.
        /// </summary>
        private string ResolveExportFolder()
        {
            string remembered = null;
            try
            {
                remembered = _stateStore.LoadExportFolder();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log.Error("Выгрузка: не удалось прочитать папку выгрузок", ex);
            }

            string folder = ExportRules.ChooseFolder(remembered, Directory.Exists);

            // A fallback means a non-empty remembered folder was passed over for another one.
            bool fallback = !string.IsNullOrEmpty(remembered) && folder != remembered;
            bool report;
            lock (_missingFolderSync)
            {
                // A missing folder is logged once per remembered value: D:\Out missing logs once
                // and then stays quiet; if it is found again the marker clears, so a later loss
                // logs again.
                report = fallback && _loggedMissingFolder != remembered;
                _loggedMissingFolder = fallback ? remembered : null;
            }

            if (report)
            {
                _log.Info("Выгрузка: папка " + remembered + " недоступна, предлагается " + folder);
            }

            return folder;
        }

        /// <summary>The remembered folder is kept as the user writes it; the next run checks it.</summary>
        private void SaveExportFolder(string folder)
        {
            try
            {
                _stateStore.SaveExportFolder(folder);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log.Error("Выгрузка: не удалось запомнить папку выгрузок", ex);
            }
        }

        /// <summary>Runs on a background thread.</summary>
        private void CleanupExportLeftovers()
        {
            Task.Run(() => _exports.CleanupLeftovers(ResolveExportFolder()));
        }

        // ---------- export for a period ----------

        private static NonFocusButton CreatePeriodButton(EventHandler click)
        {
            NonFocusButton button = new NonFocusButton
            {
                Dock = DockStyle.Right,
                Width = PeriodButtonWidth,
                Text = "За период…",
                Font = CollapseFont,
                ForeColor = Color.White,
                BackColor = ModeButtonBackColor,
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                Enabled = false,
                UseMnemonic = false
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += click;
            return button;
        }

        private void UpdatePeriodButton()
        {
            _periodButton.Enabled = _openStore != null && _cameras.Count > 0;
        }

        /// <summary>
        /// Collects a period export for the open store through a dialog and adds it to the runner.
        /// The store and cameras are read again after the await, since a switch may have happened
        /// meanwhile.
        /// </summary>
        private async void OnPeriodExportClicked(object sender, EventArgs e)
        {
            if (_closing || _periodRequestActive || _openStore == null || _cameras.Count == 0) return;

            _periodRequestActive = true;
            try
            {
                string defaultFolder = await Task.Run(ResolveExportFolder);
                if (_closing) return;

                StoreConfig store = _openStore;
                IReadOnlyList<VisibleCamera> cameras = _cameras;
                if (store == null || cameras.Count == 0) return;

                PeriodExportRequest request;
                IReadOnlyList<StoreConfig> stores = _settings?.Stores;
                // The dialog always gets a list, empty when there are no stores.
                IReadOnlyList<StoreConfig> choosable = stores ?? Array.Empty<StoreConfig>();
                using (PeriodExportDialog dialog = new PeriodExportDialog(
                           store, cameras, choosable, defaultFolder, LoadPeriodWindow(), _clock, _periodFiles))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    request = dialog.Result;
                    SaveExportFolder(dialog.Folder);
                    // Both the folder and the chosen dates and times are remembered once the
                    // dialog is confirmed, before the job is added.
                    SavePeriodWindow(dialog.Memory);
                }

                if (_closing) return;

                try
                {
                    _periodRunner.Add(request);
                }
                catch (Exception ex)
                    when (ex is ArgumentException || ex is InvalidOperationException || ex is ObjectDisposedException)
                {
                    _log.Error("За период: не удалось поставить задание", ex);
                    MessageBox.Show(this, "Не удалось поставить задание за период: " + ex.Message,
                        Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                _periodRequestActive = false;
            }
        }

        private PeriodExportBar CreatePeriodBar()
        {
            PeriodExportBar bar = new PeriodExportBar();
            bar.DetailsClicked += ShowPeriodDetails;
            return bar;
        }

        /// <summary>
        /// Coalesces runner events: the first sets the flag and posts a refresh; later ones return
        /// until the refresh runs and clears the flag, so 50 events before the UI thread catches up
        /// cause one refresh.
        /// </summary>
        private void OnPeriodExportChanged(object sender, PeriodTaskSnapshot snapshot)
        {
            if (Interlocked.Exchange(ref _periodRefreshPosted, 1) != 0) return;

            PostToUi(() =>
            {
                // The flag is cleared before reading the snapshot, so a change during the refresh
                // posts another one and is not lost.
                Interlocked.Exchange(ref _periodRefreshPosted, 0);
                RefreshPeriodUi();
            });
        }

        /// <summary>Shows the runner's current tasks on the bar and in an open details form.</summary>
        private void RefreshPeriodUi()
        {
            // One snapshot feeds both views, so the bar and the details form show the same state.
            IReadOnlyList<PeriodTaskSnapshot> tasks = _periodRunner.Snapshot();
            if (!_periodBar.IsDisposed) _periodBar.ShowTasks(tasks);
            if (_periodForm != null && !_periodForm.IsDisposed) _periodForm.ShowTasks(tasks);
        }

        /// <summary>
        /// Keeps at most one details form: an open one is restored and activated, otherwise a new
        /// owned form is created, filled and shown.
        /// </summary>
        private void ShowPeriodDetails()
        {
            if (_closing) return;

            if (_periodForm != null && !_periodForm.IsDisposed)
            {
                if (_periodForm.WindowState == FormWindowState.Minimized) _periodForm.WindowState = FormWindowState.Normal;
                _periodForm.Activate();
                return;
            }

            PeriodExportsForm form = new PeriodExportsForm();
            form.CommandClicked += OnPeriodCommand;
            form.FormClosed += (sender, e) =>
            {
                // Cleared only if this form is still the current one, so a stale close event
                // cannot drop a newer form.
                if (ReferenceEquals(_periodForm, form)) _periodForm = null;
            };

            _periodForm = form;
            form.ShowTasks(_periodRunner.Snapshot());
            form.Show(this);
        }

        private void OnPeriodCommand(PeriodCommand command, PeriodTaskSnapshot task)
        {
            if (_closing) return;

            // The id is copied out of the snapshot before the command lambdas capture it.
            int id = task.Id;
            switch (command)
            {
                case PeriodCommand.Pause:
                    RunPeriodCommand("пауза", () => _periodRunner.Pause(id));
                    break;
                case PeriodCommand.Resume:
                    RunPeriodCommand("продолжить", () => _periodRunner.Resume(id));
                    break;
                case PeriodCommand.Retry:
                    RunPeriodCommand("повторить", () => _periodRunner.Retry(id));
                    break;
                case PeriodCommand.RetryFailed:
                    RunPeriodCommand("повторить неудавшиеся", () => _periodRunner.RetryFailed(id));
                    break;
                case PeriodCommand.Cancel:
                    // Runs on a thread-pool thread through RunPeriodCommand, so waiting on
                    // CancelAsync there does not block the UI thread.
                    RunPeriodCommand("отменить задание", () => _periodRunner.CancelAsync(id).GetAwaiter().GetResult());
                    break;
                case PeriodCommand.Remove:
                    RunPeriodCommand("убрать из списка", () => _periodRunner.Remove(id));
                    break;
                case PeriodCommand.OpenFolder:
                    OpenPeriodFolder(task.StoreFolder);
                    break;
            }
        }

        /// <summary>Runner commands run off the UI thread; a closed runner just means the app is gone.</summary>
        private async void RunPeriodCommand(string what, Action command)
        {
            try
            {
                await Task.Run(command);
            }
            catch (ObjectDisposedException)
            {
                // Disposed between the check and the post, while closing the window.
            }
            catch (Exception ex)
            {
                _log.Error("За период: команда «" + what + "» не выполнена", ex);
            }
        }

        private void OpenPeriodFolder(string folder)
        {
            try
            {
                if (folder != null && Directory.Exists(folder))
                {
                    StartExplorer("\"" + folder + "\"");
                    return;
                }

                // The message belongs to the details form when it is open, so it appears over that
                // window.
                IWin32Window owner = _periodForm != null && !_periodForm.IsDisposed ? _periodForm : this;
                MessageBox.Show(owner, "Папки магазина ещё нет: " + folder,
                    Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                _log.Error("За период: не удалось открыть Проводник для " + folder, ex);
            }
        }

        private PeriodWindowMemory LoadPeriodWindow()
        {
            try
            {
                return _stateStore.LoadPeriodWindow();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log.Error("За период: не удалось прочитать запомненные даты и время", ex);
                // Null lets the period dialog open without remembered dates and times.
                return null;
            }
        }

        private void SavePeriodWindow(PeriodWindowMemory memory)
        {
            try
            {
                _stateStore.SavePeriodWindow(memory);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log.Error("За период: не удалось запомнить даты и время", ex);
            }
        }

        private bool SearchFocused => _search.ContainsFocus;

        /// <summary>True while the search box holds a query.</summary>
        private bool Searching => StoreSearch.Normalize(_search.Query).Length > 0;

        /// <summary>
        /// Connects keyboard moves between the search box and the list: typing in the list goes to
        /// search, Up from the top row enters search, Down in search returns to the list.
        /// </summary>
        private void WireStorePanel()
        {
            _storeList.GroupToggled += OnGroupToggled;
            _storeList.TypedToSearch += OnTypedToSearch;
            _storeList.UpFromTop += _search.FocusAtEnd;
            _search.QueryChanged += OnQueryChanged;
            _search.EnterPressed += OnSearchEnter;
            _search.DownPressed += FocusStoreList;
            _search.EscapePressed += OnSearchEscape;
            _collapsed = LoadCollapsedGroups();
        }

        /// <summary>
        /// The list is built from the settings, the collapsed groups and the current query
        /// together.
        /// </summary>
        private void RebuildStoreList()
        {
            _storeList.SetLayout(_settings, _collapsed, _search.Query);
        }

        /// <summary>
        /// Clearing the search first means the rebuilt list after a settings change shows every
        /// store.
        /// </summary>
        private void ResetStoreList()
        {
            _search.Clear();
            RebuildStoreList();
            LogStoreList();
        }

        private void LogStoreList()
        {
            // Counts stores that belong to no group.
            int loose = _settings.Stores.Count(s => StoreListLayout.GroupOf(_settings, s) == null);
            _log.Info("Список магазинов: групп " + _settings.Groups.Count + ", магазинов " + _settings.Stores.Count
                + ", без группы " + loose);
        }

        private StoreConfig FirstStore()
        {
            // The first store in list order, or null when there are none.
            return StoreListLayout.Ordered(_settings).FirstOrDefault();
        }

        /// <summary>Expands the store's collapsed group so its row is visible, then selects it.</summary>
        private void RevealStore(StoreConfig store)
        {
            StoreGroup group = StoreListLayout.GroupOf(_settings, store);
            // Remove is true only if the group was collapsed, so the save and rebuild happen only
            // when the row was hidden.
            if (group != null && _collapsed.Remove(group.Id))
            {
                SaveCollapsedGroups();
                RebuildStoreList();
            }

            _storeList.SelectStore(store.Id);
        }

        /// <summary>
        /// Ignored while searching; otherwise the set is saved and rebuilt, and the toggled group
        /// stays selected.
        /// </summary>
        private void OnGroupToggled(Guid groupId, bool collapsed)
        {
            if (_closing || Searching) return;

            if (collapsed) _collapsed.Add(groupId);
            else _collapsed.Remove(groupId);

            SaveCollapsedGroups();
            RebuildStoreList();
            _storeList.SelectGroup(groupId);
        }

        private void OnTypedToSearch(char c)
        {
            _search.Append(c);
            _search.FocusAtEnd();
        }

        /// <summary>
        /// Stops any pending keyboard switch, since the rebuild moves the selection; with a query
        /// the first match is selected, and once cleared the open store is selected again.
        /// </summary>
        private void OnQueryChanged()
        {
            _keyboardSwitchTimer.Stop();
            RebuildStoreList();

            if (Searching)
            {
                _storeList.SelectFirstStore();
                return;
            }

            if (_openStore != null)
            {
                _storeList.SelectStore(_openStore.Id);
            }
        }

        private void OnSearchEnter()
        {
            // The selected store is read before the search is cleared.
            StoreConfig store = _storeList.SelectedStore;
            if (_closing || store == null) return;

            // Clearing the search, revealing the store and switching to it leaves the list showing
            // the open store with focus back in the list.
            _search.Clear();
            RevealStore(store);
            RequestStore(store);
            FocusStoreList();
        }

        private void OnSearchEscape()
        {
            _search.Clear();
            if (_openStore != null) _storeList.SelectStore(_openStore.Id);
            FocusStoreList();
        }

        private void FocusSearch()
        {
            _search.FocusAndSelectAll();
        }

        private ISet<Guid> LoadCollapsedGroups()
        {
            try
            {
                return _stateStore.LoadCollapsedGroups();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log.Error("Не удалось прочитать свёрнутые группы", ex);
                // An unreadable state gives an empty set, so every group starts expanded.
                return new HashSet<Guid>();
            }
        }

        /// <summary>Only existing groups are kept: deleted groups leave nothing behind.</summary>
        private void SaveCollapsedGroups()
        {
            // Ids of groups deleted in settings are dropped from what is saved; the in-memory set
            // keeps them.
            HashSet<Guid> existing = new HashSet<Guid>(_settings.Groups.Select(g => g.Id));
            try
            {
                _stateStore.SaveCollapsedGroups(_collapsed.Where(existing.Contains).ToList());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log.Error("Не удалось запомнить свёрнутые группы", ex);
            }
        }
    }
}
