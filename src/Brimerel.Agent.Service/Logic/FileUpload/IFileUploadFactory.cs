/*
 * Defines how file uploaders are created and how multipart uploads of a file under a parent asset
 * are run, with progress and error callbacks. Upload retry count, cancel request and current
 * target are settable state on the same instance.
 */
using System.IO;
using Brimerel.AgentApiClient.ObjectStore;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Gw;

namespace Brimerel.Agent.Service.Logic.FileUpload
{
    /// <summary>
    /// Creates file uploaders and performs multipart uploads
    /// </summary>
    public interface IFileUploadFactory
    {
        FileUploader Create();
        void UploadProgressCallBackHandler(UploadProgressData progressData, string uploadData);
        void UploadErrorCallBackHandler(DelegateUploadError uploadError);
        FileUploadResult UploadMultipartFile(FileInfo fileInfo, string parentAssetId, UploadType uploadType, string uploadData);
        CancelUploadType CancelRequested { get; set; }
        int GetPendingUploadCount();
        UploadTarget CurrentUploadTarget { get; set; }
        int NumOfUploadRetries { get; set; }
    }
}
