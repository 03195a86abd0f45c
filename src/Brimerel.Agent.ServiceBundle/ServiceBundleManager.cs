/*
 * Builds a zip of one day's diagnostic files and either keeps it on disk or queues it for upload,
 * recording each stage in bundle history, logbook status and progress notifications. The public
 * entry points resolve the day and user, then run Generate on a thread-pool task. Generate claims
 * a process-wide busy flag under GenerationLock, runs every collector into a per-request work
 * folder, zips that folder, deletes it, and then either flags the history row as a local copy or
 * calls QueueServiceBundleUpload. QueueServiceBundleUpload subscribes once to the queue's
 * completion event, and OnFileUploadCompleted closes out history and logbook when a bundle upload
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Logic;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using Newtonsoft.Json;

namespace Brimerel.Agent.ServiceBundle
{
    /// <summary>
    /// Creates service bundles: gathers the agent's files and the instrument programs' files of the requested day
    /// into a zip, keeps its history and logbook entries, and queues it for the cloud service folder.
    /// </summary>
    public class ServiceBundleManager : IServiceBundleManager
    {
        /// <summary>
        /// Used both as the ShareWithServiceType written into a queued request's UploadData and as
        /// the text OnFileUploadCompleted searches for in that serialized UploadData, so changing
        /// it changes which finished uploads are recognised as bundles.
        /// </summary>
        public const string ShareWithServiceTypeServiceBundle = "ServiceBundle";
        private const string EventSource = "ServiceBundle";
        /// <summary>
        /// Static, so every instance shares it: it guards the check-and-set of the generation busy
        /// flag in Generate and the one-time event subscription in WatchServiceBundleUploads.
        /// </summary>
        private static readonly object GenerationLock = new object();

        private readonly ILocalAgentDb _localAgentDb;
        private readonly IProgressNotifier _progressNotifier;
        private readonly IPathManager _pathManager;
        private readonly IZipFileManager _zipFileManager;
        private readonly ServiceBundleFileNameManager _fileNameManager;
        private readonly ServiceBundleHistoryManager _historyManager;
        private readonly IServiceBundleLogbookManager _logbookManager;
        private readonly ServiceBundleManagerRequestSupportFiles _requestSupportFiles;
        /// <summary>
        /// Named collectors, each called with work folder, first day and last day and returning how
        /// many files it added; the name appears only in progress and warning text.
        /// </summary>
        private readonly List<KeyValuePair<string, Func<string, DateTime, DateTime, int>>> _collectors;
        /// <summary>
        /// Lazy, so the uploader and queue processor are resolved only when a bundle is first
        /// queued or watched, not when this manager is built.
        /// </summary>
        private readonly Lazy<ICloudUploader> _cloudUploader;
        private readonly Lazy<IUploadQueueProcessor> _uploadQueueProcessor;
        /// <summary>
        /// Set once the completion handler is attached; read and written only under GenerationLock,
        /// so the handler is added at most once per instance.
        /// </summary>
        private bool _subscribed;

        public ServiceBundleManager(ILocalAgentDb localAgentDb, IProgressNotifier progressNotifier, IPathManager pathManager,
            IZipFileManager zipFileManager, IServiceBundleFileNameManager fileNameManager, IServiceBundleHistoryManager historyManager,
            IServiceBundleLogbookManager logbookManager, IServiceBundleManagerBaseFiles baseFiles, IServiceBundleManagerXC xc,
            IServiceBundleManagerExactive exactive, IServiceBundleManagerChrome chrome, IServiceBundleManagerTNG tng,
            IServiceBundleManagerRequestSupportFiles requestSupportFiles, Lazy<ICloudUploader> cloudUploader,
            Lazy<IUploadQueueProcessor> uploadQueueProcessor)
        {
            // The service-bundle DI interfaces lack members used here, so the parts are used as the classes they are.
            _localAgentDb = localAgentDb;
            _progressNotifier = progressNotifier;
            _pathManager = pathManager;
            _zipFileManager = zipFileManager;
            // These casts throw InvalidCastException at construction if the container supplies a
            // different implementation of the interface.
            _fileNameManager = (ServiceBundleFileNameManager)fileNameManager;
            _historyManager = (ServiceBundleHistoryManager)historyManager;
            _logbookManager = logbookManager;
            _requestSupportFiles = (ServiceBundleManagerRequestSupportFiles)requestSupportFiles;
            _cloudUploader = cloudUploader;
            _uploadQueueProcessor = uploadQueueProcessor;
            // Generate runs the collectors in this list order, and all of them write into the same
            // work folder.
            _collectors = new List<KeyValuePair<string, Func<string, DateTime, DateTime, int>>>
            {
                Collector("Agent", ((ServiceBundleCollectorBase)baseFiles).CollectFiles),
                Collector("Xcalibur", ((ServiceBundleCollectorBase)xc).CollectFiles),
                Collector("Exactive", ((ServiceBundleCollectorBase)exactive).CollectFiles),
                Collector("Chromeleon", ((ServiceBundleCollectorBase)chrome).CollectFiles),
                Collector("TNG", ((ServiceBundleCollectorBase)tng).CollectFiles),
                Collector("RequestSupport", _requestSupportFiles.CollectFiles)
            };
        }

        private static KeyValuePair<string, Func<string, DateTime, DateTime, int>> Collector(string name, Func<string, DateTime, DateTime, int> collect)
        {
            return new KeyValuePair<string, Func<string, DateTime, DateTime, int>>(name, collect);
        }

        /// <summary>Starts a bundle for the cloud in the background; the state is reported through notifications and the history.</summary>
        public void GenerateServiceBundleRequest(ServiceBundleArgs args, string currentUserName, string activeUserPrincipalId, RequestSupportParams requestSupport)
        {
            // A null args, a missing day or a day not in the exact yyyy-MM-dd layout all fall back
            // to today.
            var day = ParseDay(args?.RequestTargetDay);
            // A blank caller name or principal id falls back to the active user held in the agent
            // settings.
            var userName = string.IsNullOrWhiteSpace(currentUserName) ? ICAgentSettingsInstance.ActiveTfcUsername : currentUserName;
            var principalId = string.IsNullOrWhiteSpace(activeUserPrincipalId) ? ICAgentSettingsInstance.ActiveTfcPrincipalId : activeUserPrincipalId;
            // The call returns before generation starts and the path Generate returns is
            // discarded, so the outcome reaches callers only through history, logbook and
            // notifications.
            Task.Run(() => Generate(day, userName, principalId, requestSupport, false));
        }

        /// <summary>Makes a bundle that stays on disk (uploaded later with QueueServiceBundleUpload); returns its request id.</summary>
        public string GenerateLocalCopy(RequestSupportParams args, string currentUserName, string activeUserPrincipalId)
        {
            // The id is made before the task starts so the caller can use it at once to look up
            // history or to queue the upload later.
            var requestId = NewRequestId();
            // DateTime.MinValue is treated as no incident date; any other date loses its time of
            // day, so an incident at 14:30 is bundled for that day from midnight.
            var day = args.IncidentDate == DateTime.MinValue ? DateTime.Today : args.IncidentDate.Date;
            Task.Run(() => Generate(day, currentUserName, activeUserPrincipalId, args, true, requestId));
            return requestId;
        }

        private static string NewRequestId() => Guid.NewGuid().ToString("N");

        public static DateTime ParseDay(string day)
        {
            DateTime parsed;
            // Accepts only four-digit year, two-digit month and two-digit day joined by hyphens
            // with no time part; null, empty or any other layout gives today.
            return DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
                ? parsed.Date
                : DateTime.Today;
        }

        /// <summary>Builds the zip; returns its full path, or null when it failed.</summary>
        public string Generate(DateTime day, string userName, string principalId, RequestSupportParams requestSupport, bool localCopyOnly, string requestId = null)
        {
            requestId = requestId ?? NewRequestId();
            // Explicit support parameters win; otherwise the serial comes from the stored
            // instrument configuration and can be null.
            var serial = requestSupport?.InstrumentSerialNumber ?? MassSpecSerialNumber();
            var dayText = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var name = _fileNameManager.GetServiceBundleName(serial, day, DateTime.UtcNow);
            var fullPath = Path.Combine(_pathManager.ServiceBundleFolder, name);
            // The day's midnight as a Unix timestamp, stored with history as the targeted date.
            var targettedDate = (double)UnixTimeUtil.DateTimeToUnixTimeStamp(day);

            // Checking and setting the flag under one lock lets only one caller win; the lock is
            // released before the long collecting and zipping work.
            lock (GenerationLock)
            {
                if (IAConstants.IsServiceBundleGenerationInProgess)
                {
                    const string busy = "A service bundle is already being generated, try again when it is finished";
                    // A refused request gets its own Failed history row with no file path and
                    // returns without touching the flag, which still belongs to the running
                    // generation.
                    _historyManager.InsertOrUpdateServiceBundleHistory(requestId, name, null, ServiceBundleState.Failed, ShareWithServiceType.Almanac,
                        userName, principalId, dayText, targettedDate, serial, false, busy);
                    _logbookManager.SendExecutionStatus(ServiceBundleState.Failed, ShareWithServiceType.Almanac, null, null, busy, null, name, userName);
                    return null;
                }
                IAConstants.IsServiceBundleGenerationInProgess = true;
            }

            // These static fields are shared across the process, so each new run or queued upload
            // overwrites what an earlier one stored.
            IAConstants.RequestId = requestId;
            IAConstants.ServiceBundleName = name;
            IAConstants.ServiceBundleFullPath = fullPath;
            IAConstants.ServiceBundleRequestedBy = userName;
            IAConstants.ServiceBundleRequestByPrincipalId = principalId;
            IAConstants.RequestTargetDay = dayText;
            IAConstants.MsSerialNumber = serial;

            // Collects one message per collector that threw; it is passed to the logbook on both
            // success and failure.
            var warnings = new List<string>();
            string workFolder = null;
            try
            {
                _historyManager.InsertOrUpdateServiceBundleHistory(requestId, name, fullPath, ServiceBundleState.Pending, ShareWithServiceType.Almanac,
                    userName, principalId, dayText, targettedDate, serial, false, null);
                _logbookManager.SendExecutionStatus(ServiceBundleState.Pending, ShareWithServiceType.Almanac, fullPath, null, null, null, name, userName);
                _progressNotifier.RaiseNotify(EventSource, $"Generating service bundle {name} for {dayText}", ProgressNotifyColor.Info);

                workFolder = _pathManager.GetWorkFolder(requestId);
                foreach (var collector in _collectors)
                {
                    try
                    {
                        // First and last day are the same, so each collector covers a single day.
                        var count = collector.Value(workFolder, day, day);
                        _progressNotifier.RaiseNotifyLogOnly(EventSource, $"{collector.Key}: {count} file(s) added to {name}");
                    }
                    catch (Exception ex)
                    {
                        // A failing collector only adds a warning; the remaining collectors still
                        // run and the zip is still created.
                        warnings.Add($"{collector.Key} files could not be collected: {ex.Message}");
                    }
                }
                if (requestSupport != null)
                {
                    // Request details are written into the work folder before zipping so they end
                    // up inside the bundle.
                    _requestSupportFiles.AddRequestDetails(workFolder, requestSupport);
                }
                _zipFileManager.CreateZipFromDirectory(workFolder, fullPath);
            }
            catch (Exception ex)
            {
                // Reached when history, logbook, work-folder, request-detail or zip steps throw;
                // collector failures are caught separately above.
                var error = "Service bundle generation failed: " + ex.Message;
                // The flag is cleared before the failure is recorded, so a later request can still
                // start if recording throws.
                IAConstants.IsServiceBundleGenerationInProgess = false;
                _historyManager.InsertOrUpdateServiceBundleHistory(requestId, name, fullPath, ServiceBundleState.Failed, ShareWithServiceType.Almanac,
                    userName, principalId, dayText, targettedDate, serial, false, error);
                _logbookManager.SendExecutionStatus(ServiceBundleState.Failed, ShareWithServiceType.Almanac, fullPath, null, error, warnings, name, userName);
                _logbookManager.AddLogBookEntryForSBUpload(ShareWithServiceType.Almanac, error, new UploadData { ServiceBundleRequestedByUserName = userName }, true);
                return null;
            }
            finally
            {
                // Runs after success and failure alike; if GetWorkFolder threw, workFolder is
                // still null and TryDelete skips it.
                TryDelete(workFolder);
            }

            IAConstants.IsServiceBundleGenerationInProgess = false;
            _logbookManager.AddLogBookEntryForSBUpload(ShareWithServiceType.Almanac, $"Service bundle {name} generated for {dayText}",
                new UploadData { ServiceBundleRequestedByUserName = userName }, false);
            // Still reported as Pending on success because the upload, if any, has not happened
            // yet.
            _logbookManager.SendExecutionStatus(ServiceBundleState.Pending, ShareWithServiceType.Almanac, fullPath, null, null, warnings, name, userName);

            if (localCopyOnly)
            {
                // Local copies go straight to the history table with IsLocalCopy set; without a
                // history row only the notification is raised.
                var history = _historyManager.GetServiceBundleHistory(requestId);
                if (history != null)
                {
                    history.IsLocalCopy = true;
                    _localAgentDb.LocalServiceBundleHistoryDal.InsertOrUpdate(history);
                }
                _progressNotifier.RaiseNotify(EventSource, $"Service bundle {name} saved at {fullPath}", ProgressNotifyColor.Info);
                return fullPath;
            }

            QueueServiceBundleUpload(requestId, name, fullPath, userName, principalId);
            return fullPath;
        }

        /// <summary>Puts a bundle in the upload queue for the cloud service folder and starts the queue.</summary>
        public void QueueServiceBundleUpload(string requestId, string serviceBundleName, string serviceBundleFullPath, string userName, string principalId)
        {
            // Subscribing before queueing means an upload that finishes quickly still reaches
            // OnFileUploadCompleted.
            WatchServiceBundleUploads();
            // For an unknown request id history is null, so the serial number and target day go
            // into the metadata as nulls and no upload id is linked.
            var history = _historyManager.GetServiceBundleHistory(requestId);
            var metadata = new Dictionary<string, object>
            {
                { "ServiceBundleName", serviceBundleName },
                { "RequestId", requestId },
                { "InstrumentSerialNumber", history?.MsSerialNumber },
                { "RequestTargetDay", history?.RequestTargetDay }
            };
            var uploadRequest = new LocalUploadRequest
            {
                SourceFullFilePath = serviceBundleFullPath,
                Metadata = JsonConvert.SerializeObject(metadata),
                UploadData = JsonConvert.SerializeObject(new UploadData
                {
                    ShareWithServiceType = ShareWithServiceTypeServiceBundle,
                    ServiceBundleRequestedByUserName = userName
                }),
                RequestedByUsername = userName,
                RequestedByPrincipalId = principalId,
                UploadTarget = UploadTarget.Personal,
                IsServiceUpload = true
            };

            IAConstants.RequestId = requestId;
            IAConstants.ServiceBundleName = serviceBundleName;
            IAConstants.ServiceBundleFullPath = serviceBundleFullPath;
            IAConstants.ServiceBundleRequestedBy = userName;
            IAConstants.ServiceBundleRequestByPrincipalId = principalId;
            // Cleared again in OnFileUploadCompleted when the upload ends.
            IAConstants.IsServiceBundleUploadInProgess = true;

            _cloudUploader.Value.AddUploadRequestToQueue(uploadRequest);
            if (history != null)
            {
                // Records the queue request's id against the bundle history, read after the
                // request was added to the queue.
                _historyManager.SetUploadRequestId(requestId, uploadRequest.Id);
            }
            _progressNotifier.RaiseNotify(EventSource, $"Service bundle {serviceBundleName} queued for upload", ProgressNotifyColor.Info);
            _cloudUploader.Value.DoUploadFromQueue();
        }

        /// <summary>
        /// Follows the upload queue so a finished bundle upload updates history (UpdateServiceBundleHistory, as the queue
        /// itself does for a request it refuses), flags and logbook. Done when a bundle is queued.
        /// </summary>
        public void WatchServiceBundleUploads()
        {
            // Shares the generation lock, so two callers cannot both attach the handler.
            lock (GenerationLock)
            {
                if (_subscribed)
                {
                    return;
                }
                _uploadQueueProcessor.Value.FileUploadCompleted += OnFileUploadCompleted;
                _subscribed = true;
            }
        }

        private void OnFileUploadCompleted(object sender, UploadCompleteEventArgs e)
        {
            var request = e?.UploadRequest;
            // Only service uploads whose serialized UploadData contains the bundle type text are
            // handled; any other completed upload is ignored.
            if (request == null || !request.IsServiceUpload || request.UploadData == null
                || !request.UploadData.Contains(ShareWithServiceTypeServiceBundle))
            {
                return;
            }
            try
            {
                // An explicit failure text takes precedence over the exception message; when both
                // are null the upload counts as successful.
                var error = e.UploadFailureError ?? e.Exception?.Message;
                var success = string.IsNullOrEmpty(error);
                var name = Path.GetFileName(request.SourceFullFilePath);
                IAConstants.IsServiceBundleUploadInProgess = false;
                // The history update passes bool.TrueString and the completion time in UTC,
                // together with the request's metadata, upload data and id.
                _historyManager.UpdateServiceBundleHistory(request.RequestedByPrincipalId, bool.TrueString, success, DateTime.UtcNow,
                    error, name, request.Metadata, request.UploadData, request.Id);
                // A successful upload is reported as NotificationCompleted and a failed one as
                // Failed, with the error text attached.
                _logbookManager.SendExecutionStatus(success ? ServiceBundleState.NotificationCompleted : ServiceBundleState.Failed,
                    ShareWithServiceType.Almanac, request.SourceFullFilePath, null, error, null, name, request.RequestedByUsername);
                _logbookManager.AddLogBookEntryForSBUpload(ShareWithServiceType.Almanac,
                    success ? $"Service bundle {name} uploaded to the service folder" : $"Service bundle {name} upload failed: {error}",
                    new UploadData { ServiceBundleRequestedByUserName = request.RequestedByUsername }, !success);
            }
            catch (Exception ex)
            {
                // Errors while recording are reported but not rethrown, so they do not reach the
                // queue that raised the event.
                _progressNotifier.RaiseNotifyError(EventSource, ex, "Unable to record the end of a service bundle upload", nameof(OnFileUploadCompleted));
            }
        }

        private string MassSpecSerialNumber()
        {
            try
            {
                var configs = _localAgentDb.LocalInstrumentConfigurationDal.Get();
                // Prefers the first configuration of type "MS" with a non-blank serial, then any
                // configuration with a non-blank serial; null when none match or the list is null.
                return configs?.FirstOrDefault(c => "MS".Equals(c.InstrumentType) && !string.IsNullOrWhiteSpace(c.SerialNumber))?.SerialNumber
                       ?? configs?.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.SerialNumber))?.SerialNumber;
            }
            catch (Exception)
            {
                // A database failure yields null so generation can go on without a serial number.
                return null;
            }
        }

        private static void TryDelete(string folder)
        {
            try
            {
                if (folder != null && Directory.Exists(folder))
                {
                    // Deletes recursively; I/O and permission errors are swallowed and leave the
                    // folder behind, while any other exception propagates.
                    Directory.Delete(folder, true);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }
    }
}
