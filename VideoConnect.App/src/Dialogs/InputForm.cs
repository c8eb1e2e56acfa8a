using System.Drawing;
using System.Windows.Forms;

namespace VideoConnect.App.Dialogs
{
    /// <summary>
    /// Основа маленьких окон ввода: строки «подпись — поле» и кнопки ОК/Отмена. ОК закрывает окно
    /// только после проверки введённого (<see cref="Accept"/>).
    /// </summary>
    internal abstract class InputForm : Form
    {
        private const int RowsTop = 14;
        private const int RowHeight = 30;
        private const int LabelLeft = 12;
        private const int LabelWidth = 150;
        private const int ControlLeft = LabelLeft + LabelWidth + 6;
        private const int ControlWidth = 250;
        private const int ButtonWidth = 90;
        private const int ButtonHeight = 28;

        private readonly Button _ok;
        private readonly Button _cancel;
        private int _rows;

        protected InputForm(string title)
        {
            DialogStyle.Apply(this, title);

            // OK has no DialogResult, so the form closes only when Accept lets it. The buttons
            // come last in the tab order, so the dialog opens with the focus in the first field.
            _ok = new Button { Text = "ОК", Size = new Size(ButtonWidth, ButtonHeight), TabIndex = 1000 };
            _ok.Click += delegate { if (Accept()) DialogResult = DialogResult.OK; };
            _cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Size = new Size(ButtonWidth, ButtonHeight), TabIndex = 1001 };
            Controls.Add(_ok);
            Controls.Add(_cancel);
            AcceptButton = _ok;
            CancelButton = _cancel;
            PlaceButtons();
        }

        /// <summary>Adds the next row; the form grows to hold it and the buttons move below it.</summary>
        protected T AddRow<T>(string caption, T control) where T : Control
        {
            int top = RowsTop + RowHeight * _rows;
            Controls.Add(new Label
            {
                Text = caption,
                Location = new Point(LabelLeft, top + 3),
                Size = new Size(LabelWidth, 20),
                UseMnemonic = false
            });
            control.Location = new Point(ControlLeft, top);
            control.Width = ControlWidth;
            control.TabIndex = _rows;
            Controls.Add(control);
            _rows++;
            PlaceButtons();
            return control;
        }

        /// <summary>Checks the input when OK is pressed; false keeps the form open.</summary>
        protected abstract bool Accept();

        /// <summary>Shows why the input is refused and puts the focus on the field to mend.</summary>
        protected bool Refuse(Control field, string message)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            field.Focus();
            return false;
        }

        private void PlaceButtons()
        {
            int top = RowsTop + RowHeight * _rows + 8;
            int width = ControlLeft + ControlWidth + LabelLeft;
            ClientSize = new Size(width, top + ButtonHeight + 12);
            _cancel.Location = new Point(width - LabelLeft - ButtonWidth, top);
            _ok.Location = new Point(_cancel.Left - 6 - ButtonWidth, top);
        }
    }
}
