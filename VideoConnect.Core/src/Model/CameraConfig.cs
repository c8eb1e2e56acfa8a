using System;

namespace VideoConnect.Core.Model
{
    /// <summary>Камера магазина: канал одного из его устройств.</summary>
    public sealed class CameraConfig
    {
        public Guid DeviceId { get; set; }

        /// <summary>Zero-based; the user sees channel + 1.</summary>
        public int Channel { get; set; }

        public string Name { get; set; }

        /// <summary>Only enabled cameras are shown in the store.</summary>
        public bool Enabled { get; set; }
    }
}
