/*
 * Implements the archive playback screen: a top row with date and camera buttons, up to four video
 * tiles, a bottom bar of playback controls and a record timeline. User actions become
 * ArchivePlayer commands through Send, which logs both synchronous and asynchronous failures
 * without awaiting them. Player state changes arrive through StateChanged, are posted to the UI
 * thread with BeginInvoke, and UpdateFromState redraws the time, date, pause, speed and timeline
 * controls from the player's State. OpenAsync must run first: while _store is null most handlers
 * return at once, and CloseAsync sets it back to null. _openNumber changes on every open and
 * close, so picker results meant for an earlier archive are dropped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Export;
using VideoConnect.Core.Logging;
using VideoConnect.Core.Model;
using VideoConnect.Core.Security;
using VideoConnect.Core.Storage;
using VideoConnect.Core.Viewing;

namespace VideoConnect.App.Views.Archive
{
    /// <summary>
    /// Экран архива: верхняя панель (дата, выбор камер), сетка 2×2, плашки с названиями,
    /// нижняя панель (пауза, скорости, переходы на 10 с / 1 мин, время, выгрузка), таймлайн записей.
    ///
    /// Шаг ±10 с/±1 мин — накопительный: каждый клик сдвигает отложенную цель (или, если её нет, текущую
    /// позицию), а перемотка запускается через 300 мс после последнего клика.
    /// </summary>
    public sealed class ArchiveView : UserControl
    {
        /// <summary>
        /// Arrow keys and the −10 с/+10 с buttons move by SmallStep; Shift+arrow and the −1 мин/+1
        /// мин buttons move by LargeStep.
        /// </summary>
        static readonly TimeSpan SmallStep = TimeSpan.FromSeconds(10);
        static readonly TimeSpan LargeStep = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Each Step restarts the timer, so the seek fires StepDelayMs after the last click: three
        /// quick +10 s clicks give one seek 30 s ahead instead of three seeks.
        /// </summary>
        const int StepDelayMs = 300;
        const int ButtonHeight = 32;
        const int GroupGap = 14;

        /// <summary>
        /// Timeline height is TimelineFixedHeight plus one row per camera: three cameras give 20 +
        /// 3 × 24 = 92 px.
        /// </summary>
        const int TimelineFixedHeight = 20;
        const int TimelineRowHeight = 24;

        /// <summary>
        /// The cameras button width follows its measured text but stays within these bounds; longer
        /// text is cut with an ellipsis.
        /// </summary>
        const int CamerasButtonMinWidth = 160;
        const int CamerasButtonMaxWidth = 560;

        const string TimeFormat = "HH:mm:ss";

        /// <summary>
        /// Speeds and SpeedTexts are parallel arrays: SpeedTexts[i] labels the button for
        /// Speeds[i], and the constructor indexes both with the same i, so they must keep the same
        /// length and order.
        /// </summary>
        static readonly PlaybackSpeed[] Speeds =
        {
            PlaybackSpeed.Half, PlaybackSpeed.Normal, PlaybackSpeed.Double,
            PlaybackSpeed.Quad, PlaybackSpeed.Octa, PlaybackSpeed.Hexadecuple,
        };

        static readonly string[] SpeedTexts = { "½×", "1×", "2×", "4×", "8×", "16×" };

        static readonly Font BarFont = new Font("Segoe UI", 10F);
        static readonly Font SymbolFont = new Font("Segoe UI Symbol", 12F);
        static readonly Font TimeFont = new Font("Segoe UI", 16F, FontStyle.Bold);
        static readonly Font TimeInputFont = new Font("Segoe UI", 14F);

        static readonly Color BarBackColor = Color.FromArgb(32, 32, 32);
        static readonly Color RowBackColor = Color.FromArgb(40, 40, 40);
        static readonly Color ButtonBackColor = Color.FromArgb(63, 63, 70);
        static readonly Color SelectedBackColor = Color.FromArgb(0, 122, 204);
        static readonly Color InvalidInputColor = Color.FromArgb(255, 150, 150);

        readonly StateStore _stateStore;
        readonly IClock _clock;
        readonly ILog _log;
        readonly ArchivePlayer _player;

        /// <summary>
        /// Four tiles always exist; tile i shows camera i of _cameras, and _statuses[i] keeps that
        /// tile's last status for its caption.
        /// </summary>
        readonly CameraTile[] _tiles;
        readonly TileStatus[] _statuses;

        readonly Panel _selectionRow;
        readonly Button _dateButton;
        readonly Button _camerasButton;

        readonly Panel _tileArea;

        readonly Button _pauseButton;
        readonly Button[] _speedButtons;
        readonly Label _timeLabel;
        readonly TextBox _timeBox;
        readonly NonFocusButton _exportButton;

        readonly TimelineControl _timeline;
        readonly RecordCalendarPicker _calendar;
        readonly CameraPicker _cameraPicker;
        readonly Timer _stepTimer;
        readonly ToolTip _toolTip;

        /// <summary>
        /// Non-null exactly while an archive is open; most handlers use it as the gate that decides
        /// whether to act.
        /// </summary>
        StoreConfig _store;
        /// <summary>
        /// _pickerOpenNumber copies _openNumber when a picker opens; a mismatch on return means the
        /// archive was reopened or closed while the picker was shown.
        /// </summary>
        int _openNumber;
        int _pickerOpenNumber;

        /// <summary>
        /// _visible holds every camera of the store offered in the picker, _cameras the chosen ones
        /// in tile order, and _names their captions at the same indexes.
        /// </summary>
        IReadOnlyList<VisibleCamera> _visible;
        IReadOnlyList<VisibleCamera> _cameras;
        string[] _names;

        bool _chromeVisible;
        bool _disposed;

        /// <summary>
        /// -1 means no tile is expanded; otherwise it is the index of the tile filling the whole
        /// area.
        /// </summary>
        int _expandedIndex;
        /// <summary>
        /// Accumulated step target that is not yet sent to the player; it takes priority over the
        /// player's position wherever the current moment is read.
        /// </summary>
        DateTime? _pendingTarget;

        /// <summary>
        /// _focusBeforeEdit is the control that held focus when time editing began, so Enter or Esc
        /// can return focus there.
        /// </summary>
        bool _editing;
        Control _focusBeforeEdit;

        public ArchiveView(
            IDeviceClientFactory devices, ISecretProtector secrets, StateStore state, IClock clock, ILog log)
        {
            // devices and secrets are only handed on to ArchivePlayer below, but are checked here
            // so a null fails before any controls are built.
            if (devices is null)
            {
                throw new ArgumentNullException(nameof(devices));
            }

            if (secrets is null)
            {
                throw new ArgumentNullException(nameof(secrets));
            }

            _stateStore = state ?? throw new ArgumentNullException(nameof(state));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _log = log ?? throw new ArgumentNullException(nameof(log));

            _tiles = new CameraTile[4];
            _statuses = new TileStatus[4];
            _speedButtons = new Button[Speeds.Length];
            _toolTip = new ToolTip();
            _visible = Array.Empty<VisibleCamera>();
            _cameras = Array.Empty<VisibleCamera>();
            _names = Array.Empty<string>();
            _chromeVisible = true;
            _expandedIndex = -1;

            // The view itself never takes focus; keys reach it through HandleKey and
            // ProcessCmdKey.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Color.Black;

            SuspendLayout();

            _tileArea = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };

            for (var index = 0; index < _tiles.Length; index++)
            {
                // Each handler needs its own copy of the index; capturing the loop variable would
                // give every tile the value it has after the loop ends.
                var captured = index;
                var tile = new CameraTile(string.Empty, false) { Visible = false };
                tile.ExpandRequested += (sender, e) => ToggleExpanded(captured);
                _tiles[index] = tile;
                _tileArea.Controls.Add(tile);
            }
            // Tile bounds are recomputed on every layout of the area; ApplyCameras, Collapse and
            // ToggleExpanded call PerformLayout to trigger this.
            _tileArea.Layout += (sender, e) => LayoutTiles();

            _dateButton = CreateButton(string.Empty, 150, BarFont, "Выбрать дату", (sender, e) => ShowCalendar());
            _camerasButton = CreateButton(
                string.Empty, CamerasButtonMinWidth, BarFont,
                "Выбрать камеры (не больше 4)",
                (sender, e) => ShowCameraPicker());
            _camerasButton.TextAlign = ContentAlignment.MiddleLeft;
            _camerasButton.AutoEllipsis = true;
            _camerasButton.Margin = new Padding(GroupGap, 0, 2, 0);

            _selectionRow = CreateBar(RowBackColor, DockStyle.Top);
            _selectionRow.Controls.Add(_dateButton);
            _selectionRow.Controls.Add(_camerasButton);

            // The bottom bar wraps and sizes itself to its content, so on a narrow window whole
            // groups move to a second row and the bar grows taller.
            var bar = CreateBar(BarBackColor, DockStyle.Bottom);
            bar.WrapContents = true;
            bar.AutoSize = true;
            bar.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var playGroup = CreateGroup(bar);
            _pauseButton = FitText(CreateButton("⏸", 40, SymbolFont, "Пауза (пробел)", (sender, e) => TogglePause()));
            playGroup.Controls.Add(_pauseButton);

            for (var index = 0; index < Speeds.Length; index++)
            {
                var captured = Speeds[index];
                var button = FitText(CreateButton(SpeedTexts[index], 40, BarFont, null, (sender, e) => SetSpeed(captured)));
                // The first speed button gets a wide left margin to separate the speed buttons
                // from the pause button inside the same group.
                if (index == 0)
                {
                    button.Margin = new Padding(GroupGap, 0, 2, 0);
                }

                _speedButtons[index] = button;
                playGroup.Controls.Add(button);
            }

            var seekGroup = CreateGroup(bar);
            seekGroup.Controls.Add(FitText(
                CreateButton("−1 мин", 60, BarFont, "Минуту назад (Shift+←)", (sender, e) => Step(-LargeStep))));
            seekGroup.Controls.Add(FitText(
                CreateButton("−10 с", 56, BarFont, "10 секунд назад (←)", (sender, e) => Step(-SmallStep))));
            seekGroup.Controls.Add(FitText(
                CreateButton("+10 с", 56, BarFont, "10 секунд вперёд (→)", (sender, e) => Step(SmallStep))));
            seekGroup.Controls.Add(FitText(
                CreateButton("+1 мин", 60, BarFont, "Минуту вперёд (Shift+→)", (sender, e) => Step(LargeStep))));

            var timeGroup = CreateGroup(bar);
            _timeLabel = new Label
            {
                AutoSize = false,
                Size = new Size(112, ButtonHeight),
                Margin = new Padding(2, 0, 2, 0),
                Font = TimeFont,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                UseMnemonic = false,
                Cursor = Cursors.Hand,
                Text = "00:00:00",
            };
            _timeLabel.Click += (sender, e) => BeginTimeEdit();
            _toolTip.SetToolTip(_timeLabel, "Перейти к времени (ЧЧ:ММ:СС или ЧЧ:ММ)");
            timeGroup.Controls.Add(_timeLabel);

            // The text box is hidden and swapped with the time label while the user types a time;
            // MaxLength 8 fits the full HH:mm:ss form.
            _timeBox = new TextBox
            {
                Width = 112,
                Margin = new Padding(2, 1, 2, 0),
                Font = TimeInputFont,
                MaxLength = 8,
                TextAlign = HorizontalAlignment.Center,
                Visible = false,
            };
            // Any edit clears the red background left by a rejected commit.
            _timeBox.TextChanged += (sender, e) => _timeBox.BackColor = SystemColors.Window;
            // When focus leaves the box, editing ends without restoring focus, because focus is
            // already moving somewhere else.
            _timeBox.Leave += (sender, e) => EndTimeEdit(restoreFocus: false);
            timeGroup.Controls.Add(_timeBox);

            var exportGroup = CreateGroup(bar);
            _exportButton = FitText(CreateButton(
                "Выгрузить…", 100, BarFont, "Сохранить фрагмент записи в файл",
                (sender, e) => ExportRequested?.Invoke(this, EventArgs.Empty)));
            // Export stays disabled until OpenAsync succeeds in setting up an archive.
            _exportButton.Enabled = false;
            exportGroup.Controls.Add(_exportButton);

            _timeline = new TimelineControl { Dock = DockStyle.Bottom, Height = TimelineHeight(1) };
            // A timeline click seeks at once; SeekTo also drops any pending step.
            _timeline.MomentClicked += SeekTo;

            // WinForms docks from the last-added control backwards, so the selection row takes the
            // top edge, the timeline the bottom edge, the bar sits above the timeline and the tile
            // area fills what remains. Reordering these calls changes the layout.
            Controls.Add(_tileArea);
            Controls.Add(bar);
            Controls.Add(_timeline);
            Controls.Add(_selectionRow);

            ResumeLayout(performLayout: true);

            _stepTimer = new Timer { Interval = StepDelayMs };
            _stepTimer.Tick += OnStepTimerTick;

            // The lambdas read _player and _cameras when they are called, not now, which is why
            // the sink can be built before _player is assigned on the next line.
            var sink = new ArchiveTileSink(
                this,
                () => _player.Generation,
                () => _cameras.Count,
                (index, status) => ShowTileStatus(index, status));

            _player = new ArchivePlayer(devices, secrets, sink, new SystemDelay(), clock, log);
            _player.StateChanged += OnPlayerStateChanged;

            // The calendar uses the player's record-days query to find out which dates have
            // recordings.
            _calendar = new RecordCalendarPicker(_player.GetRecordDaysAsync);
            _calendar.DateChosen += OnDateChosen;

            _cameraPicker = new CameraPicker();
            _cameraPicker.SelectionChanged += OnCamerasChosen;
        }

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public bool ChromeVisible
        {
            get { return _chromeVisible; }
            set
            {
                // Only the top selection row is hidden; the bottom bar and timeline stay visible.
                _chromeVisible = value;
                _selectionRow.Visible = value;
            }
        }

        public bool IsExpanded
        {
            get { return _expandedIndex >= 0; }
        }

        public event EventHandler ExportRequested;

        /// <summary>Снимок архива для выгрузки; <c>null</c>, если архив не открыт.</summary>
        public ExportContext GetExportContext()
        {
            // Returns null while closed; otherwise there is one entry per chosen camera, in tile
            // order.
            if (_store is null || _cameras.Count == 0)
            {
                return null;
            }

            var state = _player.State;
            var mapKnown = state.Map == MapStatus.Loaded;

            var cameras = new List<ExportCamera>(_cameras.Count);
            for (var index = 0; index < _cameras.Count; index++)
            {
                // Minutes are passed only when the map has loaded, the index fits both state lists
                // and that tile's map is flagged known; otherwise Minutes is null.
                var known = mapKnown && index < state.TileMapKnown.Count && index < state.TileMinutes.Count && state.TileMapKnown[index];

                cameras.Add(new ExportCamera
                {
                    Camera = _cameras[index],
                    Name = _names[index],
                    Minutes = known ? state.TileMinutes[index] : null,
                });
            }

            // DefaultIndex is the expanded tile if there is one, else 0. Moment prefers the
            // pending step target, so the export starts at the time the label currently shows.
            return new ExportContext
            {
                StoreName = _store.Name,
                DefaultIndex = _expandedIndex >= 0 && _expandedIndex < cameras.Count ? _expandedIndex : 0,
                Cameras = cameras,
                Moment = _pendingTarget ?? state.Position ?? state.Target,
            };
        }

        public Task OpenAsync(StoreConfig store, IReadOnlyList<VisibleCamera> cameras, DateTime at)
        {
            if (store is null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            if (cameras is null)
            {
                throw new ArgumentNullException(nameof(cameras));
            }

            // The camera count must be between 1 and ArchiveSelection.MaxCameras, because the tile
            // layout covers at most four tiles.
            if (cameras.Count < 1 || cameras.Count > ArchiveSelection.MaxCameras)
            {
                throw new ArgumentException(
                    "В архиве смотрят от 1 до " + ArchiveSelection.MaxCameras + " камер, передано " + cameras.Count + ".", nameof(cameras));
            }

            // OnPlayerStateChanged drops updates while no handle exists, so the handle is created
            // before playback starts and state events begin.
            if (!IsHandleCreated)
            {
                CreateHandle();
            }

            var chosen = cameras.ToArray();
            // The player starts before any view state changes; if StartAsync throws synchronously,
            // the view keeps its previous archive. The returned task is passed to the caller
            // without being awaited.
            var open = _player.StartAsync(store, chosen, HandlesFor(chosen.Length), at);

            CancelPendingStep();
            EndTimeEdit(true);

            // Changing the number makes any picker still open for the previous archive ignore its
            // result.
            _openNumber++;
            _store = store;
            _exportButton.Enabled = true;

            _visible = StoreLayout.VisibleCameras(store);
            ApplyCameras(chosen);
            UpdateFromState();
            return open;
        }

        public Task CloseAsync()
        {
            // _store is cleared before stopping, so every handler becomes inert at once while the
            // stop task runs.
            _openNumber++;
            _store = null;
            _exportButton.Enabled = false;

            CancelPendingStep();
            EndTimeEdit(true);
            Collapse();

            return _player.StopAsync();
        }

        public void Collapse()
        {
            if (_expandedIndex < 0)
            {
                return;
            }

            _expandedIndex = -1;
            _tileArea.PerformLayout();
        }

        public bool HandleKey(Keys keyData)
        {
            // Returns false while closed or while the time box has focus, so arrows and space keep
            // their normal meaning in the text box. True means the key was used.
            if (_store is null || _timeBox.Focused)
            {
                return false;
            }

            switch (keyData)
            {
                case Keys.Space:
                    TogglePause();
                    return true;
                case Keys.Left:
                    Step(-SmallStep);
                    return true;
                case Keys.Right:
                    Step(SmallStep);
                    return true;
                // Only plain Shift is matched; combinations that include Ctrl or Alt fall through
                // to default and are not used.
                case Keys.Left | Keys.Shift:
                    Step(-LargeStep);
                    return true;
                case Keys.Right | Keys.Shift:
                    Step(LargeStep);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Enter/Esc в поле ввода времени обрабатываются тут, а не отдаются дальше по цепочке команд.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter commits the typed time and Esc cancels it, but only while editing and the box
            // has focus; other keys take the normal path.
            if (_editing && _timeBox.Focused)
            {
                if (keyData == Keys.Enter)
                {
                    CommitTimeEdit();
                    return true;
                }

                if (keyData == Keys.Escape)
                {
                    EndTimeEdit(restoreFocus: true);
                    return true;
                }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                _store = null;

                // The handler is detached first, so the stop cannot post UI updates to a control
                // that is being disposed.
                _player.StateChanged -= OnPlayerStateChanged;

                // The stop is not awaited; if it has not finished at this point, an error is
                // logged and disposal continues anyway.
                if (!_player.StopAsync().IsCompleted)
                {
                    _log.Error("Архив: экран освобождается до окончания остановки проигрывателя — окна уничтожаются, пока SDK может ещё рисовать в них", null);
                }

                _player.Dispose();
                _stepTimer.Dispose();
                _calendar.Dispose();
                _cameraPicker.Dispose();
                _toolTip.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Every bar button is a NonFocusButton with no tab stop, so clicks keep focus where it
        /// was. A null toolTip means no tooltip is set.
        /// </summary>
        NonFocusButton CreateButton(string text, int width, Font font, string toolTip, EventHandler click)
        {
            var button = new NonFocusButton
            {
                Text = text,
                Size = new Size(width, ButtonHeight),
                Margin = new Padding(2, 0, 2, 0),
                Font = font,
                ForeColor = Color.White,
                BackColor = ButtonBackColor,
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                UseMnemonic = false,
            };

            button.FlatAppearance.BorderSize = 0;
            button.Click += click;

            if (toolTip is not null)
            {
                _toolTip.SetToolTip(button, toolTip);
            }

            return button;
        }

        static NonFocusButton FitText(NonFocusButton button)
        {
            // GrowOnly makes the width given to CreateButton a minimum; the button only grows to
            // fit wider text.
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowOnly;
            return button;
        }

        static FlowLayoutPanel CreateGroup(FlowLayoutPanel bar)
        {
            // A group never wraps inside itself, so when the bar is narrow it wraps only between
            // whole groups.
            var panel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 0, GroupGap, 0),
                Padding = Padding.Empty,
                BackColor = bar.BackColor,
            };

            bar.Controls.Add(panel);
            return panel;
        }

        static FlowLayoutPanel CreateBar(Color backColor, DockStyle dock)
        {
            return new FlowLayoutPanel
            {
                Dock = dock,
                Height = 40,
                Padding = new Padding(6, 4, 6, 4),
                BackColor = backColor,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
            };
        }

        /// <summary>
        /// Zero or negative row counts are treated as one row, so the timeline never collapses
        /// below 44 px.
        /// </summary>
        static int TimelineHeight(int rows)
        {
            return TimelineFixedHeight + (Math.Max(1, rows) * TimelineRowHeight);
        }

        /// <summary>
        /// Returns the video handles of the first count tiles, which pairs camera i with tile i for
        /// the player.
        /// </summary>
        IReadOnlyList<IntPtr> HandlesFor(int count)
        {
            return _tiles.Take(count).Select(tile => tile.Video.Handle).ToArray();
        }

        void ApplyCameras(IReadOnlyList<VisibleCamera> cameras)
        {
            _cameras = cameras;
            // The arrays are replaced, and any expanded tile is collapsed, because indexes into
            // the old selection no longer apply.
            _names = cameras.Select(CameraPicker.NameOf).ToArray();
            _expandedIndex = -1;

            // All four statuses are reset, but only tiles in use get a video status; captions of
            // unused tiles are cleared, because their index is past _names.
            for (var index = 0; index < _tiles.Length; index++)
            {
                _statuses[index] = TileStatus.Connecting;

                if (index < cameras.Count)
                {
                    _tiles[index].Video.Status = TileStatus.Connecting;
                }

                UpdateCaption(index);
            }

            var label = "Камеры: " + string.Join(", ", _names) + " ▾";
            _camerasButton.Text = label;

            // The measured text width plus 24 px of padding is clamped to 160–560 px: text
            // measured at 300 gives 324, text measured at 600 gives 560 with an ellipsis.
            var textWidth = TextRenderer.MeasureText(label, _camerasButton.Font).Width + 24;
            _camerasButton.Width = Math.Max(CamerasButtonMinWidth, Math.Min(CamerasButtonMaxWidth, textWidth));

            _timeline.Height = TimelineHeight(cameras.Count);
            _tileArea.PerformLayout();
        }

        void LayoutTiles()
        {
            var area = _tileArea.ClientRectangle;

            for (var index = 0; index < _tiles.Length; index++)
            {
                // Tiles with no bounds are hidden, which covers unused slots and every tile except
                // the expanded one.
                var bounds = TileBounds(index, _cameras.Count, _expandedIndex, area);
                if (bounds is null)
                {
                    _tiles[index].Visible = false;
                    continue;
                }

                _tiles[index].Bounds = bounds.Value;
                _tiles[index].Visible = true;
            }
        }

        /// <summary>
        /// Example for area 801×600 with three cameras: width 400, so tile 0 is (0,0,400,300), tile
        /// 1 is (400,0,401,300), tile 2 is (0,300,400,300), and tile 3 gets null. The odd pixel
        /// goes to the right or bottom slot. With one camera its tile fills the area; with two they
        /// split it side by side at full height.
        /// </summary>
        static Rectangle? TileBounds(int index, int count, int expanded, Rectangle area)
        {
            if (expanded >= 0)
            {
                return index == expanded ? area : (Rectangle?)null;
            }

            if (index >= count)
            {
                return null;
            }

            if (count == 1)
            {
                return area;
            }

            var width = area.Width / 2;
            var left = index % 2 == 0 ? area.Left : area.Left + width;
            var slotWidth = index % 2 == 0 ? width : area.Width - width;

            if (count == 2)
            {
                return new Rectangle(left, area.Top, slotWidth, area.Height);
            }

            var height = area.Height / 2;
            var top = index < 2 ? area.Top : area.Top + height;
            var slotHeight = index < 2 ? height : area.Height - height;
            return new Rectangle(left, top, slotWidth, slotHeight);
        }

        void ToggleExpanded(int index)
        {
            // While a tile is expanded, a request from any tile collapses it rather than switching
            // to the other tile.
            if (_expandedIndex >= 0)
            {
                Collapse();
                return;
            }

            // Expanding needs an open archive and at least two cameras, since a single camera
            // already fills the area.
            if (_store is null || _cameras.Count < 2 || index < 0 || index >= _cameras.Count)
            {
                return;
            }

            _expandedIndex = index;
            _tileArea.PerformLayout();
        }

        /// <summary>
        /// Called through the sink; the index must be 0–3, since it indexes the fixed four-slot
        /// arrays directly.
        /// </summary>
        void ShowTileStatus(int index, TileStatus status)
        {
            _statuses[index] = status;
            _tiles[index].Video.Status = status;
            UpdateCaption(index);
        }

        void UpdateCaption(int index)
        {
            if (index >= _names.Length)
            {
                _tiles[index].Title = string.Empty;
                return;
            }

            var status = _statuses[index];
            // A playing tile shows only the camera name; any other status appends its text after a
            // separator.
            _tiles[index].Title = status == TileStatus.Playing
                ? _names[index]
                : _names[index] + " · " + TileStatusText.For(status);
        }

        void OnPlayerStateChanged(ArchiveState state)
        {
            // The event may arrive off the UI thread, so the update is posted with BeginInvoke;
            // with no handle or after disposal there is nothing to post to.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed)
                    {
                        UpdateFromState();
                    }
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        void UpdateFromState()
        {
            if (_store is null)
            {
                return;
            }

            var state = _player.State;
            // The timeline and date use the player's position, falling back to its target before
            // playback reports one; the time label also prefers a pending step.
            var shown = state.Position ?? state.Target;

            UpdateTimeText(shown);

            SetText(_dateButton, "📅 " + state.Day.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + " ▾");

            // The tooltip is replaced only when the pause glyph actually changed, since SetText
            // reports whether it wrote anything.
            if (SetText(_pauseButton, state.Paused ? "▶" : "⏸"))
            {
                _toolTip.SetToolTip(_pauseButton, state.Paused ? "Продолжить (пробел)" : "Пауза (пробел)");
            }

            for (var index = 0; index < Speeds.Length; index++)
            {
                _speedButtons[index].BackColor = Speeds[index] == state.Speed ? SelectedBackColor : ButtonBackColor;
            }

            _timeline.SetRows(state.Day, _names, state.TileMinutes, state.Map);
            _timeline.Position = shown;
        }

        void UpdateTimeText(DateTime shown)
        {
            // While a step is pending, the label shows that target instead of the playing moment,
            // so accumulated clicks are visible before the seek.
            SetText(_timeLabel, (_pendingTarget ?? shown).ToString(TimeFormat, CultureInfo.InvariantCulture));
        }

        static bool SetText(Control control, string text)
        {
            if (control.Text == text)
            {
                return false;
            }

            control.Text = text;
            return true;
        }

        void TogglePause()
        {
            if (_store is null)
            {
                return;
            }

            // The new state is the opposite of what the player reports now; the view then redraws
            // from whatever State reports right after the call.
            var pause = !_player.State.Paused;
            Send(() => _player.SetPausedAsync(pause), pause ? "Архив: ошибка паузы" : "Архив: ошибка продолжения");
            UpdateFromState();
        }

        void SetSpeed(PlaybackSpeed speed)
        {
            if (_store is null)
            {
                return;
            }

            Send(() => _player.SetSpeedAsync(speed), "Архив: ошибка смены скорости");
            UpdateFromState();
        }

        /// <summary>
        /// Сдвигает цель на шаг от текущей (или от незавершённой цели) и назначает перемотку в пределах суток.
        /// </summary>
        void Step(TimeSpan step)
        {
            if (_store is null)
            {
                return;
            }

            // Steps build on the pending target when there is one, so repeated clicks add up
            // instead of each starting from the playing moment.
            var state = _player.State;
            var begin = state.Day;
            var end = ArchiveMoments.DayEnd(state.Day);

            var current = _pendingTarget ?? state.Position ?? state.Target;
            var moved = current + step;
            // The target is clamped to the shown day: at 00:00:05 a −10 s step gives 23:59:55 of
            // the previous day, which is below begin and becomes the day start.
            _pendingTarget = moved < begin ? begin : moved > end ? end : moved;

            // Stopping and restarting the timer pushes the seek back by a full 300 ms after each
            // click.
            _stepTimer.Stop();
            _stepTimer.Start();

            UpdateTimeText(state.Position ?? state.Target);
        }

        void OnStepTimerTick(object sender, EventArgs e)
        {
            // The timer is stopped so each burst of clicks gives a single tick; the target is
            // taken and cleared before seeking.
            _stepTimer.Stop();

            var target = _pendingTarget;
            _pendingTarget = null;

            if (target is not null)
            {
                SeekTo(target.Value);
            }
        }

        void CancelPendingStep()
        {
            _stepTimer.Stop();
            _pendingTarget = null;
        }

        void SeekTo(DateTime at)
        {
            if (_store is null)
            {
                return;
            }

            // Any direct seek discards a pending step, so the timeline, the calendar or a typed
            // time wins over clicks still waiting.
            CancelPendingStep();
            Send(() => _player.SeekAsync(at), "Архив: ошибка перехода");
            UpdateFromState();
        }

        void ShowCalendar()
        {
            if (_store is null)
            {
                return;
            }

            // The open number is recorded so a date chosen after the archive changed is ignored in
            // OnDateChosen.
            _pickerOpenNumber = _openNumber;
            _calendar.Show(_dateButton, _player.State.Day, _clock.Now.Date);
        }

        void OnDateChosen(DateTime date)
        {
            if (_store is null || _pickerOpenNumber != _openNumber)
            {
                return;
            }

            var state = _player.State;
            // Choosing the day already shown does nothing; another day keeps the time of day: at
            // 14:30:15 on the 10th, picking the 12th seeks to 14:30:15 on the 12th.
            if (date.Date == state.Day)
            {
                return;
            }

            SeekTo(date.Date + (state.Position ?? state.Target).TimeOfDay);
        }

        void ShowCameraPicker()
        {
            if (_store is null)
            {
                return;
            }

            _pickerOpenNumber = _openNumber;
            _cameraPicker.Show(_camerasButton, _visible, _cameras);
        }

        void OnCamerasChosen(IReadOnlyList<VisibleCamera> selection)
        {
            // An empty or null selection, or one meant for an earlier archive, changes nothing.
            if (_store is null || _pickerOpenNumber != _openNumber || selection is null || selection.Count == 0)
            {
                return;
            }

            // At most MaxCameras cameras are kept, in the order the picker returned them.
            var chosen = selection.Take(ArchiveSelection.MaxCameras).ToArray();

            Task change;
            try
            {
                // If the player rejects the change synchronously, the error is logged and the
                // selection is neither saved nor applied.
                change = _player.SetCamerasAsync(chosen, HandlesFor(chosen.Length));
            }
            catch (Exception ex)
            {
                _log.Error("Архив: не удалось сменить камеры", ex);
                return;
            }

            // The choice is stored per store id; SaveSelection logs IO and access errors instead
            // of failing the change.
            SaveSelection(_store.Id, chosen);

            CancelPendingStep();
            ApplyCameras(chosen);
            UpdateFromState();

            Forget(change, "Архив: ошибка смены камер");
        }

        void SaveSelection(Guid storeId, IReadOnlyList<VisibleCamera> cameras)
        {
            try
            {
                _stateStore.SaveArchiveCameras(storeId, cameras.Select(ArchiveSelection.KeyOf).ToList());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Запомнить выбор нужно только для следующего входа; сам просмотр камер уже сменился.
                _log.Error("Архив: не удалось запомнить выбор камер", ex);
            }
        }

        void BeginTimeEdit()
        {
            if (_store is null || _editing)
            {
                return;
            }

            // The focused control is recorded before the text box takes focus; otherwise the box
            // itself would be found.
            _focusBeforeEdit = FocusedControl();
            _editing = true;

            // The box starts with the label's text, which may be a pending step target, and all of
            // it is selected so typing replaces it.
            _timeBox.Text = _timeLabel.Text;
            _timeBox.BackColor = SystemColors.Window;

            _timeLabel.Visible = false;
            _timeBox.Visible = true;
            _timeBox.Focus();
            _timeBox.SelectAll();
        }

        void CommitTimeEdit()
        {
            // Rejected input turns the box red and leaves it open for correction; accepted input
            // is an offset added to the shown day's start.
            if (!TimeInput.TryParse(_timeBox.Text, out var time))
            {
                _timeBox.BackColor = InvalidInputColor;
                return;
            }

            EndTimeEdit(restoreFocus: true);
            SeekTo(_player.State.Day + time);
        }

        /// <summary>
        /// Гасит поле ввода и возвращает фокус туда, откуда ввод начался; <paramref name="restoreFocus"/> нужен
        /// при собственном закрытии: когда ввод прерывается переходом фокуса, восстанавливать фокус поверх
        /// перехода нельзя.
        /// </summary>
        void EndTimeEdit(bool restoreFocus)
        {
            if (!_editing)
            {
                return;
            }

            _editing = false;

            var previous = _focusBeforeEdit;
            _focusBeforeEdit = null;

            // Focus is moved back only when asked and while the box still has it; this runs before
            // the box is hidden.
            if (restoreFocus && _timeBox.Focused)
            {
                RestoreFocus(previous);
            }

            _timeBox.Visible = false;
            _timeLabel.Visible = true;
        }

        void RestoreFocus(Control previous)
        {
            // The saved control is used if it still exists, can take focus and accepts it;
            // otherwise focus falls back to the form.
            if (previous is not null && !ReferenceEquals(previous, _timeBox) && !previous.IsDisposed && previous.CanFocus && previous.Focus())
            {
                return;
            }

            var form = FindForm();
            if (form is null)
            {
                return;
            }

            // Снятие активного элемента у формы уводит фокус с поля ввода.
            form.ActiveControl = null;
            form.Focus();
        }

        Control FocusedControl()
        {
            // Follows ActiveControl through nested containers down to the innermost active
            // control; returns the form itself when nothing inside is active, or null without a
            // form.
            Control control = FindForm();

            while (control is ContainerControl container && container.ActiveControl is not null)
            {
                control = container.ActiveControl;
            }

            return control;
        }

        /// <summary>
        /// Synchronous exceptions from starting the command are logged here; faults of the returned
        /// task are logged by Forget with the same message.
        /// </summary>
        void Send(Func<Task> command, string failure)
        {
            Task task;
            try
            {
                task = command();
            }
            catch (Exception ex)
            {
                _log.Error(failure, ex);
                return;
            }

            Forget(task, failure);
        }

        /// <summary>
        /// async void lets the task run unawaited while its failure is still caught and logged
        /// instead of going unobserved.
        /// </summary>
        async void Forget(Task task, string failure)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                _log.Error(failure, ex);
            }
        }
    }
}
