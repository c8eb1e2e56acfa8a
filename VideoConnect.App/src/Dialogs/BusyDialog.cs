using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VideoConnect.App.Dialogs
{
    // Модальное окно ожидания: работа выполняется в фоне, окно закрывается только после ее завершения
    internal sealed class BusyDialog : Form
    {
        private bool _finished;

        private BusyDialog(string message)
        {
            Text = "VideoConnect";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // There is no close box. OnFormClosing also refuses Alt+F4 until the work ends.
            ControlBox = false; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            UseWaitCursor = true;
            ClientSize = new Size(320, 64);
            Controls.Add(new Label
            {
                Text = message,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            });
        }

        // Ошибка работы пробрасывается вызывающему с исходным стеком
        public static T Run<T>(IWin32Window owner, string message, Func<T> work)
        {
            T result = default(T);
            Exception error = null;

            using (var dialog = new BusyDialog(message))
            {
                //Работа запускается после показа окна
                dialog.Shown += delegate
                {
                    Task.Run(() =>
                    {
                        // result and error are written on the worker thread and read only after
                        // ShowDialog has returned.
                        try { result = work(); }
                        catch (Exception ex) { error = ex; }
                        //Окно закрывается в потоке интерфейса
                        dialog.BeginInvoke((Action)dialog.Finish);
                    });
                };
                // Blocks until Finish closes the dialog, which happens only after work has
                // returned or thrown.
                dialog.ShowDialog(owner);
            }

            // An error from work surfaces only here, after the dialog has been disposed.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        // До завершения работы окно закрыть нельзя
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The cancel is set before base runs, so FormClosing subscribers see it.
            if (!_finished) e.Cancel = true;
            base.OnFormClosing(e);
        }

        private void Finish()
        {
            _finished = true;
            // Setting DialogResult ends the modal loop; Close() is ignored under Mono while
            // another modal form is still the active one, which left the dialog up for good.
            DialogResult = DialogResult.OK;
        }
    }
}
