using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using VideoConnect.Core.Model;
using VideoConnect.Core.Security;

namespace VideoConnect.Core.Storage
{
    /// <summary>
    /// Файл настроек .vcfg для переноса на другой компьютер: все настройки вместе с паролями
    /// устройств, зашифрованные паролем файла.
    /// </summary>
    /// <remarks>
    /// Layout: "VCFG", a version byte, a 16-byte salt, a 16-byte IV, the AES-256-CBC ciphertext of
    /// the UTF-8 JSON content, and an HMAC-SHA256 over everything before it. Both keys come from
    /// the file password through PBKDF2-SHA256 with the salt. The device passwords travel in plain
    /// form inside the ciphertext, because the protected form only opens on the computer and user
    /// that made it.
    /// </remarks>
    public static class ConfigPackage
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("VCFG");
        private const byte Version = 1;
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int MacSize = 32;
        private const int KeySize = 32;
        private const int Iterations = 100000;
        private const int HeaderSize = 4 + 1 + SaltSize + IvSize;

        /// <summary>What the ciphertext holds.</summary>
        private sealed class Content
        {
            /// <summary>The settings with every PasswordProtected cleared.</summary>
            public AppSettings Settings { get; set; }

            /// <summary>Passwords[s][d]: the plain password of device d of store s; null for none.</summary>
            public List<List<string>> Passwords { get; set; }
        }

        /// <summary>
        /// Packs the settings. Throws SecretUnavailableException when a device password cannot be
        /// decrypted on this computer; nothing is produced then.
        /// </summary>
        public static byte[] Export(AppSettings settings, ISecretProtector secrets, string filePassword)
        {
            // A JSON round trip gives a copy whose protected passwords can be cleared without
            // touching the settings being edited.
            var copy = JsonConvert.DeserializeObject<AppSettings>(
                JsonConvert.SerializeObject(settings, JsonSetup.Settings), JsonSetup.Settings);
            var passwords = new List<List<string>>();
            foreach (StoreConfig store in copy.Stores)
            {
                var storePasswords = new List<string>();
                foreach (DeviceConfig device in store.Devices)
                {
                    storePasswords.Add(device.PasswordProtected == null ? null : secrets.Unprotect(device.PasswordProtected));
                    device.PasswordProtected = null;
                }
                passwords.Add(storePasswords);
            }

            byte[] plain = Encoding.UTF8.GetBytes(
                JsonConvert.SerializeObject(new Content { Settings = copy, Passwords = passwords }, JsonSetup.Settings));

            byte[] salt = RandomBytes(SaltSize);
            byte[] iv = RandomBytes(IvSize);
            byte[] aesKey, macKey;
            DeriveKeys(filePassword, salt, out aesKey, out macKey);

            using (var output = new MemoryStream())
            {
                output.Write(Magic, 0, Magic.Length);
                output.WriteByte(Version);
                output.Write(salt, 0, salt.Length);
                output.Write(iv, 0, iv.Length);
                using (Aes aes = CreateAes(aesKey, iv))
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    output.Write(cipher, 0, cipher.Length);
                }

                byte[] mac = ComputeMac(macKey, output.GetBuffer(), (int)output.Length);
                output.Write(mac, 0, mac.Length);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Unpacks a file made by Export and protects its device passwords for this computer.
        /// Throws InvalidDataException for a file that is not a settings file, and
        /// CryptographicException when the file password is wrong (or the file was altered).
        /// </summary>
        public static AppSettings Import(byte[] data, string filePassword, ISecretProtector secrets)
        {
            if (data.Length < HeaderSize + MacSize || !StartsWithMagic(data) || data[Magic.Length] != Version)
                throw new InvalidDataException("Файл не является файлом настроек VideoConnect");

            byte[] salt = new byte[SaltSize];
            byte[] iv = new byte[IvSize];
            Buffer.BlockCopy(data, Magic.Length + 1, salt, 0, SaltSize);
            Buffer.BlockCopy(data, Magic.Length + 1 + SaltSize, iv, 0, IvSize);
            byte[] aesKey, macKey;
            DeriveKeys(filePassword, salt, out aesKey, out macKey);

            int macOffset = data.Length - MacSize;
            byte[] expected = ComputeMac(macKey, data, macOffset);
            // Every byte is compared, so the time taken says nothing about where they differ.
            int difference = 0;
            for (int i = 0; i < MacSize; i++) difference |= expected[i] ^ data[macOffset + i];
            if (difference != 0) throw new CryptographicException("Неверный пароль файла настроек");

            byte[] plain;
            using (Aes aes = CreateAes(aesKey, iv))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                plain = decryptor.TransformFinalBlock(data, HeaderSize, macOffset - HeaderSize);
            }

            // The MAC has passed, so the content is the one Export wrote, with a password slot
            // for every device.
            Content content = JsonConvert.DeserializeObject<Content>(Encoding.UTF8.GetString(plain), JsonSetup.Settings);
            AppSettings settings = content.Settings;
            for (int s = 0; s < settings.Stores.Count; s++)
            {
                List<DeviceConfig> devices = settings.Stores[s].Devices;
                for (int d = 0; d < devices.Count; d++)
                {
                    string password = content.Passwords[s][d];
                    devices[d].PasswordProtected = password == null ? null : secrets.Protect(password);
                }
            }

            return settings;
        }

        private static bool StartsWithMagic(byte[] data)
        {
            for (int i = 0; i < Magic.Length; i++)
            {
                if (data[i] != Magic[i]) return false;
            }

            return true;
        }

        private static void DeriveKeys(string filePassword, byte[] salt, out byte[] aesKey, out byte[] macKey)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(filePassword, salt, Iterations, HashAlgorithmName.SHA256))
            {
                aesKey = pbkdf2.GetBytes(KeySize);
                macKey = pbkdf2.GetBytes(KeySize);
            }
        }

        private static Aes CreateAes(byte[] key, byte[] iv)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = iv;
            return aes;
        }

        private static byte[] ComputeMac(byte[] key, byte[] data, int count)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data, 0, count);
            }
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return bytes;
        }
    }
}
