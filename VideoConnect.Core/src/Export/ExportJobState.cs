using System;

namespace VideoConnect.Core.Export
{
    /// <summary>Этап выгрузки. Done, Failed и Cancelled — конечные.</summary>
    public enum ExportStage
    {
        Queued,
        Connecting,
        Downloading,
        Building,
        Done,
        Failed,
        Cancelled,
    }

    /// <summary>Снимок состояния выгрузки, который очередь отдаёт подписчикам.</summary>
    public sealed class ExportJobState
    {
        public ExportJobState(int jobId, ExportRequest request, ExportStage stage, int percent,
            TimeSpan? remaining, string filePath, string error, int pending)
        {
            JobId = jobId;
            Request = request;
            Stage = stage;
            Percent = percent;
            Remaining = remaining;
            FilePath = filePath;
            Error = error;
            Pending = pending;
        }

        public int JobId { get; }

        public ExportRequest Request { get; }

        public ExportStage Stage { get; }

        /// <summary>Download progress 0..100.</summary>
        public int Percent { get; }

        /// <summary>Estimated time left for the download, or null when unknown.</summary>
        public TimeSpan? Remaining { get; }

        /// <summary>The finished file; set only for Done.</summary>
        public string FilePath { get; }

        /// <summary>The reason shown to the user; set only for Failed.</summary>
        public string Error { get; }

        /// <summary>Jobs waiting in the queue behind this one.</summary>
        public int Pending { get; }
    }
}
