using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.ShareFilesWithService;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Newtonsoft.Json;

namespace Brimerel.Agent.Service.Logic
{
    /// <summary>
    /// Shares files with service: a single file is uploaded as it is, a folder or a '|'-separated list of files
    /// is zipped first; the upload goes to the cloud service folder, tagged with the ticket id when there is one.
    /// </summary>
    public class ShareFilesWithServiceManager : IShareFilesWithServiceManager
    {
        public const string ShareWithServiceTypeShareFiles = "ShareFiles";
        private const string EventSource = "ShareWithService";
        private readonly IPathManager _pathManager;
        private readonly IZipFileManager _zipFileManager;
        private readonly IProgressNotifier _progressNotifier;
        private readonly Lazy<ICloudUploader> _cloudUploader;
        private readonly Lazy<IUploadQueueProcessor> _uploadQueueProcessor;
        private bool _subscribed;

        public ShareFilesWithServiceManager(IPathManager pathManager, IZipFileManager zipFileManager, IProgressNotifier progressNotifier,
            Lazy<ICloudUploader> cloudUploader, Lazy<IUploadQueueProcessor> uploadQueueProcessor)
        {
            _pathManager = pathManager;
            _zipFileManager = zipFileManager;
            _progressNotifier = progressNotifier;
            _cloudUploader = cloudUploader;
            _uploadQueueProcessor = uploadQueueProcessor;
        }

        public void QueueShareFilesForUpload(string shareFilePath, string ticketId)
        {
            // The path is split on '|', trimmed and stripped of empty pieces: "a.txt| |logs" gives
            // two paths, and null or blank input gives none.
            var files = (shareFilePath ?? "").Split('|').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            if (files.Count == 0)
            {
                throw new ArgumentException("No file to share");
            }
            // Every path is checked before anything is copied, so one missing entry stops the
            // share without a partial zip.
            var missing = files.FirstOrDefault(p => !File.Exists(p) && !Directory.Exists(p));
            if (missing != null)
            {
                throw new FileNotFoundException("File or folder not found: " + missing, missing);
            }
            if (string.IsNullOrWhiteSpace(ICAgentSettingsInstance.ActiveTfcUsername))
            {
                throw new InvalidOperationException("No active user to share the files as");
            }

            // Only a single existing file is uploaded as it is. A single folder, or more than one
            // path, is zipped.
            var upload = files.Count == 1 && File.Exists(files[0]) ? files[0] : ZipFiles(files, ticketId);
            // The completion handler is attached before the upload is queued and started, so it is
            // in place when this upload completes.
            Subscribe();
            var metadata = new Dictionary<string, object> { { "TicketId", ticketId }, { "SharedFiles", string.Join("|", files.Select(Path.GetFileName)) } };
            // Set before queuing; only the completion handler clears it, for uploads whose
            // UploadData contains "ShareFiles".
            IAConstants.IsSharewithServiceServiceBundleUploadInProgress = true;
            _cloudUploader.Value.AddUploadRequestToQueue(new LocalUploadRequest
            {
                SourceFullFilePath = upload,
                Metadata = JsonConvert.SerializeObject(metadata),
                UploadData = JsonConvert.SerializeObject(new UploadData
                {
                    ShareWithServiceType = ShareWithServiceTypeShareFiles,
                    ServiceBundleRequestedByUserName = ICAgentSettingsInstance.ActiveTfcUsername
                }),
                RequestedByUsername = ICAgentSettingsInstance.ActiveTfcUsername,
                RequestedByPrincipalId = ICAgentSettingsInstance.ActiveTfcPrincipalId,
                UploadTarget = UploadTarget.Personal,
                IsServiceUpload = true
            });
            _progressNotifier.RaiseNotify(EventSource, $"{Path.GetFileName(upload)} queued to be shared with service" +
                (string.IsNullOrWhiteSpace(ticketId) ? "" : " for ticket # " + ticketId), ProgressNotifyColor.Info);
            _cloudUploader.Value.DoUploadFromQueue();
        }

        private string ZipFiles(List<string> paths, string ticketId)
        {
            IAConstants.IsShareFileWithServiceGenerationInProgress = true;
            // Each zip gets its own work folder, so concurrent shares never mix files.
            var id = Guid.NewGuid().ToString("N");
            var work = _pathManager.GetWorkFolder(id);
            try
            {
                foreach (var path in paths)
                {
                    // Trimming the trailing separator keeps a folder path like "C:\logs\" from
                    // giving an empty name. Entries with the same last name share a target, and
                    // the later copy overwrites.
                    var target = Path.Combine(work, Path.GetFileName(path.TrimEnd('/', '\\')));
                    if (File.Exists(path))
                    {
                        File.Copy(path, target, true);
                        continue;
                    }
                    foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                    {
                        // The relative path depends on GetFiles returning names that start with
                        // the path as given: "C:\logs\a\b.txt" under "C:\logs" lands at
                        // "logs\a\b.txt" in the work folder.
                        var destination = Path.Combine(target, file.Substring(path.Length).TrimStart('/', '\\'));
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        File.Copy(file, destination, true);
                    }
                }
                var name = $"SharedFiles_{(string.IsNullOrWhiteSpace(ticketId) ? "NoTicket" : ticketId)}_{DateTime.UtcNow:yyyyMMddHHmmss}.zip";
                var zip = Path.Combine(_pathManager.ServiceBundleFolder, name);
                _zipFileManager.CreateZipFromDirectory(work, zip);
                return zip;
            }
            finally
            {
                // The flag is cleared and the work folder removed even when copying or zipping
                // fails. Deletion runs in the background and ignores IOException, so cleanup never
                // fails the share.
                IAConstants.IsShareFileWithServiceGenerationInProgress = false;
                Task.Run(() => { try { Directory.Delete(work, true); } catch (IOException) { } });
            }
        }

        private void Subscribe()
        {
            // The lock, together with the flag, attaches the handler only once for the life of
            // this instance, even under concurrent calls.
            lock (this)
            {
                if (_subscribed)
                {
                    return;
                }
                _uploadQueueProcessor.Value.FileUploadCompleted += (sender, e) =>
                {
                    if (e?.UploadRequest?.UploadData != null && e.UploadRequest.UploadData.Contains(ShareWithServiceTypeShareFiles))
                    {
                        IAConstants.IsSharewithServiceServiceBundleUploadInProgress = false;
                    }
                };
                _subscribed = true;
            }
        }
    }
}
