/*
 * Thin stateless wrappers behind IFileManager over File, FileInfo, FileVersionInfo and
 * System.Version. Each method passes its arguments straight through, so the framework's return
 * values and exceptions reach the caller unchanged.
 */
namespace Brimerel.Agent.Service.Logic
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;

    using Brimerel.Agent.Service.Contracts;

    [ExcludeFromCodeCoverage]
    public class FileManager : IFileManager
    {
        public void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            File.Copy(sourceFileName, destFileName, overwrite);
        }

        public void WriteAllLines(string path, List<string> lines)
        {
            File.WriteAllLines(path, lines);
        }

        public void WriteAllText(string path, string contents)
        {
            File.WriteAllText(path, contents);
        }

        public FileInfo GetFileInfo(string fullPath)
        {
            return new FileInfo(fullPath);
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public FileVersionInfo GetVersionInfo(string fileName)
        {
            return FileVersionInfo.GetVersionInfo(fileName);
        }

        public System.Version GetVersion(string version)
        {
            // Parses a dotted string such as 4.1.2 into a Version; text that is not two to four
            // non-negative integer parts throws instead of returning null.
            return new System.Version(version);
        }

        public bool Exists(string path)
        {
            return File.Exists(path);
        }
    }
}
