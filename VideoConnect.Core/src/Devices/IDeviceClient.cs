using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VideoConnect.Core.Archive;

namespace VideoConnect.Core.Devices
{
    /// <summary>Соединение с одним видеорегистратором.</summary>
    public interface IDeviceClient : IDisposable
    {
        /// <summary>Raised at most once per login when the device stops answering.</summary>
        event EventHandler<DeviceDisconnectedEventArgs> Disconnected;

        Task<DeviceResult> LoginAsync(DeviceEndpoint endpoint, CancellationToken ct);

        Task LogoutAsync();

        Task<IReadOnlyList<ChannelProbe>> ProbeChannelsAsync(CancellationToken ct);

        Task<LiveOpenResult> OpenLiveAsync(int channel, StreamKind kind, IntPtr hwnd, CancellationToken ct);

        /// <summary>Days of the month that hold records on any channel.</summary>
        Task<RecordDaysResult> GetRecordDaysAsync(int year, int month, CancellationToken ct);

        Task<DayRecordsResult> GetDayRecordsAsync(DateTime day, CancellationToken ct);

        Task<PlaybackOpenResult> OpenPlaybackAsync(int channel, DateTime from, DateTime to, IntPtr hwnd, CancellationToken ct);

        Task<DownloadOpenResult> StartDownloadAsync(int channel, DateTime from, DateTime to, IDownloadSink sink, CancellationToken ct);
    }

    /// <summary>Создаёт клиентов устройств.</summary>
    public interface IDeviceClientFactory
    {
        IDeviceClient Create();
    }

    /// <summary>Открытый живой поток канала; Dispose его останавливает.</summary>
    public interface ILiveStream : IDisposable
    {
        int Channel { get; }

        StreamKind Kind { get; }
    }

    /// <summary>Воспроизведение архива канала; Dispose его останавливает.</summary>
    public interface IPlayback : IDisposable
    {
        /// <summary>Pauses or resumes; false when the device refused.</summary>
        bool SetPaused(bool paused);

        /// <summary>False when the device refused the speed.</summary>
        bool SetSpeed(PlaybackSpeed speed);
    }

    /// <summary>Идущее скачивание записи; Dispose его прерывает.</summary>
    public interface IRecordDownload : IDisposable
    {
        /// <summary>True once the device has reported the end of the download.</summary>
        bool EndReported { get; }

        /// <summary>Percent done 0..100, or a negative value when the link is gone.</summary>
        Task<int> GetProgressAsync();
    }

    /// <summary>Принимает данные скачивания; вызывается из потоков SDK.</summary>
    public interface IDownloadSink
    {
        void OnData(byte[] buffer, int count);

        /// <summary>The device reported the end of the download.</summary>
        void OnEnd();
    }

    public enum DeviceErrorKind
    {
        None,
        Unknown,
        WrongCredentials,
        UserLocked,
        LimitReached,
        Unreachable,
        Timeout,
        SessionLost,
        NoRecords,
    }

    /// <summary>Вид записи в минуте суток.</summary>
    public enum RecordKind : byte
    {
        None,
        Regular,
        Motion,
        Alarm,
    }

    /// <summary>Основной или дополнительный поток; значение идёт в SDK как есть.</summary>
    public enum StreamKind
    {
        Main = 0,
        Sub = 1,
    }
}
