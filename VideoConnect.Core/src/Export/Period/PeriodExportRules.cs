using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Model;
using VideoConnect.Core.Viewing;

namespace VideoConnect.Core.Export.Period
{
    /// <summary>
    /// Правила экспорта за период: проверка периода, нарезка на куски, имена папок и файлов,
    /// оценка объёма и времени, тексты состояния задач. Здесь только правила, как и в
    /// <see cref="ExportRules"/>.
    /// </summary>
    public static class PeriodExportRules
    {
        public const int MaxDays = 31;
        public const int MaxRunning = 3;
        public const int StoreFolderMaxLength = 60;

        public const int RejectedAttempts = 3;

        public static readonly TimeSpan PieceLength = TimeSpan.FromHours(1);

        /// <summary>
        /// Допуск, с которым последний ключ выгрузки может не доходить до ожидаемого конца куска
        /// (<see cref="CoversPiece"/>).
        /// </summary>
        public static readonly TimeSpan PieceEndTolerance = TimeSpan.FromSeconds(15);

        // Общее время, под которым сравниваются имена файлов разных камер.
        static readonly DateTime NameKeyTime = new DateTime(2000, 1, 1);

        // До этой длительности оценка времени пишется в часах, дальше — в сутках.
        static readonly TimeSpan HoursLimit = TimeSpan.FromHours(48);

        // «до» 23:59 означает конец суток: к нему добавляются 59 секунд.
        static readonly TimeSpan EndOfDayTo = new TimeSpan(23, 59, 0);

        const string NoCamerasText = "Отметьте хотя бы одну камеру";
        const string FirstAfterLastText = "Дата «с» позже даты «по»";
        const string TooLongPeriodText = "Период больше 31 дня";
        const string FromNotBeforeToText = "Время «с» должно быть раньше времени «до»";
        const string LastDayNotFinishedText = "В последнем дне промежуток ещё не закончился";
        const string LowSpaceText = "Места на диске меньше оценки";

        const string Fat32Text = "Диск в формате FAT32: файлы больше 4 ГБ на него не записать";
        const string BarPrefix = "За период: ";
        const string SameFileNamesFormat = "У камер {0} одно имя файла: переименуйте одну из них в ⚙ Настройках";
        const string SameStoreFolderFormat = "Другой магазин называется так же (папка «{0}»): переименуйте один из них в ⚙ Настройках";
        const string Fat32Format = "FAT32";

        // Наибольший размер файла на FAT32 (4 ГБ без байта).
        const long Fat32MaxFileBytes = 4294967295;

        const long BytesPerMegabyte = 1024 * 1024;
        const long BytesPerGigabyte = 1024 * BytesPerMegabyte;
        const long BytesPerTerabyte = 1024 * BytesPerGigabyte;
        const long TerabyteFromBytes = 1000 * BytesPerGigabyte;

        // ==== Правила панели ====

        /// <summary>
        /// Причина, по которой экспорт за период нельзя начать, или <c>null</c>.
        /// </summary>
        public static string Validate(int cameraCount, DateTime firstDay, DateTime lastDay, TimeSpan from, TimeSpan to, DateTime now)
        {
            if (cameraCount <= 0)
            {
                return NoCamerasText;
            }

            // This check comes before the length check, so a reversed range is reported as such
            // rather than passing with a negative length.
            if (firstDay.Date > lastDay.Date)
            {
                return FirstAfterLastText;
            }

            // Days are counted inclusively: the same first and last day is 1 day, so a gap of 30
            // days between the dates is still allowed.
            if ((lastDay.Date - firstDay.Date).Days + 1 > MaxDays)
            {
                return TooLongPeriodText;
            }

            // Requiring from < to means a window never crosses midnight and always lies within its
            // own day.
            if (from >= to)
            {
                return FromNotBeforeToText;
            }

            // Only the last day's window is compared with now. With "to" at 23:59 the last day is
            // accepted only once 23:59:59 has passed.
            if (WindowEnd(lastDay, to) > now)
            {
                // «до» для последнего дня ещё в будущем: запись ещё идёт.
                return LastDayNotFinishedText;
            }

            return null;
        }

        public static DateTime WindowStart(DateTime day, TimeSpan from)
        {
            return day.Date + from;
        }

        public static DateTime WindowEnd(DateTime day, TimeSpan to)
        {
            // Only 23:59 is stretched: it becomes 23:59:59 of the same day, while 11:10 stays
            // 11:10:00.
            return day.Date + to + (to == EndOfDayTo ? TimeSpan.FromSeconds(59) : TimeSpan.Zero);
        }

        // ==== Порядок записи в задаче ====

        /// <summary>
        /// Сутки по порядку, от первых до последних.
        /// </summary>
        public static IReadOnlyList<DateTime> Days(DateTime firstDay, DateTime lastDay)
        {
            var days = new List<DateTime>();
            for (var day = firstDay.Date; day <= lastDay.Date; day = day.AddDays(1))
            {
                days.Add(day);
            }

            return days;
        }

        /// <summary>
        /// Куски окна по границам часов. Кусок, в котором по известной карте записей нет ни одной
        /// записанной минуты, не берётся.
        /// </summary>
        public static IReadOnlyList<(DateTime Start, DateTime End)> Pieces(DateTime windowStart, DateTime windowEnd, RecordKind[] minutes)
        {
            var pieces = new List<(DateTime Start, DateTime End)>();
            for (var start = windowStart; start < windowEnd;)
            {
                // Pieces are cut at clock hours, not one hour from the window start. Window
                // 10:20–12:05 gives 10:20–11:00, 11:00–12:00 and 12:00–12:05. At 23:xx the
                // boundary is 00:00 of the next day, then clamped to the window end. The end is
                // always after the start, so the loop always advances; an empty or reversed window
                // yields no pieces.
                var end = start.Date.AddHours(start.Hour + 1);
                if (end > windowEnd)
                {
                    end = windowEnd;
                }

                if (ExportRules.Coverage(minutes, start, end) != RecordCoverage.None)
                {
                    pieces.Add((start, end));
                }

                start = end;
            }

            return pieces;
        }

        /// <summary>
        /// Момент, до которого регистратор должен был дать запись: конец куска, ограниченный концом
        /// последней записанной минуты внутри куска. Без известной карты записей — конец куска.
        /// </summary>
        public static DateTime ExpectedPieceEnd(DateTime start, DateTime end, RecordKind[] minutes)
        {
            if (minutes == null || minutes.Length == 0 || end <= start)
            {
                return end;
            }

            var day = start.Date;
            var first = Math.Min(MinuteOfDay(start), minutes.Length - 1);
            // One tick is taken off the end so a piece ending on a minute boundary reads its own
            // last minute: for 10:00–11:00 this is minute 659 (10:59), not 660. For a piece ending
            // at the next midnight it stays on the start's day, at minute 1439. Both indexes are
            // clamped so a shorter minutes array never indexes past its end.
            var last = Math.Min(MinuteOfDay(end.AddTicks(-1)), minutes.Length - 1);

            // Scans backwards, so the first hit is the latest recorded minute. With no recorded
            // minute in the piece, the plain piece end is returned.
            for (int i = last; i >= first; i--)
            {
                if (minutes[i] != RecordKind.None)
                {
                    // The expected end is the end of the last recorded minute, capped at the piece
                    // end. For a piece 23:00–23:59:59 with minute 1439 recorded, 00:00 of the next
                    // day is capped to 23:59:59.
                    var expected = day.AddMinutes(i + 1);
                    return expected < end ? expected : end;
                }
            }

            return end;
        }

        /// <summary>
        /// Покрыт ли кусок выгрузкой: самый поздний ключ выгрузки (<paramref name="lastKeyTime"/>)
        /// не раньше ожидаемого конца (<see cref="ExpectedPieceEnd"/>) за вычетом
        /// <see cref="PieceEndTolerance"/>. Без ключа кусок не покрыт.
        /// </summary>
        public static bool CoversPiece(DateTime? lastKeyTime, DateTime start, DateTime end, RecordKind[] minutes)
        {
            // With an expected end of 10:47, a last key at 10:46:50 counts as covered and one at
            // 10:46:40 does not.
            return lastKeyTime.HasValue
                && lastKeyTime.Value >= ExpectedPieceEnd(start, end, minutes) - PieceEndTolerance;
        }

        // ==== Папки и имена ====

        /// <summary>
        /// Папка магазина внутри папки выгрузки.
        /// </summary>
        public static string StoreFolder(string folder, string store)
        {
            return Path.Combine(folder, StoreFolderName(store));
        }

        /// <summary>
        /// Текст, если у другого магазина та же папка, иначе <c>null</c>.
        /// </summary>
        public static string SameStoreFolder(IEnumerable<StoreConfig> stores, StoreConfig store)
        {
            var folder = StoreFolderName(store.Name);
            // Null entries and the store itself, matched by Id, are skipped. Folder names are
            // compared ignoring case.
            var clash = stores.Any(s => s != null
                && s.Id != store.Id
                && string.Equals(StoreFolderName(s.Name), folder, StringComparison.OrdinalIgnoreCase));

            return clash ? string.Format(CultureInfo.InvariantCulture, SameStoreFolderFormat, folder) : null;
        }

        public static string StoreFolderName(string store)
        {
            return ExportRules.Shorten(ExportRules.SanitizePart(store), StoreFolderMaxLength);
        }

        /// <summary>
        /// Имена камер для файлов: имя камеры; у совпадающих по имени файла к имени добавляется
        /// уточнение, а у всё ещё совпадающих — номер канала.
        /// </summary>
        public static IReadOnlyList<string> CameraNames(string store, IReadOnlyList<(string Preferred, string Device, int Channel)> cameras)
        {
            var names = cameras.Select(c => c.Preferred).ToArray();
            foreach (var i in Clashing(store, names))
            {
                // A clashing camera with no device text keeps its name here and can only be told
                // apart by the channel in the second pass.
                if (!string.IsNullOrWhiteSpace(cameras[i].Device))
                {
                    names[i] = names[i] + " · " + cameras[i].Device;
                }
            }

            // Clashes are found again after device names are added, so only cameras still clashing
            // get the channel. Channels are 0-based, so channel 0 shows as "канал 1".
            foreach (var i in Clashing(store, names))
            {
                names[i] = names[i] + " · канал " + (cameras[i].Channel + 1).ToString(CultureInfo.InvariantCulture);
            }

            return names;
        }

        /// <summary>
        /// Группы номеров камер, у которых совпадает имя файла.
        /// </summary>
        public static IReadOnlyList<IReadOnlyList<int>> SameFileNames(string store, IReadOnlyList<string> names)
        {
            return Enumerable.Range(0, names.Count)
                .GroupBy(i => NameKey(store, names[i]), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => (IReadOnlyList<int>)g.ToList())
                .ToList();
        }

        /// <summary>
        /// «У камер «плита», «касса» и «дверь» одно имя файла: переименуйте одну из них в ⚙
        /// Настройках».
        /// </summary>
        public static string SameFileNamesText(IEnumerable<string> names)
        {
            var quoted = names.Select(n => "«" + n + "»").ToList();
            // A single name is shown alone in quotes. An empty list leaves the place in the text
            // blank.
            var list = quoted.Count > 1
                ? string.Join(", ", quoted.Take(quoted.Count - 1)) + " и " + quoted[quoted.Count - 1]
                : string.Join(string.Empty, quoted);

            return string.Format(CultureInfo.InvariantCulture, SameFileNamesFormat, list);
        }

        static IReadOnlyList<int> Clashing(string store, IReadOnlyList<string> names)
        {
            return SameFileNames(store, names).SelectMany(g => g).ToList();
        }

        static string NameKey(string store, string camera)
        {
            // Names are compared as full file names under one fixed time, so only the store and
            // camera parts can differ. Names that end up the same in a file name clash even if the
            // raw names differ.
            return ExportRules.FileName(store, camera, NameKeyTime, NameKeyTime);
        }

        // ==== Файл окна ====

        public static string FilePath(string folder, string store, string camera, DateTime windowStart, DateTime windowEnd)
        {
            return Path.Combine(
                StoreFolder(folder, store),
                windowStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ExportRules.FileName(store, camera, windowStart, windowEnd));
        }

        // ==== Повторы ====

        /// <summary>
        /// Пауза перед очередной попыткой: минута, затем пять, дальше пятнадцать.
        /// </summary>
        public static TimeSpan RetryPause(int failures)
        {
            // Zero or a negative count is treated as the first failure.
            if (failures <= 1)
            {
                return TimeSpan.FromMinutes(1);
            }

            if (failures == 2)
            {
                return TimeSpan.FromMinutes(5);
            }

            return TimeSpan.FromMinutes(15);
        }

        // ==== Оценка перед записью ====

        public static long EstimateBytes(int cameras, int days, TimeSpan window)
        {
            return ExportRules.EstimateBytes(window) * cameras * days;
        }

        public static TimeSpan EstimateTime(long bytes)
        {
            // Скорость скачивания принята 500 КБ/с.
            return TimeSpan.FromSeconds(bytes / 512000d);
        }

        public static string DurationText(TimeSpan t)
        {
            return "≈ " + DurationWords(t);
        }

        static string DurationWords(TimeSpan t)
        {
            // Below 48 hours the value is rounded up to whole hours, at least 1: 35 minutes gives
            // "1 ч", 47 h 10 min gives "48 ч". From 48 hours on, days are rounded up: 48 h gives
            // "2 сут", 49 h gives "3 сут".
            if (t < HoursLimit)
            {
                return Math.Max(1, CeilingDiv(t.Ticks, TimeSpan.TicksPerHour)).ToString(CultureInfo.InvariantCulture) + " ч";
            }

            var days = CeilingDiv(t.Ticks, TimeSpan.TicksPerDay);
            return days.ToString(CultureInfo.InvariantCulture) + " сут";
        }

        public static string SizeText(long bytes)
        {
            return "≈ " + Size(bytes);
        }

        /// <summary>
        /// Строка оценки для панели экспорта.
        /// <paramref name="freeBytes">Сколько свободно на диске</paramref> — <c>null</c>, если это
        /// не удалось узнать.
        /// </summary>
        public static string EstimateLine(int cameras, int days, TimeSpan window, long? freeBytes)
        {
            var bytes = EstimateBytes(cameras, days, window);

            var line = $"{RussianPlural.Cameras(cameras)} × {RussianPlural.Days(days)} = {RussianPlural.Files(cameras * days)}, {SizeText(bytes)}, {DurationText(EstimateTime(bytes))} скачивания";

            if (freeBytes == null)
            {
                return line + "; свободное место не узнать";
            }

            return line + "; свободно на диске " + Size(freeBytes.Value);
        }

        /// <summary>
        /// Предупреждения перед записью:
        /// <para>— оценка больше свободного места на диске;</para>
        /// <para>— диск в FAT32, а оценка одного файла больше 4 ГБ.</para>
        /// </summary>
        public static IReadOnlyList<string> Warnings(long estimateBytes, long? freeBytes, string driveFormat, TimeSpan window)
        {
            var warnings = new List<string>();

            if (freeBytes != null && freeBytes.Value < estimateBytes)
            {
                warnings.Add(LowSpaceText);
            }

            // The FAT32 limit applies to each file, so the single-file estimate for one window is
            // checked, not the total. The format name must match "FAT32" exactly.
            if (driveFormat == Fat32Format
                && ExportRules.EstimateBytes(window) > Fat32MaxFileBytes)
            {
                warnings.Add(Fat32Text);
            }

            return warnings;
        }

        // ==== Сведения о задачах ====

        /// <summary>
        /// Задача для строки состояния: идущая, затем ждущая повтора, остановленная, в очереди,
        /// на паузе, готовая.
        /// </summary>
        public static PeriodTaskSnapshot BarTask(IReadOnlyList<PeriodTaskSnapshot> tasks)
        {
            PeriodTaskSnapshot best = null;
            foreach (var task in tasks)
            {
                // The strict comparison keeps the earliest task among equal ranks. An empty list
                // gives null, and BarText then gives an empty string.
                if (best == null || BarRank(task.Status) < BarRank(best.Status))
                {
                    best = task;
                }
            }

            return best;
        }

        /// <summary>
        /// «За период: Магазин — 3 из 20 файлов, осталось ~1 ч · ещё 2 задачи».
        /// </summary>
        public static string BarText(IReadOnlyList<PeriodTaskSnapshot> tasks)
        {
            var task = BarTask(tasks);
            if (task == null)
            {
                return string.Empty;
            }

            var text = BarPrefix + task.StoreName + " — " + BarState(task);
            // The "ещё" count covers every other task, whatever its status.
            return tasks.Count > 1 ? text + " · ещё " + RussianPlural.Tasks(tasks.Count - 1) : text;
        }

        /// <summary>
        /// «Магазин · 22.05–24.05 · 11:00–11:10 · идёт».
        /// </summary>
        public static string TaskLine(PeriodTaskSnapshot task)
        {
            var days = task.FirstDay.Date == task.LastDay.Date
                ? DayText(task.FirstDay)
                : DayText(task.FirstDay) + "–" + DayText(task.LastDay);

            return task.StoreName + " · " + days + " · " + ClockText(task.From) + "–" + ClockText(task.To) + " · " + LineState(task);
        }

        /// <summary>
        /// Что в ячейке прогресса: <c>✓</c>/<c>нет записи</c>/<c>✗</c>,
        /// проценты, или пусто.
        /// </summary>
        public static string CellText(PeriodItemSnapshot item)
        {
            switch (item.State)
            {
                case PeriodItemState.Done:
                    return "✓";
                case PeriodItemState.NoRecords:
                    return "нет записи";
                case PeriodItemState.Failed:
                    return "✗";
                default:
                    // Other states show the percent if it is known, otherwise nothing.
                    return item.Percent == null ? string.Empty : item.Percent.Value.ToString(CultureInfo.InvariantCulture) + " %";
            }
        }

        static int BarRank(PeriodTaskStatus status)
        {
            switch (status)
            {
                case PeriodTaskStatus.Running:
                    return 0;
                case PeriodTaskStatus.WaitingRetry:
                    return 1;
                case PeriodTaskStatus.Stopped:
                    return 2;
                case PeriodTaskStatus.Queued:
                    return 3;
                case PeriodTaskStatus.Paused:
                    return 4;
                case PeriodTaskStatus.Done:
                    return 5;
                default:
                    return 6;
            }
        }

        static string BarState(PeriodTaskSnapshot task)
        {
            switch (task.Status)
            {
                case PeriodTaskStatus.Running:
                    // Files with no records and failed files count as processed, so the counter
                    // reaches the total even when some fail.
                    var processed = task.DoneCount + task.NoRecordsCount + task.FailedCount;
                    var progress = processed.ToString(CultureInfo.InvariantCulture) + " из " + task.Total.ToString(CultureInfo.InvariantCulture) + " " + FilesOf(task.Total);
                    return task.Remaining == null ? progress : progress + ", осталось ~" + DurationWords(task.Remaining.Value);
                case PeriodTaskStatus.WaitingRetry:
                    return "нет связи с регистратором" + RetryText(task);
                case PeriodTaskStatus.Stopped:
                    return "остановлено: " + task.StopReason;
                case PeriodTaskStatus.Done:
                    return "готово: " + RussianPlural.Files(task.DoneCount) + ", нет записи " + task.NoRecordsCount.ToString(CultureInfo.InvariantCulture) + ", не удалось " + task.FailedCount.ToString(CultureInfo.InvariantCulture);
                default:
                    return LineState(task);
            }
        }

        static string LineState(PeriodTaskSnapshot task)
        {
            switch (task.Status)
            {
                case PeriodTaskStatus.Running:
                    return "идёт";
                case PeriodTaskStatus.Queued:
                    return "в очереди";
                case PeriodTaskStatus.Paused:
                    return "пауза";
                case PeriodTaskStatus.WaitingRetry:
                    return "нет связи" + RetryText(task);
                case PeriodTaskStatus.Stopped:
                    return "остановлено: " + task.StopReason;
                case PeriodTaskStatus.Done:
                    return "готово";
                default:
                    return "убрано из списка";
            }
        }

        static string RetryText(PeriodTaskSnapshot task)
        {
            return task.RetryAt == null ? string.Empty : ", повтор в " + task.RetryAt.Value.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        static string DayText(DateTime day)
        {
            return day.ToString("dd.MM", CultureInfo.InvariantCulture);
        }

        static string ClockText(TimeSpan time)
        {
            return time.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
        }

        static string FilesOf(int n)
        {
            // Genitive after "из N": 1 and 21 take "файла", 11 takes "файлов".
            return n % 10 == 1 && n % 100 != 11 ? "файла" : "файлов";
        }

        static string Size(long bytes)
        {
            if (bytes < BytesPerGigabyte)
            {
                return Round(bytes, BytesPerMegabyte) + " МБ";
            }

            // The switch to terabytes happens at 1000 GB rather than 1024 GB, so 1000 GB shows as
            // "1,0 ТБ" instead of a four-digit GB figure.
            if (bytes < TerabyteFromBytes)
            {
                return Round(bytes, BytesPerGigabyte) + " ГБ";
            }

            // Terabytes keep one decimal, written with a comma as the separator.
            return (bytes / (double)BytesPerTerabyte).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " ТБ";
        }

        static string Round(long bytes, long unit)
        {
            // Halves round up, so 1.5 MB shows as "2 МБ".
            return Math.Round(bytes / (double)unit, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Деление с округлением вверх.
        /// </summary>
        static long CeilingDiv(long value, long divisor)
        {
            return (value + divisor - 1) / divisor;
        }

        static int MinuteOfDay(DateTime moment)
        {
            // Seconds are dropped: 10:30:45 is minute 630.
            return (int)(moment - moment.Date).TotalMinutes;
        }
    }
}
