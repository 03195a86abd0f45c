/*
 * Thin file-system wrappers behind IDirectoryManager. Every member except CopyDirectoryFiles
 * passes its arguments straight to the static Directory class or to a DirectoryInfo instance, so
 * missing paths, access errors and invalid arguments reach the caller as the framework's own
 * exceptions. CopyDirectoryFiles uses GetDirectoryInfo, GetFilesFromDirectory and the
 * DirectoryInfo overload of GetDirectories to copy a directory tree, keeping only files whose
 * last-write date falls in a range. The class holds no state.
 */
namespace Brimerel.Agent.Service.Logic
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;

    using Brimerel.Agent.Service.Contracts;

    [ExcludeFromCodeCoverage]
    public class DirectoryManager : IDirectoryManager
    {
        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public DirectoryInfo CreateDirectory(string path)
        {
            return Directory.CreateDirectory(path);
        }

        public string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }

        public string[] GetFiles(string path)
        {
            return Directory.GetFiles(path);
        }

        public DirectoryInfo GetDirectoryInfo(string path)
        {
            return new DirectoryInfo(path);
        }

        public FileInfo[] GetFilesFromDirectory(DirectoryInfo directory, string searchPattern)
        {
            return directory.GetFiles(searchPattern);
        }

        public string[] GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }

        public string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetDirectories(path, searchPattern, searchOption);
        }

        public void Delete(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }

        public void Move(string sourcePath, string destPath)
        {
            Directory.Move(sourcePath, destPath);
        }

        public DirectoryInfo[] GetDirectories(DirectoryInfo directoryInfo)
        {
            return directoryInfo.GetDirectories();
        }

        /// <summary>
        /// Recursively copies every file whose last-write date is in range into a mirrored tree
        /// under destDirName. Files of the same name already there are overwritten, and nothing is
        /// deleted from the destination.
        /// </summary>
        public void CopyDirectoryFiles(string sourceDirName, string destDirName, DateTime startDate, DateTime endDate)
        {
            var dir = this.GetDirectoryInfo(sourceDirName);

            // If the destination directory does not exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Only the date part of the file's local LastWriteTime is compared, and both bounds
            // are inclusive. A file written late on the end day still matches, but a startDate
            // that carries a time of day excludes files from its own day, because their date part
            // is midnight.
            foreach (var file in this.GetFilesFromDirectory(dir, "*").Where(i => i.LastWriteTime.Date >= startDate && i.LastWriteTime.Date <= endDate).ToList())
            {
                var temppath = Path.Combine(destDirName, file.Name);
                File.Copy(file.FullName, temppath, true);
            }

            var dirs = this.GetDirectories(dir);
            foreach (var subdir in dirs)
            {
                var temppath = Path.Combine(destDirName, subdir.Name);
                // The recursive call creates the destination subdirectory on entry, so every
                // source subdirectory is mirrored even when none of its files match.
                this.CopyDirectoryFiles(subdir.FullName, temppath, startDate, endDate);
            }
        }
    }
}
