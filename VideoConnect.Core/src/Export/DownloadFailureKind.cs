namespace VideoConnect.Core.Export
{
    /// <summary>Почему не удалось скачивание.</summary>
    public enum DownloadFailureKind
    {
        /// <summary>The link dropped or no data came for too long.</summary>
        ConnectionLost,

        /// <summary>The download took longer than its limit.</summary>
        TooSlow,

        /// <summary>The device has no records in the span.</summary>
        NoRecords,

        /// <summary>The device refused the download; the SDK code tells why.</summary>
        Rejected,

        /// <summary>Writing the downloaded data failed.</summary>
        Sink,
    }
}
