/*
 * Draws one day of recordings as horizontal tracks, one per camera, under an hour ruler and with a
 * playback marker, and reports left clicks as moments of that day. SetRows stores the day, the
 * names and each camera's per-minute record kinds, already merged into runs. Position moves the
 * marker; both it and SetRows invalidate, and OnPaint works out the row layout from the current
 * size. The 1440 minutes of the day are scaled across the track area to the right of a fixed name
 * column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Devices;

namespace VideoConnect.App.Views.Archive
{
    public sealed class TimelineControl : Control
    {
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // _hasDay stays false until SetRows, so clicks before any data do nothing.
            if (e.Button != MouseButtons.Left || !_hasDay) return;

            int width = TrackWidth();
            // Clicks on the name column, or on a control too narrow to have a track, are ignored.
            if (e.X < NameColumnWidth || width <= 0) return;

            // Computed in long to avoid overflow. Worked case: width 720 and e.X 460 give
            // (360*1440)/720 = 720, so noon; the clamp keeps clicks past the right edge on 23:59.
            int minute = (int)((e.X - NameColumnWidth) * (long)MinutesPerDay / width);
            minute = Math.Max(0, Math.Min(MinutesPerDay - 1, minute));

            MomentClicked?.Invoke(_day.AddMinutes(minute));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackgroundColor);

            int width = TrackWidth();
            // Below zero track width only the background is painted.
            if (width <= 0) return;

            int rows = _names.Length;
            // The same row height is passed to both row passes, so the bars line up with their
            // bases.
            int rowHeight = RowHeight(rows);
            int tracksBottom = HeaderHeight + rows * rowHeight;

            for (int i = 0; i < rows; i++)
            {
                DrawRowBase(g, i, HeaderHeight + i * rowHeight, rowHeight, width);
            }

            //Сетка и подписи часов - под записями, отметка текущего момента - над всеми
            DrawHours(g, width, tracksBottom);

            for (int i = 0; i < rows; i++)
            {
                DrawRuns(g, i, HeaderHeight + i * rowHeight, rowHeight, width);
            }
            DrawPlayhead(g, width, tracksBottom);
            DrawNotice(g, width, rows, tracksBottom);
        }
        public TimelineControl()
        {
            // Double buffering and ResizeRedraw make a resize repaint the whole control, so row
            // heights are recomputed from the new size without flicker.
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            // The control never takes focus, so clicking it leaves the keyboard focus where it
            // was.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = BackgroundColor;
        }

        //Начало минутной отметки, в которую указал щелчок
        public event Action<DateTime> MomentClicked;

        //Момент текущего воспроизведения; null - воспроизведения нет
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public DateTime? Position
        {
            get { return _position; }
            set
            {
                // Nullable equality makes repeated sets, including null to null, skip the repaint.
                if (_position == value) return;
                _position = value;
                Invalidate();
            }
        }

        //Один ряд - одна камера, порядок совпадает с сеткой окна; names и minutes идут парами
        public void SetRows(DateTime day, IReadOnlyList<string> names,
                            IReadOnlyList<RecordKind[]> minutes, MapStatus map)
        {
            if (names == null) throw new ArgumentNullException("names");
            if (minutes == null) throw new ArgumentNullException("minutes");

            _day = day.Date;
            _hasDay = true;
            _map = map;

            // Rows follow names: a missing minutes entry gives an empty track, extra entries are
            // ignored, and null names become empty strings.
            _names = new string[names.Count];
            _runs = new List<Run>[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                _names[i] = names[i] ?? string.Empty;
                _runs[i] = i < minutes.Count ? SplitIntoRuns(minutes[i]) : new List<Run>();
            }

            Invalidate();
        }

        private void DrawHours(Graphics g, int trackWidth, int rowsBottom)
        {
            //Линия на каждый час, подпись - через час
            for (int hour = 0; hour <= 24; hour++)
            {
                // Hours 0..24 give 25 lines; hour 24 falls on the right end of the track.
                int x = XOfMinute(hour * 60, trackWidth);
                g.DrawLine(GridPen, x, HeaderHeight - 3, x, rowsBottom);

                // Only even hours get a label, to keep the ruler readable.
                if (hour % 2 != 0) continue;

                // Labels are 24 pixels wide and centred on the line; at hour 24 half the label
                // extends 12 pixels past the track, inside the 14-pixel RightPadding.
                var label = new Rectangle(x - 12, 0, 24, HeaderHeight - 3);
                TextRenderer.DrawText(g, hour.ToString("00"), LabelFont, label, HourColor,
                                      TextFlags | TextFormatFlags.HorizontalCenter
                                      | TextFormatFlags.VerticalCenter);
            }
        }

        private void DrawRowBase(Graphics g, int index, int top, int rowHeight, int trackWidth)
        {
            //Дорожка на 1 пиксель ниже строки - между рядами остается зазор
            int height = Math.Max(1, rowHeight - 1);

            var label = new Rectangle(4, top, NameColumnWidth - 8, height);
            TextRenderer.DrawText(g, _names[index], LabelFont, label, NameColor,
                                  TextFlags | TextFormatFlags.EndEllipsis
                                  | TextFormatFlags.VerticalCenter);

            g.FillRectangle(TrackBrush, NameColumnWidth, top, trackWidth, height);
        }

        private void DrawRuns(Graphics g, int index, int top, int rowHeight, int trackWidth)
        {
            int height = Math.Max(1, rowHeight - 1);
            foreach (Run run in _runs[index])
            {
                int x = XOfMinute(run.Start, trackWidth);
                int right = XOfMinute(run.End, trackWidth);
                // Runs narrower than a pixel still show as a one-pixel bar.
                g.FillRectangle(BrushOf(run.Kind), x, top, Math.Max(1, right - x), height);
            }
        }

        private void DrawPlayhead(Graphics g, int trackWidth, int rowsBottom)
        {
            //Чужой день - позиция не на этой шкале, и проецировать ее некуда
            if (_position == null || _names.Length == 0 || _position.Value.Date != _day) return;

            // Float minutes include seconds, so the marker moves smoothly within a minute instead
            // of jumping between whole-minute columns.
            float minute = (float)_position.Value.TimeOfDay.TotalMinutes;
            float x = NameColumnWidth + trackWidth * minute / MinutesPerDay;
            g.DrawLine(PlayheadPen, x, HeaderHeight - 3, x, rowsBottom);
        }

        private void DrawNotice(Graphics g, int trackWidth, int rows, int rowsBottom)
        {
            //Пока карта записей грузится или недоступна - подпись на всю область дорожек
            string text;
            switch (_map)
            {
                case MapStatus.Loading:
                    text = "Загрузка…";
                    break;
                case MapStatus.Unavailable:
                    text = "Карта записей недоступна";
                    break;
                default:
                    return;
            }

            // With no rows the notice is centred over the whole height below the header.
            int bottom = rows > 0 ? rowsBottom : ClientSize.Height;
            var area = new Rectangle(NameColumnWidth, HeaderHeight, trackWidth,
                                     Math.Max(0, bottom - HeaderHeight));
            TextRenderer.DrawText(g, text, NoticeFont, area, NoticeColor,
                                  TextFlags | TextFormatFlags.HorizontalCenter
                                  | TextFormatFlags.VerticalCenter
                                  | TextFormatFlags.EndEllipsis);
        }

        private int XOfMinute(int minute, int trackWidth)
        {
            // Computed in long, so minute times width cannot overflow int before the division.
            return NameColumnWidth + (int)((long)minute * trackWidth / MinutesPerDay);
        }

        private int TrackWidth()
        {
            return ClientSize.Width - NameColumnWidth - RightPadding;
        }

        //Высота ряда - от имеющегося места, чтобы ряды помещались в окне
        private int RowHeight(int rows)
        {
            if (rows == 0) return MaxRowHeight;

            int available = ClientSize.Height - HeaderHeight - BottomPadding;
            // Worked case: height 120 with 4 rows gives 120-18-2 = 100, 100/4 = 25, capped at 24;
            // with 30 rows 100/30 = 3 is raised to 6, so rows can then extend below the control.
            return Math.Max(MinRowHeight, Math.Min(MaxRowHeight, available / rows));
        }

        private static Brush BrushOf(RecordKind kind)
        {
            switch (kind)
            {
                case RecordKind.Regular:
                    return RegularBrush;
                case RecordKind.Alarm:
                    return AlarmBrush;
                case RecordKind.Motion:
                    return MotionBrush;
                // SplitIntoRuns never produces runs of RecordKind.None, so only unlisted kinds
                // reach this branch.
                default:
                    return RegularBrush;
            }
        }

        //Соседние минуты одного типа сливаются в одну полосу; минуты без записи полос не дают
        private static List<Run> SplitIntoRuns(RecordKind[] minutes)
        {
            var runs = new List<Run>();
            if (minutes == null) return runs;

            // Data beyond one day is ignored.
            int count = Math.Min(minutes.Length, MinutesPerDay);
            int start = 0;

            // The loop runs to count itself so the last open run is closed. Worked case: [None,
            // Regular, Regular, Motion] gives Regular 1..3 and Motion 3..4, with End exclusive.
            for (int i = 1; i <= count; i++)
            {
                if (i < count && minutes[i] == minutes[start]) continue;

                if (minutes[start] != RecordKind.None)
                {
                    runs.Add(new Run { Start = start, End = i, Kind = minutes[start] });
                }
                start = i;
            }

            return runs;
        }

        private struct Run
        {
            /// <summary>
            /// Start and End are minutes of the day, with End exclusive.
            /// </summary>
            public int Start;
            public int End;
            public RecordKind Kind;
        }

        private const int MinutesPerDay = 24 * 60;

        private const int NameColumnWidth = 100;
        private const int HeaderHeight = 18;
        private const int RightPadding = 14;

        private const int BottomPadding = 2;

        private const int MaxRowHeight = 24;
        private const int MinRowHeight = 6;

        private const TextFormatFlags TextFlags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

        //Палитра: обычная запись - зеленая, движение - оранжевая, тревога - красная
        private static readonly Color BackgroundColor = Color.FromArgb(30, 30, 30);
        private static readonly Color TrackColor = Color.FromArgb(38, 38, 38);
        private static readonly Color GridColor = Color.FromArgb(70, 70, 70);
        private static readonly Color RegularColor = Color.FromArgb(76, 175, 80);
        private static readonly Color MotionColor = Color.FromArgb(255, 152, 0);
        private static readonly Color AlarmColor = Color.FromArgb(229, 57, 53);
        private static readonly Color NameColor = Color.Gainsboro;
        private static readonly Color HourColor = Color.Silver;
        private static readonly Color NoticeColor = Color.Silver;

        private static readonly Font LabelFont = new Font("Segoe UI", 8.5f);
        private static readonly Font NoticeFont = new Font("Segoe UI", 10f);

        private static readonly SolidBrush TrackBrush = new SolidBrush(TrackColor);
        private static readonly SolidBrush RegularBrush = new SolidBrush(RegularColor);
        private static readonly SolidBrush MotionBrush = new SolidBrush(MotionColor);
        private static readonly SolidBrush AlarmBrush = new SolidBrush(AlarmColor);
        private static readonly Pen GridPen = new Pen(GridColor);
        private static readonly Pen PlayheadPen = new Pen(Color.White, 2f);

        /// <summary>
        /// Midnight of the shown day; clicks and the playhead are measured from it.
        /// </summary>
        private DateTime _day;
        private bool _hasDay;
        /// <summary>
        /// Only Loading and Unavailable draw a notice over the tracks.
        /// </summary>
        private MapStatus _map;
        private DateTime? _position;
        /// <summary>
        /// Both start empty, so painting before SetRows draws only the ruler.
        /// </summary>
        private string[] _names = new string[0];
        private List<Run>[] _runs = new List<Run>[0];
    }
}
