/*
 * Draws a 32×32 camera-lens icon once with GDI+ and gives the same Icon to every form passed to
 * Apply. The first call creates it, and later calls reuse it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VideoConnect.App
{
    /// <summary>
    /// Значок программы, нарисованный в коде: объектив камеры на синем квадрате.
    /// </summary>
    internal static class AppIcon
    {
        /// <summary>
        /// Cached icon shared by all forms; it stays null until the first Apply draws it.
        /// </summary>
        private static Icon _icon;

        /// <summary>Ставит значок программы окну.</summary>
        public static void Apply(Form form)
        {
            if (_icon == null)
            {
                _icon = Draw();
            }

            form.Icon = _icon;
        }

        private static Icon Draw()
        {
            using (var bitmap = new Bitmap(32, 32))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var body = new SolidBrush(Color.FromArgb(30, 90, 160)))
            using (var lens = new SolidBrush(Color.Gainsboro))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                graphics.FillRectangle(body, 2, 2, 28, 28);
                graphics.FillEllipse(lens, 8, 8, 16, 16);
                // The inner ellipse is filled in the body colour over the light one, which leaves
                // a ring. The outer ellipse is 16 px wide at 8 and the inner one is 8 px wide at
                // 12, so the ring is 4 px thick.
                graphics.FillEllipse(body, 12, 12, 8, 8);
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }
    }
}
