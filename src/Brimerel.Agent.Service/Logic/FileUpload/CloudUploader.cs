/*
 * Stores upload requests in the local database and runs the queue processor on a background task,
 * turning each finished file into a progress notification. DoUploadFromQueue uses a lock-guarded
 * IsRunning flag so that only one run starts at a time, and the flag clears when
 * StartUploadAllInQueue returns. The processor raises FileUploadCompleted for each file; the
 * handler marks the row completed, refreshes the pending count, publishes an UploadCompleted item
 * and restarts the processor while requests remain. Cancellation is a flag held on the upload
 * factory, which each new run resets to NoCancel. Folder lookup and creation are passed on to the
 * queue processor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Logic.FileUpload
{
    internal class CloudUploader : ICloudUploader
    {
        private readonly IFileUploadFactory _fileUploadFactory;

        private const string UploaderEventSource = "Uploader";
        private readonly ILocalUploadRequestDal _uploadRequestDal;
        private readonly IUploadQueueProcessor _uploadQueueProcessor;
        /// <summary>
        /// Cached number of pending rows, re-read from the factory after every insert and every
        /// completion.
        /// </summary>
        private int _pendingUploadCount;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IProgressNotifier _progressNotifier;
        private const string _uploadCancelledByUser = "Upload cancelled by user";

        public CloudUploader(ILocalAgentDb localAgentDb, IProgressNotifier progressNotifier,
            IFileUploadFactory fileUploadFactory, IUploadQueueProcessor uploadQueueProcessor)
        {
            _localAgentDb = localAgentDb;
            _uploadRequestDal = _localAgentDb.LocalUploadRequestDal;
            _progressNotifier = progressNotifier;
            _fileUploadFactory = fileUploadFactory;
            _uploadQueueProcessor = uploadQueueProcessor;
            // This subscription is made once, in the constructor, and the module registers both
            // classes as single instances, so one handler serves every completed file.
            _uploadQueueProcessor.FileUploadCompleted += HandleFileUploadCompleted;
        }

        public bool IsRunning { get; set; }

        private readonly object _runningLock = new object();

        public void AddUploadRequestToQueue(LocalUploadRequest uploadRequest)
        {
            _uploadRequestDal.Insert(uploadRequest);
            // The count is read after the insert, so it includes the new request.
            _pendingUploadCount = _fileUploadFactory.GetPendingUploadCount();
        }

        public void DoUploadFromQueue()
        {
            // The lock makes the check and the set one step, so two concurrent callers cannot both
            // start a run; the flag is cleared later outside the lock.
            lock (_runningLock)
            {
                if (IsRunning)
                    return;
                IsRunning = true;
            }

            // The flag is reset before the run starts, so a cancel left over from an earlier run
            // cannot abort this one.
            _fileUploadFactory.CancelRequested = CancelUploadType.NoCancel;

            Task.Factory.StartNew(() =>
            {
                try
                {
                    Thread.Sleep(20);

                    _uploadQueueProcessor.StartUploadAllInQueue();
                }
                finally
                {
                    // The flag is cleared in finally, so a run that throws does not block later
                    // calls to DoUploadFromQueue.
                    IsRunning = false;
                }
            });
        }

        /// <summary>
        /// This sets the cancellation request that the factory's progress callback reads while a
        /// file is uploading.
        /// </summary>
        public void SetCloudUploadType(CancelUploadType cancelUploadType)
        {
            _fileUploadFactory.CancelRequested = cancelUploadType;
        }

        #region Upload Helpers

        private void HandleFileUploadCompleted(object sender, UploadCompleteEventArgs e)
        {
            if (e.Exception != null)
            {
                _progressNotifier.RaiseNotifyError(UploaderEventSource, e.Exception, e.UploadFailureError,
                    "HandleFileUploadCompleted");
            }

            // A user cancellation is kept out of the red notification, but it is still stored as
            // the request's failure text below.
            if (e.UploadFailureError != null && e.UploadFailureError != _uploadCancelledByUser)
            {
                _progressNotifier.RaiseNotify(UploaderEventSource, e.UploadFailureError, ProgressNotifyColor.Red,
                    null);
            }

            _uploadRequestDal.UpdateIsCompleted(e.UploadRequest.Id, e.UploadFailureError, e.UploadRequest.UploadData);
            _pendingUploadCount = _fileUploadFactory.GetPendingUploadCount();
            // The exception message takes precedence over the failure text; for example, with no
            // exception and a failure of "Upload cancelled by user", that text becomes the error,
            // and with both null the error is null.
            string errorDescription = e.Exception?.Message ?? e.UploadFailureError;
            int percenetDone = 0;
            // Any non-blank error reports 0 percent, while a clean finish reports 100.
            if (string.IsNullOrWhiteSpace(errorDescription))
            {
                percenetDone = 100;
            }

            var uploadProgressItem = new UploadProgressItem
            {
                ProgressType = UploadProgressType.UploadCompleted,
                PendingUploadCount = _pendingUploadCount,
                UploadTarget =
                    e.UploadRequest.UploadTarget,
                UploadData = e.UploadRequest.UploadData.Deserialize<UploadData>(),
                FileProgress = new FileUploadProgressData(e.UploadRequest.SourceFullFilePath)
                {
                    Error = errorDescription,
                    PercentDone = percenetDone,
                    Id = e.UploadRequest.Id
                }
            };
            _progressNotifier.RaiseNotifyUploadProgress(uploadProgressItem);

            // Calling the processor again from the completion handler keeps draining the queue
            // until the pending count reaches zero.
            if (_pendingUploadCount > 0)
            {
                _uploadQueueProcessor.StartUploadAllInQueue();
            }
        }

        #endregion

        public bool CheckBaseCloudFolderExists(string userName, string baseCloudFolderId)
        {
            return _uploadQueueProcessor.CheckBaseCloudFolderExists(userName, baseCloudFolderId);
        }

        public string GetCloudFolderIdOrCreate(string userName, string parentAssetId, string folderName)
        {
            return _uploadQueueProcessor.GetCloudFolderIdOrCreateForBaseFolder(userName, parentAssetId, folderName);
        }
    }
}
