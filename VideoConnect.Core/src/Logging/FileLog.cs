using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace VideoConnect.Core.Logging
{
    public class FileLog : ILog
    {
        /// <summary>
        /// The day a file is named after is the day of the records written to it.
        /// </summary>
        private const string FileNameFormat = "'app-'yyyy-MM-dd'.log'";

        /// <summary>How many days of logs survive the cleanup.</summary>
        public const int KeepDays = 14;

        private readonly object _sync = new object();
        private readonly string _dir;
        private readonly Func<DateTime> _now;
        // Nothing has been cleaned yet, so the first write still runs the check.
        private DateTime _cleanedOn = DateTime.MinValue;

        public FileLog(string dir, Func<DateTime> now)
        {
            _dir = dir;
            _now = now;
        }

        public void Info(string message) { Write("INFO", message, null); }
        public void Error(string message, Exception ex = null) { Write("ERROR", message, ex); }

        /// <summary>
        /// Removes logs older than <paramref name="keepDays"/> days, counting from today.
        /// Nothing is removed when the folder does not exist.
        /// </summary>
        public void CleanupOld(int keepDays = KeepDays)
        {
            try
            {
                var now = _now();
                lock (_sync) { CleanupLocked(now, keepDays); }
            }
            catch (Exception)
            {
                // A log must never take the caller down.
            }
        }

        /// <remarks>The caller holds <c>_sync</c>.</remarks>
        private void CleanupLocked(DateTime now, int keepDays)
        {
            // Marked before the folder check and before any deletion, so a missing folder or a
            // failing cleanup is retried at most once a day.
            _cleanedOn = now.Date;
            if (!Directory.Exists(_dir))
            {
                return;
            }

            // "14 days ago" means the file dated exactly then is still kept and
            // the one dated the day before goes.
            var keepSince = now.Date.AddDays(-keepDays);
            foreach (var path in Directory.GetFiles(_dir, "app-*.log"))
            {
                DateTime day;
                // Only names that parse exactly as FileNameFormat are ever deleted; other files
                // matching the wildcard stay.
                if (DateTime.TryParseExact(Path.GetFileName(path), FileNameFormat,
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out day)
                    && day < keepSince)
                {
                    // A locked or protected file is skipped and tried again at the next cleanup.
                    try { File.Delete(path); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }

        private void Write(string level, string message, Exception ex)
        {
            try
            {
                var now = _now();
                var sb = new StringBuilder();
                sb.Append(now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture))
                  .Append(" [").Append(level).Append("] ").Append(message).Append(Environment.NewLine);
                if (ex != null) sb.Append(ex).Append(Environment.NewLine);
                // The file name and the record time come from one clock reading, so a record just
                // after midnight lands in the new day's file.
                var path = Path.Combine(_dir, now.ToString(FileNameFormat, CultureInfo.InvariantCulture));
                // One lock covers cleanup and append, so writes from several threads through this
                // instance never interleave.
                lock (_sync)
                {
                    // Checked on every new day, so the cleanup also runs on a PC that is
                    // never switched off.
                    if (now.Date != _cleanedOn)
                    {
                        try { CleanupLocked(now, KeepDays); }
                        catch (Exception)
                        {
                            // A broken cleanup must never stop records from being written.
                        }
                    }

                    // Recreated on every write, so a folder removed while the program runs comes
                    // back.
                    Directory.CreateDirectory(_dir);
                    // The encoding has no preamble, so a new file starts without a byte-order
                    // mark.
                    File.AppendAllText(path, sb.ToString(), Utf8NoBom);
                }
            }
            catch (Exception) { }
        }

        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
    }
}
