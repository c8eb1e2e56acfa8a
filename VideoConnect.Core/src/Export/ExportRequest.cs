using System;
using VideoConnect.Core.Model;

namespace VideoConnect.Core.Export
{
    /// <summary>Заказ одной выгрузки: камера, интервал записи и папка для файла.</summary>
    public sealed class ExportRequest
    {
        public string StoreName { get; set; }

        public string CameraName { get; set; }

        /// <summary>The camera together with the device it is recorded on.</summary>
        public VisibleCamera Camera { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public string Folder { get; set; }

        /// <summary>
        /// A copy of the request's own fields; the camera is shared, since the queue reads its
        /// device fields once when the job is created.
        /// </summary>
        public ExportRequest Copy()
        {
            return (ExportRequest)MemberwiseClone();
        }
    }
}
