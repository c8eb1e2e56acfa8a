namespace VideoConnect.Core.Security
{
    /// <summary>
    /// Шифрует пароли устройств для хранения в настройках.
    /// </summary>
    public interface ISecretProtector
    {
        /// <summary>Returns text safe to keep in the settings file.</summary>
        string Protect(string secret);

        /// <summary>
        /// Gives back the secret passed to <see cref="Protect"/>. Throws
        /// <see cref="SecretUnavailableException"/> when the text was protected elsewhere (another
        /// PC or user) or is damaged.
        /// </summary>
        string Unprotect(string protectedSecret);
    }
}
