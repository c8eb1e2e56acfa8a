using System.IO;
using System.Text;

namespace VideoConnect.Core.Storage
{
    /// <summary>
    /// Writes a whole file so that a crash or power loss leaves either the old file or the new
    /// one, never a torn mix.
    /// </summary>
    public static class AtomicFile
    {
        private const string TempSuffix = ".tmp";

        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Writes <paramref name="text"/> as UTF-8 to a temporary file beside the target, flushes
        /// it to disk and only then puts it in the target's place. The folder is created if
        /// missing.
        /// </summary>
        public static void WriteAllText(string path, string text)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);

            var tempPath = path + TempSuffix;
            var bytes = Utf8NoBom.GetBytes(text);
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flushed through the OS cache, so the rename below never points at data still
                // in memory.
                stream.Flush(true);
            }

            if (File.Exists(path))
            {
                File.Replace(tempPath, path, null);
            }
            else
            {
                File.Move(tempPath, path);
            }
        }
    }
}
