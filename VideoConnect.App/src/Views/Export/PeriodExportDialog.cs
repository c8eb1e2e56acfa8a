/*
 * Builds a modal window in which the user picks cameras of one store, an inclusive range of days,
 * a daily from–to time window and a target folder for a period export. The constructor lays out
 * the controls from top to bottom and fills them from remembered values or defaults. It attaches
 * change handlers only after that. From then on every picker edit, checkbox click and a ten-second
 * timer tick runs Recompute, which refreshes the problem line, the OK button state, the estimate
 * and the warnings. Free space and file system of the folder are read at start and after each
 * folder change, and cached for Recompute. A valid OK fills Result and Memory and closes with
 * DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Export;
using VideoConnect.Core.Export.Period;
using VideoConnect.Core.Model;
using VideoConnect.Core.Storage;
using VideoConnect.App.Views.Archive;

namespace VideoConnect.App.Views.Export
{
    /// <summary>
    /// Диалог «Выгрузка за период»: камеры, дни, часы и папка. Пересчёт и проверка — в
    /// <see cref="PeriodExportRules"/>.
    /// </summary>
    public sealed class PeriodExportDialog : Form
    {
        /// <summary>
        /// Shown in the estimate line instead of numbers whenever the current selection cannot be
        /// estimated.
        /// </summary>
        private const string Dash = "—";
        private const string TimeFormat = "HH:mm";
        private const string DateFormat = "dd.MM.yyyy";
        private const int RowHeight = 30;
        private const int RowsTop = 14;
        private const int LabelLeft = 12;
        private const int LabelWidth = 80;
        private const int ControlLeft = 100;
        private const int ControlWidth = 420;
        private const int PickerHeight = 23;
        private const int DateBoxWidth = 100;
        private const int TimeBoxWidth = 70;
        /// <summary>
        /// Offsets below are added to ControlLeft, so on both the days row and the time row the
        /// "from" box starts at x = 120 and the "to" box at x = 256.
        /// </summary>
        private const int FromLabelOffset = 0;
        private const int FromBoxOffset = 20;
        private const int ToLabelOffset = 130;
        private const int ToBoxOffset = 156;
        private const int DateHintOffset = 270;
        private const int TimeHintOffset = 240;
        /// <summary>
        /// The camera list is sized to show between 3 and 8 rows whatever the number of cameras;
        /// beyond 8 it scrolls.
        /// </summary>
        private const int ListMinRows = 3;
        private const int ListMaxRows = 8;
        private const int TextBlockHeight = 34;
        private const int ProblemHeight = 20;
        private const int ButtonHeight = 28;
        /// <summary>
        /// Period of the timer that re-runs Recompute, 10000 ms, so checks that use the current
        /// time stay current while the dialog is open.
        /// </summary>
        private const int ClockRecomputeMs = 10000;

        /// <summary>
        /// Daily window offered when nothing usable is remembered.
        /// </summary>
        private static readonly TimeSpan DefaultFrom = new TimeSpan(8, 0, 0);
        private static readonly TimeSpan DefaultTo = new TimeSpan(21, 0, 0);

        private static readonly Color ProblemColor = Color.FromArgb(0xA0, 0, 0);
        private static readonly Color WarningColor = Color.FromArgb(0x96, 0x5A, 0);

        /// <summary>
        /// Everything the dialog needs is passed in here. A null or blank folder falls back to the
        /// default export folder, and memory may be null. An empty camera list throws, because the
        /// dialog has nothing to export.
        /// </summary>
        public PeriodExportDialog(
            StoreConfig store,
            IReadOnlyList<VisibleCamera> cameras,
            IReadOnlyList<StoreConfig> stores,
            string folder,
            PeriodWindowMemory memory,
            IClock clock,
            ExportFiles files)
        {
            if (store == null)
                throw new ArgumentNullException(nameof(store));
            if (cameras == null)
                throw new ArgumentNullException(nameof(cameras));
            if (cameras.Count == 0)
                throw new ArgumentException("В магазине нет камер для выгрузки.", nameof(cameras));
            if (stores == null)
                throw new ArgumentNullException(nameof(stores));
            if (clock == null)
                throw new ArgumentNullException(nameof(clock));
            if (files == null)
                throw new ArgumentNullException(nameof(files));

            _store = store;
            _cameras = cameras;
            // _names is indexed like cameras: list items are added from it in order, and OnOkClick
            // reads _names[i] next to _cameras[i], so the two must stay in step.
            _names = PeriodExportRules.CameraNames(store.Name, cameras
                .Select(c => (CameraPicker.NameOf(c), c.Device?.Name, c.Camera.Channel))
                .ToList());
            // Groups of indices into _names whose files would collide, and a store-wide problem
            // text or null. Both depend only on constructor input and are not recomputed later.
            _sameNames = PeriodExportRules.SameFileNames(store.Name, _names);
            _sameStoreFolder = PeriodExportRules.SameStoreFolder(stores, store);
            _clock = clock;
            _files = files;
            _folderPath = string.IsNullOrWhiteSpace(folder) ? ExportRules.DefaultFolder() : folder;

            Text = "Выгрузка за период — " + store.Name;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            // top is a running y coordinate; each block adds its own height, so the next block
            // stacks below it.
            var top = RowsTop;
            // Example: 2 cameras give 3 rows, 5 give 5 and 12 give 8. The height is that many item
            // heights plus 4 pixels.
            var rows = Math.Max(ListMinRows, Math.Min(ListMaxRows, cameras.Count));
            _list = new CheckedListBox
            {
                Location = new Point(ControlLeft, top),
                CheckOnClick = true,
                IntegralHeight = false,
                HorizontalScrollbar = true
            };
            _list.Size = new Size(ControlWidth, rows * _list.ItemHeight + 4);
            foreach (var name in _names)
                _list.Items.Add(name, isChecked: true);
            _list.ItemCheck += OnItemCheck;
            AddCaption("Камеры:", top + 3, LabelLeft, LabelWidth);
            Controls.Add(_list);
            top += _list.Height + 10;

            // By default the range is the single previous day: opened on the 15th, it proposes the
            // 14th to the 14th.
            var today = clock.Now.Date;
            var firstDay = today.AddDays(-1);
            var lastDay = firstDay;
            var from = DefaultFrom;
            var to = DefaultTo;
            // Remembered values replace all four defaults together, or none of them are used.
            if (IsUsable(memory))
            {
                firstDay = memory.FirstDay.Date;
                lastDay = memory.LastDay.Date;
                from = WholeMinutes(memory.From);
                to = WholeMinutes(memory.To);
            }

            AddCaption("Дни:", top + 3, LabelLeft, LabelWidth);
            AddCaption("с", top + 3, ControlLeft + FromLabelOffset, 18);
            _firstDay = NewDatePicker(top, ControlLeft + FromBoxOffset, firstDay);
            AddCaption("по", top + 3, ControlLeft + ToLabelOffset, 24);
            _lastDay = NewDatePicker(top, ControlLeft + ToBoxOffset, lastDay);
            AddHint("включительно", top + 3, DateHintOffset);
            top += RowHeight;

            AddCaption("Время:", top + 3, LabelLeft, LabelWidth);
            AddCaption("с", top + 3, ControlLeft + FromLabelOffset, 18);
            _from = NewTimePicker(top, ControlLeft + FromBoxOffset, from);
            AddCaption("до", top + 3, ControlLeft + ToLabelOffset, 24);
            _to = NewTimePicker(top, ControlLeft + ToBoxOffset, to);
            AddHint("«до 23:59» — до конца суток", top + 3, TimeHintOffset);
            top += RowHeight;

            // Read-only, so the folder changes only through the button, which updates _folderPath
            // and this text together.
            _folder = new TextBox
            {
                Location = new Point(ControlLeft, top),
                Size = new Size(ControlWidth - 96, 23),
                ReadOnly = true,
                Text = _folderPath,
                TabStop = false
            };
            AddCaption("Папка:", top + 3, LabelLeft, LabelWidth);
            Controls.Add(_folder);
            var choice = new Button
            {
                Text = "Изменить…",
                Location = new Point(ControlLeft + ControlWidth - 90, top - 1),
                Size = new Size(90, 25),
                UseMnemonic = false
            };
            choice.Click += OnChooseFolderClick;
            Controls.Add(choice);
            top += RowHeight;

            AddCaption("Оценка:", top + 3, LabelLeft, LabelWidth);
            // Estimate, warnings and problem are plain labels whose text Recompute rewrites on
            // every change.
            _estimate = NewTextBlock(top + 3, TextBlockHeight, SystemColors.ControlText);
            top += RowHeight + 10;
            _warnings = NewTextBlock(top, TextBlockHeight, WarningColor);
            top += TextBlockHeight + 2;

            _problem = NewTextBlock(top, ProblemHeight, ProblemColor);
            top += ButtonHeight;

            // Width 532 = 100 + 420 + 12, the input column plus a right margin equal to the left
            // one; the height leaves room for the button row and a bottom margin.
            ClientSize = new Size(ControlLeft + ControlWidth + LabelLeft, top + ButtonHeight + LabelLeft);

            // Buttons are right-aligned: Cancel (90 wide) ends at x = 520, and OK (100 wide) sits
            // 8 pixels to its left at x = 322.
            _ok = new Button
            {
                Text = "Начать",
                Location = new Point(ClientSize.Width - LabelLeft - 90 - 8 - 100, top),
                Size = new Size(100, ButtonHeight),
                UseMnemonic = false
            };
            _ok.Click += OnOkClick;
            var cancel = new Button
            {
                Text = "Отмена",
                DialogResult = DialogResult.Cancel,
                Location = new Point(ClientSize.Width - LabelLeft - 90, top),
                Size = new Size(90, ButtonHeight)
            };
            Controls.Add(_ok);
            Controls.Add(cancel);
            // Enter goes through OK's click handler, which checks the selection again; Esc closes
            // with Cancel and leaves Result and Memory null.
            AcceptButton = _ok;
            CancelButton = cancel;

            // Handlers are attached only after every picker has its starting value, so setting
            // those values does not run Recompute on a half-built form.
            _firstDay.ValueChanged += (sender, e) => Recompute();
            _lastDay.ValueChanged += (sender, e) => Recompute();
            _from.ValueChanged += (sender, e) => Recompute();
            _to.ValueChanged += (sender, e) => Recompute();
            // Disk data must be read before the first Recompute, which passes it into the estimate
            // and the warnings.
            UpdateDisk();
            Recompute();

            // Validation takes the current time, so a selection can turn valid or invalid while
            // the dialog just stays open; the timer re-runs the check.
            _clockTimer = new Timer { Interval = ClockRecomputeMs };
            _clockTimer.Tick += (sender, e) => Recompute();
            _clockTimer.Start();
        }

        /// <summary>
        /// The timer is owned by the form and is not in Controls, so it is disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _clockTimer?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>Выбранная пользователем выгрузка.</summary>
        public PeriodExportRequest Result { get; private set; }

        /// <summary>Папка, в которую идёт выгрузка.</summary>
        public string Folder => _folderPath;

        /// <summary>Запомненные дни и часы — их предложат и в следующий раз.</summary>
        public PeriodWindowMemory Memory { get; private set; }

        // Сохранённые дни и часы нужны в следующий раз; но если с ними что-то не так —
        // лучше тогда взять всё по умолчанию.
        private static bool IsUsable(PeriodWindowMemory memory)
            => memory != null
                && InPickerRange(memory.FirstDay)
                && InPickerRange(memory.LastDay)
                && InDay(memory.From)
                && InDay(memory.To);

        /// <summary>
        /// Drops seconds and fractions so the HH:mm pickers and TimeOf agree; for example, 08:15:42
        /// becomes 08:15.
        /// </summary>
        private static TimeSpan WholeMinutes(TimeSpan time) => new TimeSpan(time.Hours, time.Minutes, 0);

        /// <summary>
        /// A DateTimePicker throws when Value lies outside its MinimumDateTime..MaximumDateTime
        /// span, so remembered days outside it are refused.
        /// </summary>
        private static bool InPickerRange(DateTime day)
            => day >= DateTimePicker.MinimumDateTime && day <= DateTimePicker.MaximumDateTime.Date;

        /// <summary>
        /// The time is added to a fixed date for the picker, so it must fall within one day, from
        /// 00:00 up to just under 24:00; 25:00 or a negative value is refused.
        /// </summary>
        private static bool InDay(TimeSpan time) => time >= TimeSpan.Zero && time < TimeSpan.FromDays(1);

        private void AddCaption(string text, int top, int left, int width)
            => Controls.Add(new Label
            {
                Text = text,
                Location = new Point(left, top),
                Size = new Size(width, 20),
                UseMnemonic = false
            });

        /// <summary>
        /// A hint starts at ControlLeft + offset and ends at the right edge of the input column,
        /// ControlLeft + ControlWidth.
        /// </summary>
        private void AddHint(string text, int top, int offset)
            => Controls.Add(new Label
            {
                Text = text,
                ForeColor = SystemColors.GrayText,
                Location = new Point(ControlLeft + offset, top),
                Size = new Size(ControlWidth - offset, 20),
                UseMnemonic = false
            });

        private Label NewTextBlock(int top, int height, Color color)
        {
            var label = new Label
            {
                Location = new Point(ControlLeft, top),
                Size = new Size(ControlWidth, height),
                ForeColor = color,
                UseMnemonic = false
            };
            Controls.Add(label);
            return label;
        }

        private DateTimePicker NewDatePicker(int top, int left, DateTime day)
        {
            var picker = new DateTimePicker
            {
                Location = new Point(left, top),
                Size = new Size(DateBoxWidth, PickerHeight),
                Format = DateTimePickerFormat.Custom,
                CustomFormat = DateFormat,
                Value = day
            };
            Controls.Add(picker);
            return picker;
        }

        private DateTimePicker NewTimePicker(int top, int left, TimeSpan time)
        {
            // The picker holds a full DateTime whose date part is a fixed day. Only hour and
            // minute are read back, by TimeOf.
            var picker = new DateTimePicker
            {
                Location = new Point(left, top),
                Size = new Size(TimeBoxWidth, PickerHeight),
                Format = DateTimePickerFormat.Custom,
                CustomFormat = TimeFormat,
                ShowUpDown = true,
                Value = new DateTime(2000, 1, 1) + time
            };
            Controls.Add(picker);
            return picker;
        }

        /// <summary>
        /// Reads only hours and minutes, so seconds in the picker value are ignored.
        /// </summary>
        private static TimeSpan TimeOf(DateTimePicker picker)
            => new TimeSpan(picker.Value.Hour, picker.Value.Minute, 0);

        private void OnItemCheck(object sender, ItemCheckEventArgs e)
        {
            // Нажатым считается то, что нажато прямо сейчас, — у CheckedIndices в этот момент ещё
            // старое значение.
            var selected = _list.CheckedIndices.Cast<int>().Where(i => i != e.Index).ToList();
            // e.Index was removed above and is added back only when it is being checked, which
            // handles both checking and unchecking.
            if (e.NewValue == CheckState.Checked)
                selected.Add(e.Index);
            Recompute(selected);
        }

        private void Recompute()
            => Recompute(_list.CheckedIndices.Cast<int>().ToList());

        /// <summary>
        /// Two separate outputs. The problem text decides whether OK is enabled, while the estimate
        /// is shown whenever the numbers allow it, even if another problem, such as colliding
        /// names, blocks OK.
        /// </summary>
        private void Recompute(IReadOnlyList<int> selected)
        {
            var count = selected.Count;
            var firstDay = _firstDay.Value.Date;
            var lastDay = _lastDay.Value.Date;
            var from = TimeOf(_from);
            var to = TimeOf(_to);

            var problem = Problem(selected, firstDay, lastDay, from, to);
            _problem.Text = problem ?? string.Empty;
            _ok.Enabled = problem == null;

            // Days are inclusive: the 10th to the 12th gives 2 + 1 = 3, and a last day before the
            // first gives zero or less.
            var days = (lastDay - firstDay).Days + 1;
            // With no camera, a day count outside 1..MaxDays, or an empty or inverted time window,
            // nothing is estimated and the warnings are cleared.
            if (count <= 0 || days < 1 || days > PeriodExportRules.MaxDays || from >= to)
            {
                _estimate.Text = Dash;
                _warnings.Text = string.Empty;
                return;
            }

            // Length of one day's window, taken from the start and end that PeriodExportRules
            // gives for the first day; the estimate and the warnings use it with the camera and
            // day counts.
            var window = PeriodExportRules.WindowEnd(firstDay, to) - PeriodExportRules.WindowStart(firstDay, from);
            _estimate.Text = PeriodExportRules.EstimateLine(count, days, window, _freeBytes);

            // Free bytes and drive format may be null when UpdateDisk could not read them; they
            // are passed on as they are.
            var bytes = PeriodExportRules.EstimateBytes(count, days, window);
            _warnings.Text = string.Join(Environment.NewLine,
                PeriodExportRules.Warnings(bytes, _freeBytes, _driveFormat, window));
        }

        /// <summary>
        /// Checks in a fixed order and returns the first message found. First the rules' validation
        /// of counts, days and times against the current time, then the store-folder conflict, then
        /// colliding file names. Null means OK may proceed.
        /// </summary>
        private string Problem(IReadOnlyList<int> selected, DateTime firstDay, DateTime lastDay, TimeSpan from, TimeSpan to)
        {
            var problem = PeriodExportRules.Validate(selected.Count, firstDay, lastDay, from, to, _clock.Now)
                ?? _sameStoreFolder;
            if (problem != null)
                return problem;

            // A name group counts only when every member of it is checked. With group {1, 3},
            // checking 1 alone passes and checking both fails. Only the first fully checked group
            // is reported.
            var sameNames = _sameNames.FirstOrDefault(g => g.All(selected.Contains));
            return sameNames == null
                ? null
                : PeriodExportRules.SameFileNamesText(sameNames.Select(i => _names[i]));
        }

        // Место на диске и файловую систему берём по папке, в которую идёт выгрузка.
        private void UpdateDisk()
        {
            // Each value is read on its own, so a failure on one leaves the other usable. Only the
            // four exception types in IsDiskError turn into null; any other exception propagates.
            try
            {
                _freeBytes = _files.GetFreeBytes(_folderPath);
            }
            catch (Exception ex) when (IsDiskError(ex))
            {
                _freeBytes = null;
            }

            try
            {
                _driveFormat = _files.GetDriveFormat(_folderPath);
            }
            catch (Exception ex) when (IsDiskError(ex))
            {
                _driveFormat = null;
            }
        }

        private static bool IsDiskError(Exception ex)
            => ex is ArgumentException || ex is IOException
                || ex is UnauthorizedAccessException || ex is NotSupportedException;

        private void OnChooseFolderClick(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Папка для выгруженных файлов";
                dialog.ShowNewFolderButton = true;
                // The browser starts at the nearest existing folder. Cancelling returns before the
                // folder, the disk data or the estimate change.
                dialog.SelectedPath = ExportDialog.NearestExistingFolder(_folderPath);
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                _folderPath = dialog.SelectedPath;
                _folder.Text = _folderPath;
            }
            // A new folder may be on another drive, so free space and file system are re-read
            // before the estimate is refreshed.
            UpdateDisk();
            Recompute();
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            var firstDay = _firstDay.Value.Date;
            var lastDay = _lastDay.Value.Date;
            var from = TimeOf(_from);
            var to = TimeOf(_to);
            // Values are read again from the controls rather than taken from the last Recompute,
            // so the request matches what is on screen at the click.
            var selected = _list.CheckedIndices.Cast<int>().ToList();

            if (Problem(selected, firstDay, lastDay, from, to) != null)
                return; // кнопка и так заблокирована; это страховка от повторного срабатывания

            var request = new PeriodExportRequest
            {
                StoreId = _store.Id,
                StoreName = _store.Name,
                FirstDay = firstDay,
                LastDay = lastDay,
                From = from,
                To = to,
                Folder = _folderPath
            };
            // Each checked index picks the camera and the name at the same position.
            foreach (var i in selected)
            {
                var camera = _cameras[i];
                request.Cameras.Add(new PeriodCamera
                {
                    DeviceId = camera.Camera.DeviceId,
                    Channel = camera.Camera.Channel,
                    Name = _names[i]
                });
            }
            // Result and Memory are set only here, on a valid OK; after Cancel both stay null.
            Result = request;

            // В следующий раз откроются эти же дни и часы.
            Memory = new PeriodWindowMemory
            {
                FirstDay = firstDay,
                LastDay = lastDay,
                From = from,
                To = to
            };
            // Setting DialogResult closes a modally shown form.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Set in the constructor and never reassigned; _cameras and _names share indices.
        /// </summary>
        private readonly StoreConfig _store;
        private readonly IReadOnlyList<VisibleCamera> _cameras;
        private readonly IReadOnlyList<string> _names;
        private readonly IReadOnlyList<IReadOnlyList<int>> _sameNames;
        private readonly string _sameStoreFolder;
        private readonly IClock _clock;
        private readonly ExportFiles _files;

        /// <summary>
        /// Kept as fields because Recompute and the event handlers read them after construction.
        /// </summary>
        private readonly Timer _clockTimer;
        private readonly CheckedListBox _list;
        private readonly DateTimePicker _firstDay;
        private readonly DateTimePicker _lastDay;
        private readonly DateTimePicker _from;
        private readonly DateTimePicker _to;
        private readonly TextBox _folder;
        private readonly Label _estimate;
        private readonly Label _warnings;
        private readonly Label _problem;
        private readonly Button _ok;

        /// <summary>
        /// Mutable state: the chosen folder, plus its free bytes and drive format, which are null
        /// when they could not be determined.
        /// </summary>
        private string _folderPath;
        private long? _freeBytes;
        private string _driveFormat;
    }
}
