/*
 * Queues files for cloud upload on a background task, taking either every file directly inside a
 * folder or a '|'-separated list of paths. Each candidate is checked for existence and non-zero
 * length. A .raw file is read for metadata first and dropped if the reader marks it as not to
 * upload. The surviving files become upload requests handed to the cloud uploader in one batch,
 * and each outcome or failure is reported through the progress notifier instead of being thrown to
 * the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Agent.InstrumentConfigReporter.Acquisition;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Util;

namespace Brimerel.Agent.Service.Logic.FileUpload
{
    internal class SimpleFileUploadManager : ISimpleFileUploadManager
    {
        private const string UploaderEventSource = "Uploader";

        private const string AgentEventSource = "Agent";

        /// <summary>
        /// Returns at once, because all checks run on the started task, so the caller never sees
        /// errors or how many files were queued; isFileUpload selects whether sourceFolderOrFiles
        /// is read as a folder or as a path list.
        /// </summary>
        public void QueueFilesForUpload(string sourceFolderOrFiles, bool isFileUpload = false)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {

                    if (sourceFolderOrFiles == null)
                    {
                        ProgressNotifier.Instance.RaiseNotify(AgentEventSource,
                            "Must specify a source folder");
                        return;
                    }

                    // Uploading requires a token from registration, so without one nothing is
                    // queued.
                    if (!ICAgentSettingsInstance.HasToken())
                    {
                        ProgressNotifier.Instance.RaiseNotify(AgentEventSource,
                        "Need to register before files can be uploaded to Brimerel Cloud");
                        return;
                    }

                    var files = new System.Collections.Generic.List<FileInfo>();
                    if (!isFileUpload)
                    {
                        var sourceFolder = new DirectoryInfo(sourceFolderOrFiles);
                        if (!sourceFolder.Exists)
                        {
                            ProgressNotifier.Instance.RaiseNotify(AgentEventSource,
                                "Source folder does not exist.");
                            return;
                        }
                        // GetFiles lists only the folder's top level, so files in subfolders are
                        // not queued.
                        files = sourceFolder.GetFiles().ToList();
                    }
                    else
                    {
                        // Each piece becomes one path, e.g. "a.raw|b.txt" yields two FileInfo
                        // objects; whether each exists is checked in the loop below.
                        files = sourceFolderOrFiles.Split('|').Select(x => new FileInfo(x)).ToList();
                    }

                    var addRequests = new System.Collections.Generic.List<AddLocalUploadRequest>();
                    foreach (var fileInfo in files)
                    {
                        if (!fileInfo.Exists)
                        {
                            ProgressNotifier.Instance.RaiseNotify(AgentEventSource,
                                "File \"" + fileInfo.Name + "\" does not exist and cannot be queued for Upload");
                            continue;
                        }

                        // Metadata is read before the empty-file check, so an empty .raw file
                        // still passes through the reader before being skipped.
                        var result = GetMetadataForRawFile(fileInfo);
                        if (fileInfo.Length == 0)
                        {
                            ProgressNotifier.Instance.RaiseNotify(AgentEventSource,
                                "Empty file \"" + fileInfo.Name + "\" cannot be queued for Upload");
                            continue;
                        }

                        if (result.Item2)
                        {
                            // CloudSubFolder is only the name of the file's immediate folder, e.g.
                            // C:\data\run1\x.raw gives "run1".
                            addRequests.Add(new AddLocalUploadRequest
                            {
                                SourceFullFilePath = fileInfo.FullName,
                                CloudSubFolder = fileInfo.Directory.Name,
                                Metadata = result.Item1,
                                UploadTarget = UploadTarget.Cloud
                            });
                        }
                    }

                    // Runs even when no request was built, and the message then reports 0 files
                    // and an empty path, since FirstOrDefault yields null.
                    CloudUploaderInstance.Instance.AddToUploadQueue(addRequests);
                    ProgressNotifier.Instance.RaiseNotify(AgentEventSource,
                        $"Queued {addRequests.Count} files for upload: " +
                        $"{string.Join("|", addRequests.Select(m => new FileInfo(m.SourceFullFilePath).Name))}" +
                        $" Path: {addRequests.Select(i => new FileInfo(i.SourceFullFilePath)?.Directory).FirstOrDefault()}",
                        Brimerel.Agent.Service.Model.Util.ProgressNotifyColor.Green);
                }
                catch (Exception e)
                {
                    // Any exception, including one from the uploader, ends the whole batch and is
                    // reported rather than rethrown.
                    ProgressNotifier.Instance.RaiseNotifyError(AgentEventSource, e, null, nameof(QueueFilesForUpload));
                }
            });
        }

        /// <summary>
        /// Returns the metadata and an upload flag; a file without a .raw extension gets null
        /// metadata and true, so it is uploaded without metadata.
        /// </summary>
        private Tuple<System.Collections.Generic.Dictionary<string, object>, bool> GetMetadataForRawFile(FileInfo file)
        {
            System.Collections.Generic.Dictionary<string, object> metaData = null;
            var uploadFlag = true;
            try
            {
                if (string.Equals(file.Extension, ".raw", StringComparison.OrdinalIgnoreCase))
                {
                    var result = RawFileAccess.ReadRawFileMetadata(file.FullName, false);
                    if (result.DoNotUpload == true)
                    {
                        uploadFlag = false;
                        ProgressNotifier.Instance.RaiseNotify(AgentEventSource, file.FullName + " is not a valid .raw file", Brimerel.Agent.Service.Model.Util.ProgressNotifyColor.Red);
                    }
                    else
                    {
                        metaData = result.ToDictionary();
                    }
                }
            }
            catch (Exception e)
            {
                // A read failure leaves the flag true and the metadata null, so the file is still
                // queued, just without metadata.
                ProgressNotifier.Instance.RaiseNotify(AgentEventSource, "error while reading metadata from .raw file", Brimerel.Agent.Service.Model.Util.ProgressNotifyColor.Red, e);
            }
            return new Tuple<System.Collections.Generic.Dictionary<string, object>, bool>(metaData, uploadFlag);
        }
    }
}
