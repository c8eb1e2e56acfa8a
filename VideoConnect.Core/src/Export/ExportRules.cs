using System;
using System.Globalization;
using System.IO;
using System.Text;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Export.Period;
using VideoConnect.Core.Viewing;

namespace VideoConnect.Core.Export
{
    /// <summary>Есть ли запись на интервале по карте минут.</summary>
    public enum RecordCoverage
    {
        /// <summary>The minute map is not known, so the span cannot be checked in advance.</summary>
        Unknown,
        None,
        Partial,
        Full,
    }

    /// <summary>
    /// Правила выгрузки: проверка интервала, окно запроса к регистратору, пределы скачивания,
    /// имена файлов и папок, оценка объёма. Здесь только правила, без устройств и файлов.
    /// </summary>
    public static class ExportRules
    {
        /// <summary>How often the download progress is polled.</summary>
        public static readonly TimeSpan ProgressPeriod = TimeSpan.FromSeconds(1);

        /// <summary>A download with no new data for this long counts as a lost connection.</summary>
        public static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(60);

        // A recording is assumed to take 140 KB per second, the same figure the period runner
        // uses for its time estimate.
        private const long BytesPerSecond = 143360;

        // The device is asked for this much before the start, so the key frame the first
        // frames depend on is downloaded too.
        private static readonly TimeSpan KeyLead = TimeSpan.FromSeconds(10);

        // The download may run as long as the recording itself plus this allowance.
        private static readonly TimeSpan SlowAllowance = TimeSpan.FromMinutes(5);

        private static readonly TimeSpan DefaultLength = TimeSpan.FromMinutes(5);

        // Store and camera names are cut to this length in file names.
        private const int NamePartMaxLength = 60;

        private const string FolderName = "VideoConnect";
        private const string EndNotAfterStartText = "Конец должен быть позже начала";
        private const char Replacement = '_';

        // Characters Windows does not allow in a file name. Listed by hand, since
        // Path.GetInvalidFileNameChars is shorter outside Windows.
        private static readonly char[] InvalidNameChars = "<>:\"/\\|?*".ToCharArray();

        // ==== Интервал ====

        /// <summary>Причина, по которой интервал не выгрузить, или <c>null</c>.</summary>
        public static string Validate(DateTime start, DateTime end)
        {
            return end > start ? null : EndNotAfterStartText;
        }

        /// <summary>
        /// Интервал, который окно выгрузки предлагает сначала: пять минут от момента архива в
        /// пределах его суток.
        /// </summary>
        public static (DateTime Start, DateTime End) DefaultInterval(DateTime moment)
        {
            // Whole seconds, because the dialog shows and parses hh:mm:ss.
            var start = new DateTime(moment.Ticks - moment.Ticks % TimeSpan.TicksPerSecond, moment.Kind);
            var lastSecond = start.Date.AddDays(1).AddSeconds(-1);
            var end = start + DefaultLength;
            // Near midnight the interval is moved back so that it keeps its length within the
            // day: 23:58:00 gives 23:54:59–23:59:59.
            if (end > lastSecond)
            {
                end = lastSecond;
                start = end - DefaultLength;
            }
            return (start, end);
        }

        /// <summary>
        /// Есть ли запись на интервале: минуты карты с начала интервала до последней его минуты.
        /// Без карты — <see cref="RecordCoverage.Unknown"/>.
        /// </summary>
        public static RecordCoverage Coverage(RecordKind[] minutes, DateTime start, DateTime end)
        {
            if (minutes == null || minutes.Length == 0)
            {
                return RecordCoverage.Unknown;
            }
            if (end <= start)
            {
                return RecordCoverage.None;
            }
            // One tick is taken off the end, so 10:00–10:05 reads minutes 600..604. Both indexes
            // are clamped to the map, which covers the start's day.
            var first = Math.Min(MinuteOfDay(start.Date, start), minutes.Length - 1);
            var last = Math.Min(MinuteOfDay(start.Date, end.AddTicks(-1)), minutes.Length - 1);
            var recorded = 0;
            for (var i = first; i <= last; i++)
            {
                if (minutes[i] != RecordKind.None)
                {
                    recorded++;
                }
            }
            if (recorded == 0)
            {
                return RecordCoverage.None;
            }
            return recorded == last - first + 1 ? RecordCoverage.Full : RecordCoverage.Partial;
        }

        /// <summary>Начало окна, которое просят у регистратора: с запасом на ключевой кадр, но не раньше полуночи.</summary>
        public static DateTime RequestStart(DateTime start)
        {
            var lead = start - KeyLead;
            return lead < start.Date ? start.Date : lead;
        }

        /// <summary>Конец окна, которое просят у регистратора: сам конец интервала.</summary>
        public static DateTime RequestEnd(DateTime end)
        {
            return end;
        }

        /// <summary>Сколько может длиться скачивание интервала такой длины.</summary>
        public static TimeSpan SlowLimit(TimeSpan length)
        {
            return length + SlowAllowance;
        }

        // ==== Оценка ====

        /// <summary>Ожидаемый размер записи такой длины.</summary>
        public static long EstimateBytes(TimeSpan length)
        {
            return (long)Math.Max(0, length.TotalSeconds * BytesPerSecond);
        }

        /// <summary>
        /// Место, нужное на диске: скачанные данные и собранный MP4 лежат рядом, пока MP4 не готов.
        /// </summary>
        public static long RequiredFreeBytes(TimeSpan length)
        {
            return 2 * EstimateBytes(length);
        }

        /// <summary>«≈ 41 МБ, скачивание ≈ 2 мин».</summary>
        public static string EstimateText(TimeSpan length)
        {
            var bytes = EstimateBytes(length);
            var time = PeriodExportRules.EstimateTime(bytes);
            // Minutes round up, so any time below a minute reads "меньше минуты".
            var download = time < TimeSpan.FromMinutes(1)
                ? "меньше минуты"
                : "≈ " + Math.Ceiling(time.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " мин";
            return PeriodExportRules.SizeText(bytes) + ", скачивание " + download;
        }

        // ==== Вход ====

        /// <summary>Причина неудачного входа для пользователя.</summary>
        public static string LoginFailureText(DeviceErrorKind error)
        {
            // The tile texts already name these reasons; every other error reads as no connection.
            switch (error)
            {
                case DeviceErrorKind.WrongCredentials:
                    return TileStatusText.For(TileStatus.WrongCredentials);
                case DeviceErrorKind.UserLocked:
                    return TileStatusText.For(TileStatus.UserLocked);
                case DeviceErrorKind.LimitReached:
                    return TileStatusText.For(TileStatus.LimitReached);
                default:
                    return TileStatusText.For(TileStatus.NoConnection);
            }
        }

        // ==== Папки и имена ====

        /// <summary>Папка выгрузок по умолчанию: «Видео\VideoConnect» пользователя.</summary>
        public static string DefaultFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), FolderName);
        }

        /// <summary>Запомненная папка, если она есть, иначе папка по умолчанию.</summary>
        public static string ChooseFolder(string remembered, Func<string, bool> exists)
        {
            return !string.IsNullOrWhiteSpace(remembered) && exists(remembered) ? remembered : DefaultFolder();
        }

        /// <summary>«Магазин_Касса_2026-12-15_10-00-00-10-05-00.mp4».</summary>
        public static string FileName(string store, string camera, DateTime start, DateTime end)
        {
            return Shorten(SanitizePart(store), NamePartMaxLength) + Replacement +
                Shorten(SanitizePart(camera), NamePartMaxLength) + Replacement +
                start.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + "-" +
                end.ToString("HH-mm-ss", CultureInfo.InvariantCulture) + ".mp4";
        }

        /// <summary>
        /// Путь в папке под этим именем; если он занят — с номером: «имя (2).mp4», «имя (3).mp4».
        /// </summary>
        public static string UniquePath(string folder, string fileName, Func<string, bool> exists)
        {
            var path = Path.Combine(folder, fileName);
            var name = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            for (var number = 2; exists(path); number++)
            {
                path = Path.Combine(folder, name + " (" + number.ToString(CultureInfo.InvariantCulture) + ")" + extension);
            }
            return path;
        }

        /// <summary>
        /// Часть имени файла или папки: недопустимые знаки заменены, пробелы и точки по краям
        /// убраны; пустое имя — «_».
        /// </summary>
        public static string SanitizePart(string text)
        {
            var part = new StringBuilder(text ?? string.Empty);
            for (var i = 0; i < part.Length; i++)
            {
                if (part[i] < ' ' || Array.IndexOf(InvalidNameChars, part[i]) >= 0)
                {
                    part[i] = Replacement;
                }
            }
            // Windows drops trailing dots and spaces from names, so they are removed here.
            var result = part.ToString().Trim().TrimEnd('.');
            return result.Length == 0 ? Replacement.ToString() : result;
        }

        /// <summary>Имя не длиннее <paramref name="maxLength"/> знаков, без точек и пробелов в конце.</summary>
        public static string Shorten(string text, int maxLength)
        {
            if (text.Length <= maxLength)
            {
                return text;
            }
            var shortened = text.Substring(0, maxLength).TrimEnd(' ', '.');
            return shortened.Length == 0 ? Replacement.ToString() : shortened;
        }

        private static int MinuteOfDay(DateTime day, DateTime moment)
        {
            // Seconds are dropped: 10:30:45 is minute 630.
            return (int)(moment - day).TotalMinutes;
        }
    }
}
