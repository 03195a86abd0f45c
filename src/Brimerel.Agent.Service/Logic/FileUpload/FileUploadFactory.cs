/*
 * Holds one FileUploader built over an S3 client and a gateway client, and turns that client's
 * progress and error callbacks into notifications. The cancellation request, the current upload
 * target and the retry count are plain properties that other code sets and that the callbacks
 * read. The progress callback aborts the multipart upload when cancellation is requested, unless
 * the upload data marks a ServiceBundle share; otherwise it publishes an InProgress item. The
 * error callback chooses its message from network availability and the retry count. Pending counts
 * are read directly from the local upload-request table.
 */
using Brimerel.AgentApiClient;
using Brimerel.AgentApiClient.ObjectStore;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Util;
using Brimerel.ICSCommon.Model.Gw;
using IGwClientFactory = Brimerel.Agent.Service.Contracts.IGwClientFactory;

namespace Brimerel.Agent.Service.Logic.FileUpload
{
    internal class FileUploadFactory : IFileUploadFactory
    {
        private readonly FileUploader _fileUpload;
        private readonly IGwClientFactory _gwClientFactory;
        private readonly IProgressNotifier _progressNotifier;
        private readonly ILocalAgentDb _localAgentDb;
        private const string UploaderEventSource = "Uploader";
        /// <summary>
        /// The error handler compares against this limit by equality only.
        /// </summary>
        private const int _maxUploadRetries = 2;

        public FileUploadFactory(IGwClientFactory gwClientFactory, IProgressNotifier progressNotifier,
            ILocalAgentDb localAgentDb)
        {
            _gwClientFactory = gwClientFactory;
            _progressNotifier = progressNotifier;
            _localAgentDb = localAgentDb;
            // The uploader is built once, here, and its S3 client reports progress and errors back
            // through this instance's two handlers.
            _fileUpload = Create();
        }

        /// <summary>
        /// Each call builds a new uploader and clients, but UploadMultipartFile only ever uses the
        /// one created in the constructor.
        /// </summary>
        public FileUploader Create()
        {
            var s3Client = new S3Client(UploadProgressCallBackHandler, UploadErrorCallBackHandler,
                ICAgentLogger.Instance);
            var gwClient = _gwClientFactory.Create();
            return new FileUploader(s3Client, gwClient);
        }
        public CancelUploadType CancelRequested { get; set; }

        public int GetPendingUploadCount()
        {
            return _localAgentDb.LocalUploadRequestDal.CountPendingUploadRequests();
        }

        public UploadTarget CurrentUploadTarget { get; set; }

        public int NumOfUploadRetries { get; set; }

        public FileUploadResult UploadMultipartFile(System.IO.FileInfo fileInfo, string parentAssetId,
             UploadType uploadType, string uploadData)
        {
            return _fileUpload.UploadMultipartFile(fileInfo, parentAssetId, uploadType, uploadData);
        }

        #region Callbacks

        public void UploadProgressCallBackHandler(UploadProgressData progressData, string uploadData)
        {
            try
            {
                UploadData uploadDataObj =
                    uploadData != null
                        ? Model.General.JsonSerializeHelper.Deserialize<UploadData>(uploadData)
                        : null;

                // The upload is aborted when any cancel is set and the upload data is missing or
                // its share type is not ServiceBundle; for example, a cancel during a
                // ServiceBundle share skips the abort and keeps reporting progress.
                if (CancelRequested != CancelUploadType.NoCancel 
                    && (uploadDataObj == null || (uploadDataObj != null && uploadDataObj.ShareWithServiceType != "ServiceBundle")))
                {
                    _fileUpload.AbortMultipartUpload();                   
                    return;
                }

                _progressNotifier.RaiseNotifyUploadProgress(new UploadProgressItem
                {
                    ProgressType = UploadProgressType.InProgress,
                    PendingUploadCount = GetPendingUploadCount() - 1,
                    UploadTarget =
                        CurrentUploadTarget,
                    UploadData = uploadDataObj,
                    FileProgress = new FileUploadProgressData(progressData.FilePath)
                    {
                        TransferredBytes = progressData.TransferredBytes,
                        TotalBytes = progressData.TotalBytes,
                        PercentDone = progressData.PercentDone,
                        Id = progressData.Id
                    }
                });
            }
            catch (System.Exception ex)
            {
                _progressNotifier.RaiseNotifyError(UploaderEventSource, ex, "UploadProgressCallBackHandler",
                    "UploadProgressCallBackHandler");
            }
        }

        public void UploadErrorCallBackHandler(DelegateUploadError uploadError)
        {
            // Network loss is checked first, so it is reported as a cancellation whatever the
            // retry count.
            if (!NetworkStatus.DetectNetworkStatusChange.IsNetworkAvailable())
            {
                _progressNotifier.RaiseNotify(UploaderEventSource, $"Upload cancelled because no network is available.",
                    ProgressNotifyColor.Orange, null);
                _progressNotifier.RaiseNotifyShowRestartUploadButtonEvent();
            }
            else if (NumOfUploadRetries == _maxUploadRetries)
            {
                _progressNotifier.RaiseNotifyError(UploaderEventSource, uploadError.Exception,
                    "Unexcepted error during upload due to- " + uploadError.Message,
                    uploadError.InnerException);
                _progressNotifier.RaiseNotify(UploaderEventSource,
                    $"Aborting upload- {uploadError.FilePath}", ProgressNotifyColor.Orange, null);
                _progressNotifier.RaiseNotifyShowRestartUploadButtonEvent();
            }
            else
            {
                _progressNotifier.RaiseNotify(UploaderEventSource, $"Retrying to upload- " +
                                                                   $"{uploadError.FilePath}, due to Unexcepted error- " +
                                                                   $"{uploadError.Message}", ProgressNotifyColor.Orange,
                    null);
            }
        }

       #endregion
    }
}
