/*
 * Persists the service-bundle history through the local DAL, one row per request id. Each call to
 * InsertOrUpdateServiceBundleHistory reads the row, or starts a new one, and merges in the state
 * the bundle has reached. SetUploadRequestId then links the row to its upload-queue entry.
 * UpdateServiceBundleHistory later finds the row by that upload id to record the outcome, so the
 * link has to be set before the upload ends. Writes are serialized by one lock; reads are not
 * locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.ServiceBundle
{
    /// <summary>
    /// Keeps the service-bundle history (ILocalServiceBundleHistoryDal): one row per request id,
    /// updated while the bundle is generated and when its upload request finishes.
    /// </summary>
    public class ServiceBundleHistoryManager : IServiceBundleHistoryManager
    {
        private const string EventSource = "ServiceBundle";
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IProgressNotifier _progressNotifier;
        /// <summary>
        /// Serializes the read-modify-write steps of this instance, so two updates to one row
        /// cannot overwrite each other. It does not cover other code writing through the same DAL.
        /// </summary>
        private readonly object _lock = new object();

        public ServiceBundleHistoryManager(ILocalAgentDb localAgentDb, IProgressNotifier progressNotifier)
        {
            _localAgentDb = localAgentDb;
            _progressNotifier = progressNotifier;
        }

        /// <summary>
        /// Read from the shared database facade on each use, never cached here.
        /// </summary>
        private ILocalServiceBundleHistoryDal Dal => _localAgentDb.LocalServiceBundleHistoryDal;

        public void InsertOrUpdateServiceBundleHistory(string requestId, string serviceBundleName, string serviceBundleFullPath,
            ServiceBundleState state, ShareWithServiceType type, string requestedBy, string requestedByPrincipalId,
            string requestTargetDay, double targettedDate, string msSerialNumber, bool isUploaded, string failedReason)
        {
            // A row cannot be keyed without a request id, so the call is only logged and nothing
            // is stored.
            if (string.IsNullOrWhiteSpace(requestId))
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSource, "Service bundle history not saved: no request id");
                return;
            }

            lock (_lock)
            {
                var now = DateTime.UtcNow;
                // CreatedUtc is set only when the row is new and is kept on later updates;
                // GetServiceBundleHistories sorts by it.
                var item = Dal.GetByRequestId(requestId) ?? new ServiceBundleHistory { RequestId = requestId, CreatedUtc = now };
                // A null argument keeps the stored value. State, Type, IsUploaded and FailedReason
                // are always overwritten, so passing a null failedReason clears an earlier reason.
                item.ServiceBundleName = serviceBundleName ?? item.ServiceBundleName;
                item.ServiceBundleFullPath = serviceBundleFullPath ?? item.ServiceBundleFullPath;
                item.State = state.ToString();
                item.Type = type.ToString();
                item.RequestedBy = requestedBy ?? item.RequestedBy;
                item.RequestedByPrincipalId = requestedByPrincipalId ?? item.RequestedByPrincipalId;
                item.RequestTargetDay = requestTargetDay ?? item.RequestTargetDay;
                // Zero or negative keeps the stored date; UploadServiceBundle passes 0 when it has
                // no earlier history.
                if (targettedDate > 0)
                {
                    item.TargettedDate = targettedDate;
                }
                item.MsSerialNumber = msSerialNumber ?? item.MsSerialNumber;
                item.IsUploaded = isUploaded;
                item.FailedReason = failedReason;
                item.UpdatedUtc = now;
                Dal.InsertOrUpdate(item);
            }
        }

        /// <summary>
        /// Called when an upload request ends (successfully or not). Finds the history row by its upload request id.
        /// </summary>
        public void UpdateServiceBundleHistory(string principalId, string status, bool isUploadSuccess, DateTime updatedDate,
            string uploadError, string serviceBundleName, string metadata, string uploadData, int uploadRequestId)
        {
            lock (_lock)
            {
                // Rows are found by their upload-queue id. An id of 0 or less means not queued, so
                // such calls end here without touching any row.
                var item = uploadRequestId > 0 ? Dal.GetByUploadRequestId(uploadRequestId) : null;
                if (item == null)
                {
                    return; // not a service-bundle upload
                }

                // Either signal marks a failure. For example, isUploadSuccess true with
                // uploadError "timeout" gives Failed with reason "timeout". isUploadSuccess false
                // with a null error gives Failed with reason "Upload failed".
                var failed = !isUploadSuccess || !string.IsNullOrWhiteSpace(uploadError);
                item.IsUploaded = !failed;
                item.State = (failed ? ServiceBundleState.Failed : ServiceBundleState.NotificationCompleted).ToString();
                item.FailedReason = failed ? (uploadError ?? "Upload failed") : null;
                item.ServiceBundleName = serviceBundleName ?? item.ServiceBundleName;
                // Success clears the local-copy flag; after a failure the flag keeps its value, so
                // the file on disk still counts as a local copy.
                item.IsLocalCopy = item.IsLocalCopy && failed;
                // default(DateTime) stands for "not given" and is replaced by the current UTC
                // time.
                item.UpdatedUtc = updatedDate == default(DateTime) ? DateTime.UtcNow : updatedDate;
                Dal.InsertOrUpdate(item);
                _progressNotifier.RaiseNotifyLogOnly(EventSource,
                    $"Service bundle {item.ServiceBundleName} (request {item.RequestId}) upload {(failed ? "failed: " + item.FailedReason : "completed")}");
            }
        }

        /// <summary>
        /// Does nothing when no row has this request id. It has to run before the upload finishes,
        /// because UpdateServiceBundleHistory can find the row only through this id.
        /// </summary>
        public void SetUploadRequestId(string requestId, int uploadRequestId)
        {
            lock (_lock)
            {
                var item = Dal.GetByRequestId(requestId);
                if (item == null)
                {
                    return;
                }
                item.UploadRequestId = uploadRequestId;
                item.UpdatedUtc = DateTime.UtcNow;
                Dal.InsertOrUpdate(item);
            }
        }

        public ServiceBundleHistory GetServiceBundleHistory(string requestId)
        {
            // Not locked, so it can return a row while a locked update of it is in progress.
            return Dal.GetByRequestId(requestId);
        }

        public List<ServiceBundleHistory> GetServiceBundleHistories()
        {
            // Newest first by CreatedUtc. A null result from the DAL becomes an empty list.
            return (Dal.GetAll() ?? new List<ServiceBundleHistory>()).OrderByDescending(h => h.CreatedUtc).ToList();
        }

        /// <summary>Deletes the history of a request that is still pending; returns false when there is none.</summary>
        public bool DeletePendingServiceBundleHistory(string requestId)
        {
            lock (_lock)
            {
                var item = Dal.GetByRequestId(requestId);
                // Only rows still in Pending can be deleted. The check compares the enum name, the
                // same text InsertOrUpdateServiceBundleHistory stores.
                if (item == null || item.State != ServiceBundleState.Pending.ToString())
                {
                    return false;
                }
                // True only when the DAL reports at least one deleted row.
                return Dal.DeleteByRequestId(requestId) > 0;
            }
        }
    }
}
