/*
 * Declares the injectable upload-queue operations: checking for and cancelling a running upload,
 * working through the queue directly or for a given ConnectionStatus, and queuing either a single
 * file or a batch of requests.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Contracts.FileUpload
{
    // Injectable front of the static CloudUploaderInstance.
    public interface ICloudUploaderInstanceFactory
    {
        bool IsUploadRunning();
        void CancelUpload(CancelUploadType cancelUploadType);
        void DoUploadFromQueue();
        void DoUploadFromQueueWhenReconnected(ConnectionStatus connectionStatus);
        void AddToUploadQueue(string sourceFullFilePath, string cloudFolder, Dictionary<string, object> metadata,
            UploadTarget uploadTarget, UploadData uploadData = null);
        void AddToUploadQueue(List<AddLocalUploadRequest> uploadRequests);
    }
}
