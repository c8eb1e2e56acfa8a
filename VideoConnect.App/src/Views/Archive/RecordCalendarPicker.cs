using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace VideoConnect.App.Views.Archive
{
    //Календарь, выделяющий жирным дни с записями; выбор дня закрывает его
    public sealed class RecordCalendarPicker : IDisposable
    {
        /// <summary>
        /// Takes a year and a month (1..12) and returns the day numbers that have recordings.
        /// </summary>
        private readonly Func<int, int, System.Threading.Tasks.Task<IReadOnlyCollection<int>>> _recordDays;
        private readonly DropDownPanel _panel = new DropDownPanel();

        private MonthCalendar _calendar;

        //Поколение запроса: учитывается ответ только последнего запроса, закрытие панели
        //делает прежние ответы устаревшими
        private int _generation;

        //Последний запрошенный месяц - листание шлет много событий, а запрос на месяц нужен один
        private int _requestedYear;
        private int _requestedMonth;

        public event Action<DateTime> DateChosen;

        public RecordCalendarPicker(Func<int, int, System.Threading.Tasks.Task<IReadOnlyCollection<int>>> recordDays)
        {
            _recordDays = recordDays ?? throw new ArgumentNullException("recordDays");

            _panel.Closed += OnPanelClosed;
        }

        //Закрытие панели только отбрасывает ответы еще не завершенных запросов
        private void OnPanelClosed(ToolStripDropDownCloseReason reason)
        {
            // Bumping the generation makes any in-flight answer stale.
            _generation++;
        }

        //Открывает календарь под anchor и запрашивает дни с записями для месяца выбранной даты
        public void Show(Control anchor, DateTime selected, DateTime maxDate)
        {
            if (anchor == null) throw new ArgumentNullException("anchor");

            // Show returns false if the panel is already open or was just closed by this anchor.
            // No request is made then.
            if (!_panel.Show(anchor, () => CreateCalendar(selected, maxDate))) return;

            // SelectionStart was set by SetDate in CreateCalendar.
            DateTime first = _calendar.SelectionStart;
            RequestDays(first.Year, first.Month);
        }

        public void Dispose()
        {
            //Ответ запроса может прийти позже - новое поколение отбросит его
            _generation++;
            _calendar = null;
            _panel.Dispose();
        }

        private Control CreateCalendar(DateTime selected, DateTime maxDate)
        {
            var calendar = new MonthCalendar
            {
                //Выбор одного дня
                MaxSelectionCount = 1
            };

            // MonthCalendar rejects a MaxDate earlier than MinDate, so such a maxDate is raised to
            // MinDate.
            DateTime cap = maxDate.Date < calendar.MinDate ? calendar.MinDate : maxDate.Date;
            calendar.MaxDate = cap;

            DateTime shown = selected.Date;
            // The selected day is clamped into MinDate..cap.
            calendar.SetDate(shown > cap ? cap : shown < calendar.MinDate ? calendar.MinDate : shown);

            calendar.DateSelected += OnDateSelected;
            calendar.DateChanged += OnViewChanged;

            //Листание не всегда шлет DateChanged - показанный месяц проверяется и после
            //действий мышью и клавиатурой
            calendar.MouseUp += OnViewChanged;
            calendar.KeyUp += OnViewChanged;

            _calendar = calendar;
            return calendar;
        }

        private void OnDateSelected(object sender, DateRangeEventArgs e)
        {
            if (!_panel.IsOpen) return;

            DateTime chosen = e.Start.Date;
            // The panel closes before DateChosen fires. The close also bumps the generation, so a
            // pending answer is dropped.
            _panel.Close();
            DateChosen?.Invoke(chosen);
        }

        private void OnViewChanged(object sender, EventArgs e)
        {
            DateTime? shown = DisplayedMonth();
            if (shown == null) return;
            // Several events for the same month lead to a single request.
            if (shown.Value.Year == _requestedYear && shown.Value.Month == _requestedMonth) return;

            RequestDays(shown.Value.Year, shown.Value.Month);
        }

        //Левая граница видимого диапазона - показанный месяц
        private DateTime? DisplayedMonth()
        {
            MonthCalendar calendar = _calendar;
            if (calendar == null || calendar.IsDisposed || !calendar.IsHandleCreated)
            {
                return default(DateTime?);
            }

            // With true, only fully shown months count. Start is the first day of that month.
            return calendar.GetDisplayRange(true).Start;
        }

        //Выделение сбрасывается на время загрузки, затем запрашиваются дни с записями за месяц
        private async void RequestDays(int year, int month)
        {
            //Ответ устаревшего поколения OnDaysArrived отбросит
            MonthCalendar calendar = _calendar;
            // Each request takes a new generation, so all earlier answers become stale.
            int generation = ++_generation;
            _requestedYear = year;
            _requestedMonth = month;

            try
            {
                // The previous month's marks are cleared while the new month loads.
                ApplyBoldDays(calendar, new DateTime[0]);

                IReadOnlyCollection<int> days = await _recordDays(year, month);
                DateTime[] dates = ToDates(year, month, days);

                // When the await resumes off the UI thread, the result is passed back to the
                // calendar's thread.
                if (calendar.InvokeRequired)
                {
                    calendar.BeginInvoke((Action)(() => OnDaysArrived(calendar, generation, year, month, dates)));
                    return;
                }

                OnDaysArrived(calendar, generation, year, month, dates);
            }
            catch (Exception)
            {
                //Запрос не удался - дни остаются без выделения
            }
        }

        //Ответ прежнего запроса не должен перекрасить календарь, а ответ за месяц, который уже
        //пролистали, заменяется запросом показанного месяца
        private void OnDaysArrived(MonthCalendar calendar, int generation, int year, int month,
                                   DateTime[] dates)
        {
            try
            {
                if (generation != _generation || calendar.IsDisposed) return;

                DateTime? shown = DisplayedMonth();
                if (shown != null
                    && (shown.Value.Year != year || shown.Value.Month != month))
                {
                    // The user scrolled during loading. The answer is discarded and the shown
                    // month is requested instead.
                    OnViewChanged(calendar, EventArgs.Empty);
                    return;
                }

                ApplyBoldDays(calendar, dates);
            }
            catch (Exception)
            {
                //Календарь мог быть уже уничтожен - выделять нечего
            }
        }

        private static void ApplyBoldDays(MonthCalendar calendar, DateTime[] dates)
        {
            calendar.BoldedDates = dates;
            calendar.UpdateBoldedDates();
        }

        //Берутся только дни, которые есть в этом месяце
        private static DateTime[] ToDates(int year, int month, IReadOnlyCollection<int> days)
        {
            var dates = new List<DateTime>();
            // A null answer marks no days.
            if (days == null) return new DateTime[0];

            int total = DateTime.DaysInMonth(year, month);
            foreach (int day in days)
            {
                // Out-of-range numbers are dropped; for example, 30 in February.
                if (day >= 1 && day <= total) dates.Add(new DateTime(year, month, day));
            }
            return dates.ToArray();
        }
    }
}
