using System.Windows.Forms;

namespace VideoConnect.App.Dialogs
{
    /// <summary>Ввод одной строки, например названия магазина, группы или камеры.</summary>
    internal sealed class TextPromptForm : InputForm
    {
        private readonly TextBox _text;

        private TextPromptForm(string title, string label, string initial)
            : base(title)
        {
            _text = AddRow(label, new TextBox { Text = initial ?? string.Empty });
        }

        /// <summary>The entered text without surrounding spaces; null when cancelled. An empty one is refused.</summary>
        public static string Ask(IWin32Window owner, string title, string label, string initial)
        {
            using (var form = new TextPromptForm(title, label, initial))
            {
                return form.ShowDialog(owner) == DialogResult.OK ? form._text.Text.Trim() : null;
            }
        }

        protected override bool Accept()
        {
            return _text.Text.Trim().Length > 0 || Refuse(_text, "Название не может быть пустым");
        }
    }
}
