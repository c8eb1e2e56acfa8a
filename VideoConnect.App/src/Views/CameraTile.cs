using System;
using System.Drawing;
using System.Windows.Forms;

namespace VideoConnect.App.Views
{
    /// <summary>
    /// Окно одной камеры: полоса с названием сверху и область показа
    /// <see cref="VideoSurface"/> под ней.
    /// </summary>
    public class CameraTile : Panel
    {
        private const int CaptionHeight = 24;
        private const int ArchiveButtonWidth = 64;

        private static readonly Font CaptionFont = new Font("Segoe UI", 9f);
        private static readonly Color CaptionBackColor = Color.FromArgb(32, 32, 32);
        private static readonly Color SelectedCaptionBackColor = Color.FromArgb(0, 122, 204);
        private static readonly Color ButtonBackColor = Color.FromArgb(63, 63, 70);

        private readonly Panel _caption;
        private readonly Label _title;
        private bool _selected;

        /// <param name="title">Название камеры в полосе сверху.</param>
        /// <param name="archiveButton">Показывать ли в полосе кнопку «Архив».</param>
        public CameraTile(string title, bool archiveButton)
        {
            BackColor = Color.Black;

            Video = new VideoSurface { Dock = DockStyle.Fill };

            _title = new Label
            {
                Dock = DockStyle.Fill,
                Text = title,
                Font = CaptionFont,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 0, 0),
                AutoEllipsis = true,
                UseMnemonic = false
            };

            _caption = new Panel { Dock = DockStyle.Top, Height = CaptionHeight, BackColor = CaptionBackColor };
            _caption.Controls.Add(_title);

            if (archiveButton)
            {
                NonFocusButton archive = new NonFocusButton
                {
                    Dock = DockStyle.Right,
                    Width = ArchiveButtonWidth,
                    Text = "Архив",
                    Font = CaptionFont,
                    ForeColor = Color.White,
                    BackColor = ButtonBackColor,
                    FlatStyle = FlatStyle.Flat,
                    TabStop = false,
                    UseMnemonic = false
                };
                archive.FlatAppearance.BorderSize = 0;
                archive.Click += (sender, e) => ArchiveRequested?.Invoke(this, EventArgs.Empty);
                _caption.Controls.Add(archive);
            }

            // Docked in reverse order of adding: the caption takes the top, the video the rest.
            Controls.Add(Video);
            Controls.Add(_caption);

            // A press or double click on the title or the video counts as one on the tile.
            foreach (Control part in new Control[] { _title, Video })
            {
                part.MouseDown += (sender, e) => OnMouseDown(e);
                part.DoubleClick += (sender, e) => ExpandRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Двойной щелчок по окну: развернуть (или свернуть) камеру.</summary>
        public event EventHandler ExpandRequested;

        /// <summary>Нажата кнопка «Архив» в полосе названия.</summary>
        public event EventHandler ArchiveRequested;

        /// <summary>Область показа; в её окно устройство выводит видео.</summary>
        public VideoSurface Video { get; }

        /// <summary>Надпись в полосе сверху.</summary>
        public string Title
        {
            get { return _title.Text; }
            set { _title.Text = value; }
        }

        /// <summary>Видна ли полоса с названием (в полноэкранном режиме скрыта).</summary>
        public bool CaptionVisible
        {
            get { return _caption.Visible; }
            set { _caption.Visible = value; }
        }

        /// <summary>Выбрано ли окно для клавиатуры; выбранное выделяется цветом полосы.</summary>
        public bool Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                _caption.BackColor = value ? SelectedCaptionBackColor : CaptionBackColor;
            }
        }
    }
}
