using System.IO;
using System.Windows.Forms;
using VideoConnect.Core.Model;
using VideoConnect.Core.Security;

namespace VideoConnect.App.Dialogs
{
    public static class AdminPasswordFlow
    {
        // Запрашивает новый пароль администратора дважды и возвращает его хэш; null - ввод отменен
        public static PasswordHash AskNew(Control owner, string title = "Пароль администратора")
        {
            string password = PasswordPromptForm.AskTwice(owner, title, 4);
            // null means the prompt was cancelled; no hashing takes place.
            if (password == null) return null;

            //Хэширование может занять время - на это время показывается курсор ожидания
            Cursor savedCursor = owner.Cursor;
            owner.Cursor = Cursors.WaitCursor;
            try
            {
                return AdminPassword.Create(password);
            }
            finally
            {
                // Restored in finally, so a failing Create does not leave the wait cursor showing.
                owner.Cursor = savedCursor;
            }
        }

        //Импорт настроек с другого компьютера приносит его пароль администратора: предлагаем
        //задать новый
        public static void OfferNewAfterImport(Control owner, AppSettings imported)
        {
            string question = "Задать новый пароль администратора для этого компьютера?";
            // The default is No, so pressing Enter keeps the imported password.
            if (MessageBox.Show(owner, question, "Импорт настроек",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            //Отмена ввода оставляет импортированный пароль
            PasswordHash password = AskNew(owner, "Пароль администратора");
            if (password != null) imported.AdminPassword = password;
        }
    }
}
