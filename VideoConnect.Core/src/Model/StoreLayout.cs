using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace VideoConnect.Core.Model
{
    /// <summary>
    /// Which cameras a store shows, and in which order.
    /// </summary>
    public static class StoreLayout
    {
        /// <summary>
        /// The store's enabled cameras with their devices, in the order of
        /// <see cref="StoreConfig.Cameras"/>. A camera whose device is not among the store's
        /// devices is left out.
        /// </summary>
        public static IReadOnlyList<VisibleCamera> VisibleCameras(StoreConfig store)
        {
            var visible = new List<VisibleCamera>();
            foreach (var camera in store.Cameras)
            {
                if (!camera.Enabled)
                {
                    continue;
                }

                // With duplicate device ids the first device wins.
                var device = store.Devices.FirstOrDefault(d => d.Id == camera.DeviceId);
                if (device != null)
                {
                    visible.Add(new VisibleCamera { Camera = camera, Device = device });
                }
            }

            return visible;
        }

        /// <summary>
        /// Everything the live show of the store depends on: the visible cameras in order, their
        /// names and channels, and each one's device address and login. Two equal signatures
        /// mean the running show can be kept.
        /// </summary>
        public static string ShowSignature(StoreConfig store)
        {
            var parts = VisibleCameras(store).Select(v => new object[]
            {
                v.Device.Id, v.Device.Host, v.Device.Port, v.Device.User, v.Device.PasswordProtected,
                v.Camera.Channel, v.Camera.Name,
            });
            return JsonConvert.SerializeObject(parts);
        }
    }
}
