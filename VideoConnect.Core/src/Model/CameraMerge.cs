using System.Collections.Generic;

namespace VideoConnect.Core.Model
{
    /// <summary>
    /// Объединяет найденные каналы устройства с камерами магазина. Без WinForms, чтобы правило
    /// лимита проверялось без формы.
    /// </summary>
    public static class CameraMerge
    {
        /// <summary>The most cameras one store may show.</summary>
        public const int MaxEnabledCameras = 36;

        /// <summary>
        /// Adds a camera for every channel 0..found-1 of the device the store does not have yet
        /// (switched off, named by its channel), then switches on the ticked channels while the
        /// store stays within the limit. Existing cameras keep their names, order and state;
        /// an unticked channel is not switched off.
        /// </summary>
        /// <returns>True when the limit refused at least one tick.</returns>
        public static bool ApplyProbe(StoreConfig store, DeviceConfig device, int found, IReadOnlyList<int> checkedChannels)
        {
            var byChannel = new Dictionary<int, CameraConfig>();
            foreach (CameraConfig camera in store.Cameras)
            {
                if (camera.DeviceId == device.Id && !byChannel.ContainsKey(camera.Channel)) byChannel.Add(camera.Channel, camera);
            }

            for (int channel = 0; channel < found; channel++)
            {
                if (byChannel.ContainsKey(channel)) continue;
                var camera = new CameraConfig
                {
                    DeviceId = device.Id,
                    Channel = channel,
                    Name = "Камера " + (channel + 1),
                    Enabled = false
                };
                store.Cameras.Add(camera);
                byChannel.Add(channel, camera);
            }

            bool limited = false;
            foreach (int channel in checkedChannels)
            {
                CameraConfig camera;
                // A ticked channel beyond the found range has no camera and is skipped.
                if (!byChannel.TryGetValue(channel, out camera) || camera.Enabled) continue;
                if (CanEnableAnother(store)) camera.Enabled = true;
                else limited = true;
            }

            return limited;
        }

        /// <summary>True while the store shows fewer cameras than the limit.</summary>
        public static bool CanEnableAnother(StoreConfig store)
        {
            // Counted as the store shows them, so an enabled camera of a missing device takes
            // no place.
            return StoreLayout.VisibleCameras(store).Count < MaxEnabledCameras;
        }
    }
}
