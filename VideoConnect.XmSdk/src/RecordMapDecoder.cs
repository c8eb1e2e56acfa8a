using VideoConnect.Core.Archive;
using VideoConnect.Core.Devices;

namespace VideoConnect.XmSdk
{
    /// <summary>
    /// Разбирает карту записей канала за сутки: 720 байт, по полбайта на минуту.
    /// </summary>
    internal static class RecordMapDecoder
    {
        /// <summary>
        /// Nibble bit of an alarm record.
        /// </summary>
        private const int AlarmBit = 0x2;

        /// <summary>
        /// Nibble bit of a motion record.
        /// </summary>
        private const int MotionBit = 0x4;

        /// <summary>
        /// Byte i holds minute 2i in its low nibble and minute 2i+1 in its high nibble. A minute
        /// with several bits shows the strongest kind: alarm over motion over regular; any other
        /// non-zero nibble counts as regular.
        /// </summary>
        internal static RecordKind[] Decode(byte[] map24h)
        {
            var minutes = new RecordKind[DayRecords.MinutesPerDay];
            for (int i = 0; i < DayRecords.MinutesPerDay / 2; i++)
            {
                minutes[2 * i] = Kind(map24h[i] & 0x0F);
                minutes[2 * i + 1] = Kind(map24h[i] >> 4);
            }
            return minutes;
        }

        private static RecordKind Kind(int nibble)
        {
            if ((nibble & AlarmBit) != 0) return RecordKind.Alarm;
            if ((nibble & MotionBit) != 0) return RecordKind.Motion;
            return nibble != 0 ? RecordKind.Regular : RecordKind.None;
        }
    }
}
