using System;

namespace VideoConnect.Core.Archive
{
    /// <summary>Запомненная камера архива: устройство и канал.</summary>
    public sealed class ArchiveCameraKey
    {
        public Guid DeviceId { get; set; }

        public int Channel { get; set; }
    }
}
