using System;
using System.Collections.Generic;
using System.Linq;

namespace VideoConnect.Core.Export.Period
{
    /// <summary>
    /// Камера задания: устройство и канал. Имя сохраняется — задание может
    /// лежать на диске неделями, пока программа закрыта.
    /// </summary>
    public sealed class PeriodCamera
    {
        public Guid DeviceId { get; set; }

        public int Channel { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Одна клетка задания: день × одна камера.
    /// </summary>
    public sealed class PeriodItem
    {
        /// <summary>
        /// День в календаре устройства, без привязки к каким-либо часовым поясам.
        /// </summary>
        public DateTime Day { get; set; }

        public Guid DeviceId { get; set; }

        public int Channel { get; set; }

        public PeriodItemState State { get; set; }

        /// <summary>То, что вернуло устройство или разбор файла. Только для журнала.</summary>
        public string Note { get; set; }

        /// <summary>Путь к готовому файлу в архиве.</summary>
        public string FilePath { get; set; }
    }

    /// <summary>
    /// Заказ на выгрузку за период: магазин, камеры, дни, время и папка.
    /// </summary>
    public sealed class PeriodExportRequest
    {
        public Guid StoreId { get; set; }

        public string StoreName { get; set; }

        public DateTime FirstDay { get; set; }

        public DateTime LastDay { get; set; }

        public TimeSpan From { get; set; }

        public TimeSpan To { get; set; }

        public string Folder { get; set; }

        /// <summary>
        /// The list starts non-null, but the setter can still replace it with null.
        /// </summary>
        public List<PeriodCamera> Cameras { get; set; } = new List<PeriodCamera>();
    }

    /// <summary>
    /// Внешний снимок клетки: только публичные поля и процент загрузки.
    /// Не содержит ни одной ссылки на внутренние модели.
    /// </summary>
    public sealed class PeriodItemSnapshot
    {
        /// <summary>
        /// The constructor is internal, so only this assembly builds snapshots. Outside code only
        /// reads them.
        /// </summary>
        internal PeriodItemSnapshot() { }

        public DateTime Day { get; internal set; }

        public Guid DeviceId { get; internal set; }

        public int Channel { get; internal set; }

        public PeriodItemState State { get; internal set; }

        /// <summary>
        /// Процент загрузки — для клетки, которая скачивается сейчас (<see cref="PeriodItemState.Pending"/>).
        /// </summary>
        public int? Percent { get; internal set; }

        public string Note { get; internal set; }

        public string FilePath { get; internal set; }
    }

    /// <summary>
    /// Одно задание за период: магазин, его камеры (срез на момент создания),
    /// календарные дни, время и папка — всё заморожено при создании. Плюс
    /// клетки и состояние задания.
    /// </summary>
    public sealed class PeriodExportTask
    {
        public int Id { get; set; }

        public Guid StoreId { get; set; }

        /// <summary>
        /// Имя магазина на момент заказа. Живёт в задании на всё время: без него
        /// панель и журнал не могли бы показать имя, когда магазина уже нет в
        /// списке.
        /// </summary>
        public string StoreName { get; set; }

        /// <summary>Камеры магазина на момент заказа — копия списка из заказа.</summary>
        public List<PeriodCamera> Cameras { get; set; } = new List<PeriodCamera>();

        /// <summary>
        /// Первый день по календарю устройства — без привязки к локальному
        /// часовому поясу; <see cref="DateTime.Kind"/> всегда
        /// <see cref="DateTimeKind.Unspecified"/> (см. <see cref="Create"/>).
        /// </summary>
        public DateTime FirstDay { get; set; }

        /// <summary>То же, что <see cref="FirstDay"/>: без часового пояса, Kind Unspecified.</summary>
        public DateTime LastDay { get; set; }

        public TimeSpan From { get; set; }

        public TimeSpan To { get; set; }

        public string Folder { get; set; }

        /// <summary>Клетки в порядке обхода: день за днём, внутри дня — камеры в порядке <see cref="Cameras"/>.</summary>
        public List<PeriodItem> Items { get; set; } = new List<PeriodItem>();

        public PeriodTaskState State { get; set; }

        public string StopReason { get; set; }

        /// <summary>
        /// Собрать задание из заказа.
        /// </summary>
        public static PeriodExportTask Create(int id, PeriodExportRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            // Both ends go through DeviceDay, so a time of day or a Local/Utc Kind in the request
            // never reaches the task. Each end keeps its calendar date, with no time-zone
            // conversion.
            DateTime firstDay = DeviceDay(request.FirstDay);
            DateTime lastDay = DeviceDay(request.LastDay);

            // New PeriodCamera objects are made, so later edits to the request's list or to its
            // cameras don't change the task. request.Cameras must not be null, since it is
            // enumerated here.
            List<PeriodCamera> cameras = request.Cameras
                .Select(c => new PeriodCamera { DeviceId = c.DeviceId, Channel = c.Channel, Name = c.Name })
                .ToList();

            // Items run day by day, and inside each day in camera order. For example, 3 days × 2
            // cameras give 6 items: day 1 A, day 1 B, day 2 A, and so on. An empty camera list
            // gives a task with no items.
            List<PeriodItem> items = new List<PeriodItem>();
            foreach (DateTime day in PeriodExportRules.Days(firstDay, lastDay))
            {
                foreach (PeriodCamera camera in cameras)
                {
                    items.Add(new PeriodItem
                    {
                        Day = DeviceDay(day),
                        DeviceId = camera.DeviceId,
                        Channel = camera.Channel,
                    });
                }
            }

            // State and StopReason stay at their defaults, so a new task starts from the enum's
            // zero value.
            return new PeriodExportTask
            {
                Id = id,
                StoreId = request.StoreId,
                StoreName = request.StoreName,
                Cameras = cameras,
                FirstDay = firstDay,
                LastDay = lastDay,
                From = request.From,
                To = request.To,
                Folder = request.Folder,
                Items = items,
            };
        }

        /// <summary>
        /// Приводит день календаря устройства к тому виду, в котором он живёт в
        /// модели: дата без времени, <see cref="DateTimeKind.Unspecified"/> —
        /// без тихой привязки к часовому поясу машины.
        /// </summary>
        private static DateTime DeviceDay(DateTime day)
        {
            // Date keeps the original Kind, and SpecifyKind then replaces it without shifting the
            // clock. For example, 14:30 Local becomes 00:00 Unspecified on the same date.
            return DateTime.SpecifyKind(day.Date, DateTimeKind.Unspecified);
        }
    }

    /// <summary>
    /// Внешнее представление задания для панели и журнала: только публичные поля
    /// и снимки клеток.
    /// </summary>
    public sealed class PeriodTaskSnapshot
    {
        /// <summary>
        /// Only this assembly can create or fill a task snapshot. Outside code sees read-only
        /// values.
        /// </summary>
        internal PeriodTaskSnapshot() { }

        public int Id { get; internal set; }

        public string StoreName { get; internal set; }

        /// <summary>
        /// This defaults to an empty array rather than null, so readers can enumerate it without a
        /// check.
        /// </summary>
        public IReadOnlyList<PeriodCamera> Cameras { get; internal set; } = Array.Empty<PeriodCamera>();

        public DateTime FirstDay { get; internal set; }

        public DateTime LastDay { get; internal set; }

        public TimeSpan From { get; internal set; }

        public TimeSpan To { get; internal set; }

        public string StoreFolder { get; internal set; }

        /// <summary>
        /// This is also empty by default. A task with no items shows as an empty list, not null.
        /// </summary>
        public IReadOnlyList<PeriodItemSnapshot> Items { get; internal set; } = Array.Empty<PeriodItemSnapshot>();

        public PeriodTaskStatus Status { get; internal set; }

        public string StopReason { get; internal set; }

        public int Total { get; internal set; }

        public int DoneCount { get; internal set; }

        public int NoRecordsCount { get; internal set; }

        public int FailedCount { get; internal set; }

        /// <summary>
        /// Оценка оставшегося времени; <c>null</c>, если оценки нет.
        /// </summary>
        public TimeSpan? Remaining { get; internal set; }

        public DateTime? RetryAt { get; internal set; }
    }
}
