/*
 * Provides a drop-down checklist for choosing which of the visible cameras are shown, keeping
 * between one and ArchiveSelection.MaxCameras checked. Show passes DropDownPanel a factory, and
 * CreateList builds a new CheckedListBox on each opening and records the starting selection in
 * _initial. While the list is open, OnItemCheck enforces both limits. When the panel closes,
 * OnPanelClosed reads the checks in _visible order and, unless the close came from the keyboard or
 * nothing changed, posts SelectionChanged through the anchor's message queue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Model;

namespace VideoConnect.App.Views.Archive
{
    //Выпадающий список выбора 1..4 камер
    public sealed class CameraPicker : IDisposable
    {
        /// <summary>
        /// Set by CreateList and cleared first thing in OnPanelClosed, so a repeated Closed for the
        /// same opening does nothing.
        /// </summary>
        private CheckedListBox _list;
        private IReadOnlyList<VisibleCamera> _visible;
        /// <summary>
        /// Normalized starting selection, capped and never empty; OnPanelClosed compares the result
        /// with this, not with the caller's list.
        /// </summary>
        private List<VisibleCamera> _initial;
        private Control _anchor;
        /// <summary>
        /// Checked inside the queued SelectionChanged callback, which can run after Dispose.
        /// </summary>
        private bool _disposed;

        //Сколько строк списка видно без прокрутки: показывается не больше
        private const int MaxVisibleRows = 12;
        private const int MinWidth = 180;
        private const int MaxWidth = 600;
        private const int CheckBoxAndPadding = 28;
        private const int LimitTipDurationMs = 1500;

        private readonly DropDownPanel _panel = new DropDownPanel();
        private readonly ToolTip _toolTip = new ToolTip();

        //SelectionChanged сообщается один раз, когда панель закрылась и выбор действительно изменился
        public event Action<IReadOnlyList<VisibleCamera>> SelectionChanged;

        /// <summary>
        /// The Closed subscription lasts for the object's lifetime and is removed in Dispose.
        /// </summary>
        public CameraPicker()
        {
            _panel.Closed += OnPanelClosed;
        }

        public void Show(Control anchor, IReadOnlyList<VisibleCamera> visible,
                         IReadOnlyList<VisibleCamera> selected)
        {
            if (anchor == null) throw new ArgumentNullException("anchor");
            if (visible == null) throw new ArgumentNullException("visible");
            if (selected == null) throw new ArgumentNullException("selected");
            // Nothing opens without cameras, because CreateList falls back to visible[0].
            if (visible.Count == 0) return;

            // The factory runs only if DropDownPanel really opens (it is not already open and was
            // not just closed by a click on this anchor), so the per-opening fields change only
            // then.
            _panel.Show(anchor, () => CreateList(anchor, visible, selected));
        }

        public void Dispose()
        {
            // Set first, so an event already queued by RaiseSelectionChangedLater is dropped.
            _disposed = true;
            _anchor = null;
            _panel.Closed -= OnPanelClosed;
            _panel.Dispose();
            _toolTip.Dispose();
        }

        private Control CreateList(Control anchor, IReadOnlyList<VisibleCamera> visible,
                                   IReadOnlyList<VisibleCamera> selected)
        {
            _anchor = anchor;
            _visible = visible;

            //Не больше первых 4 выбранных по порядку списка. _initial - слепок до правок,
            //чтобы сравнить его с итогом
            _initial = new List<VisibleCamera>();
            foreach (VisibleCamera camera in visible)
            {
                // Matching goes through Same, by device and channel, so equal cameras in different
                // objects still count; extra selected cameras beyond MaxCameras are dropped in
                // visible order.
                if (_initial.Count < ArchiveSelection.MaxCameras && Contains(selected, camera))
                {
                    _initial.Add(camera);
                }
            }
            // With no match the first visible camera is checked, so the list never opens with zero
            // checks, which OnItemCheck would not allow to arise.
            if (_initial.Count == 0)
            {
                _initial.Add(visible[0]);
            }

            var list = new CheckedListBox
            {
                Font = ListFont,
                BorderStyle = BorderStyle.None,
                CheckOnClick = true,
                IntegralHeight = false
            };
            var names = new string[visible.Count];
            for (int i = 0; i < visible.Count; i++)
            {
                names[i] = NameOf(visible[i]);
                // Item i stands for visible[i]; OnPanelClosed relies on this index pairing.
                list.Items.Add(names[i], _initial.Contains(visible[i]));
            }
            list.Size = SizeFor(list, names, anchor.Width);
            // Subscribed after the initial checks are set, so those checks are never filtered by
            // OnItemCheck.
            list.ItemCheck += OnItemCheck;

            _list = list;
            return list;
        }

        private void OnItemCheck(object sender, ItemCheckEventArgs e)
        {
            // CheckedItems does not yet include this change, so it is the count before the click.
            int checkedNow = ((CheckedListBox)sender).CheckedItems.Count;

            //Предел 4: пятую камеру не отмечаем и подсказываем. NewValue, не Checked - CheckedItems
            //на момент ItemCheck еще старый
            if (e.NewValue == CheckState.Checked
                && e.CurrentValue != CheckState.Checked
                && checkedNow >= ArchiveSelection.MaxCameras)
            {
                // E.g. with MaxCameras items checked, clicking an unchecked item keeps it
                // unchecked and shows the tip.
                e.NewValue = e.CurrentValue;
                ShowLimitTip();
                return;
            }

            //Меньше одной камеры отмечать нельзя - последнюю отметку сбросить отказываемся
            if (e.NewValue != CheckState.Checked
                && e.CurrentValue == CheckState.Checked
                && checkedNow <= 1)
            {
                // E.g. with one item checked, unchecking it is reverted silently.
                e.NewValue = e.CurrentValue;
            }
        }

        private void ShowLimitTip()
        {
            ToolStripDropDown dropDown = _panel.DropDown;
            if (dropDown == null) return;

            // Converted to drop-down coordinates and offset from the cursor so the tip does not
            // sit under the pointer.
            Point point = dropDown.PointToClient(Cursor.Position);
            _toolTip.Show("Не больше " + ArchiveSelection.MaxCameras + " камер", dropDown,
                          new Point(point.X + 12, point.Y + 18), LimitTipDurationMs);
        }

        private void OnPanelClosed(ToolStripDropDownCloseReason reason)
        {
            CheckedListBox list = _list;
            _list = null;
            if (list == null) return;

            _toolTip.Hide(_panel.DropDown);

            //Закрытие с клавиатуры (Esc) - отмена, выбор не меняется; любое другое закрытие
            //применяет выбор
            if (reason == ToolStripDropDownCloseReason.Keyboard)
            {
                return;
            }

            var result = new List<VisibleCamera>();
            // Walking _visible by index keeps the result in list order, not in click order.
            for (int i = 0; i < _visible.Count; i++)
            {
                if (list.GetItemChecked(i))
                {
                    result.Add(_visible[i]);
                }
            }

            // Order is ignored, so only a different set of cameras raises the event.
            if (!SameSet(result, _initial))
            {
                RaiseSelectionChangedLater(result);
            }
        }

        //Подписчик пересобирает видеостену; выполнять это прямо сейчас значило бы держать на стеке
        //код закрывающейся панели, поэтому событие ставится в очередь
        private void RaiseSelectionChangedLater(IReadOnlyList<VisibleCamera> result)
        {
            Control anchor = _anchor;
            // Without a live handle BeginInvoke cannot post, so the change is not reported.
            if (anchor == null || anchor.IsDisposed || !anchor.IsHandleCreated) return;

            try
            {
                anchor.BeginInvoke((Action)(() =>
                {
                    // Rechecked because Dispose may run between posting and executing.
                    if (!_disposed)
                    {
                        SelectionChanged?.Invoke(result);
                    }
                }));
            }
            catch (InvalidOperationException)
            {
                //Дескриптор исчез между проверкой и вызовом - список сообщать некому
            }
        }

        //Список не уже поля-кнопки, шире него, если название длиннее, и вмещает не больше 12 строк
        private static Size SizeFor(CheckedListBox list, string[] names, int anchorWidth)
        {
            // Worked case: widest name 150, five names, anchor 120 gives 150+28=178, raised to
            // MinWidth 180, height 5*ItemHeight+4; twenty names add the scroll-bar width and cap
            // the rows at 12.
            int textWidth = 0;
            foreach (string name in names)
            {
                textWidth = Math.Max(textWidth,
                    TextRenderer.MeasureText(name, list.Font).Width);
            }

            bool scroll = names.Length > MaxVisibleRows;
            int width = textWidth + CheckBoxAndPadding
                + (scroll ? SystemInformation.VerticalScrollBarWidth : 0);
            width = Math.Max(anchorWidth, Math.Max(MinWidth, width));

            int rows = Math.Min(names.Length, MaxVisibleRows);
            return new Size(Math.Min(MaxWidth, width),
                            rows * list.ItemHeight + 4);
        }

        //Имя камеры; камера без имени - «Канал N» с номером от 1
        internal static string NameOf(VisibleCamera camera)
        {
            string name = camera.Camera.Name;
            if (!string.IsNullOrWhiteSpace(name)) return name;
            // Channel is zero-based here: channel 0 is shown with number 1.
            return "Канал " + (camera.Camera.Channel + 1);
        }

        private static readonly Font ListFont = new Font("Segoe UI", 10f);

        private static bool Same(VisibleCamera a, VisibleCamera b)
        {
            // Cameras are equal when they are the same object or share DeviceId and Channel.
            return ReferenceEquals(a, b)
                || (a.Camera.DeviceId == b.Camera.DeviceId
                    && a.Camera.Channel == b.Camera.Channel);
        }

        private static bool Contains(IReadOnlyList<VisibleCamera> cameras, VisibleCamera camera)
        {
            foreach (VisibleCamera item in cameras)
            {
                // Null entries in the list are skipped.
                if (item != null && Same(item, camera)) return true;
            }
            return false;
        }

        private static bool SameSet(List<VisibleCamera> a, List<VisibleCamera> b)
        {
            // Equal counts plus one-way membership; duplicates within a list are not checked.
            if (a.Count != b.Count) return false;
            foreach (VisibleCamera camera in a)
            {
                if (!Contains(b, camera)) return false;
            }
            return true;
        }
    }
}
