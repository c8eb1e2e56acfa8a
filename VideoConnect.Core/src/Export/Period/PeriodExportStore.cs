using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using VideoConnect.Core.Logging;
using VideoConnect.Core.Storage;

namespace VideoConnect.Core.Export.Period
{
    /// <summary>
    /// <c>period-exports.json</c>: задания за период переживают рестарт со всем
    /// своим состоянием. Сохранение идёт через <see cref="AtomicFile"/>.
    ///
    /// Испорченный файл не бросает позднее отдельными исключениями: перед
    /// передачей в модель файл проходит проверку формы — версия, списки заданий,
    /// камер и клеток, отсутствие <c>null</c>-элементов в этих списках — и любое
    /// нарушение приводит к переименованию файла в <c>.bad</c>, после которого
    /// программа запускается с пустым списком заданий.
    /// </summary>
    public sealed class PeriodExportStore
    {
        public const string FileName = "period-exports.json";
        /// <summary>
        /// Any other value in the file is treated as corrupt, not converted.
        /// </summary>
        private const int FileVersion = 1;
        private const string BadSuffix = ".bad";

        private readonly string _filePath;
        private readonly ILog _log;
        private readonly object _sync = new object();

        public PeriodExportStore(string dir, ILog log)
        {
            if (dir == null) throw new ArgumentNullException(nameof(dir));
            _filePath = Path.Combine(dir, FileName);
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Загружает все задания. Испорченный файл отодвигается в сторону и
        /// загрузка возвращает пустой список — программа запускается.
        /// </summary>
        public IReadOnlyList<PeriodExportTask> Load()
        {
            lock (_sync)
            {
                // A missing file is a normal first run: it gives an empty list and nothing is
                // renamed or logged.
                if (!File.Exists(_filePath)) return new List<PeriodExportTask>();

                string text = File.ReadAllText(_filePath, System.Text.Encoding.UTF8);

                PeriodExportFile file = null;
                Exception parseError = null;
                try
                {
                    // Only JSON errors are caught here. Read errors from ReadAllText propagate to
                    // the caller.
                    file = JsonConvert.DeserializeObject<PeriodExportFile>(text, JsonSetup.Settings);
                }
                catch (JsonException ex)
                {
                    parseError = ex;
                }

                string problem = parseError != null ? "не разбирается" : FindProblem(file);
                // Only the shape is checked. Field values such as states or days are passed on as
                // read.
                if (problem == null) return file.Tasks;

                MoveCorruptAside(problem, parseError);
                return new List<PeriodExportTask>();
            }
        }

        public void Save(IReadOnlyList<PeriodExportTask> tasks)
        {
            if (tasks == null) throw new ArgumentNullException(nameof(tasks));

            lock (_sync)
            {
                PeriodExportFile file = new PeriodExportFile
                {
                    Version = FileVersion,
                    Tasks = tasks.ToList(),
                };
                // The lock keeps Save and Load of this instance from overlapping.
                AtomicFile.WriteAllText(_filePath, JsonConvert.SerializeObject(file, JsonSetup.Settings));
            }
        }

        /// <summary>
        /// Проверяет файл до передачи в модель. Возвращает описание проблемы или
        /// <c>null</c>, если форма корректна.
        /// </summary>
        private static string FindProblem(PeriodExportFile file)
        {
            if (file == null) return "пустой файл";
            // A file without a version reads as 0, so it is also set aside as corrupt.
            if (file.Version != FileVersion) return "версия файла " + file.Version;
            if (file.Tasks == null) return "список заданий равен null";

            foreach (PeriodExportTask task in file.Tasks)
            {
                if (task == null) return "в списке заданий есть null";
                if (task.Cameras == null) return "список камер задания равен null";
                if (task.Cameras.Contains(null)) return "в списке камер задания есть null";
                if (task.Items == null) return "список клеток задания равен null";
                if (task.Items.Contains(null)) return "в списке клеток задания есть null";
            }

            return null;
        }

        private void MoveCorruptAside(string problem, Exception parseError)
        {
            string badPath = _filePath + BadSuffix;
            // Only one .bad copy is kept. File.Move on .NET Framework throws if the target exists,
            // so the old copy is deleted first.
            if (File.Exists(badPath)) File.Delete(badPath);
            File.Move(_filePath, badPath);

            _log.Error(
                "Задания за период: файл " + FileName + " испорчен (" + problem
                    + "), переименован в " + FileName + BadSuffix + ", список заданий пуст",
                parseError);
        }

        /// <summary>
        /// This is the on-disk shape: the version plus the full list of tasks with their items.
        /// </summary>
        private sealed class PeriodExportFile
        {
            public int Version { get; set; }
            public List<PeriodExportTask> Tasks { get; set; }
        }
    }
}
