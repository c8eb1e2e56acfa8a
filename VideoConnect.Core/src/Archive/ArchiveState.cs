using System;
using System.Collections.Generic;
using VideoConnect.Core.Devices;

namespace VideoConnect.Core.Archive
{
    /// <summary>Снимок состояния проигрывателя архива.</summary>
    public sealed class ArchiveState
    {
        /// <summary>Показанные сутки (полночь).</summary>
        public DateTime Day { get; internal set; }

        /// <summary>Момент, к которому перешли последним (открытие, перемотка).</summary>
        public DateTime Target { get; internal set; }

        /// <summary>Воспроизводимый момент; null, пока воспроизведение не открылось.</summary>
        public DateTime? Position { get; internal set; }

        public bool Paused { get; internal set; }

        public PlaybackSpeed Speed { get; internal set; }

        public MapStatus Map { get; internal set; }

        /// <summary>Минуты суток по окнам; null у окна, чья карта неизвестна.</summary>
        public IReadOnlyList<RecordKind[]> TileMinutes { get; internal set; }

        /// <summary>Известна ли карта записей окна.</summary>
        public IReadOnlyList<bool> TileMapKnown { get; internal set; }
    }
}
