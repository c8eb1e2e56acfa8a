using System;
using System.Collections.Generic;

namespace VideoConnect.Core.Model
{
    /// <summary>Магазин: его устройства и камеры.</summary>
    public sealed class StoreConfig
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        /// <summary>Null, or an id that names no group, means the store is ungrouped.</summary>
        public Guid? GroupId { get; set; }

        public List<DeviceConfig> Devices { get; set; } = new List<DeviceConfig>();

        /// <summary>The order of this list is the order of the tiles.</summary>
        public List<CameraConfig> Cameras { get; set; } = new List<CameraConfig>();

        /// <summary>Removes the device together with its cameras.</summary>
        public void RemoveDevice(Guid deviceId)
        {
            Devices.RemoveAll(d => d.Id == deviceId);
            Cameras.RemoveAll(c => c.DeviceId == deviceId);
        }
    }
}
