using System;

namespace VideoConnect.Core.Security
{
    /// <summary>
    /// Пароль не расшифровывается: настройки с другого компьютера или пользователя, либо
    /// испорчены.
    /// </summary>
    public sealed class SecretUnavailableException : Exception
    {
        public SecretUnavailableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
