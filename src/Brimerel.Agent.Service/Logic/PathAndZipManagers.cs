/*
 * Gives the agent's folder paths and zips folders for service bundles. The root and log paths come
 * from ICAgentPaths. ServiceBundleFolder creates its folder on every read. GetWorkFolder returns
 * an emptied per-request folder under it, whose contents CreateZipFromDirectory can pack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Logic
{
    /// <summary>
    /// The agent's folders: its root (data, settings, database), its logs, and where service bundles are made.
    /// </summary>
    public class PathManager : IPathManager
    {
        public const string ServiceBundleFolderName = "ServiceBundles";

        public string AgentRootFolder => ICAgentPaths.ICAgentRootFolder;

        public string AgentLogFolder => ICAgentPaths.CloudAgentLogPath();

        /// <summary>
        /// Reading this property creates the folder if it is missing, so callers always get a path
        /// that exists.
        /// </summary>
        public string ServiceBundleFolder => Directory.CreateDirectory(Path.Combine(AgentRootFolder, ServiceBundleFolderName)).FullName;

        /// <summary>An empty folder to gather the files of one request in.</summary>
        public string GetWorkFolder(string requestId)
        {
            var folder = Path.Combine(ServiceBundleFolder, "work", requestId);
            // A folder left from an earlier run with the same requestId is deleted with all its
            // files, so the request starts empty.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            return Directory.CreateDirectory(folder).FullName;
        }
    }

    /// <summary>Zips folders (System.IO.Compression).</summary>
    public class ZipFileManager : IZipFileManager
    {
        public void CreateZipFromDirectory(string sourceFolder, string zipFullPath)
        {
            // An existing zip at the target path is replaced rather than added to. The target's
            // folder is created first because CreateFromDirectory needs it to exist.
            if (File.Exists(zipFullPath))
            {
                File.Delete(zipFullPath);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(zipFullPath));
            // false leaves out the source folder's own name, so entry paths are relative to it.
            ZipFile.CreateFromDirectory(sourceFolder, zipFullPath, CompressionLevel.Optimal, false);
        }

        public List<string> GetEntryNames(string zipFullPath)
        {
            using (var zip = ZipFile.OpenRead(zipFullPath))
            {
                // The list is built with ToList before the archive is disposed.
                return zip.Entries.Select(e => e.FullName).ToList();
            }
        }
    }
}
