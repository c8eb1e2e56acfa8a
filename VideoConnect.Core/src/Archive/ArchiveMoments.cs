using System;

namespace VideoConnect.Core.Archive
{
    /// <summary>Моменты архива: конец суток и отступы от текущего времени при входе в архив.</summary>
    public static class ArchiveMoments
    {
        /// <summary>Архив магазина открывается на час раньше текущего времени.</summary>
        public static readonly TimeSpan EntryOffset = TimeSpan.FromHours(1);

        /// <summary>Быстрый повтор одной камеры открывается на минуту раньше текущего времени.</summary>
        public static readonly TimeSpan QuickReplayOffset = TimeSpan.FromMinutes(1);

        /// <summary>Последняя секунда суток: для 05.03 это 05.03 23:59:59.</summary>
        public static DateTime DayEnd(DateTime day)
        {
            return day.Date.AddDays(1).AddSeconds(-1);
        }
    }
}
