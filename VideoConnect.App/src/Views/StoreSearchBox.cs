/*
 * A search field made of a borderless TextBox and a hidden clear button inside a UserControl that
 * draws its own bottom line. Each text change shows or hides the clear button and raises
 * QueryChanged. Enter, Down and Escape with a non-empty field are caught in ProcessCmdKey and
 * turned into events, and the clear button empties the text and then raises EscapePressed. Append
 * lets another control feed typed characters into the query without moving focus, and OnLayout
 * fits the text box between the left margin and the clear button.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VideoConnect.App.Views
{
    /// <summary>
    /// Строка поиска: поле без рамки с нижней чертой, текстом-подсказкой
    /// «Поиск магазина (Ctrl+F)» и кнопкой очистки в правом углу.
    /// </summary>
    public class StoreSearchBox : UserControl
    {
        private const int FieldHeight = 28;
        private const int ClearButtonWidth = 28;
        private const int TextLeft = 8;

        private const string CueText = "Поиск магазина (Ctrl+F)";
        /// <summary>
        /// EM_SETCUEBANNER is the edit-control message that sets the grey placeholder text.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1500 + 1;

        private static readonly Font TextFont = new Font("Segoe UI", 10f);
        private static readonly Font ClearFont = new Font("Segoe UI", 11f);

        private readonly TextBox _text;
        private readonly Button _clear;

        /// <summary>
        /// CharSet.Unicode marshals the string as UTF-16, the form the cue banner message expects.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        public StoreSearchBox()
        {
            Height = FieldHeight;
            BackColor = SystemColors.Window;
            // The 1 px bottom padding keeps the DisplayRectangle, and so the docked clear button,
            // off the line drawn in OnPaint.
            Padding = new Padding(0, 0, 0, 1);
            // Repaints on resize so the bottom line always spans the current width.
            ResizeRedraw = true;

            _text = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Font = TextFont,
                BackColor = SystemColors.Window
            };
            _text.TextChanged += OnTextChanged;
            // The message needs a native handle. Sending it on every HandleCreated applies the cue
            // again if the handle is recreated. A wParam of 1 keeps the cue visible while the
            // field has focus.
            _text.HandleCreated += (sender, e) => SendMessage(_text.Handle, EM_SETCUEBANNER, new IntPtr(1), CueText);

            // Hidden until the field has text. OnTextChanged keeps its visibility in step with the
            // text.
            _clear = new NonFocusButton
            {
                Dock = DockStyle.Right,
                Width = ClearButtonWidth,
                Text = "×",
                Font = ClearFont,
                ForeColor = SystemColors.GrayText,
                BackColor = SystemColors.Window,
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                UseMnemonic = false,
                Visible = false
            };
            _clear.FlatAppearance.BorderSize = 0;
            _clear.Click += OnClearClick;

            Controls.Add(_text);
            Controls.Add(_clear);
        }

        /// <summary>Строка поиска изменилась — с клавиатуры или кнопкой очистки.</summary>
        public event Action QueryChanged;

        /// <summary>Enter в поле поиска.</summary>
        public event Action EnterPressed;

        /// <summary>Стрелка вниз в поле поиска.</summary>
        public event Action DownPressed;

        /// <summary>Escape при непустом поиске или нажатие кнопки очистки.</summary>
        public event Action EscapePressed;

        /// <summary>Текущая строка поиска.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Query
        {
            get { return _text.Text; }
        }

        /// <summary>Сбрасывает строку поиска.</summary>
        public void Clear()
        {
            // Skips clearing when the field is already empty.
            if (_text.TextLength > 0)
            {
                _text.Clear();
            }
        }

        /// <summary>Фокус полю поиска и выделение всего текста в нём.</summary>
        public void FocusAndSelectAll()
        {
            _text.Focus();
            _text.SelectAll();
        }

        /// <summary>Фокус полю поиска с курсором в конце.</summary>
        public void FocusAtEnd()
        {
            _text.Focus();
            // Select with a zero length puts the caret after the last character.
            _text.Select(_text.TextLength, 0);
        }

        /// <summary>
        /// Обрабатывает символ, набранный на клавиатуре вне поля: печатный
        /// дописывается, а Backspace стирает последний; фокус не переносится.
        /// </summary>
        public void Append(char c)
        {
            // Backspace on an empty query is ignored. For example, "ab" with '\b' becomes "a", and
            // "a" with 'c' becomes "ac". Setting Text raises TextChanged and so QueryChanged.
            string value = _text.Text;
            if (c == '\b')
            {
                if (value.Length == 0)
                {
                    return;
                }
                value = value.Substring(0, value.Length - 1);
            }
            else
            {
                value += c.ToString();
            }

            _text.Text = value;
            // Setting Text moves the caret to the start, so it is put back at the end for further
            // typing.
            _text.Select(value.Length, 0);
        }

        // ------------------------------------------------------------- клавиатура

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // keyData must match exactly, so Shift+Enter or Ctrl+Down fall through to base. The
            // matched keys are swallowed before the TextBox sees them.
            switch (keyData)
            {
                case Keys.Return:
                    EnterPressed?.Invoke();
                    return true;

                case Keys.Down:
                    DownPressed?.Invoke();
                    return true;

                case Keys.Escape:
                    if (_text.TextLength == 0)
                    {
                        // Поиск пустой — Escape обрабатывается обычным порядком.
                        return base.ProcessCmdKey(ref msg, keyData);
                    }

                    // This event does not clear the text itself; the listener decides. Only the
                    // clear button path empties the field first.
                    EscapePressed?.Invoke();
                    return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---------------------------------------------------------------- рисование

        /// <summary>
        /// Располагает текстовое поле: от левого края до кнопки очистки,
        /// по вертикали — по центру видимой области.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);

            // Setting Height in the constructor triggers layout before _text and _clear exist, so
            // this check is needed.
            if (_text == null || _clear == null)
            {
                return;
            }

            Rectangle area = DisplayRectangle;
            // Example: with the clear button at Left 172, the text box is 172 - 8 - 4 = 160 px
            // wide. With the button hidden, it reaches the right edge of the display area.
            int right = _clear.Visible ? _clear.Left : area.Right;
            int top = area.Top + Math.Max(0, (area.Height - _text.Height) / 2);

            _text.SetBounds(TextLeft, top, Math.Max(0, right - TextLeft - 4), _text.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Drawn at Height - 1, inside the 1 px bottom padding.
            e.Graphics.DrawLine(SystemPens.ControlDark, 0, Height - 1, Width, Height - 1);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A click on the control's margins around the text box moves focus into the field.
            _text.Focus();
        }

        // -------------------------------------------------------------- обработчики

        private void OnTextChanged(object sender, EventArgs e)
        {
            _clear.Visible = _text.TextLength > 0;
            QueryChanged?.Invoke();
        }

        private void OnClearClick(object sender, EventArgs e)
        {
            // Clearing first means EscapePressed listeners read an empty Query. QueryChanged has
            // already fired through TextChanged if there was any text.
            Clear();
            EscapePressed?.Invoke();
        }
    }
}
