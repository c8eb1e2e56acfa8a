using System;
using System.IO;

namespace VideoConnect.Core.Storage
{
    /// <summary>Где программа хранит свои файлы.</summary>
    public static class AppPaths
    {
        private const string FolderName = "VideoConnect";

        /// <summary>
        /// The program's folder under the user's local application data: settings, state, period
        /// tasks and logs. It is not created here; the first write creates it.
        /// </summary>
        public static string DataDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);
            }
        }
    }
}
