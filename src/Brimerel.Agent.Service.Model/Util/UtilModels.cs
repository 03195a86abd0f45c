using System;

namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>One progress message of ProgressNotifier.</summary>
    public class NotifyItem
    {
        public string Message { get; set; }

        public string EventSource { get; set; }

        public Exception Exception { get; set; }
    }

    /// <summary>Version and environment information of the agent service (agent/general/getServiceInfo).</summary>
    public class ServiceInfo
    {
        public DateTime AgentServiceLastUpgradeDate { get; set; }

        public DateTime? ForceUpgradeDate { get; set; }

        public string AgentServiceVersion { get; set; }

        public TfcEnvironmentType TfcEnvironment { get; set; }

        public string GatewayApiUrl { get; set; }

        public string SerialNumber { get; set; }

        public bool IsAlmanacEnabled { get; set; }

        public string AgentLoginStatus { get; set; }

        public string GatewayApiVersion { get; set; }

        public DateTime GatewayApiReleaseDate { get; set; }

        public string MinimumAgentSupported { get; set; }
    }

    /// <summary>Extra data of an upload request, stored as JSON with the request.</summary>
    public class UploadData
    {
        public string ServiceBundleRequestedByUserName { get; set; }

        /// <summary>Name of a <see cref="Util.ShareWithServiceType"/> ("ServiceBundle" for service bundles), or null.</summary>
        public string ShareWithServiceType { get; set; }

        public string SignatureBroadcastQueueId { get; set; }
    }

    /// <summary>Progress of one file upload.</summary>
    public class FileUploadProgressData
    {
        public FileUploadProgressData()
        {
        }

        public FileUploadProgressData(string sourceFullFilePath)
        {
            SourceFullFilePath = sourceFullFilePath;
        }

        public int Id { get; set; }

        public string SourceFullFilePath { get; set; }

        public long TransferredBytes { get; set; }

        public long TotalBytes { get; set; }

        public int PercentDone { get; set; }

        public string Error { get; set; }
    }

    /// <summary>Upload queue progress pushed to the UI.</summary>
    public class UploadProgressItem
    {
        public UploadProgressType ProgressType { get; set; }

        public int PendingUploadCount { get; set; }

        public UploadTarget? UploadTarget { get; set; }

        public UploadData UploadData { get; set; }

        public FileUploadProgressData FileProgress { get; set; }
    }

    /// <summary>Result of linking the admin user that completes a Device Connect registration.</summary>
    public class LinkAdminUserEvent
    {
        public bool CommandInvokedFromSubscribe { get; set; }

        public string UserName { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>A user linked remotely (from the cloud).</summary>
    public class LinkUserRemoteEvent
    {
        public string UserName { get; set; }

        public bool CommandInvokedFromSubscribe { get; set; }
    }
}
