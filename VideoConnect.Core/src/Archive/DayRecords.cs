using System;
using System.Collections.Generic;
using VideoConnect.Core.Devices;

namespace VideoConnect.Core.Archive
{
    /// <summary>Карта записей устройства за сутки: вид записи в каждой минуте по каналам.</summary>
    public sealed class DayRecords
    {
        /// <summary>Минут в сутках: длина карты канала.</summary>
        public const int MinutesPerDay = 24 * 60;

        private readonly Dictionary<int, RecordKind[]> _channels;

        public DayRecords(DateTime day, Dictionary<int, RecordKind[]> channels)
        {
            _channels = channels ?? throw new ArgumentNullException(nameof(channels));
        }

        /// <summary>Сутки без записей ни на одном канале.</summary>
        public static DayRecords Empty(DateTime day)
        {
            return new DayRecords(day, new Dictionary<int, RecordKind[]>());
        }

        /// <summary>
        /// Минуты канала; канал, которого нет в карте, записей за сутки не имеет.
        /// </summary>
        public RecordKind[] Minutes(int channel)
        {
            // A channel the device did not list is a known answer of "no records", so it gets a
            // day of None rather than null; null is kept for maps that failed to load.
            return _channels.TryGetValue(channel, out RecordKind[] minutes)
                ? minutes
                : new RecordKind[MinutesPerDay];
        }
    }
}
