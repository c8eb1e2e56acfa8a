using System.Windows.Forms;

namespace VideoConnect.App.Dialogs
{
    /// <summary>Общий вид небольших модальных окон настроек.</summary>
    internal static class DialogStyle
    {
        /// <summary>A fixed-size dialog with the program icon, centred on its owner and kept out of the taskbar.</summary>
        public static void Apply(Form form, string title)
        {
            form.Text = title;
            AppIcon.Apply(form);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.CenterParent;
        }
    }
}
