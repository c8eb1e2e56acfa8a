using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using VideoConnect.Core.Archive;
using VideoConnect.Core.Logging;

namespace VideoConnect.Core.Storage
{
    /// <summary>
    /// <c>state.json</c>: что программа запомнила между запусками — последний магазин,
    /// свёрнутые группы, папку выгрузок, камеры архива каждого магазина и дни и часы выгрузки
    /// за период.
    ///
    /// Испорченный файл читается как пустое состояние: потеря запомненного не мешает запуску.
    /// Методы можно вызывать из любых потоков.
    /// </summary>
    public sealed class StateStore
    {
        public const string FileName = "state.json";

        private readonly string _filePath;
        private readonly ILog _log;
        private readonly object _sync = new object();

        public StateStore(string dir, ILog log)
        {
            if (dir == null) throw new ArgumentNullException(nameof(dir));
            _filePath = Path.Combine(dir, FileName);
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>Null when no store was remembered.</summary>
        public Guid? LoadLastStoreId()
        {
            return Read(s => s.LastStoreId);
        }

        public void SaveLastStoreId(Guid id)
        {
            Change(s => s.LastStoreId = id);
        }

        /// <summary>A new set the caller may change; empty when nothing was remembered.</summary>
        public ISet<Guid> LoadCollapsedGroups()
        {
            return Read(s => new HashSet<Guid>(s.CollapsedGroups ?? new List<Guid>()));
        }

        public void SaveCollapsedGroups(IEnumerable<Guid> groupIds)
        {
            List<Guid> ids = groupIds.ToList();
            Change(s => s.CollapsedGroups = ids);
        }

        /// <summary>The folder as the user last chose it, or null; whether it still exists is not checked.</summary>
        public string LoadExportFolder()
        {
            return Read(s => s.ExportFolder);
        }

        public void SaveExportFolder(string folder)
        {
            Change(s => s.ExportFolder = folder);
        }

        /// <summary>The cameras last chosen in the store's archive, or null when none were remembered.</summary>
        public IReadOnlyList<ArchiveCameraKey> LoadArchiveCameras(Guid storeId)
        {
            return Read(s =>
            {
                List<ArchiveCameraKey> keys = null;
                if (s.ArchiveCameras != null) s.ArchiveCameras.TryGetValue(storeId, out keys);
                return keys;
            });
        }

        public void SaveArchiveCameras(Guid storeId, IReadOnlyList<ArchiveCameraKey> cameras)
        {
            List<ArchiveCameraKey> keys = cameras.ToList();
            Change(s =>
            {
                if (s.ArchiveCameras == null) s.ArchiveCameras = new Dictionary<Guid, List<ArchiveCameraKey>>();
                s.ArchiveCameras[storeId] = keys;
            });
        }

        /// <summary>Null when no period export was made yet.</summary>
        public PeriodWindowMemory LoadPeriodWindow()
        {
            return Read(s => s.PeriodWindow);
        }

        public void SavePeriodWindow(PeriodWindowMemory memory)
        {
            Change(s => s.PeriodWindow = memory);
        }

        private T Read<T>(Func<StateFile, T> get)
        {
            lock (_sync)
            {
                return get(ReadFile());
            }
        }

        /// <summary>
        /// Reads the file, changes one value and writes the whole file back, all under the lock, so
        /// saves from different threads never lose each other's values.
        /// </summary>
        private void Change(Action<StateFile> change)
        {
            lock (_sync)
            {
                StateFile state = ReadFile();
                change(state);
                AtomicFile.WriteAllText(_filePath, JsonConvert.SerializeObject(state, JsonSetup.Settings));
            }
        }

        /// <remarks>The caller holds <c>_sync</c>. Read errors propagate; only a damaged content reads as empty.</remarks>
        private StateFile ReadFile()
        {
            if (!File.Exists(_filePath)) return new StateFile();

            string text = File.ReadAllText(_filePath, Encoding.UTF8);
            try
            {
                // An empty file or a bare "null" parses to null.
                return JsonConvert.DeserializeObject<StateFile>(text, JsonSetup.Settings) ?? new StateFile();
            }
            catch (JsonException ex)
            {
                // The next save overwrites the damaged file with a good one.
                _log.Error("Файл " + FileName + " испорчен, запомненное состояние пусто", ex);
                return new StateFile();
            }
        }

        /// <summary>The on-disk shape.</summary>
        private sealed class StateFile
        {
            public Guid? LastStoreId { get; set; }
            public List<Guid> CollapsedGroups { get; set; }
            public string ExportFolder { get; set; }
            public Dictionary<Guid, List<ArchiveCameraKey>> ArchiveCameras { get; set; }
            public PeriodWindowMemory PeriodWindow { get; set; }
        }
    }
}
