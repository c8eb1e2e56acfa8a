using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VideoConnect.Core.Export
{
    /// <summary>
    /// Writes an export file hidden, so that it stays out of directory listings while it is
    /// being written. Other programs may read it but not write to it; the file becomes
    /// visible again when it is moved to its real path.
    /// </summary>
    public class ExportFiles
    {
        // These suffixes mark unfinished files; Leftovers() finds them after a crash.
        public const string DownloadSuffix = ".vcdl.part";
        public const string Mp4Suffix = ".vcmp4.part";

        private const int BufferSize = 64 * 1024;

        public virtual long GetFreeBytes(string folder)
        {
            // A relative folder resolves against the current directory before its drive root is
            // taken.
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            return new DriveInfo(root).AvailableFreeSpace;
        }

        /// <summary>
        /// The file system of the drive the folder lives on, or null when it cannot be
        /// asked, including for network paths.
        /// </summary>
        public virtual string GetDriveFormat(string folder)
        {
            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(folder));
                // A root beginning with two backslashes is a network share, and DriveInfo does not
                // accept it.
                if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\", StringComparison.Ordinal))
                {
                    return null;
                }

                return new DriveInfo(root).DriveFormat;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException
                || ex is UnauthorizedAccessException || ex is NotSupportedException)
            {
                return null;
            }
        }

        public virtual void EnsureFolder(string folder)
        {
            Directory.CreateDirectory(folder);
        }

        public virtual Stream CreateHidden(string path)
        {
            // Removed first because opening an existing hidden file with FileMode.Create fails on
            // Windows.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, BufferSize);
            try
            {
                // If hiding fails, the new file is closed and removed so no visible empty file
                // remains; the error still reaches the caller.
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
            }
            catch
            {
                stream.Dispose();
                File.Delete(path);
                throw;
            }

            return stream;
        }

        public virtual Stream OpenRead(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize);
        }

        public virtual void Move(string from, string to)
        {
            // The file keeps its attributes when moved, so Hidden is cleared first. File.Move
            // throws if the target already exists.
            var attributes = File.GetAttributes(from);
            if ((attributes & FileAttributes.Hidden) != 0)
            {
                File.SetAttributes(from, attributes & ~FileAttributes.Hidden);
            }

            File.Move(from, to);
        }

        public virtual void Delete(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public virtual bool Exists(string path)
        {
            // A folder at the path also counts, so nothing is written over a folder of that name.
            return File.Exists(path) || Directory.Exists(path);
        }

        /// <summary>Whatever a previous run left behind.</summary>
        public virtual IReadOnlyList<string> Leftovers(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return new string[0];
            }

            // Suffixes compare ignoring case, as Windows names do; subfolders are not searched.
            return Directory.EnumerateFiles(folder)
                .Where(path => path.EndsWith(DownloadSuffix, StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(Mp4Suffix, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }
}
