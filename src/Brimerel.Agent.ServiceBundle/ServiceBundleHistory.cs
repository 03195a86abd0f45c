using System;

namespace Brimerel.Agent.ServiceBundle
{
    /// <summary>
    /// One service-bundle request as kept in the local database (ILocalServiceBundleHistoryDal):
    /// what was asked for, where the zip is, and how far its generation and upload got.
    /// </summary>
    public class ServiceBundleHistory
    {
        public string RequestId { get; set; }
        public string ServiceBundleName { get; set; }
        public string ServiceBundleFullPath { get; set; }
        /// <summary>A ServiceBundleState name (Pending, Failed, NotificationCompleted, ...).</summary>
        public string State { get; set; }
        /// <summary>A ShareWithServiceType name (Almanac, ...).</summary>
        public string Type { get; set; }
        public string RequestedBy { get; set; }
        public string RequestedByPrincipalId { get; set; }
        /// <summary>The requested day, YYYY-MM-DD.</summary>
        public string RequestTargetDay { get; set; }
        /// <summary>The requested day as a Unix time stamp (seconds).</summary>
        public double TargettedDate { get; set; }
        public string MsSerialNumber { get; set; }
        public bool IsUploaded { get; set; }
        /// <summary>True for a bundle kept on disk only (local copy), until it is uploaded.</summary>
        public bool IsLocalCopy { get; set; }
        public string FailedReason { get; set; }
        /// <summary>Id of the upload request in the upload queue, 0 while not queued.</summary>
        public int UploadRequestId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
