/*
 * Protects strings with Windows DPAPI in the current-user scope. Protect encodes the text as UTF-8
 * and returns Base64 text, and Unprotect reverses both steps.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace VideoConnect.Core.Security
{
    /// <summary>
    /// Шифрование паролей средствами Windows (DPAPI) для текущего пользователя: расшифровать
    /// их может только тот же пользователь на том же компьютере.
    /// </summary>
    public sealed class DpapiSecretProtector : ISecretProtector
    {
        public string Protect(string secret)
        {
            if (secret == null) throw new ArgumentNullException(nameof(secret));

            // No extra entropy is passed, so the user's DPAPI key alone decides who can open the
            // result.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        public string Unprotect(string protectedSecret)
        {
            if (protectedSecret == null) throw new ArgumentNullException(nameof(protectedSecret));

            try
            {
                byte[] data = ProtectedData.Unprotect(
                    Convert.FromBase64String(protectedSecret), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
            {
                // A failed decryption and Base64 text that does not parse both surface as
                // SecretUnavailableException, so callers handle a single kind. Other exceptions
                // pass through unchanged.
                throw new SecretUnavailableException(
                    "Пароль не расшифровывается: он сохранён на другом компьютере или другим пользователем", ex);
            }
        }
    }
}
