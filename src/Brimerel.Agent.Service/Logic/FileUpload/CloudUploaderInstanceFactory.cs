/*
 * Implements ICloudUploaderInstanceFactory by forwarding each call unchanged to
 * CloudUploaderInstance.Instance, which lets injected consumers reach the static uploader front
 * end. CloudUploaderInstance.Init must have run before any of these calls, since Instance is null
 * until then and would throw a NullReferenceException here.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Brimerel.Agent.Service.Contracts.FileUpload;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Logic.FileUpload
{
    [ExcludeFromCodeCoverage]
    public class CloudUploaderInstanceFactory : ICloudUploaderInstanceFactory
    {
        public bool IsUploadRunning()
        {
            return CloudUploaderInstance.Instance.IsUploadRunning();
        }

        public void CancelUpload(CancelUploadType cancelUploadType)
        {
            CloudUploaderInstance.Instance.CancelUpload(cancelUploadType);
        }

        public void DoUploadFromQueue()
        {
            CloudUploaderInstance.Instance.DoUploadFromQueue();
        }

        public void DoUploadFromQueueWhenReconnected(ConnectionStatus connectionStatus)
        {
            CloudUploaderInstance.Instance.DoUploadFromQueueWhenReconnected(connectionStatus);
        }

        public void AddToUploadQueue(string sourceFullFilePath, string cloudFolder, Dictionary<string, object> metadata,
            UploadTarget uploadTarget, UploadData uploadData = null)
        {
            // The optional uploadData is passed through explicitly, so a null here reaches the
            // instance as null.
            CloudUploaderInstance.Instance.AddToUploadQueue(sourceFullFilePath, cloudFolder, metadata, uploadTarget, uploadData);
        }

        public void AddToUploadQueue(List<AddLocalUploadRequest> uploadRequests)
        {
            CloudUploaderInstance.Instance.AddToUploadQueue(uploadRequests);
        }
    }
}
