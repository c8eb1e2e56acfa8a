using System;
using System.Collections.Generic;
using System.Linq;
using VideoConnect.Core.Model;

namespace VideoConnect.Core.Archive
{
    /// <summary>Выбор камер архива магазина: от одной до четырёх из видимых.</summary>
    public static class ArchiveSelection
    {
        /// <summary>Больше камер сетка архива не показывает.</summary>
        public const int MaxCameras = 4;

        /// <summary>
        /// Запомненные камеры, которые ещё видны, в порядке видимых, не больше четырёх; если таких
        /// нет — первые четыре видимые.
        /// </summary>
        public static IReadOnlyList<VisibleCamera> Resolve(
            IReadOnlyList<VisibleCamera> visible, IReadOnlyList<ArchiveCameraKey> saved)
        {
            if (visible == null) throw new ArgumentNullException(nameof(visible));

            // Order follows visible, as the camera picker shows it. A saved camera that was
            // removed or hidden since is skipped; saved may be null when nothing was remembered.
            List<VisibleCamera> chosen = visible
                .Where(camera => saved != null && saved.Any(key => key != null && Matches(key, camera)))
                .Take(MaxCameras)
                .ToList();

            return chosen.Count > 0 ? chosen : visible.Take(MaxCameras).ToList();
        }

        /// <summary>Ключ камеры для запоминания выбора.</summary>
        public static ArchiveCameraKey KeyOf(VisibleCamera camera)
        {
            if (camera == null) throw new ArgumentNullException(nameof(camera));

            return new ArchiveCameraKey { DeviceId = camera.Camera.DeviceId, Channel = camera.Camera.Channel };
        }

        private static bool Matches(ArchiveCameraKey key, VisibleCamera camera)
        {
            return key.DeviceId == camera.Camera.DeviceId && key.Channel == camera.Camera.Channel;
        }
    }
}
