/*
 * Shows period export tasks as a list on the left, a day-by-camera grid for the selected task and
 * a bar of command buttons. ShowTasks takes a new snapshot list and refreshes the list, then the
 * grid, then the buttons. The list step settles the selection, and the other two read it. The
 * selection is kept as a task Id in _selectedId, so it survives each refresh. The grid is rebuilt
 * only when its layout key changes; otherwise only changed cells are rewritten. Every button goes
 * through Raise, which sends CommandClicked with the selected snapshot and sends nothing when no
 * task is selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using VideoConnect.Core.Export.Period;

namespace VideoConnect.App.Views.Export;

// Выгрузки за период: без кнопки «Закрыть» — окно закрывают крестиком;
// команды по заданиям уходят наружу событием
internal sealed class PeriodExportsForm : Form
{
    // запись списка — стабильный Id: выбор переживает обновление списка
    private sealed class TaskEntry
    {
        public TaskEntry(int id, string text)
        {
            Id = id;
            Text = text;
        }

        public int Id { get; }

        public string Text { get; }

        // ListBox показывает текст PeriodExportRules.TaskLine, оборачивание в запись не видно
        public override string ToString() => Text;

        /// <summary>
        /// Both Id and Text must match, so a task whose line text changed counts as different and
        /// makes UpdateList rebuild the list.
        /// </summary>
        public override bool Equals(object obj) => obj is TaskEntry other && other.Id == Id && other.Text == Text;

        // хеш по Id согласован с Equals
        public override int GetHashCode() => Id;
    }
    /// <summary>
    /// Foreground colors for finished, failed and empty items, picked by CellColor.
    /// </summary>
    private static readonly Color DoneColor = Color.FromArgb(0x00, 0x78, 0x00);
    private static readonly Color FailedColor = Color.FromArgb(0xB4, 0x00, 0x00);
    private static readonly Color NoRecordsColor = Color.Gray;

    // текущий процент загрузки элемента
    private static readonly Color PercentColor = Color.FromArgb(0x00, 0x5A, 0xA0);
    // подсветка выбранной ячейки: обычный синий неразличим на синем тексте процента
    private static readonly Color SelectionColor = Color.FromArgb(0xDC, 0xE6, 0xF5);
    // подтверждение отмены задания
    private const string CancelQuestion = "Отменить задание? Готовые файлы останутся.";
    /// <summary>
    /// UpdateButtons switches the pause button between these two texts.
    /// </summary>
    private const string PauseText = "Пауза";
    private const string ResumeText = "Продолжить";
    // ширина левой панели списка заданий
    private const int ListWidth = 400;
    // общая высота кнопок панели
    private const int ButtonHeight = 28;
    // столбец камеры резиновый, но не уже этой ширины
    private const int ColumnMinWidth = 90;
    // ширина заголовков строк с датой
    private const int RowHeaderWidth = 70;

    private readonly ListBox _list;
    private readonly DataGridView _table;
    private readonly Button _pause;
    private readonly Button _retry;
    private readonly Button _retryFailed;
    private readonly Button _cancel;
    private readonly Button _remove;
    private readonly Button _openFolder;

    // выбор переживает обновление списка — по идентификатору, не по индексу
    private int? _selectedId;
    /// <summary>
    /// True while UpdateList changes items and SelectedIndex itself, so OnSelectedTaskChanged
    /// ignores those changes.
    /// </summary>
    private bool _updating;

    public PeriodExportsForm()
    {
        Text = "Выгрузки за период";
        // иконка приложения, без неё в заголовке стандартная
        AppIcon.Apply(this);
        Size = new Size(1000, 560);
        MinimumSize = new Size(700, 400);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        _list = new ListBox
        {
            IntegralHeight = false,
            HorizontalScrollbar = true,
            BorderStyle = BorderStyle.FixedSingle
        };
        _list.SelectedIndexChanged += OnSelectedTaskChanged;

        _table = CreateTable();

        _list.Dock = DockStyle.Left;
        _list.Width = ListWidth;
        // MinSize keeps the list at least 200 wide when dragged, and MinExtra leaves at least 200
        // for the grid.
        var listSplit = new Splitter { Dock = DockStyle.Left, Width = 5, MinSize = 200, MinExtra = 200 };

        _pause = CreateButton(PauseText, OnPauseClicked);
        _retry = CreateButton("Повторить", (s, e) => Raise(PeriodCommand.Retry));
        _retryFailed = CreateButton("Повторить неудавшиеся", (s, e) => Raise(PeriodCommand.RetryFailed));
        _cancel = CreateButton("Отменить задание", OnCancelClicked);
        _remove = CreateButton("Убрать из списка", (s, e) => Raise(PeriodCommand.Remove));
        _openFolder = CreateButton("Открыть папку", (s, e) => Raise(PeriodCommand.OpenFolder));

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = new Padding(8, 6, 8, 6)
        };
        buttons.Controls.AddRange([_pause, _retry, _retryFailed, _cancel, _remove, _openFolder]);

        // таблица — основная область, первой: Fill заполняет остаток за левую панель
        Controls.Add(_table);
        Controls.Add(listSplit);
        Controls.Add(_list);
        // Added last, the button bar is docked first and spans the full bottom width; the list and
        // splitter then dock left above it.
        Controls.Add(buttons);

        // No task is selected yet, so Selected returns null and every button starts hidden.
        UpdateButtons();
    }

    // при показе в таблице нет выбранной ячейки
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Clearing CurrentCell stops the grid from showing its first cell as selected.
        _table.CurrentCell = null;
        _table.ClearSelection();
    }

    // команда по выбранному заданию
    public event Action<PeriodCommand, PeriodTaskSnapshot> CommandClicked;

    /// <summary>
    /// The order matters: UpdateList fixes _selectedId, and UpdateTable and UpdateButtons read the
    /// selection through Selected.
    /// </summary>
    public void ShowTasks(IReadOnlyList<PeriodTaskSnapshot> tasks)
    {
        if (tasks == null)
        {
            throw new ArgumentNullException(nameof(tasks));
        }

        _tasks = tasks;
        UpdateList();
        UpdateTable();
        UpdateButtons();
    }

    // список перестраивают, только если его строки изменились
    private void UpdateList()
    {
        var entries = _tasks
            .Select(t => new TaskEntry(t.Id, PeriodExportRules.TaskLine(t)))
            .ToList();
        // Entries are compared by position, so the same tasks in a new order also count as a
        // change and rebuild the list.
        var unchanged = entries.Count == _list.Items.Count
                        && entries.Select((entry, i) => entry.Equals(_list.Items[i])).All(equal => equal);
        _updating = true;
        try
        {
            // при перестройке прокрутка списка сохраняется
            if (!unchanged)
            {
                // The old top row is restored only if it still exists; with topIndex 12 and 10 new
                // items, the list keeps its default scroll.
                var topIndex = _list.TopIndex;
                _list.BeginUpdate();
                try
                {
                    _list.Items.Clear();
                    foreach (var entry in entries)
                    {
                        _list.Items.Add(entry);
                    }

                    if (topIndex < _list.Items.Count)
                    {
                        _list.TopIndex = topIndex;
                    }
                }
                finally
                {
                    _list.EndUpdate();
                }
            }

            // задание убрали из списка — выбор на первое задание
            var index = entries.FindIndex(e => e.Id == _selectedId);
            // A null or missing _selectedId gives -1 and falls back to the first entry; with no
            // entries, the index stays -1 and the selection is cleared.
            if (index < 0 && entries.Count > 0)
            {
                index = 0;
            }

            _selectedId = index >= 0 ? entries[index].Id : null;
            // Writing SelectedIndex only when it differs avoids a needless selection event.
            if (_list.SelectedIndex != index)
            {
                _list.SelectedIndex = index;
            }
        }
        finally
        {
            _updating = false;
        }
    }

    private void OnSelectedTaskChanged(object sender, EventArgs e)
    {
        if (_updating)
        {
            return;
        }

        // With nothing selected, the cast gives null, _selectedId becomes null and UpdateTable
        // clears the grid.
        _selectedId = (_list.SelectedItem as TaskEntry)?.Id;
        UpdateTable();
        UpdateButtons();
    }

    /// <summary>
    /// Returns null when no Id is selected or the task with that Id is no longer in _tasks.
    /// </summary>
    private PeriodTaskSnapshot Selected()
        => _tasks.FirstOrDefault(t => t.Id == _selectedId);

    // таблица: строки — дни, столбцы — камеры
    private static DataGridView CreateTable()
        => new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AllowUserToOrderColumns = false,
            RowHeadersVisible = true,
            RowHeadersWidth = RowHeaderWidth,
            RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.FixedSingle,
            MultiSelect = false,
            ShowCellToolTips = true,
            // выделение светлое: цвет статуса виден и на выбранной ячейке
            DefaultCellStyle =
            {
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                SelectionBackColor = SelectionColor,
                SelectionForeColor = Color.Black
            },
            RowHeadersDefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter },
            ColumnHeadersDefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
        };

    // ключ собранной таблицы — задание, состав камер, первый день и число элементов
    private string _tableKey;

    /// <summary>
    /// Starts empty so Selected works before the first ShowTasks.
    /// </summary>
    private IReadOnlyList<PeriodTaskSnapshot> _tasks = [];
    /// <summary>
    /// Date (time part dropped) to row index, and camera device and channel to column index;
    /// BuildTable fills both and ClearTable empties them.
    /// </summary>
    private readonly Dictionary<DateTime, int> _rowOfDay = [];
    private readonly Dictionary<(Guid DeviceId, int Channel), int> _columnOfCamera = [];

    // таблицу перестраивают только при смене ключа, иначе лишь обновляют ячейки
    private void UpdateTable()
    {
        var task = Selected();
        if (task == null)
        {
            ClearTable();
            return;
        }

        // For task 7 with two cameras and 14 items, the key looks like "7|guid:1,guid:2|ticks|14".
        // A change in status or percent alone keeps the key and only refreshes cells.
        var key = TableKey(task);
        if (key != _tableKey)
        {
            BuildTable(task);
            _tableKey = key;
        }

        FillTable(task);
    }

    /// <summary>
    /// Invariant culture and the "N" Guid format keep the key the same under any locale.
    /// </summary>
    private static string TableKey(PeriodTaskSnapshot task)
        => task.Id.ToString(CultureInfo.InvariantCulture)
            + "|" + string.Join(",", task.Cameras.Select(c => c.DeviceId.ToString("N") + ":" + c.Channel.ToString(CultureInfo.InvariantCulture)))
            + "|" + task.FirstDay.Ticks.ToString(CultureInfo.InvariantCulture)
            + "|" + task.Items.Count.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Resetting _tableKey forces the next UpdateTable to rebuild.
    /// </summary>
    private void ClearTable()
    {
        _tableKey = null;
        _rowOfDay.Clear();
        _columnOfCamera.Clear();
        _table.Rows.Clear();
        _table.Columns.Clear();
    }

    // SuspendLayout — строки и столбцы добавляют по одному, и без него сетка
    // пересчитывает раскладку на каждый из них
    private void BuildTable(PeriodTaskSnapshot task)
    {
        ClearTable();
        _table.SuspendLayout();
        try
        {
            // заголовок столбца — имя камеры
            foreach (var camera in task.Cameras)
            {
                var column = new DataGridViewTextBoxColumn
                {
                    HeaderText = camera.Name,
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                    MinimumWidth = ColumnMinWidth
                };
                // Columns.Add returns the new column index. If a device and channel pair repeats,
                // the later column wins and the earlier one stays empty.
                _columnOfCamera[(camera.DeviceId, camera.Channel)] = _table.Columns.Add(column);
            }

            // One row for each distinct date, in the order its first item appears; the rows are
            // not sorted.
            foreach (var day in task.Items.Select(i => i.Day.Date).Distinct())
            {
                var row = _table.Rows.Add();
                // For example, the fifth of March shows as "05.03".
                _table.Rows[row].HeaderCell.Value = day.ToString("dd.MM", CultureInfo.InvariantCulture);
                _rowOfDay[day] = row;
            }
        }
        finally
        {
            _table.ResumeLayout();
        }
    }

    // ячейку переписывают, только если её значение изменилось — без лишней перерисовки
    private void FillTable(PeriodTaskSnapshot task)
    {
        foreach (var item in task.Items)
        {
            // состав камер мог поменяться — строки и столбцы другие, элемент пропускают
            if (!_rowOfDay.TryGetValue(item.Day.Date, out var row)
                || !_columnOfCamera.TryGetValue((item.DeviceId, item.Channel), out var column))
            {
                continue;
            }

            var cell = _table.Rows[row].Cells[column];
            var text = PeriodExportRules.CellText(item);
            // The static Equals also handles the null value of a freshly built cell.
            if (!Equals(cell.Value, text))
            {
                cell.Value = text;
            }

            // подсказка ячейки — примечание элемента, если оно есть
            var note = item.Note ?? string.Empty;
            if (cell.ToolTipText != note)
            {
                cell.ToolTipText = note;
            }

            // Color.Empty, for items without a percent, lets the cell use the grid's default text
            // color.
            var color = CellColor(item);
            if (cell.Style.ForeColor != color)
            {
                cell.Style.ForeColor = color;
            }
        }

        // Each refresh removes the selection that rewriting cells may leave.
        _table.CurrentCell = null;
        _table.ClearSelection();
    }

    private static Color CellColor(PeriodItemSnapshot item) => item.State switch
    {
        PeriodItemState.Done => DoneColor,
        PeriodItemState.Failed => FailedColor,
        PeriodItemState.NoRecords => NoRecordsColor,
        // начат и ещё не выгружен — процент выделен цветом
        _ => item.Percent == null ? Color.Empty : PercentColor
    };

    // видимость кнопок — по состоянию выбранного задания
    private void UpdateButtons()
    {
        var task = Selected();
        // Status is null with no task; then each pattern and comparison below is false, so all
        // buttons are hidden.
        var status = task?.Status;
        // WaitingRetry counts as active; its button still reads "Пауза", because only Paused shows
        // "Продолжить".
        var active = status is PeriodTaskStatus.Running or PeriodTaskStatus.Queued or PeriodTaskStatus.Paused or PeriodTaskStatus.WaitingRetry;
        _pause.Visible = active;
        _pause.Text = status == PeriodTaskStatus.Paused ? ResumeText : PauseText;
        // повторить — остановленное задание
        _retry.Visible = status == PeriodTaskStatus.Stopped;
        // The property pattern is false for a null task.
        _retryFailed.Visible = task is { FailedCount: > 0 };
        // отменить — любое выбранное задание
        _cancel.Visible = task != null;
        _remove.Visible = status == PeriodTaskStatus.Done;
        _openFolder.Visible = task is { StoreFolder: not null };
    }

    private void OnPauseClicked(object sender, EventArgs e)
    {
        var task = Selected();
        if (task != null)
        {
            // The status is read at click time, so the command matches the current snapshot even
            // if the button text is stale.
            Raise(task.Status == PeriodTaskStatus.Paused ? PeriodCommand.Resume : PeriodCommand.Pause);
        }
    }

    // по умолчанию «Нет»: отмена задания — деструктивное действие
    private void OnCancelClicked(object sender, EventArgs e)
    {
        if (Selected() == null)
        {
            return;
        }

        // Owned by this form and titled with its caption; Button2 makes "No" the default answer.
        var answer = MessageBox.Show(
            this, CancelQuestion, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (answer == DialogResult.Yes)
        {
            Raise(PeriodCommand.Cancel);
        }
    }

    /// <summary>
    /// Each button's command goes through here, paired with the snapshot selected at that moment.
    /// </summary>
    private void Raise(PeriodCommand command)
    {
        var task = Selected();
        if (task != null)
        {
            CommandClicked?.Invoke(command, task);
        }
    }

    // UseMnemonic выключен: символ & в тексте кнопки показывается как есть
    private static Button CreateButton(string text, EventHandler click)
    {
        // A minimum width of 0 leaves the width to AutoSize while the height stays at least
        // ButtonHeight.
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(0, ButtonHeight),
            Padding = new Padding(8, 0, 8, 0),
            Margin = new Padding(0, 0, 8, 0),
            UseMnemonic = false
        };
        button.Click += click;
        return button;
    }
}
