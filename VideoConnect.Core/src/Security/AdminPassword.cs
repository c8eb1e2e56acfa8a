using System.Security.Cryptography;

namespace VideoConnect.Core.Security
{
    /// <summary>
    /// Пароль администратора, открывающий настройки.
    /// </summary>
    public static class AdminPassword
    {
        private const int SaltBytes = 16;
        private const int HashBytes = 32;
        private const int Iterations = 100000;

        /// <summary>A new random salt each time, so equal passwords give different hashes.</summary>
        public static PasswordHash Create(string password)
        {
            byte[] salt = new byte[SaltBytes];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            return new PasswordHash
            {
                Salt = salt,
                Iterations = Iterations,
                Hash = Derive(password, salt, Iterations),
            };
        }

        public static bool Verify(PasswordHash stored, string password)
        {
            byte[] actual = Derive(password, stored.Salt, stored.Iterations);
            byte[] expected = stored.Hash;

            // Every byte is compared whatever the first difference, so the time taken tells
            // nothing about how much of the hash matched.
            int difference = actual.Length ^ expected.Length;
            for (int i = 0; i < actual.Length && i < expected.Length; i++)
            {
                difference |= actual[i] ^ expected[i];
            }

            return difference == 0;
        }

        private static byte[] Derive(string password, byte[] salt, int iterations)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
            {
                return pbkdf2.GetBytes(HashBytes);
            }
        }
    }
}
