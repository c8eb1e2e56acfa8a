using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VideoConnect.App.Views.Archive;
using VideoConnect.Core.Layout;
using VideoConnect.Core.Model;
using VideoConnect.Core.Viewing;

namespace VideoConnect.App.Views
{
    /// <summary>
    /// Живой просмотр магазина: сетка окон видимых камер (<see cref="GridLayout"/>)
    /// или одна развёрнутая камера на всю область.
    ///
    /// Снятые окна (прежние плитки, прежняя развёрнутая область) не уничтожаются
    /// сразу: устройство может ещё рисовать в них. Они скрываются и собираются в
    /// пачку (<see cref="SealRetired"/>), которую вызывающая сторона освобождает
    /// (<see cref="ReleaseRetired"/>), когда потоки закрыты.
    /// </summary>
    public class CameraGridView : Panel
    {
        private const int Gap = 2;

        private readonly List<CameraTile> _tiles = new List<CameraTile>();
        /// <summary>Windows retired since the last SealRetired.</summary>
        private readonly List<Control> _retiring = new List<Control>();
        private readonly Dictionary<int, List<Control>> _retired = new Dictionary<int, List<Control>>();
        private int _lastBatch;
        private VideoSurface _expanded;
        private bool _captionsVisible = true;

        public CameraGridView()
        {
            BackColor = Color.Black;
        }

        /// <summary>Просят развернуть окно с этим номером.</summary>
        public event Action<int> ExpandRequested;

        /// <summary>Просят вернуться из развёрнутой камеры к сетке.</summary>
        public event Action CollapseRequested;

        /// <summary>Просят открыть архив камеры с этим номером.</summary>
        public event Action<int> ArchiveRequested;

        /// <summary>Число окон в сетке.</summary>
        public int TileCount
        {
            get { return _tiles.Count; }
        }

        /// <summary>Номер развёрнутого окна или -1, пока показана сетка.</summary>
        public int ExpandedIndex { get; private set; } = -1;

        /// <summary>Номер окна, выбранного для клавиатуры, или -1.</summary>
        public int SelectedIndex { get; private set; } = -1;

        /// <summary>Область развёрнутой камеры (основной поток); null, пока показана сетка.</summary>
        public VideoSurface ExpandedSurface
        {
            get { return _expanded; }
        }

        /// <summary>HWND окон в порядке камер; обращение создаёт окна, которых ещё нет.</summary>
        public IReadOnlyList<IntPtr> TileHandles
        {
            get { return _tiles.Select(tile => tile.Video.Handle).ToArray(); }
        }

        /// <summary>Состояния видимых окон: развёрнутого или всех окон сетки.</summary>
        public IEnumerable<TileStatus> VisibleStatuses
        {
            get
            {
                return _expanded != null
                    ? new[] { _expanded.Status }
                    : _tiles.Select(tile => tile.Video.Status);
            }
        }

        /// <summary>Видны ли полосы с названиями камер.</summary>
        public bool CaptionsVisible
        {
            get { return _captionsVisible; }
            set
            {
                _captionsVisible = value;
                foreach (CameraTile tile in _tiles)
                {
                    tile.CaptionVisible = value;
                }
            }
        }

        /// <summary>
        /// Строит окна для видимых камер магазина; прежние окна снимаются.
        /// Выбранным становится первое окно.
        /// </summary>
        public void Build(IReadOnlyList<VisibleCamera> cameras)
        {
            SuspendLayout();
            try
            {
                foreach (CameraTile old in _tiles)
                {
                    Retire(old);
                }

                _tiles.Clear();
                for (int i = 0; i < cameras.Count; i++)
                {
                    // Each handler needs its own copy of the loop index.
                    int index = i;
                    CameraTile tile = new CameraTile(CameraPicker.NameOf(cameras[i]), true)
                    {
                        CaptionVisible = _captionsVisible
                    };
                    tile.ExpandRequested += (sender, e) => ExpandRequested?.Invoke(index);
                    tile.ArchiveRequested += (sender, e) => ArchiveRequested?.Invoke(index);
                    tile.MouseDown += (sender, e) => SelectTile(index);
                    _tiles.Add(tile);
                    Controls.Add(tile);
                }

                SelectTile(_tiles.Count > 0 ? 0 : -1);
            }
            finally
            {
                ResumeLayout(performLayout: true);
            }
        }

        /// <summary>Показывает сетку; развёрнутая область снимается.</summary>
        public void ShowGrid()
        {
            if (_expanded == null) return;

            Retire(_expanded);
            _expanded = null;
            ExpandedIndex = -1;
            foreach (CameraTile tile in _tiles)
            {
                tile.Visible = true;
            }

            PerformLayout();
        }

        /// <summary>
        /// Показывает камеру с номером index на всю область, в новом окне
        /// <see cref="ExpandedSurface"/>; окна сетки скрываются.
        /// </summary>
        public void ShowExpanded(int index)
        {
            // A fresh surface each time: the previous one may still be drawn into until its
            // stream is closed.
            VideoSurface surface = new VideoSurface { Bounds = ClientRectangle };
            surface.DoubleClick += (sender, e) => CollapseRequested?.Invoke();

            SuspendLayout();
            try
            {
                foreach (CameraTile tile in _tiles)
                {
                    tile.Visible = false;
                }

                Controls.Add(surface);
                _expanded = surface;
                ExpandedIndex = index;
                SelectTile(index);
            }
            finally
            {
                ResumeLayout(performLayout: true);
            }
        }

        /// <summary>Показывает состояние окна сетки.</summary>
        public void SetStatus(int index, TileStatus status)
        {
            _tiles[index].Video.Status = status;
        }

        /// <summary>Показывает состояние развёрнутой камеры.</summary>
        public void SetExpandedStatus(TileStatus status)
        {
            if (_expanded != null) _expanded.Status = status;
        }

        /// <summary>
        /// Собирает окна, снятые после прошлого вызова, в пачку и возвращает её
        /// номер; 0 — снятых окон нет.
        /// </summary>
        public int SealRetired()
        {
            if (_retiring.Count == 0) return 0;

            int batch = ++_lastBatch;
            _retired.Add(batch, new List<Control>(_retiring));
            _retiring.Clear();
            return batch;
        }

        /// <summary>Уничтожает окна пачки; повторный вызов ничего не делает.</summary>
        public void ReleaseRetired(int batch)
        {
            if (!_retired.TryGetValue(batch, out List<Control> windows)) return;

            _retired.Remove(batch);
            foreach (Control window in windows)
            {
                Controls.Remove(window);
                window.Dispose();
            }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            Rectangle area = ClientRectangle;
            if (_expanded != null)
            {
                _expanded.Bounds = area;
                return;
            }

            (int cols, int rows) = GridLayout.For(_tiles.Count);
            for (int i = 0; i < _tiles.Count; i++)
            {
                int col = i % cols;
                int row = i / cols;
                // Cell edges are spread by integer division, so the odd pixels are shared out and
                // the last cell ends at the area's edge; inner edges leave a gap between tiles.
                int left = area.Left + area.Width * col / cols;
                int right = area.Left + area.Width * (col + 1) / cols - (col < cols - 1 ? Gap : 0);
                int top = area.Top + area.Height * row / rows;
                int bottom = area.Top + area.Height * (row + 1) / rows - (row < rows - 1 ? Gap : 0);
                _tiles[i].Bounds = Rectangle.FromLTRB(left, top, Math.Max(left, right), Math.Max(top, bottom));
            }
        }

        /// <summary>Hides a window and keeps it until its batch is released.</summary>
        private void Retire(Control window)
        {
            window.Visible = false;
            _retiring.Add(window);
        }

        private void SelectTile(int index)
        {
            SelectedIndex = index;
            for (int i = 0; i < _tiles.Count; i++)
            {
                _tiles[i].Selected = i == index;
            }
        }
    }
}
