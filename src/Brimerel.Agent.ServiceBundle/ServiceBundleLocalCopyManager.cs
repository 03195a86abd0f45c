/*
 * Entry point for service bundles kept on disk. GenerateServiceBundleRequest hands creation to
 * ServiceBundleManager under the active cloud user. UploadServiceBundle checks a path, writes a
 * Pending history row under the bundle's existing request id or a new one, and then queues the
 * upload. The read methods pass straight through to the history manager.
 * DeletePendingServiceBundleHistory deletes a pending row, and also its file when the row was a
 * local copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Logic;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.ServiceBundle
{
    /// <summary>
    /// Service bundles kept on disk (a local copy made for a support request), their upload later on,
    /// and the history the local clients show.
    /// </summary>
    public class ServiceBundleLocalCopyManager : IServiceBundleLocalCopyManager
    {
        private const string EventSource = "ServiceBundle";
        private readonly ServiceBundleManager _serviceBundleManager;
        private readonly ServiceBundleHistoryManager _historyManager;
        private readonly IPathManager _pathManager;
        private readonly IProgressNotifier _progressNotifier;

        public ServiceBundleLocalCopyManager(IServiceBundleManager serviceBundleManager, IServiceBundleHistoryManager historyManager,
            IPathManager pathManager, IProgressNotifier progressNotifier)
        {
            // The service-bundle DI interfaces lack members used here, so the parts are used as the classes they are.
            _serviceBundleManager = (ServiceBundleManager)serviceBundleManager;
            // If the container supplies any other implementation, these casts throw
            // InvalidCastException when this object is built.
            _historyManager = (ServiceBundleHistoryManager)historyManager;
            _pathManager = pathManager;
            _progressNotifier = progressNotifier;
        }

        public void GenerateServiceBundleRequest(RequestSupportParams args)
        {
            // The request id returned by GenerateLocalCopy is only logged here.
            var requestId = _serviceBundleManager.GenerateLocalCopy(args, ICAgentSettingsInstance.ActiveTfcUsername, ICAgentSettingsInstance.ActiveTfcPrincipalId);
            _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Local copy service bundle requested for {args.InstrumentSerialNumber}, request id {requestId}");
        }

        /// <summary>Uploads a bundle kept on disk; it must be one of the agent's bundles.</summary>
        public void UploadServiceBundle(string serviceBundleName, string serviceBundleFullPath)
        {
            // The path is normalized first, so ".." segments are resolved before the folder check
            // and the history lookup compares like with like.
            var fullPath = Path.GetFullPath(serviceBundleFullPath);
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("Service bundle not found", fullPath);
            }
            // The normalized path has to begin with the agent's bundle folder, compared ignoring
            // case.
            if (!fullPath.StartsWith(_pathManager.ServiceBundleFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Only service bundles made by the agent can be uploaded");
            }

            // Histories come newest first, so when several rows share the path, the newest one is
            // used.
            var history = _historyManager.GetServiceBundleHistories().FirstOrDefault(h =>
                string.Equals(h.ServiceBundleFullPath, fullPath, StringComparison.OrdinalIgnoreCase));
            // With no history row a new id is made: a GUID as 32 hex digits without hyphens.
            var requestId = history?.RequestId ?? Guid.NewGuid().ToString("N");
            // The upload is queued under the active user when there is one. The history row keeps
            // its original requester, since that row is written with history?.RequestedBy first.
            var userName = ICAgentSettingsInstance.ActiveTfcUsername ?? history?.RequestedBy;
            var principalId = ICAgentSettingsInstance.ActiveTfcPrincipalId ?? history?.RequestedByPrincipalId;
            // The Pending row is written before the upload is queued, so the row under this
            // request id exists when QueueServiceBundleUpload runs. The null failedReason clears
            // any earlier failure, and 0 keeps the stored target date.
            _historyManager.InsertOrUpdateServiceBundleHistory(requestId, serviceBundleName, fullPath, ServiceBundleState.Pending,
                ShareWithServiceType.Almanac, history?.RequestedBy ?? userName, history?.RequestedByPrincipalId ?? principalId,
                history?.RequestTargetDay, history?.TargettedDate ?? 0d, history?.MsSerialNumber, false, null);
            _serviceBundleManager.QueueServiceBundleUpload(requestId, serviceBundleName, fullPath, userName, principalId);
        }

        public ServiceBundleHistory GetServiceBundleByRequestId(string requestId)
        {
            return _historyManager.GetServiceBundleHistory(requestId);
        }

        public List<ServiceBundleHistory> GetServiceBundleHistories()
        {
            return _historyManager.GetServiceBundleHistories();
        }

        public bool DeletePendingServiceBundleHistory(string requestId)
        {
            // Read before deleting, because afterwards the row and its file path are gone.
            var history = _historyManager.GetServiceBundleHistory(requestId);
            var deleted = _historyManager.DeletePendingServiceBundleHistory(requestId);
            // The file is removed only when a pending row was actually deleted, it was a local
            // copy, and the file still exists. An error from File.Delete is thrown after the row
            // is already gone.
            if (deleted && history?.IsLocalCopy == true && File.Exists(history.ServiceBundleFullPath))
            {
                File.Delete(history.ServiceBundleFullPath);
            }
            return deleted;
        }
    }
}
