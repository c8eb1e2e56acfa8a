using System;
using System.Collections.Generic;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Model;

namespace VideoConnect.Core.Export
{
    /// <summary>Что архив предлагает выгрузить: камеры магазина и момент на шкале.</summary>
    public sealed class ExportContext
    {
        public string StoreName { get; set; }

        /// <summary>The camera offered first, as an index into Cameras.</summary>
        public int DefaultIndex { get; set; }

        public IReadOnlyList<ExportCamera> Cameras { get; set; }

        /// <summary>The archive position; its date is the day of the export.</summary>
        public DateTime Moment { get; set; }
    }

    /// <summary>Камера в окне выгрузки.</summary>
    public sealed class ExportCamera
    {
        public VisibleCamera Camera { get; set; }

        public string Name { get; set; }

        /// <summary>The day's record map by minute, or null when it is not known.</summary>
        public RecordKind[] Minutes { get; set; }
    }
}
