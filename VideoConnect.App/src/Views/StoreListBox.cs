/*
 * An owner-drawn list box that shows store rows and group header rows built by
 * StoreListLayout.Build, and handles raw window messages so mouse and keyboard input become its
 * own events. SetLayout must run first: it fills the items and rebuilds the reachability map and
 * the store-to-group map that drawing, SelectStore and SetReachability read. Code-made selection
 * changes are wrapped in _changingFromCode, so only user changes raise StoreChosen, and
 * _inKeyboardInput tells listeners whether a key caused the change. Toggle only raises
 * GroupToggled, and the rows change only when SetLayout runs again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using VideoConnect.Core.Model;
using VideoConnect.Core.Reachability;

namespace VideoConnect.App.Views
{
    /// <summary>
    /// Список магазинов и групп. Рисует строки из <see cref="StoreListLayout"/> сам:
    /// магазин — точку доступности и вложенность внутри группы, группу — полосу
    /// шапки. Знает фильтр поиска и какой магазин сейчас открыт в плитках.
    ///
    /// Смена выбора пользователем сообщается через <see cref="StoreChosen"/>;
    /// смена выбора из кода событий не поднимает.
    /// </summary>
    public class StoreListBox : ListBox
    {
        /// <summary>
        /// Used both as ItemHeight and as the height of the "nothing found" band, so the hint lines
        /// up with where a first row would be.
        /// </summary>
        private const int RowHeight = 28;
        private const int DotSize = 10;
        /// <summary>
        /// Shifts indented store rows right. It is also used as the hint's width reduction: 8 on
        /// the left plus 4 on the right.
        /// </summary>
        private const int GroupIndent = 12;
        private const int MarkerSize = 8;

        private const string NothingFoundText = "Ничего не найдено";

        /// <summary>
        /// NoPrefix makes an '&amp;' in a store name draw as itself instead of as a mnemonic
        /// underline. EndEllipsis trims names that are too long for the row.
        /// </summary>
        private const TextFormatFlags StoreRowTextFlags =
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;

        // Сообщения Windows, которые перехватываются напрямую.
        private const int WM_PAINT = 0x000F;
        /// <summary>
        /// Keyboard messages are taken in WndProc, before the base list acts on them.
        /// </summary>
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_CHAR = 0x0102;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONDBLCLK = 0x0203;

        /// <summary>Бит 30 lParam: клавиша уже была нажата до этого сообщения (автоповтор).</summary>
        private const long KeyRepeatFlag = 1L << 30;

        /// <summary>
        /// These static fonts are shared by every instance of the list.
        /// </summary>
        private static readonly Font ItemFont = new Font("Segoe UI", 10f);
        private static readonly Font HeaderFont = new Font("Segoe UI", 10f, FontStyle.Bold);
        private static readonly Color HeaderBackColor = Color.FromArgb(0xE8, 0xE8, 0xE8);
        private static readonly Color MarkerColor = Color.FromArgb(0x00, 0x7A, 0xCC);

        /// <summary>
        /// The last reported state for each store id. A store with no entry is drawn with the
        /// enum's default value.
        /// </summary>
        private readonly Dictionary<Guid, StoreReachability> _reachability = new Dictionary<Guid, StoreReachability>();
        /// <summary>
        /// Maps a store id to its group id. It is rebuilt on each SetLayout and used to find a
        /// store's collapsed group and to mark the header of the open store's group.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _groupOfStore = new Dictionary<Guid, Guid>();
        /// <summary>
        /// Ids from the latest settings. It starts empty, so SetReachability drops every update
        /// made before the first SetLayout.
        /// </summary>
        private HashSet<Guid> _storeIds = new HashSet<Guid>();

        /// <summary>
        /// True while the normalized query is non-empty. Combined with zero items, it turns on the
        /// "nothing found" hint.
        /// </summary>
        private bool _searching;
        private Guid? _openStoreId;

        /// <summary>Идёт обработка клавиатурного сообщения базовым списком.</summary>
        private bool _inKeyboardInput;
        /// <summary>
        /// Set around selection changes made by code, so OnSelectedIndexChanged does not report
        /// them as user choices.
        /// </summary>
        private bool _changingFromCode;

        /// <summary>Была ли нажата кнопка мыши над строкой-группой.</summary>
        private bool _lastDownWasHeader;

        /// <summary>
        /// OwnerDrawFixed with a fixed ItemHeight sends every row through OnDrawItem at 28 px.
        /// IntegralHeight off lets the control take any height and show a partial last row.
        /// </summary>
        public StoreListBox()
        {
            Font = ItemFont;
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = RowHeight;
            IntegralHeight = false;
            BorderStyle = BorderStyle.None;
        }

        /// <summary>
        /// Пользователь выбрал магазин — мышью или с клавиатуры; смена выбора из
        /// кода события не поднимает. Второй аргумент — выбор сделан с клавиатуры.
        /// </summary>
        public event Action<StoreConfig, bool> StoreChosen;

        /// <summary>
        /// Магазин нажали уже выбранным — <see cref="StoreChosen"/> для него не сработает,
        /// поэтому по клику по выбранной строке сообщаем об этом отдельно.
        /// </summary>
        public event Action<StoreConfig> SelectedStoreClicked;

        /// <summary>Группу сворачивают или разворачивают. Второй аргумент — «свернуть».</summary>
        public event Action<Guid, bool> GroupToggled;

        /// <summary>
        /// Набранный с клавиатуры символ (печатный или Backspace) — его
        /// список просит обработать как ввод в поле поиска.
        /// </summary>
        public event Action<char> TypedToSearch;

        /// <summary>«Вверх» на первой строке списка.</summary>
        public event Action UpFromTop;

        /// <summary>Магазин, чья строка сейчас выбрана.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public StoreConfig SelectedStore
        {
            get { return SelectedRow?.Store; }
        }

        /// <summary>
        /// Магазин, что сейчас открыт в плитках. Если он в свёрнутой группе, её
        /// строка помечается точкой.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Guid? OpenStoreId
        {
            get { return _openStoreId; }
            set
            {
                // Skips a repaint when the value is unchanged. The whole list is invalidated
                // because the marker sits on a header row whose index is not tracked here.
                if (_openStoreId == value)
                {
                    return;
                }

                _openStoreId = value;
                Invalidate();
            }
        }

        private StoreListRow SelectedRow
        {
            get { return SelectedItem as StoreListRow; }
        }

        private bool ShowsNothingFound
        {
            // The hint appears only for a search with no results. An empty list without a query
            // stays blank.
            get { return _searching && Items.Count == 0; }
        }

        // ------------------------------------------------------------------ данные

        /// <summary>
        /// Перестраивает строки по настройкам, набору свёрнутых групп и строке
        /// поиска. Прокрутка сохраняется: список не прыгает к началу после
        /// каждой перестройки.
        /// </summary>
        public void SetLayout(AppSettings settings, ISet<Guid> collapsed, string query)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // Rows are built before any state is touched, so if Build throws, the items and maps
            // stay as they were.
            IReadOnlyList<StoreListRow> rows = StoreListLayout.Build(settings, collapsed, query);

            // Состояние доступности хранится только для магазинов из настроек:
            // удалённый из настроек магазин не должен сохранить старую точку.
            _storeIds = new HashSet<Guid>(settings.Stores.Select(s => s.Id));
            // ToList copies the keys first, because a dictionary cannot be changed while its keys
            // are being enumerated.
            foreach (Guid id in _reachability.Keys.Where(id => !_storeIds.Contains(id)).ToList())
            {
                _reachability.Remove(id);
            }

            _groupOfStore.Clear();
            foreach (StoreConfig store in settings.Stores)
            {
                StoreGroup group = StoreListLayout.GroupOf(settings, store);
                // If a store id appears twice in settings, the first mapping is kept. The
                // ContainsKey check also stops Add from throwing.
                if (group != null && !_groupOfStore.ContainsKey(store.Id))
                {
                    _groupOfStore.Add(store.Id, group.Id);
                }
            }

            // Any query that Normalize reduces to an empty string counts as no search.
            _searching = StoreSearch.Normalize(query).Length > 0;

            // Taken before Items.Clear resets scrolling. For example, a top index of 15 with 10
            // new rows becomes TopIndex 9, the last row.
            int previousTop = TopIndex;
            // Clearing the items drops the selection. The flag stops that change from raising
            // StoreChosen, and callers reselect with SelectStore, SelectGroup or SelectFirstStore.
            _changingFromCode = true;
            BeginUpdate();
            try
            {
                Items.Clear();
                foreach (StoreListRow row in rows)
                {
                    Items.Add(row);
                }

                if (Items.Count > 0)
                {
                    TopIndex = Math.Min(previousTop, Items.Count - 1);
                }
            }
            finally
            {
                // Inside finally, so drawing resumes and the flag is cleared even if adding rows
                // throws.
                EndUpdate();
                _changingFromCode = false;
            }

            // Подсказка для пустого результата поиска рисуется при WM_PAINT —
            // список без строк OnDrawItem не вызывает.
            Invalidate();
        }

        /// <summary>Выделяет магазин; если его группа свёрнута — выделяет её.</summary>
        public void SelectStore(Guid storeId)
        {
            // A store hidden inside a collapsed group falls back to its header row. If neither row
            // is found, index -1 clears the selection.
            int index = IndexOfStore(storeId);
            if (index < 0)
            {
                index = IndexOfCollapsedGroupOf(storeId);
            }

            SelectFromCode(index);
        }

        /// <summary>Выделяет группу.</summary>
        public void SelectGroup(Guid groupId)
        {
            // An unknown group gives -1, which clears the selection.
            SelectFromCode(IndexOfGroup(groupId));
        }

        /// <summary>Выделяет первый магазин списка.</summary>
        public void SelectFirstStore()
        {
            // Stays -1 when the list has only group rows or none, so the selection is cleared.
            int index = -1;
            for (int i = 0; i < Items.Count; i++)
            {
                if (RowAt(i).Kind == StoreListRowKind.Store)
                {
                    index = i;
                    break;
                }
            }

            SelectFromCode(index);
        }

        /// <summary>
        /// Обновляет точку доступности магазина. Перерисовывает только его строку,
        /// а не весь список.
        /// </summary>
        public void SetReachability(Guid storeId, StoreReachability reachability)
        {
            // Ignoring ids outside the current settings keeps a removed store from coming back
            // into the map.
            if (!_storeIds.Contains(storeId))
            {
                return;
            }

            // Stored even when the row is filtered out or hidden in a collapsed group, so the
            // right dot shows once the row appears.
            _reachability[storeId] = reachability;

            int index = IndexOfStore(storeId);
            if (index >= 0)
            {
                Invalidate(GetItemRectangle(index));
            }
        }

        // --------------------------------------------------------------- клавиатура

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter на строке-группе сворачивает или разворачивает её. На строке
            // магазина Enter уходит дальше.
            if (keyData == Keys.Return)
            {
                // ProcessCmdKey sees Enter before the list's window procedure does, so Enter on a
                // group row never reaches the base list.
                StoreListRow row = SelectedRow;
                if (row != null && row.Kind == StoreListRowKind.Group)
                {
                    // Holding Enter sends repeats that would flip the group back and forth. Only
                    // the first press toggles, and the repeats are still swallowed.
                    if (!IsAutoRepeat(msg))
                    {
                        Toggle(row);
                    }
                    return true;
                }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Input is handled at the message level, so the base ListBox can be skipped for group
        /// clicks and for keys used here.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                // Нажатие левой кнопки обрабатывается отдельно.
                case WM_LBUTTONDOWN:
                    // The press does not go to the base list here. OnLeftButtonDown decides
                    // whether to pass it on.
                    OnLeftButtonDown(ref m);
                    return;

                // Двойной щелчок по строке-группе гасится: группу уже
                // переключило первое нажатие.
                case WM_LBUTTONDBLCLK:
                    // A double click comes right after a press at the same spot. If that press
                    // toggled a group, the double click is dropped so nothing runs twice.
                    if (_lastDownWasHeader)
                    {
                        return;
                    }

                    // Also checks the row now under the pointer, so a double click that lands on a
                    // group row is swallowed even when the press was not recorded as a header.
                    StoreListRow doubleClicked = RowAt(
                        IndexFromPoint(PointFromLParam(m.LParam)));
                    if (doubleClicked != null
                        && doubleClicked.Kind == StoreListRowKind.Group)
                    {
                        return;
                    }
                    // Double clicks on store rows and on empty space go to the base list.
                    break;

                case WM_KEYDOWN:
                    // Row keys are checked first. Other keys go to the base list with
                    // _inKeyboardInput set, so an arrow-key selection reports keyboard = true.
                    if (HandleRowKey(m))
                    {
                        return;
                    }
                    ProcessKeyboardInput(ref m);
                    return;

                case WM_CHAR:
                    // For WM_CHAR, WParam holds the UTF-16 character code.
                    if (HandleChar((char)m.WParam.ToInt64()))
                    {
                        return;
                    }
                    ProcessKeyboardInput(ref m);
                    return;

                case WM_PAINT:
                    // The base paint runs first and draws the rows. The hint is drawn afterwards
                    // so the base paint cannot erase it.
                    base.WndProc(ref m);
                    if (ShowsNothingFound)
                    {
                        using (Graphics graphics = CreateGraphics())
                        {
                            DrawNothingFound(graphics);
                        }
                    }
                    return;
            }

            base.WndProc(ref m);
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            // Base runs first and raises SelectedIndexChanged. StoreChosen follows only for user
            // changes that land on a row with a store. For example, a down-arrow onto a store
            // gives (store, true), and a click gives (store, false).
            base.OnSelectedIndexChanged(e);

            StoreConfig selected = SelectedStore;
            if (!_changingFromCode && selected != null)
            {
                StoreChosen?.Invoke(selected, _inKeyboardInput);
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= Items.Count)
            {
                // Список без строк (поиск без совпадений) — пустая область
                // с подсказкой.
                e.DrawBackground();
                if (ShowsNothingFound)
                {
                    DrawNothingFound(e.Graphics);
                }
                return;
            }

            StoreListRow row = RowAt(e.Index);
            if (row.Kind == StoreListRowKind.Group)
            {
                DrawHeader(e, row);
            }
            else
            {
                DrawStore(e, row);
            }

            // The focus rectangle is drawn last so it sits on top of the row's contents.
            e.DrawFocusRectangle();
        }

        // ------------------------------------------------------------------ мышь

        private void OnLeftButtonDown(ref Message m)
        {
            Point point = PointFromLParam(m.LParam);
            int index = IndexFromPoint(point);
            StoreListRow downRow = RowAt(index);

            // Kept for the WM_LBUTTONDBLCLK that may follow this press.
            _lastDownWasHeader = downRow != null && downRow.Kind == StoreListRowKind.Group;
            if (_lastDownWasHeader)
            {
                // Нажатие на строку-группу базовому списку не передаётся: она
                // выделяется из кода и сразу сворачивается или разворачивается.
                if (!Focused)
                {
                    // The base list never sees this press, so without this call a click on a
                    // header would not give the list focus.
                    Focus();
                }
                // The header is selected from code before the toggle, so no StoreChosen is raised
                // and GroupToggled listeners find the header selected.
                SelectFromCode(index);

                Toggle(downRow);
                return;
            }

            int before = SelectedIndex;
            // The base list handles the click, which may change the selection and raise
            // StoreChosen through OnSelectedIndexChanged.
            base.WndProc(ref m);

            // Щелчок по уже выбранному магазину выбор не меняет — о нём
            // сообщаем отдельно.
            StoreConfig selected = SelectedStore;
            // Counts only when the selection is unchanged and the point is still on that row. A
            // click that misses the selected row is not counted as a click on it.
            if (before >= 0 && SelectedIndex == before && selected != null
                && IndexFromPoint(point) == before)
            {
                SelectedStoreClicked?.Invoke(selected);
            }
        }

        // ------------------------------------------------------------- клавиатура

        private bool HandleRowKey(Message m)
        {
            // Клавиши с модификаторами обрабатываются обычным порядком.
            if (ModifierKeys != Keys.None)
            {
                // Keys with modifiers, such as Shift+Up, go to the base list's normal handling.
                return false;
            }

            // For WM_KEYDOWN, WParam is the virtual-key code.
            Keys key = (Keys)(int)m.WParam.ToInt64();

            // Стрелка вверх на первой строке или без выбора.
            if (key == Keys.Up && SelectedIndex <= 0)
            {
                UpFromTop?.Invoke();
                return true;
            }

            StoreListRow row = SelectedRow;
            // On store rows, keys other than Up at the top use the base list's normal navigation.
            if (row == null || row.Kind != StoreListRowKind.Group)
            {
                return false;
            }

            switch (key)
            {
                case Keys.Space:
                    if (!IsAutoRepeat(m))
                    {
                        Toggle(row);
                    }
                    return true;

                // Left only collapses and Right only expands. Both are swallowed on a group row
                // even when nothing changes, so the base list never receives them there.
                case Keys.Left:
                    if (!row.Collapsed)
                    {
                        Toggle(row);
                    }
                    return true;

                case Keys.Right:
                    if (row.Collapsed)
                    {
                        Toggle(row);
                    }
                    return true;
            }

            return false;
        }

        private bool HandleChar(char c)
        {
            // Backspace and any printable character except space go to search. For example, 'a' is
            // sent, ' ' is swallowed, and '\r' passes on to the base list.
            if (c == '\b' || (!char.IsControl(c) && c != ' '))
            {
                TypedToSearch?.Invoke(c);
                return true;
            }

            // Пробел гасится, прочие управляющие символы идут дальше.
            return c == ' ';
        }

        private void ProcessKeyboardInput(ref Message m)
        {
            // The flag is set only while the base list processes the message.
            // OnSelectedIndexChanged runs during that call and reads it.
            _inKeyboardInput = true;
            try
            {
                base.WndProc(ref m);
            }
            finally
            {
                _inKeyboardInput = false;
            }
        }

        private void Toggle(StoreListRow header)
        {
            // Sends the requested state, not the current one: a collapsed group gives false
            // (expand). The rows here stay the same until SetLayout is called.
            GroupToggled?.Invoke(header.Group.Id, !header.Collapsed);
        }

        // --------------------------------------------------------------- выбор

        private void SelectFromCode(int index)
        {
            // try/finally clears the flag even if setting SelectedIndex throws.
            _changingFromCode = true;
            try
            {
                SelectedIndex = index;
            }
            finally
            {
                _changingFromCode = false;
            }
        }

        // --------------------------------------------------------------- рисование

        private void DrawStore(DrawItemEventArgs e, StoreListRow row)
        {
            e.DrawBackground();

            StoreReachability reachability;
            // If there is no entry, TryGetValue leaves the enum default, which is then drawn.
            _reachability.TryGetValue(row.Store.Id, out reachability);

            Rectangle bounds = e.Bounds;
            // Worked example: with Left 0 and an indented row, the dot starts at x 20 and the text
            // at 38 (20 + 10 + 8). The text width is Right - 38 - 4, never below 0.
            int left = bounds.Left + 8 + (row.Indented ? GroupIndent : 0);

            // Centered vertically: (28 - 10) / 2 = 9 px from the row top.
            Rectangle dot = new Rectangle(left, bounds.Top + ((bounds.Height - DotSize) / 2), DotSize, DotSize);
            DrawDot(e.Graphics, dot, reachability);

            int textLeft = dot.Right + 8;
            Rectangle textBounds = new Rectangle(
                textLeft, bounds.Top,
                Math.Max(0, bounds.Right - textLeft - 4), bounds.Height);
            TextRenderer.DrawText(e.Graphics, row.Store.Name, e.Font,
                textBounds, e.ForeColor, StoreRowTextFlags);
        }

        private void DrawHeader(DrawItemEventArgs e, StoreListRow row)
        {
            // A selected header uses the system selection background. Otherwise a gray band is
            // painted, and e.ForeColor follows the selection state.
            bool selected = (e.State & DrawItemState.Selected) != 0;

            if (selected)
            {
                e.DrawBackground();
            }
            else
            {
                using (SolidBrush brush = new SolidBrush(HeaderBackColor))
                {
                    e.Graphics.FillRectangle(brush, e.Bounds);
                }
            }

            Rectangle bounds = e.Bounds;
            int textLeft = bounds.Left + 8;
            int textRight = bounds.Right - 4;

            // In an expanded group the open store's own row is visible, so the marker is needed
            // only on a collapsed header.
            if (row.Collapsed && ContainsOpenStore(row.Group))
            {
                // Метка открытого магазина — у правого края строки.
                Rectangle marker = new Rectangle(
                    bounds.Right - 8 - MarkerSize,
                    bounds.Top + ((bounds.Height - MarkerSize) / 2), MarkerSize, MarkerSize);
                // The marker is white on a selected header so it shows against the selection
                // color.
                DrawMarker(e.Graphics, marker, selected);
                // The text ends 4 px before the marker. For example, Right 200 puts the marker at
                // Left 184 and the text end at 180.
                textRight = marker.Left - 4;
            }

            Rectangle textBounds = new Rectangle(
                textLeft, bounds.Top, Math.Max(0, textRight - textLeft), bounds.Height);
            TextRenderer.DrawText(e.Graphics, StoreListLayout.HeaderText(row),
                HeaderFont, textBounds, e.ForeColor, StoreRowTextFlags);
        }

        private void DrawNothingFound(Graphics g)
        {
            // Clears a band the height of one row before drawing the text over it.
            Rectangle row = new Rectangle(0, 0, ClientSize.Width, RowHeight);
            using (SolidBrush brush = new SolidBrush(BackColor))
            {
                g.FillRectangle(brush, row);
            }

            // Starts at x 8 with width ClientSize.Width - 12, which leaves a 4 px right margin.
            Rectangle textBounds = new Rectangle(8, 0, Math.Max(0, ClientSize.Width - GroupIndent), RowHeight);
            TextRenderer.DrawText(g, NothingFoundText, ItemFont,
                textBounds, SystemColors.GrayText, StoreRowTextFlags);
        }

        private bool ContainsOpenStore(StoreGroup group)
        {
            Guid groupId;
            // False when no store is open or when the open store belongs to no group.
            return _openStoreId.HasValue
                   && _groupOfStore.TryGetValue(_openStoreId.Value, out groupId)
                   && groupId == group.Id;
        }

        // ------------------------------------------------------------------ статика

        private static void DrawDot(Graphics g, Rectangle dot, StoreReachability reachability)
        {
            // The Graphics is shared with the rest of the drawing, including the text drawn after
            // the dot, so the old SmoothingMode is restored.
            SmoothingMode previous = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            try
            {
                using (SolidBrush brush = new SolidBrush(DotColor(reachability)))
                {
                    g.FillEllipse(brush, dot);
                }

                if (reachability == StoreReachability.Unknown)
                {
                    // Белая точка без обводки на светлом фоне не видна.
                    g.DrawEllipse(Pens.Gray, dot);
                }
            }
            finally
            {
                g.SmoothingMode = previous;
            }
        }

        private static void DrawMarker(Graphics g, Rectangle marker, bool selected)
        {
            SmoothingMode previous = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            try
            {
                using (SolidBrush brush = new SolidBrush(selected ? Color.White : MarkerColor))
                {
                    g.FillEllipse(brush, marker);
                }
            }
            finally
            {
                g.SmoothingMode = previous;
            }
        }

        /// <summary>
        /// Unknown and any value not listed here fall to the white default.
        /// </summary>
        private static Color DotColor(StoreReachability reachability)
        {
            switch (reachability)
            {
                case StoreReachability.Online:
                    return Color.LimeGreen;
                case StoreReachability.Degraded:
                    return Color.Gold;
                case StoreReachability.Offline:
                    return Color.Gray;
                default:
                    return Color.White;
            }
        }

        private static bool IsAutoRepeat(Message m)
        {
            return (m.LParam.ToInt64() & KeyRepeatFlag) != 0;
        }

        private static Point PointFromLParam(IntPtr lParam)
        {
            // The low word of lParam is x and the high word is y. Casting to short keeps the sign,
            // so 0xFFFF decodes as -1 instead of 65535.
            int value = (int)lParam.ToInt64();
            int x = unchecked((short)(value & 0xFFFF));
            int y = unchecked((short)((value >> 16) & 0xFFFF));
            return new Point(x, y);
        }

        private StoreListRow RowAt(int index)
        {
            // Returns null for -1 and other out-of-range indexes, so callers can pass
            // IndexFromPoint results straight in.
            if (index < 0 || index >= Items.Count)
            {
                return null;
            }

            return (StoreListRow)Items[index];
        }

        /// <summary>
        /// A linear scan over the rows that matches store rows only. It returns -1 when the store
        /// has no visible row.
        /// </summary>
        private int IndexOfStore(Guid storeId)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                StoreListRow row = RowAt(i);
                if (row.Kind == StoreListRowKind.Store && row.Store.Id == storeId)
                {
                    return i;
                }
            }

            return -1;
        }

        private int IndexOfGroup(Guid groupId)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                StoreListRow row = RowAt(i);
                if (row.Kind == StoreListRowKind.Group && row.Group.Id == groupId)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>Строка свёрнутой группы, в которой лежит магазин, — или −1.</summary>
        private int IndexOfCollapsedGroupOf(Guid storeId)
        {
            Guid groupId;
            if (!_groupOfStore.TryGetValue(storeId, out groupId))
            {
                return -1;
            }

            int index = IndexOfGroup(groupId);
            if (index < 0 || !RowAt(index).Collapsed)
            {
                return -1;
            }

            return index;
        }
    }
}
