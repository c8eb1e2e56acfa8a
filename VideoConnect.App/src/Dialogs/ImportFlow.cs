/*
 * Imports settings from a .vcfg file in steps. An open-file dialog picks the path, and the whole
 * file is read once into memory. A loop then asks for the file password and decodes the bytes
 * through ConfigPackage.Import inside BusyDialog, passing the ISecretProtector along. Only a
 * CryptographicException loops back for another password. Every other failure is logged, shown,
 * and ends the import with null, as does cancelling either dialog.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using VideoConnect.Core.Logging;
using VideoConnect.Core.Model;
using VideoConnect.Core.Security;
using VideoConnect.Core.Storage;

namespace VideoConnect.App.Dialogs
{
    /// <summary>Импорт настроек из файла .vcfg: выбор файла, пароль файла, чтение.</summary>
    public static class ImportFlow
    {
        /// <summary>
        /// Title used for the file dialog and for every message box.
        /// </summary>
        private const string Caption = "Импорт настроек";

        /// <summary>
        /// Reads a settings file; the device passwords come back protected for this computer.
        /// A wrong file password is refused and asked again.
        /// </summary>
        /// <returns>The imported settings, or null when cancelled or the file cannot be read.</returns>
        public static AppSettings ImportFromFile(IWin32Window owner, ISecretProtector secrets, ILog log)
        {
            string path;
            using (var dialog = new OpenFileDialog
            {
                Title = Caption,
                Filter = "Файл настроек VideoConnect (*.vcfg)|*.vcfg",
                CheckFileExists = true
            })
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
                path = dialog.FileName;
            }

            byte[] data;
            try
            {
                // The bytes are read once, before the password loop, so each retry decodes the
                // same data without opening the file again.
                data = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                log.Error("Не удалось прочитать файл настроек: " + path, ex);
                Show(owner, "Не удалось прочитать файл: " + ex.Message, MessageBoxIcon.Error);
                return null;
            }

            while (true)
            {
                // A null result means the password prompt was cancelled, which ends the import.
                string filePassword = PasswordPromptForm.AskOnce(owner, "Пароль файла настроек");
                if (filePassword == null) return null;

                try
                {
                    AppSettings imported = BusyDialog.Run(owner, "Чтение файла настроек…",
                        delegate { return ConfigPackage.Import(data, filePassword, secrets); });
                    log.Info("Настройки импортированы из " + path);
                    return imported;
                }
                catch (CryptographicException)
                {
                    // This is taken to be a wrong password. It is logged as Info rather than
                    // Error, and the loop then asks again.
                    log.Info("Импорт настроек из " + path + ": неверный пароль файла");
                    Show(owner, "Неверный пароль файла настроек", MessageBoxIcon.Warning);
                }
                catch (InvalidDataException ex)
                {
                    log.Error("Импорт настроек из " + path + ": файл не подходит", ex);
                    // The exception's own message is shown as it stands, while the general case
                    // below adds a prefix.
                    Show(owner, ex.Message, MessageBoxIcon.Error);
                    return null;
                }
                catch (Exception ex)
                {
                    log.Error("Не удалось импортировать настройки из " + path, ex);
                    Show(owner, "Не удалось импортировать настройки: " + ex.Message, MessageBoxIcon.Error);
                    return null;
                }
            }
        }

        private static void Show(IWin32Window owner, string message, MessageBoxIcon icon)
        {
            MessageBox.Show(owner, message, Caption, MessageBoxButtons.OK, icon);
        }
    }
}
