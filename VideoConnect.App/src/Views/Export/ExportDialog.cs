/*
 * Modal form where the user picks a camera, a start and end time on the day of the context moment,
 * and an output folder, and then gets an ExportRequest in Result. Every edit of the camera or
 * either time runs Recompute. Recompute parses the times, has ExportRules validate the interval,
 * shows length, size estimate and record coverage, and enables the export button only for a valid
 * interval whose coverage is not None. OnOkClick repeats those checks before it fills Result and
 * closes with OK. Folder returns the chosen folder even when the dialog is cancelled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VideoConnect.Core.Export;

namespace VideoConnect.App.Views.Export
{
    public sealed class ExportDialog : Form
    {
        /// <summary>
        /// Background of a time box whose text fails to parse.
        /// </summary>
        private static readonly Color InvalidInputColor = Color.FromArgb(255, 150, 150);
        /// <summary>
        /// Text color for a rejected interval or a camera with no recording in it.
        /// </summary>
        private static readonly Color ProblemColor = Color.FromArgb(160, 0, 0);
        private const string TimeFormat = "HH:mm:ss";
        private const int RowHeight = 30;
        private const int RowsTop = 14;
        private const int RowCount = 8;
        private const int LabelLeft = 12;
        private const int LabelWidth = 80;
        private const int ControlLeft = 100;
        private const int ControlWidth = 358;
        private const int TimeBoxWidth = 90;
        /// <summary>
        /// The buttons sit below eight 30 px rows: 14 + 30 × 8 + 8 = 262, and the client area is 40
        /// px taller than that.
        /// </summary>
        private const int ButtonsTop = RowsTop + RowHeight * RowCount + 8;
        private const int ButtonHeight = 28;
        private const string Dash = "—";

        private readonly ExportContext _context;
        /// <summary>
        /// Start and end are both placed on this one day; whether an end before the start is
        /// accepted is up to ExportRules.Validate.
        /// </summary>
        private readonly DateTime _day;
        private readonly ComboBox _camera;
        private readonly TextBox _start;
        private readonly TextBox _end;
        private readonly Label _length;
        private readonly Label _coverage;
        private readonly Label _estimate;
        private readonly TextBox _folder;
        private readonly Button _ok;
        /// <summary>
        /// Output folder. It comes from the constructor argument or the default, and changes only
        /// when the folder browser returns OK.
        /// </summary>
        private string _folderPath;

        public ExportDialog(ExportContext context, string folder)
        {
            if (context == null) throw new ArgumentNullException("context");
            // With no camera there is nothing to select, and Recompute indexes Cameras by the
            // selected index.
            if (context.Cameras == null || context.Cameras.Count == 0)
                throw new ArgumentException("В архиве нет камер для выгрузки.", "context");
            _context = context;
            _day = context.Moment.Date;
            _folderPath = String.IsNullOrWhiteSpace(folder) ? ExportRules.DefaultFolder() : folder;

            Text = "Выгрузка записи";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(470, ButtonsTop + 40);

            _camera = new ComboBox
            {
                Location = new Point(ControlLeft, RowTop(0)),
                Size = new Size(ControlWidth, 23),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            foreach (var camera in context.Cameras) _camera.Items.Add(camera.Name ?? String.Empty);
            // An out-of-range default such as -1 or Count falls back to the first camera.
            _camera.SelectedIndex = context.DefaultIndex >= 0 && context.DefaultIndex < context.Cameras.Count
                ? context.DefaultIndex : 0;
            // The handler is attached after the index is set, so construction does not run
            // Recompute early; the last constructor call does that.
            _camera.SelectedIndexChanged += (sender, e) => Recompute();
            AddRow(0, "Камера:", _camera);

            AddRow(1, "Дата:", NewValueLabel(1, _day.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture)));

            var interval = ExportRules.DefaultInterval(context.Moment);
            _start = NewTimeBox(2, interval.Start);
            AddRow(2, "Начало:", _start);
            _end = NewTimeBox(3, interval.End);
            AddRow(3, "Конец:", _end);
            var hint = new Label
            {
                Text = "чч:мм:сс",
                ForeColor = SystemColors.GrayText,
                Location = new Point(ControlLeft + TimeBoxWidth + 10, RowTop(2) + 3),
                Size = new Size(120, 18),
                UseMnemonic = false
            };
            Controls.Add(hint);

            _length = NewValueLabel(4, String.Empty);
            AddRow(4, "Длина:", _length);
            _coverage = NewValueLabel(5, String.Empty);
            AddRow(5, "Запись:", _coverage);
            _estimate = NewValueLabel(6, String.Empty);
            AddRow(6, "Оценка:", _estimate);

            // Read-only, so the path changes only through the folder browser.
            _folder = new TextBox
            {
                Location = new Point(ControlLeft, RowTop(7)),
                Size = new Size(ControlWidth - 96, 23),
                ReadOnly = true,
                Text = _folderPath,
                TabStop = false
            };
            AddRow(7, "Папка:", _folder);
            // Sits at the right end of the folder row, 6 px past the shortened text box.
            var choose = new Button
            {
                Text = "Изменить…",
                Location = new Point(ControlLeft + ControlWidth - 90, RowTop(7) - 1),
                Size = new Size(90, 25),
                UseMnemonic = false
            };
            choose.Click += OnChooseFolderClick;
            Controls.Add(choose);

            _ok = new Button
            {
                Text = "Выгрузить",
                Location = new Point(ClientSize.Width - LabelLeft - 90 - 8 - 100, ButtonsTop),
                Size = new Size(100, ButtonHeight),
                UseMnemonic = false,
            };
            // This button has no DialogResult, so a click does not close the form; OnOkClick sets
            // one only after its checks pass.
            _ok.Click += OnOkClick;
            var cancel = new Button
            {
                Text = "Отмена",
                DialogResult = DialogResult.Cancel,
                Location = new Point(ClientSize.Width - LabelLeft - 90, ButtonsTop),
                Size = new Size(90, ButtonHeight)
            };
            Controls.Add(_ok);
            Controls.Add(cancel);
            // Enter presses Выгрузить and Esc presses Отмена, which closes the form with Cancel.
            AcceptButton = _ok;
            CancelButton = cancel;
            // The value labels start empty and no handler has fired yet. This call fills length,
            // coverage and estimate and sets the export button for the default interval.
            Recompute();
        }

        /// <summary>
        /// Stays null until OnOkClick accepts the input.
        /// </summary>
        public ExportRequest Result { get; private set; }

        public string Folder { get { return _folderPath; } }

        private static int RowTop(int row) { return RowsTop + RowHeight * row; }

        private void AddRow(int row, string caption, Control control)
        {
            var label = new Label
            {
                Text = caption,
                Location = new Point(LabelLeft, RowTop(row) + 3),
                Size = new Size(LabelWidth, 20),
                UseMnemonic = false
            };
            Controls.Add(label);
            if (!Controls.Contains(control)) Controls.Add(control);
        }

        private static Label NewValueLabel(int row, string text)
        {
            return new Label
            {
                Text = text,
                Location = new Point(ControlLeft, RowTop(row) + 3),
                Size = new Size(ControlWidth, 20),
                UseMnemonic = false
            };
        }

        private TextBox NewTimeBox(int row, DateTime value)
        {
            var box = new TextBox
            {
                Location = new Point(ControlLeft, RowTop(row)),
                Size = new Size(TimeBoxWidth, 23),
                MaxLength = TimeFormat.Length,
                Text = value.ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture)
            };
            box.TextChanged += (sender, e) => Recompute();
            return box;
        }

        private void Recompute()
        {
            TimeSpan startTime;
            TimeSpan endTime;
            // Input is rejected in order: times that fail to parse, then whatever
            // ExportRules.Validate reports. In either case coverage and estimate show a dash and
            // export stays disabled.
            var validStart = TimeInput.TryParse(_start.Text, out startTime);
            var validEnd = TimeInput.TryParse(_end.Text, out endTime);
            _start.BackColor = validStart ? SystemColors.Window : InvalidInputColor;
            _end.BackColor = validEnd ? SystemColors.Window : InvalidInputColor;
            if (!validStart || !validEnd)
            {
                SetLength("Время вида 14:30:00", true);
                ShowNoInterval();
                return;
            }

            var start = _day + startTime;
            var end = _day + endTime;
            var problem = ExportRules.Validate(start, end);
            if (problem != null)
            {
                SetLength(problem, true);
                ShowNoInterval();
                return;
            }

            SetLength(LengthText(end - start), false);
            _estimate.Text = ExportRules.EstimateText(end - start);

            // Coverage is checked against the selected camera's Minutes. Partial, and any value
            // other than None, still allow export.
            var coverage = ExportRules.Coverage(_context.Cameras[_camera.SelectedIndex].Minutes, start, end);
            _coverage.Text = CoverageText(coverage);
            _coverage.ForeColor = coverage == RecordCoverage.None ? ProblemColor : SystemColors.ControlText;
            _ok.Enabled = coverage != RecordCoverage.None;
        }

        private void SetLength(string text, bool problem)
        {
            _length.Text = text;
            _length.ForeColor = problem ? ProblemColor : SystemColors.ControlText;
        }

        private void ShowNoInterval()
        {
            _coverage.Text = Dash;
            _coverage.ForeColor = SystemColors.ControlText;
            _estimate.Text = Dash;
            _ok.Enabled = false;
        }

        private static string LengthText(TimeSpan length)
        {
            // Whole minutes, hours included, plus the seconds part: 45 s gives "45 с", 90 s gives
            // "1 мин 30 с", and 1 h 5 min 3 s gives "65 мин 03 с".
            var minutes = (int)length.TotalMinutes;
            var seconds = length.Seconds;
            if (minutes <= 0) return seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " с";
            return minutes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " мин "
                   + seconds.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + " с";
        }

        private static string CoverageText(RecordCoverage coverage)
        {
            switch (coverage)
            {
                case RecordCoverage.Full: return "запись есть на всём интервале";
                case RecordCoverage.Partial: return "запись есть частично";
                case RecordCoverage.None: return "записи нет";
                // Any value other than Full, Partial and None reads as "cannot be checked in
                // advance".
                default: return "проверить заранее нельзя";
            }
        }

        private void OnChooseFolderClick(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Папка для выгруженных файлов";
                dialog.ShowNewFolderButton = true;
                // The stored folder may not exist yet, so the browser opens at its nearest
                // existing ancestor.
                dialog.SelectedPath = NearestExistingFolder(_folderPath);
                // Cancelling the browser keeps the previous folder.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _folderPath = dialog.SelectedPath;
                _folder.Text = _folderPath;
            }
        }

        /// <summary>
        /// Ближайшая существующая папка для диалога выбора.
        /// </summary>
        internal static string NearestExistingFolder(string path)
        {
            try
            {
                // Walks up parent folders until one exists. If none exists, GetDirectoryName
                // returns null at the root and the result is an empty string. For example,
                // D:\Exports\Store\Cam with only D:\Exports present returns D:\Exports.
                while (!String.IsNullOrEmpty(path) && !System.IO.Directory.Exists(path))
                    path = System.IO.Path.GetDirectoryName(path);
            }
            catch (ArgumentException)
            {
                return String.Empty;
            }
            catch (System.IO.PathTooLongException)
            {
                return String.Empty;
            }
            return path ?? String.Empty;
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            TimeSpan startTime;
            TimeSpan endTime;
            // Repeats the Recompute checks, so a request is built only from input that passes them
            // at click time. On failure the dialog stays open and shows no message.
            if (!TimeInput.TryParse(_start.Text, out startTime) || !TimeInput.TryParse(_end.Text, out endTime)) return;
            var start = _day + startTime;
            var end = _day + endTime;
            if (ExportRules.Validate(start, end) != null) return;
            var camera = _context.Cameras[_camera.SelectedIndex];
            if (ExportRules.Coverage(camera.Minutes, start, end) == RecordCoverage.None) return;
            Result = new ExportRequest
            {
                StoreName = _context.StoreName,
                CameraName = camera.Name,
                Camera = camera.Camera,
                Start = start,
                End = end,
                Folder = _folderPath
            };
            // Setting DialogResult closes the modal form with OK.
            DialogResult = DialogResult.OK;
        }
    }
}
