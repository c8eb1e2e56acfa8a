using System;
using System.Threading;
using System.Threading.Tasks;

namespace VideoConnect.Core.Viewing
{
    /// <summary>Получает состояния окон; вызывается из фоновых потоков.</summary>
    public interface ITileSink
    {
        void SetStatus(int generation, int tileIndex, TileStatus status);
    }

    /// <summary>Состояние окна камеры; надпись даёт TileStatusText.</summary>
    public enum TileStatus
    {
        Connecting,
        Playing,
        Reconnecting,
        NoConnection,
        WrongCredentials,
        UserLocked,
        CameraNotResponding,
        LimitReached,
        Seeking,
        NoRecord,
        RecordEnded,
    }

    /// <summary>Ожидание, подменяемое в тестах.</summary>
    public interface IDelay
    {
        Task Delay(TimeSpan duration, CancellationToken ct);
    }

    /// <summary>Состояние входа на устройство в показе магазина.</summary>
    public enum DeviceState
    {
        LoggingIn,
        Connected,
        Stopped,
    }
}
