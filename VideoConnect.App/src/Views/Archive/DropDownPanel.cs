using System;
using System.Drawing;
using System.Windows.Forms;

namespace VideoConnect.App.Views.Archive
{
    //Плавающая панель, открытая от управляющего элемента окна (список выбора камер, календарь)
    internal sealed class DropDownPanel : IDisposable
    {
        private ToolStripDropDown _dropDown;

        //Окно закрывается до того, как успевает сработать привязанный к нему Click: щелчок
        //по той же кнопке открыл бы панель заново в том же нажатии
        private int _closedAt;
        /// <summary>
        /// True only when the last close came from a click outside the panel.
        /// </summary>
        private bool _closedByClick;
        private const int AnchorClickWindowMs = 400;

        public event Action<ToolStripDropDownCloseReason> Closed;

        public bool IsOpen
        {
            get { return _dropDown != null && _dropDown.Visible; }
        }

        public ToolStripDropDown DropDown
        {
            get { return _dropDown; }
        }

        //content строится заново на каждое открытие
        public bool Show(Control anchor, Func<Control> createContent)
        {
            if (IsOpen) return false;

            // A click on the anchor that has just closed the panel is swallowed. This applies
            // within 400 ms and only with the cursor over the anchor.
            bool clickedAnchor = ClosedByAnchorClick(anchor);
            // Reset on every attempt, so at most one Show is suppressed per close.
            _closedByClick = false;
            if (clickedAnchor) return false;

            // The previous drop-down is detached and disposed before the new content is built.
            DisposeDropDown();

            Control content = createContent();
            IntPtr handle = content.Handle;  //дескриптор создается до показа панели

            var host = new ToolStripControlHost(content)
            {
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                AutoSize = false,
                Size = content.Size
            };
            _dropDown = new ToolStripDropDown { Padding = new Padding(1) };
            _dropDown.Items.Add(host);
            _dropDown.Closed += OnDropDownClosed;
            // Opens just below the anchor, aligned to its left edge.
            _dropDown.Show(anchor, new Point(0, anchor.Height));
            return true;
        }

        //Закрытие со стороны панели: что делать дальше - решает подписчик по причине закрытия
        public void Close()
        {
            if (IsOpen) _dropDown.Close();
        }

        public void Dispose()
        {
            DisposeDropDown();
        }

        private void OnDropDownClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            _closedByClick = e.CloseReason == ToolStripDropDownCloseReason.AppClicked;
            // Stamped on every close. Only _closedByClick decides whether the stamp is used.
            _closedAt = Environment.TickCount;

            Closed?.Invoke(e.CloseReason);
        }

        //Панель только что закрылась щелчком по этому же элементу - повторно ее не открываем
        private bool ClosedByAnchorClick(Control anchor)
        {
            if (!_closedByClick
                || Environment.TickCount - _closedAt > AnchorClickWindowMs)
            {
                return false;
            }

            Rectangle screen = anchor.RectangleToScreen(anchor.ClientRectangle);
            return screen.Contains(Cursor.Position);
        }

        private void DisposeDropDown()
        {
            if (_dropDown == null) return;

            _dropDown.Closed -= OnDropDownClosed;
            _dropDown.Dispose();
            _dropDown = null;
        }
    }
}
