using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using VideoConnect.Core.Model;

namespace VideoConnect.Core.Storage
{
    /// <summary>
    /// <c>settings.json</c>: магазины, группы и пароль администратора. Сохранение идёт через
    /// <see cref="AtomicFile"/>.
    /// </summary>
    public sealed class SettingsStore
    {
        public const string FileName = "settings.json";

        private readonly string _filePath;
        private readonly object _sync = new object();

        public SettingsStore(string dir)
        {
            if (dir == null) throw new ArgumentNullException(nameof(dir));
            _filePath = Path.Combine(dir, FileName);
        }

        /// <summary>
        /// Loads the settings. A missing file is a first run and gives empty settings. A file
        /// that does not parse throws <see cref="JsonException"/> and is left as it is: the
        /// settings are the user's work and are never dropped silently.
        /// </summary>
        public AppSettings Load()
        {
            lock (_sync)
            {
                if (!File.Exists(_filePath)) return new AppSettings();

                string text = File.ReadAllText(_filePath, Encoding.UTF8);
                // An empty file or a bare "null" parses to null and counts as empty settings.
                AppSettings settings = JsonConvert.DeserializeObject<AppSettings>(text, JsonSetup.Settings)
                    ?? new AppSettings();
                // Callers never check these two lists for null.
                if (settings.Stores == null) settings.Stores = new List<StoreConfig>();
                if (settings.Groups == null) settings.Groups = new List<StoreGroup>();
                return settings;
            }
        }

        public void Save(AppSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            lock (_sync)
            {
                AtomicFile.WriteAllText(_filePath, JsonConvert.SerializeObject(settings, JsonSetup.Settings));
            }
        }
    }
}
