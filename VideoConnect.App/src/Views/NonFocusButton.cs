using System.Windows.Forms;

namespace VideoConnect.App.Views
{
    /// <summary>
    /// Кнопка, которая не забирает фокус: после нажатия клавиши продолжают
    /// приходить туда, где они были (в список магазинов или в окно).
    /// </summary>
    public class NonFocusButton : Button
    {
        public NonFocusButton()
        {
            // A control that is not selectable never becomes the focused control, even on a click.
            SetStyle(ControlStyles.Selectable, false);
        }
    }
}
