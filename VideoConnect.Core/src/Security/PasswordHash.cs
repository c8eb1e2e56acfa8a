namespace VideoConnect.Core.Security
{
    /// <summary>
    /// Солёный хэш пароля (PBKDF2); хранится в настройках вместо самого пароля. Создаётся
    /// <see cref="AdminPassword.Create"/>.
    /// </summary>
    public sealed class PasswordHash
    {
        public byte[] Salt { get; set; }

        /// <summary>Kept with the hash, so a later change of the count still verifies old hashes.</summary>
        public int Iterations { get; set; }

        public byte[] Hash { get; set; }
    }
}
