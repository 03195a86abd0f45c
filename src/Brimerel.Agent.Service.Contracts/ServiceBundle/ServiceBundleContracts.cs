using System;
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Contracts.ServiceBundle
{
    // Collects instrument and agent files into a service bundle and uploads it to the service folder.
    public interface IServiceBundleManager
    {
        void GenerateServiceBundleRequest(ServiceBundleArgs args, string currentUserName, string activeUserPrincipalId,
            RequestSupportParams requestSupportParams = null);
    }

    // Service bundles kept as a local copy, uploaded later on request.
    public interface IServiceBundleLocalCopyManager
    {
        void UploadServiceBundle(string serviceBundleName, string serviceBundleFullPath);
        void GenerateServiceBundleRequest(RequestSupportParams args);
        /// <summary>
        /// The full global:: path names the type in Brimerel.Agent.ServiceBundle; a shorter
        /// ServiceBundle.… here would resolve to this namespace instead.
        /// </summary>
        global::Brimerel.Agent.ServiceBundle.ServiceBundleHistory GetServiceBundleByRequestId(string requestId);
        List<global::Brimerel.Agent.ServiceBundle.ServiceBundleHistory> GetServiceBundleHistories();
        // false when there was no pending entry for the request
        bool DeletePendingServiceBundleHistory(string requestId);
    }

    public interface IServiceBundleHistoryManager
    {
        void InsertOrUpdateServiceBundleHistory(string requestId, string serviceBundleName, string serviceBundleFullPath,
            ServiceBundleState state, ShareWithServiceType type, string requestedBy, string requestedByPrincipalId,
            string requestTargetDay, double targettedDate, string msSerialNumber, bool isUploaded, string failedReason);

        void UpdateServiceBundleHistory(string principalId, string status, bool isUploadSuccess, DateTime updatedDate,
            string uploadError, string serviceBundleName, string metadata, string uploadData, int uploadRequestId);
    }

    // Service-bundle entries in the cloud logbook and execution status sent to the cloud.
    public interface IServiceBundleLogbookManager
    {
        void SendExecutionStatus(ServiceBundleState state, ShareWithServiceType type, string serviceBundleFullPath,
            FileUploadProgressData progress, string errorMessage, List<string> warnings, string serviceBundleName, string requestedBy);

        void AddLogBookEntryForSBUpload(ShareWithServiceType type, string message, UploadData uploadData, bool isError);

        // Marks a service bundle still uploading as pending (it resumes on reconnect) when the agent disconnects.
        void UpdateStateOnAgentDisconnect();
    }

    // Registered in AgentLogicDI; used only by the service-bundle implementation.
    public interface IServiceBundleFileNameManager
    {
    }

    /// <summary>
    /// These interfaces declare no members, so code holding one can call nothing through it.
    /// </summary>
    public interface IServiceBundleManagerTNG
    {
    }

    public interface IServiceBundleManagerBaseFiles
    {
    }

    public interface IServiceBundleManagerExactive
    {
    }

    public interface IServiceBundleManagerXC
    {
    }

    public interface IServiceBundleManagerChrome
    {
    }

    public interface IServiceBundleManagerRequestSupportFiles
    {
    }
}
