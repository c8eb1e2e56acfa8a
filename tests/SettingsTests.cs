/*
 * Covers the settings side of the program. It probes a device for its channels and merges them
 * into a store's cameras under the 36-camera limit. It edits a device through DeviceEditForm, and
 * it moves stores within the ungrouped or grouped part of the store list. It also exports and
 * imports settings as a password-protected ConfigPackage. MachineSecrets ties each protected text
 * to a named computer, so tests can move settings between two protectors and see that passwords
 * are protected again for the new computer. Each test builds its own settings and devices.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using VideoConnect.App.Dialogs;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Model;
using VideoConnect.Core.Security;
using VideoConnect.Core.Storage;
using VideoConnect.Core.Viewing;
using Xunit;

namespace VideoConnect.Tests
{
    public sealed class SettingsTests
    {
        /// <summary>
        /// A protector whose texts open only on the "computer" that made them; like DPAPI, the same
        /// secret gives another text each time.
        /// </summary>
        private sealed class MachineSecrets : ISecretProtector
        {
            private readonly string _machine;
            /// <summary>
            /// The counter makes each text differ, even for the same secret.
            /// </summary>
            private int _count;
            /// <summary>
            /// The prefix keeps its trailing colon, so one computer's name never matches the start
            /// of another's.
            /// </summary>
            public MachineSecrets(string machine) { _machine = machine + ":"; }
            /// <summary>
            /// Trace: the first secret protected on "pc1" becomes "pc1:1:" followed by the secret.
            /// </summary>
            public string Protect(string secret) => _machine + ++_count + ":" + secret;
            /// <summary>
            /// After the prefix, the next colon ends the counter, and everything past it is the
            /// secret; a text from another computer throws instead.
            /// </summary>
            public string Unprotect(string text) => text.StartsWith(_machine, StringComparison.Ordinal)
                ? text.Substring(text.IndexOf(':', _machine.Length) + 1)
                : throw new SecretUnavailableException("другой компьютер", null);
        }

        /// <summary>
        /// Without an argument the device has no stored password.
        /// </summary>
        private static DeviceConfig Device(string protectedPassword = null) =>
            new DeviceConfig { Id = Guid.NewGuid(), Name = "DVR", Host = "127.0.0.1", Port = 34567, User = "admin", PasswordProtected = protectedPassword };

        [Fact]
        public void FindCameras_ProbesTheDeviceAndAddsTheTickedChannels()
        {
            var fake = new FakeDevice { Channels = 4 };
            // Channel 2 answers as unavailable, so the dialog would leave it unticked.
            fake.FailingChannels.Add(2);
            var device = Device();
            var store = new StoreConfig { Devices = { device } };

            ProbeOutcome outcome = DeviceProbe.Run(fake, new DeviceEndpoint { Host = device.Host, Port = device.Port, User = "admin", Password = "pass" });
            // As SettingsForm does: the found count is the highest channel + 1, the ticks those the dialog pre-ticks.
            int found = outcome.Channels.Max(c => c.Channel) + 1;
            bool limited = CameraMerge.ApplyProbe(store, device, found, outcome.Channels.Where(c => c.Available).Select(c => c.Channel).ToList());

            Assert.True(outcome.LoggedIn);
            Assert.False(limited);
            Assert.Equal(new[] { 0, 1, 2, 3 }, store.Cameras.Select(c => c.Channel));
            // All four channels become cameras, but channel 2 is added disabled and so is not
            // shown.
            Assert.Equal(new[] { 0, 1, 3 }, StoreLayout.VisibleCameras(store).Select(v => v.Camera.Channel));
            // The probe always ends by logging out.
            Assert.Equal("logout", fake.Calls.Last());
        }

        [Fact]
        public void DeviceProbe_FailedLogin_ReportsItsStatusWithoutProbing()
        {
            var fake = new FakeDevice { LoginError = DeviceErrorKind.UserLocked };

            ProbeOutcome outcome = DeviceProbe.Run(fake, new DeviceEndpoint { Host = "h", Port = 1, User = "admin", Password = "pass" });

            Assert.False(outcome.LoggedIn);
            Assert.Empty(outcome.Channels);
            // A locked user maps to its own tile status rather than a generic failure.
            Assert.Equal(TileStatus.UserLocked, RetryPolicy.LoginFailureStatus(outcome.Error, false));
        }

        [Fact]
        public void CameraMerge_KeepsExistingCamerasAndTheLimitOf36()
        {
            var full = Device();
            var device = Device();
            var store = new StoreConfig { Devices = { full, device } };
            // 35 enabled cameras leave room for one more under the limit of 36.
            for (int c = 0; c < 35; c++) store.Cameras.Add(new CameraConfig { DeviceId = full.Id, Channel = c, Name = "A" + c, Enabled = true });
            store.Cameras.Add(new CameraConfig { DeviceId = device.Id, Channel = 1, Name = "Касса", Enabled = false });

            // Ticks are applied in the order given: channel 1, already stored but disabled, takes
            // the 36th place, so channels 0 and 2 are added disabled and limited is true.
            bool limited = CameraMerge.ApplyProbe(store, device, 3, new[] { 1, 0, 2 });
            // A second probe of the same device adds nothing twice.
            CameraMerge.ApplyProbe(store, device, 3, new int[0]);

            Assert.True(limited);
            var own = store.Cameras.Where(c => c.DeviceId == device.Id).ToList();
            // The stored camera keeps its name and place; new ones are named by channel plus one
            // and follow.
            Assert.Equal(new[] { "Касса", "Камера 1", "Камера 3" }, own.Select(c => c.Name));
            Assert.Equal(new[] { true, false, false }, own.Select(c => c.Enabled));
            Assert.False(CameraMerge.CanEnableAnother(store));

            // Disabling any camera frees a place again.
            store.Cameras[0].Enabled = false;
            Assert.True(CameraMerge.CanEnableAnother(store));
        }

        /// <summary>Fills the device dialog as a user would (null leaves a field as shown) and presses OK.</summary>
        private static DeviceConfig EditDevice(DeviceConfig device, ISecretProtector secrets, string name, string password)
        {
            using (var form = new DeviceEditForm(device, secrets))
            {
                // The text boxes in row order: name, host, user, password.
                var boxes = form.Controls.OfType<TextBox>().ToList();
                if (name != null) boxes[0].Text = name;
                // A new device has no host to keep, so one is typed.
                if (device == null) boxes[1].Text = "dvr.local";
                if (password != null) boxes[3].Text = password;
                // The form is shown before the click so that OK runs as it would for a user.
                form.Show();
                form.AcceptButton.PerformClick();
                return form.Result;
            }
        }

        [Fact]
        public void DeviceEdit_KeepsTheIdAndStoresThePasswordOnlyProtected()
        {
            var secrets = new MachineSecrets("pc1");
            var device = Device(secrets.Protect("old"));

            // A null password leaves the box as shown.
            DeviceConfig renamed = EditDevice(device, secrets, "Касса", null);
            DeviceConfig repassworded = EditDevice(device, secrets, null, "new");
            DeviceConfig added = EditDevice(null, secrets, "Новый", "p");

            Assert.Equal(new[] { device.Id, device.Id }, new[] { renamed.Id, repassworded.Id });
            // An untouched password keeps its stored text, so opening and confirming is no change.
            Assert.Equal(device.PasswordProtected, renamed.PasswordProtected);
            Assert.Equal(new[] { "new", "p" }, new[] { repassworded, added }.Select(d => secrets.Unprotect(d.PasswordProtected)));
            Assert.NotEqual(Guid.Empty, added.Id);
            // Port and user that were not typed come out as 34567 and admin.
            Assert.Equal(("Новый", "dvr.local", 34567, "admin"), (added.Name, added.Host, added.Port, added.User));
        }

        [Fact]
        public void StoreMoves_StayWithinTheirPart()
        {
            var group = new StoreGroup { Id = Guid.NewGuid(), Name = "Юг" };
            var u1 = new StoreConfig { Name = "U1" };
            var g1 = new StoreConfig { Name = "G1", GroupId = group.Id };
            var u2 = new StoreConfig { Name = "U2" };
            var g2 = new StoreConfig { Name = "G2", GroupId = group.Id };
            var settings = new AppSettings { Stores = { u1, g1, u2, g2 }, Groups = { group } };
            // The store names in displayed order, ungrouped stores before grouped ones.
            Func<string> shown = () => string.Join(",", StoreListLayout.Ordered(settings).Select(s => s.Name));

            // U2 is last of the ungrouped part, U1 and U2, so it cannot move down into the group.
            Assert.False(StoreGroupEditing.CanMoveWithinPart(settings, u2, 1));
            // G1 is first of the grouped part, so it cannot move up out of it.
            Assert.False(StoreGroupEditing.MoveWithinPart(settings, g1, -1));
            Assert.True(StoreGroupEditing.MoveWithinPart(settings, g2, -1));
            Assert.Equal("U1,U2,G2,G1", shown());
            Assert.False(StoreGroupEditing.CanMoveWithinPart(settings, g2, -1));

            // Joining the group puts U1 at the group's end, after G1.
            StoreGroupEditing.SetGroup(settings, u1, group.Id);
            Assert.Equal("U2,G2,G1,U1", shown());
        }

        [Fact]
        public void ConfigPackage_ExportThenImport_GivesTheSameStoresAndPasswords()
        {
            var here = new MachineSecrets("pc1");
            var there = new MachineSecrets("pc2");
            var group = new StoreGroup { Id = Guid.NewGuid(), Name = "Север" };
            var withPassword = Device(here.Protect("s3cret-пароль"));
            var store = new StoreConfig { Id = Guid.NewGuid(), Name = "Магазин", GroupId = group.Id, Devices = { withPassword, Device() } };
            store.Cameras.Add(new CameraConfig { DeviceId = withPassword.Id, Channel = 2, Name = "Вход", Enabled = true });
            var settings = new AppSettings { Stores = { store, new StoreConfig { Name = "Пустой" } }, Groups = { group }, AdminPassword = AdminPassword.Create("1234") };

            // The package is sealed with a file password, separate from either computer's
            // protector.
            byte[] file = ConfigPackage.Export(settings, here, "файл-пароль");
            // Importing on the other computer protects each password again with that computer's
            // protector.
            AppSettings imported = ConfigPackage.Import(file, "файл-пароль", there);

            // The plain password does not appear in the exported bytes.
            Assert.DoesNotContain("s3cret", Encoding.UTF8.GetString(file));
            // A device without a password stays without one.
            Assert.Equal(new[] { "s3cret-пароль", null }, imported.Stores[0].Devices.Select(d => d.PasswordProtected == null ? null : there.Unprotect(d.PasswordProtected)));
            Assert.True(AdminPassword.Verify(imported.AdminPassword, "1234"));
            // Apart from the protected passwords, the settings come back as they were.
            foreach (var d in settings.Stores.Concat(imported.Stores).SelectMany(s => s.Devices)) d.PasswordProtected = null;
            Assert.Equal(JsonConvert.SerializeObject(settings, JsonSetup.Settings), JsonConvert.SerializeObject(imported, JsonSetup.Settings));
        }

        [Fact]
        public void ConfigPackage_RefusesWrongPasswordAndForeignFiles()
        {
            var secrets = new MachineSecrets("pc1");
            var settings = new AppSettings { Stores = { new StoreConfig { Name = "М", Devices = { Device(secrets.Protect("p")) } } } };
            byte[] file = ConfigPackage.Export(settings, secrets, "верный");

            // A wrong file password fails as a cryptographic error.
            Assert.Throws<CryptographicException>(() => ConfigPackage.Import(file, "неверный", secrets));
            // Flipping one bit in the middle of the file must also fail the import with the right
            // password.
            file[file.Length / 2] ^= 1;
            Assert.Throws<CryptographicException>(() => ConfigPackage.Import(file, "верный", secrets));
            // Plain settings JSON is not a package and is refused as invalid data.
            Assert.Throws<InvalidDataException>(() => ConfigPackage.Import(Encoding.UTF8.GetBytes("{\"Stores\":[]}"), "верный", secrets));
            // A password this computer cannot open stops the export instead of being lost.
            Assert.Throws<SecretUnavailableException>(() => ConfigPackage.Export(settings, new MachineSecrets("pc2"), "верный"));
        }
    }
}
