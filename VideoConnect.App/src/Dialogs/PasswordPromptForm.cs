using System.Windows.Forms;

namespace VideoConnect.App.Dialogs
{
    /// <summary>
    /// Ввод пароля: один раз (проверка существующего) или дважды с минимальной длиной (новый
    /// пароль).
    /// </summary>
    internal sealed class PasswordPromptForm : InputForm
    {
        private readonly TextBox _password;
        /// <summary>Null when the password is asked once.</summary>
        private readonly TextBox _repeat;
        private readonly int _minLength;

        private PasswordPromptForm(string title, bool twice, int minLength)
            : base(title)
        {
            _minLength = minLength;
            _password = AddRow("Пароль:", new TextBox { UseSystemPasswordChar = true });
            if (twice) _repeat = AddRow("Ещё раз:", new TextBox { UseSystemPasswordChar = true });
        }

        /// <summary>Asks for a password once; null when cancelled. An empty one is refused.</summary>
        public static string AskOnce(IWin32Window owner, string title)
        {
            return Ask(owner, new PasswordPromptForm(title, false, 1));
        }

        /// <summary>
        /// Asks for a new password twice; null when cancelled. Both entries must match and be at
        /// least minLength characters long.
        /// </summary>
        public static string AskTwice(IWin32Window owner, string title, int minLength)
        {
            return Ask(owner, new PasswordPromptForm(title, true, minLength));
        }

        private static string Ask(IWin32Window owner, PasswordPromptForm form)
        {
            using (form)
            {
                return form.ShowDialog(owner) == DialogResult.OK ? form._password.Text : null;
            }
        }

        protected override bool Accept()
        {
            if (_password.Text.Length == 0) return Refuse(_password, "Введите пароль");
            if (_repeat == null) return true;

            if (_password.Text.Length < _minLength)
                return Refuse(_password, "Пароль должен быть не короче " + _minLength + " символов");
            if (_repeat.Text != _password.Text) return Refuse(_repeat, "Пароли не совпадают");
            return true;
        }
    }
}
