using System;
using System.Windows.Forms;
using VideoConnect.Core.Viewing;

namespace VideoConnect.App.Views.Archive;

// Передаёт статусы плиток в поток формы и отбрасывает устаревшие:
// статус показывают, только если поколение сетки не сменилось и плитка ещё есть.
public sealed class ArchiveTileSink : ITileSink
{
    private readonly Control _owner;
    // текущее поколение сетки
    private readonly Func<int> _currentGeneration;
    // текущее число плиток
    private readonly Func<int> _tileCount;
    // показ статуса плитки
    private readonly Action<int, TileStatus> _show;

    public ArchiveTileSink(Control owner, Func<int> currentGeneration,
                           Func<int> tileCount, Action<int, TileStatus> show)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _currentGeneration = currentGeneration ?? throw new ArgumentNullException(nameof(currentGeneration));
        _tileCount = tileCount ?? throw new ArgumentNullException(nameof(tileCount));
        _show = show ?? throw new ArgumentNullException(nameof(show));
    }

    public void SetStatus(int generation, int tileIndex, TileStatus status)
    {
        // BeginInvoke needs a window handle; before the handle exists or after disposal the status
        // is dropped.
        if (_owner.IsDisposed || !_owner.IsHandleCreated)
        {
            return;
        }

        try
        {
            // Posting does not block the calling thread; the staleness checks run later on the
            // form's thread.
            _owner.BeginInvoke(new Action(() => Show(generation, tileIndex, status)));
        }
        catch (InvalidOperationException)
        {
            // форма закрылась между проверкой и постановкой — статус некуда показать
        }
    }

    private void Show(int generation, int tileIndex, TileStatus status)
    {
        // The grid may have been rebuilt while the call was queued, so the generation is checked
        // again here.
        if (_owner.IsDisposed || generation != _currentGeneration())
        {
            return;
        }

        // The number of tiles may have shrunk in the meantime.
        if (tileIndex < 0 || tileIndex >= _tileCount())
        {
            return;
        }

        _show(tileIndex, status);
    }
}
