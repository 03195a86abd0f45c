// Stand-in for the Brimerel object-store uploader (Brimerel.AgentApiClient.ObjectStore: S3Client, FileUploader and
// their data). The real one sends the parts of a multipart upload to pre-signed S3 URLs; here the gateway stand-in
// hands out file:// part URLs inside the stand-in cloud folder and S3Client copies the file's bytes there.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.ICSCommon.Model.Gw;

namespace Brimerel.AgentApiClient.ObjectStore
{
    public enum UploadType
    {
        Undetermined,
        LocalOnly,
        CloudAndLocal
    }

    public enum UploadResultType
    {
        Success,
        Failed,
        Cancelled,
        LocalStoreFailed
    }

    public class FileUploadResult
    {
        public UploadResultType ResultType { get; set; }

        public string ResultDisplay { get; set; }

        public UploadCompleteResultSM UploadCompleteResultSM { get; set; }
    }

    public class UploadProgressData
    {
        public int Id { get; set; }

        public string FilePath { get; set; }

        public long TransferredBytes { get; set; }

        public long TotalBytes { get; set; }

        public int PercentDone { get; set; }
    }

    public class DelegateUploadError
    {
        public string FilePath { get; set; }

        public string Message { get; set; }

        public string InnerException { get; set; }

        public Exception Exception { get; set; }
    }

    /// <summary>Sends the parts of a file to the part URLs and reports progress and errors through callbacks.</summary>
    public class S3Client
    {
        private const int ChunkSize = 1024 * 1024;
        private readonly Action<UploadProgressData, string> _progressCallback;
        private readonly Action<DelegateUploadError> _errorCallback;
        private readonly ISimpleAgentLogger _logger;

        public S3Client(Action<UploadProgressData, string> progressCallback, Action<DelegateUploadError> errorCallback, ISimpleAgentLogger logger)
        {
            _progressCallback = progressCallback;
            _errorCallback = errorCallback;
            _logger = logger;
        }

        /// <summary>
        /// Uploads the parts; returns their ETags, or null when cancelled (isCancelled) or failed (error reported).
        /// </summary>
        public List<UploadedPartSM> UploadParts(FileInfo file, MultipartUploadResultSM target, string uploadData, int id,
            Func<bool> isCancelled, Func<bool> isNetworkAvailable)
        {
            var parts = new List<UploadedPartSM>();
            var progress = new UploadProgressData { Id = id, FilePath = file.FullName, TotalBytes = file.Length };
            var buffer = new byte[ChunkSize];
            try
            {
                using (var input = file.OpenRead())
                {
                    for (var i = 0; i < target.partUrls.Count; i++)
                    {
                        if (!isNetworkAvailable())
                        {
                            throw new IOException("Network unavailable: the upload to the Brimerel cloud stopped");
                        }

                        var partPath = new Uri(target.partUrls[i]).LocalPath;
                        var remaining = Math.Min(target.partSize, file.Length - input.Position);
                        using (var output = File.Create(partPath))
                        {
                            while (remaining > 0)
                            {
                                var read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                                if (read <= 0)
                                {
                                    throw new IOException($"{file.FullName} became shorter while it was uploaded");
                                }

                                output.Write(buffer, 0, read);
                                remaining -= read;
                                progress.TransferredBytes += read;
                                progress.PercentDone = file.Length == 0 ? 100 : (int)(progress.TransferredBytes * 100 / file.Length);
                                _progressCallback?.Invoke(progress, uploadData);
                                if (isCancelled())
                                {
                                    return null;
                                }
                            }
                        }

                        parts.Add(new UploadedPartSM { partNumber = i + 1, eTag = GwClient.ETagOf(partPath) });
                    }
                }

                if (file.Length == 0)
                {
                    progress.PercentDone = 100;
                    _progressCallback?.Invoke(progress, uploadData);
                }

                return isCancelled() ? null : parts;
            }
            catch (Exception ex)
            {
                _logger?.Error("Upload of " + file.FullName + " failed", ex);
                _errorCallback?.Invoke(new DelegateUploadError
                {
                    FilePath = file.FullName,
                    Message = ex.Message,
                    InnerException = ex.InnerException?.Message,
                    Exception = ex
                });
                return null;
            }
        }
    }

    /// <summary>Multipart upload of one file: initiate on the gateway, send the parts, complete (or abort).</summary>
    public class FileUploader
    {
        private readonly S3Client _s3Client;
        private readonly GwClient _gwClient;
        private volatile bool _abortRequested;

        public FileUploader(S3Client s3Client, GwClient gwClient)
        {
            _s3Client = s3Client;
            _gwClient = gwClient;
        }

        /// <summary>
        /// Uploads the file into parentAssetId (or, for service uploads - uploadData with a ShareWithServiceType -
        /// into the instrument's service folder, under its TicketId when given).
        /// </summary>
        public FileUploadResult UploadMultipartFile(FileInfo fileInfo, string parentAssetId, UploadType uploadType, string uploadData)
        {
            _abortRequested = false;
            JObject data = null;
            try
            {
                data = string.IsNullOrWhiteSpace(uploadData) ? null : JObject.Parse(uploadData);
            }
            catch (Exception)
            {
                // not JSON: no service upload details
            }

            fileInfo.Refresh();
            if (!fileInfo.Exists)
            {
                return Failed("File not found: " + fileInfo.FullName);
            }

            var serviceType = (string)data?["ShareWithServiceType"];
            var init = !string.IsNullOrEmpty(serviceType)
                ? _gwClient.InitiateUploadToServiceFolder(new ServiceBundleMultipartUploadRequestSM
                {
                    fileName = fileInfo.Name,
                    fileSize = fileInfo.Length,
                    shareWithServiceType = serviceType,
                    ticketId = (string)data["TicketId"],
                    signatureBroadcastQueueId = (string)data["SignatureBroadcastQueueId"],
                    requestedBy = (string)data["ServiceBundleRequestedByUserName"]
                })
                : _gwClient.InitiateMultipartUpload(new MultipartUploadRequestSM
                {
                    fileName = fileInfo.Name,
                    fileSize = fileInfo.Length,
                    parentId = parentAssetId,
                    uploadType = uploadType.ToString()
                });
            if (!init.IsSuccess)
            {
                return Failed(init.Error);
            }

            var id = data?["UploadRequestId"]?.Type == JTokenType.Integer ? (int)data["UploadRequestId"] : 0;
            var parts = _s3Client.UploadParts(fileInfo, init.Result, uploadData, id, () => _abortRequested, _gwClient.IsNetworkAvailable);
            if (parts == null)
            {
                if (_gwClient.IsNetworkAvailable())
                {
                    _gwClient.AbortMultipartUpload(init.Result.uploadId);
                }

                return _abortRequested
                    ? new FileUploadResult { ResultType = UploadResultType.Cancelled, ResultDisplay = "Upload cancelled" }
                    : Failed("Upload of " + fileInfo.Name + " failed");
            }

            var complete = _gwClient.CompleteMultipartUpload(new MultipartUploadCompleteRequestSM { parts = parts }, init.Result.uploadId);
            return complete.IsSuccess
                ? new FileUploadResult { ResultType = UploadResultType.Success, ResultDisplay = "Uploaded " + fileInfo.Name, UploadCompleteResultSM = complete.Result }
                : Failed(complete.Error);
        }

        /// <summary>Cancels the running upload (its parts are dropped).</summary>
        public void AbortMultipartUpload()
        {
            _abortRequested = true;
        }

        private static FileUploadResult Failed(string message)
        {
            return new FileUploadResult { ResultType = UploadResultType.Failed, ResultDisplay = message };
        }
    }
}
