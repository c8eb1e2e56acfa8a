using System;
using VideoConnect.App.Views.Archive;
using VideoConnect.Core.Viewing;

namespace VideoConnect.App.Views
{
    /// <summary>
    /// Приёмник состояний живого просмотра: переносит вызовы переключателя
    /// магазинов в поток окна и отбрасывает состояния устаревшего вида.
    /// Состояние развёрнутой камеры показывается на её области, остальные — на
    /// окнах сетки.
    /// </summary>
    public sealed class UiTileSink : ITileSink
    {
        private readonly CameraGridView _grid;
        private readonly Func<int> _expandedIndex;
        /// <summary>Marshals onto the grid's thread and drops stale generations and tiles.</summary>
        private readonly ArchiveTileSink _posting;
        private bool _playingShown;

        /// <param name="grid">Сетка, в потоке которой показываются состояния.</param>
        /// <param name="currentGeneration">Номер вида, показанного сейчас.</param>
        /// <param name="expandedIndex">Номер развёрнутого окна вида или -1.</param>
        public UiTileSink(CameraGridView grid, Func<int> currentGeneration, Func<int> expandedIndex)
        {
            _grid = grid ?? throw new ArgumentNullException(nameof(grid));
            _expandedIndex = expandedIndex ?? throw new ArgumentNullException(nameof(expandedIndex));
            _posting = new ArchiveTileSink(grid, currentGeneration, () => grid.TileCount, Show);
        }

        /// <summary>Окно впервые показывает видео; поднимается один раз, в потоке окна.</summary>
        public event Action PlayingShown;

        public void SetStatus(int generation, int tileIndex, TileStatus status)
        {
            _posting.SetStatus(generation, tileIndex, status);
        }

        /// <summary>Runs on the grid's thread, for the current generation only.</summary>
        private void Show(int tileIndex, TileStatus status)
        {
            // The view's expanded camera draws into the expanded surface, not into its tile.
            if (tileIndex == _expandedIndex())
            {
                _grid.SetExpandedStatus(status);
            }
            else
            {
                _grid.SetStatus(tileIndex, status);
            }

            if (status == TileStatus.Playing && !_playingShown)
            {
                _playingShown = true;
                PlayingShown?.Invoke();
            }
        }
    }
}
