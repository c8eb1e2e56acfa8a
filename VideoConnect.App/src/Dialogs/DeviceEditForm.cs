using System;
using System.Windows.Forms;
using VideoConnect.Core.Model;
using VideoConnect.Core.Security;

namespace VideoConnect.App.Dialogs
{
    /// <summary>
    /// Добавление или изменение устройства магазина: название, адрес, порт, пользователь и пароль.
    /// Пароль сохраняется только зашифрованным (<see cref="ISecretProtector"/>).
    /// </summary>
    internal sealed class DeviceEditForm : InputForm
    {
        private const int DefaultPort = 34567;
        private const string DefaultUser = "admin";

        private readonly DeviceConfig _device;
        private readonly ISecretProtector _secrets;
        private readonly TextBox _name;
        private readonly TextBox _host;
        private readonly NumericUpDown _port;
        private readonly TextBox _user;
        private readonly TextBox _password;
        private bool _passwordEdited;

        /// <param name="device">The device to edit, or null to add a new one. It is not changed.</param>
        public DeviceEditForm(DeviceConfig device, ISecretProtector secrets)
            : base(device == null ? "Новое устройство" : "Изменить устройство")
        {
            _device = device;
            _secrets = secrets;

            _name = AddRow("Название:", new TextBox { Text = device == null ? string.Empty : device.Name });
            _host = AddRow("Адрес:", new TextBox { Text = device == null ? string.Empty : device.Host });
            _port = AddRow("Порт:", new NumericUpDown
            {
                Minimum = 1,
                Maximum = 65535,
                Value = device == null || device.Port < 1 || device.Port > 65535 ? DefaultPort : device.Port
            });
            _user = AddRow("Пользователь:", new TextBox { Text = device == null ? DefaultUser : device.User });
            _password = AddRow("Пароль:", new TextBox { UseSystemPasswordChar = true, Text = StoredPassword() });
            // Subscribed after the initial text, so only the user's typing counts as an edit.
            _password.TextChanged += delegate { _passwordEdited = true; };
        }

        /// <summary>The edited device; set only when OK passes the checks.</summary>
        public DeviceConfig Result { get; private set; }

        /// <summary>
        /// The stored password to show masked; empty when there is none or it cannot be decrypted
        /// here, so the user types it again.
        /// </summary>
        private string StoredPassword()
        {
            if (_device == null || _device.PasswordProtected == null) return string.Empty;
            try
            {
                return _secrets.Unprotect(_device.PasswordProtected);
            }
            catch (SecretUnavailableException)
            {
                return string.Empty;
            }
        }

        protected override bool Accept()
        {
            string name = _name.Text.Trim();
            string host = _host.Text.Trim();
            if (name.Length == 0) return Refuse(_name, "Введите название устройства");
            if (host.Length == 0) return Refuse(_host, "Введите адрес устройства");

            // An untouched password keeps the stored text as it is: protecting it again would give
            // a different text for the same password and look like a change.
            string passwordProtected = _device != null && !_passwordEdited
                ? _device.PasswordProtected
                : _password.Text.Length == 0 ? null : _secrets.Protect(_password.Text);

            Result = new DeviceConfig
            {
                Id = _device == null ? Guid.NewGuid() : _device.Id,
                Name = name,
                Host = host,
                Port = (int)_port.Value,
                User = _user.Text.Trim(),
                PasswordProtected = passwordProtected
            };
            return true;
        }
    }
}
