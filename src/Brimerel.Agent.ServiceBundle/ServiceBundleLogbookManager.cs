/*
 * Reports the state of a service bundle in three ways. SendExecutionStatus pushes the state to the
 * local clients, logs it, and sends it to the gateway against the request id held in IAConstants.
 * AddLogBookEntryForSBUpload buffers an instrument event in the local database and starts a
 * background send. UpdateStateOnAgentDisconnect reads the in-progress upload from the static
 * IAConstants fields, records it as Pending with a reason, reports that state through
 * SendExecutionStatus, and then clears the in-progress flag.
 */
using System;
using System.Collections.Generic;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.ServiceBundle
{
    /// <summary>
    /// Reports the state of a service bundle: to the local clients (RaiseNotifyServiceBundleStatus) and
    /// to the instrument's cloud logbook (buffered AddInstrumentEvent, sent by ISynchronizeDataToCloud).
    /// </summary>
    public class ServiceBundleLogbookManager : IServiceBundleLogbookManager
    {
        private const string EventSource = "ServiceBundle";
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IProgressNotifier _progressNotifier;
        private readonly ServiceBundleHistoryManager _historyManager;
        private readonly IGwClientFactory _gwClientFactory;

        public ServiceBundleLogbookManager(ILocalAgentDb localAgentDb, IProgressNotifier progressNotifier, IServiceBundleHistoryManager historyManager,
            IGwClientFactory gwClientFactory)
        {
            _localAgentDb = localAgentDb;
            _progressNotifier = progressNotifier;
            _gwClientFactory = gwClientFactory;
            _historyManager = (ServiceBundleHistoryManager)historyManager; // its reading members are not on the DI interface
        }

        public void SendExecutionStatus(ServiceBundleState state, ShareWithServiceType type, string serviceBundleFullPath,
            FileUploadProgressData progress, string errorMessage, List<string> warnings, string serviceBundleName, string requestedBy)
        {
            // Counts as uploaded only for NotificationCompleted with no error text; Pending, or
            // NotificationCompleted with a message, gives false.
            var isUploaded = state == ServiceBundleState.NotificationCompleted && string.IsNullOrEmpty(errorMessage);
            // The client broadcast goes through the static ProgressNotifier.Instance, not the
            // injected notifier. A null warnings list becomes empty, and the time stamp is local
            // time as text.
            ProgressNotifier.Instance.RaiseNotifyServiceBundleStatus(state, type, serviceBundleName, serviceBundleFullPath,
                errorMessage, warnings ?? new List<string>(), progress, isUploaded, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            _progressNotifier.RaiseNotifyLogOnly(EventSource,
                $"Service bundle {serviceBundleName} ({type}) requested by {requestedBy}: {state}" + (errorMessage == null ? "" : " - " + errorMessage));
            // The request id comes from the shared IAConstants.RequestId, not from a parameter, so
            // the status is sent against whichever request is current there.
            var result = _gwClientFactory.UpdateServiceBundleUploadStatus(new UpdateServiceBundleExecutionStatus
            {
                RequestId = IAConstants.RequestId, Status = state.ToString(), FileName = serviceBundleName, ErrorMessage = errorMessage, RequestedBy = requestedBy
            });
            // A failed cloud update is only logged; nothing is retried or thrown.
            if (!result.IsSuccess)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Service bundle status not sent to the cloud: {result.ErrorDetail ?? result.Error}");
            }
        }

        public void AddLogBookEntryForSBUpload(ShareWithServiceType type, string message, UploadData uploadData, bool isError)
        {
            try
            {
                var userName = uploadData?.ServiceBundleRequestedByUserName;
                // The principal id is attached only when the requester equals the active user, and
                // is null otherwise. With null uploadData the user name is null, so it still
                // matches when no active user is set.
                var logbookEvent = new AddInstrumentEvent(EventCategory.Agent, userName,
                    userName == ICAgentSettingsInstance.ActiveTfcUsername ? ICAgentSettingsInstance.ActiveTfcPrincipalId : null)
                {
                    EventTimestamp = UnixTimeUtil.UnixTimeNow(),
                    EventValue = $"{(isError ? "Error" : "Info")}: {type} service bundle: {message}"
                };
                // The event is stored before the send is started, so it stays buffered until the
                // background synchronization delivers it.
                _localAgentDb.BufferedMessageDal.InsertMessage(logbookEvent);
                _localAgentDb.SynchronizeManager.TrySynchronize(false);
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError(EventSource, ex, "Unable to add a logbook entry for the service bundle", nameof(AddLogBookEntryForSBUpload));
            }
        }

        /// <summary>
        /// The cloud was disconnected (or the agent stops): an upload that was running is halted and
        /// resumes when the upload queue runs again; record that in the history and tell the clients.
        /// </summary>
        public void UpdateStateOnAgentDisconnect()
        {
            // Nothing to record unless an upload is flagged as running and a request id is set.
            if (!IAConstants.IsServiceBundleUploadInProgess || string.IsNullOrEmpty(IAConstants.RequestId))
            {
                return;
            }

            const string reason = "Agent disconnected while the service bundle upload was in progress; it resumes when the agent reconnects";
            // The stored row is read only for its RequestTargetDay; passing 0 as the date keeps
            // the stored one.
            var history = _historyManager.GetServiceBundleHistory(IAConstants.RequestId);
            _historyManager.InsertOrUpdateServiceBundleHistory(IAConstants.RequestId, IAConstants.ServiceBundleName,
                IAConstants.ServiceBundleFullPath, ServiceBundleState.Pending, ShareWithServiceType.Almanac,
                IAConstants.ServiceBundleRequestedBy, IAConstants.ServiceBundleRequestByPrincipalId, history?.RequestTargetDay,
                0d, IAConstants.MsSerialNumber, false, reason);
            // The reason goes out as the error message, so isUploaded is false and the log line
            // carries the reason.
            SendExecutionStatus(ServiceBundleState.Pending, ShareWithServiceType.Almanac, IAConstants.ServiceBundleFullPath, null,
                reason, null, IAConstants.ServiceBundleName, IAConstants.ServiceBundleRequestedBy);
            // The flag is cleared last, so a repeated call returns at the first check.
            IAConstants.IsServiceBundleUploadInProgess = false;
        }
    }
}
