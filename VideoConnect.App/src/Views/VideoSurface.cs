/*
 * A black panel for one video output that paints the centered, wrapped text from
 * TileStatusText.For for its TileStatus whenever that status is anything other than Playing.
 */
using System.Drawing;
using System.Windows.Forms;

using VideoConnect.Core.Viewing;

namespace VideoConnect.App.Views
{
    /// <summary>
    /// Область показа одного экрана. Пока поток не активен, область выводит
    /// по центру текст о его состоянии.
    /// </summary>
    public class VideoSurface : Panel
    {
        private static readonly Font StatusFont = new Font("Segoe UI", 10f);

        private TileStatus _status;

        public VideoSurface()
        {
            BackColor = Color.Black;
            ForeColor = Color.Gainsboro;
            Font = StatusFont;
            // Without ResizeRedraw, a resize would repaint only the newly exposed area and leave
            // the centered text in its old place.
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        /// <summary>Состояние вывода; меняя его, закрашиваем область заново.</summary>
        public TileStatus Status
        {
            get { return _status; }
            set
            {
                // Setting the same status does not repaint.
                if (_status == value)
                {
                    return;
                }

                _status = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // While Playing, only the background drawn by base.OnPaint is painted, with no status
            // text over it.
            if (_status == TileStatus.Playing)
            {
                return;
            }

            TextRenderer.DrawText(e.Graphics, TileStatusText.For(_status), Font,
                ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
