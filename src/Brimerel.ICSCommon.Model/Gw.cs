/*
 * Plain data types with no behaviour for folder listings, asset details, quota, downloads,
 * multipart uploads, user links and service bundle upload status. Related types nest:
 * FolderAssetTreeSM holds sub-folders of its own type to any depth, FileFolderAssetTreeSM holds
 * AssetInfoSM items, and MultipartUploadCompleteRequestSM holds UploadedPartSM entries. Every list
 * property starts as an empty list, so a new instance has no null list unless one is assigned.
 * Property names keep the casing written here, camelCase on most types and PascalCase on
 * AssetInfoSM, some members of UpdateFileMetadataRequestSM, and the user and status types.
 */
using System;
using System.Collections.Generic;

namespace Brimerel.ICSCommon.Model.Gw
{
    public class NewDMFolderInfoSM
    {
        public string folderName { get; set; }

        public string userName { get; set; }

        public string parentId { get; set; }
    }

    public class CreateFolderResultSM
    {
        public string assetId { get; set; }

        public string folderName { get; set; }

        public string parentId { get; set; }
    }

    public class QuotaUsageSM
    {
        /// <summary>
        /// Both values are 64-bit, so amounts beyond the int range of about 2.1 billion fit without
        /// overflow.
        /// </summary>
        public long totalQuota { get; set; }

        public long totalUsage { get; set; }
    }

    /// <summary>An item of a folder listing.</summary>
    public class AssetInfoSM
    {
        public string AssetId { get; set; }

        public string Name { get; set; }

        /// <summary>"FOLDER" or "FILE".</summary>
        public string Type { get; set; }

        public long Size { get; set; }

        public int Version { get; set; }

        public DateTime LastModified { get; set; }
    }

    /// <summary>The content of one folder.</summary>
    public class FileFolderAssetTreeSM
    {
        public string folderId { get; set; }

        public string folderName { get; set; }

        public string parentId { get; set; }

        public List<AssetInfoSM> assetInfoList { get; set; } = new List<AssetInfoSM>();
    }

    /// <summary>A folder with its sub-folders.</summary>
    public class FolderAssetTreeSM
    {
        public string folderId { get; set; }

        public string folderName { get; set; }

        /// <summary>
        /// Each sub-folder is another FolderAssetTreeSM, so reading the whole tree means recursing;
        /// an empty list marks a folder with no sub-folders.
        /// </summary>
        public List<FolderAssetTreeSM> subFolders { get; set; } = new List<FolderAssetTreeSM>();
    }

    public class AssetIdAndNameSM
    {
        public string assetId { get; set; }

        public string name { get; set; }
    }

    public class AssetDetailInfoSM
    {
        public string assetId { get; set; }

        public string name { get; set; }

        public string type { get; set; }

        public string parentId { get; set; }

        public long size { get; set; }

        public int assetVersion { get; set; }

        public DateTime created { get; set; }

        public DateTime lastModified { get; set; }

        /// <summary>
        /// Unlike the list properties this dictionary has no initial value, so it is null until
        /// assigned.
        /// </summary>
        public Dictionary<string, object> metadata { get; set; }
    }

    public class DownloadURLDetailSM
    {
        public string assetId { get; set; }

        /// <summary>0 or less: the latest version.</summary>
        public int assetVersion { get; set; }
    }

    public class DownloadURLResultSM
    {
        public string url { get; set; }

        public string fileName { get; set; }

        public long size { get; set; }
    }

    public class MultipartUploadRequestSM
    {
        public string fileName { get; set; }

        public long fileSize { get; set; }

        public string parentId { get; set; }

        /// <summary>Name of an ObjectStore.UploadType.</summary>
        public string uploadType { get; set; }
    }

    public class ServiceBundleMultipartUploadRequestSM
    {
        public string fileName { get; set; }

        public long fileSize { get; set; }

        public string ticketId { get; set; }

        public string shareWithServiceType { get; set; }

        public string signatureBroadcastQueueId { get; set; }

        public string requestedBy { get; set; }
    }

    /// <summary>Where to put the parts of a multipart upload (pre-signed part URLs).</summary>
    public class MultipartUploadResultSM
    {
        public string uploadId { get; set; }

        public string parentId { get; set; }

        /// <summary>
        /// Held as a long, so a single part size is not limited to the int range.
        /// </summary>
        public long partSize { get; set; }

        /// <summary>
        /// Starts empty; a result with no URLs offers nowhere to put parts.
        /// </summary>
        public List<string> partUrls { get; set; } = new List<string>();
    }

    public class UploadedPartSM
    {
        /// <summary>
        /// Each part number is paired with its eTag; the entries are collected in
        /// MultipartUploadCompleteRequestSM.parts.
        /// </summary>
        public int partNumber { get; set; }

        public string eTag { get; set; }
    }

    public class MultipartUploadCompleteRequestSM
    {
        public List<UploadedPartSM> parts { get; set; } = new List<UploadedPartSM>();
    }

    public class UploadCompleteResultSM
    {
        public string assetId { get; set; }

        public int assetVersion { get; set; }
    }

    public class UpdateFileMetadataRequestSM
    {
        public string AssetId { get; set; }

        public int assetVersion { get; set; }

        public bool isServiceFolder { get; set; }

        /// <summary>
        /// No initial value, so it is null unless set, unlike the list properties of the other
        /// types.
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; }
    }

    public class UserRegistrationResultSM
    {
        public string UserPrincipalId { get; set; }

        public string UserName { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Role { get; set; }
    }

    public class UnlinkUserRequestSM
    {
        public string Username { get; set; }

        public string UserPrincipalId { get; set; }
    }

    public class UnlinkUserResult
    {
        public string UserPrincipalId { get; set; }

        public string UserName { get; set; }

        public int RemainingLinkedUsers { get; set; }
    }

    /// <summary>Failed service bundle upload reported for a signature broadcast request.</summary>
    public class ServiceBundleUploadStatus
    {
        /// <summary>
        /// An int here, whereas ServiceBundleMultipartUploadRequestSM carries
        /// signatureBroadcastQueueId as a string, so moving the value between them needs a
        /// conversion.
        /// </summary>
        public int SignatureBroadcastQueueId { get; set; }

        public string FailureReason { get; set; }

        /// <summary>
        /// Starts at zero on a new instance until a count is assigned.
        /// </summary>
        public int RetryCount { get; set; }

        public string ServiceBundleUploadStatusFromIcs { get; set; }
    }
}
