using System;

namespace VideoConnect.Core.Archive
{
    /// <summary>Текущее время, подменяемое в тестах.</summary>
    public interface IClock
    {
        DateTime Now { get; }
    }

    /// <summary>Часы компьютера.</summary>
    public sealed class SystemClock : IClock
    {
        public DateTime Now => DateTime.Now;
    }
}
