using System;

namespace VideoConnect.Core.Model
{
    /// <summary>Видеорегистратор магазина и вход на него.</summary>
    public sealed class DeviceConfig
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Host { get; set; }

        public int Port { get; set; }

        public string User { get; set; }

        /// <summary>
        /// The password as the secret protector returned it; null means the device logs in with
        /// an empty password.
        /// </summary>
        public string PasswordProtected { get; set; }
    }
}
