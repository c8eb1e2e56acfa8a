using System;
using System.Collections.Generic;
using VideoConnect.Core.Archive;

namespace VideoConnect.Core.Devices
{
    /// <summary>Устройство: адрес и порт, логин и пароль.</summary>
    public sealed class DeviceEndpoint
    {
        public string Host { get; set; }

        public int Port { get; set; }

        public string User { get; set; }

        public string Password { get; set; }
    }

    /// <summary>Простой результат: успех либо классифицированная причина и код SDK.</summary>
    public sealed class DeviceResult
    {
        public bool Success { get; set; }

        public DeviceErrorKind Error { get; set; }

        /// <summary>
        /// The SDK code is kept next to the classified kind, so the log can show the device's own
        /// reason.
        /// </summary>
        public int SdkCode { get; set; }
    }

    /// <summary>Результат открытия живого потока.</summary>
    public sealed class LiveOpenResult
    {
        public bool Success { get; set; }

        public ILiveStream Stream { get; set; }

        public DeviceErrorKind Error { get; set; }

        public int SdkCode { get; set; }
    }

    /// <summary>Дни месяца, в которых есть записи.</summary>
    public sealed class RecordDaysResult
    {
        public bool Success { get; set; }

        /// <summary>
        /// The days of the month (1..31) that have records on any channel.
        /// </summary>
        public IReadOnlyCollection<int> Days { get; set; }

        public DeviceErrorKind Error { get; set; }

        public int SdkCode { get; set; }
    }

    public sealed class DayRecordsResult
    {
        public bool Success { get; set; }

        public DayRecords Records { get; set; }

        public DeviceErrorKind Error { get; set; }

        public int SdkCode { get; set; }
    }

    /// <summary>Открытый процесс воспроизведения записи.</summary>
    public sealed class PlaybackOpenResult
    {
        public bool Success { get; set; }

        public IPlayback Playback { get; set; }

        public DeviceErrorKind Error { get; set; }

        public int SdkCode { get; set; }
    }

    /// <summary>Скачивание записи в файл.</summary>
    public sealed class DownloadOpenResult
    {
        public bool Success { get; set; }

        public IRecordDownload Download { get; set; }

        public DeviceErrorKind Error { get; set; }

        public int SdkCode { get; set; }
    }

    /// <summary>Доступность канала на устройстве.</summary>
    public sealed class ChannelProbe
    {
        public int Channel { get; set; }

        /// <summary>
        /// Each probe reports one channel. The SDK code explains why a channel is unavailable.
        /// </summary>
        public bool Available { get; set; }

        public int SdkCode { get; set; }
    }

    /// <summary>Устройство перестало отвечать.</summary>
    public sealed class DeviceDisconnectedEventArgs : EventArgs
    {
    }
}
