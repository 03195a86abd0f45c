/*
 * Drains the local upload queue one request at a time and reports each outcome through the
 * progress notifier and two completion events. StartUploadAllInQueue runs the main loop. On each
 * pass it re-checks network, cloud connection, registration and update state, then fetches the
 * next request from the upload request DAL and validates it. For Cloud targets it also checks
 * quota and resolves the target folder. It then uploads through the file upload factory with up to
 * two attempts. After a success it sends the request's metadata to the gateway. The cancel flag
 * and the retry counters are shared with the factory, and the factory reads them during the
 * upload.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Linq;
using System.Collections.Generic;

using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Util;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.NetworkStatus;
using Brimerel.AgentApiClient.ObjectStore;
using Brimerel.Agent.Service.Contracts;
using Brimerel.ICSCommon.Model.Gw;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Model.Signatures;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Logic.FileUpload
{
    /// <summary>
    /// Not thread-safe as written: the retry counter, pending count and current target are plain
    /// instance fields that the upload loop overwrites on each pass.
    /// </summary>
    public class UploadQueueProcessor : IUploadQueueProcessor
    {
        #region Attributes 

        /// <summary>
        /// Taken from the local database in the constructor rather than injected, so it shares that
        /// database's lifetime.
        /// </summary>
        private readonly ILocalUploadRequestDal _uploadRequestDal;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IServiceBundleHistoryManager _serviceBundleHistoryManager;
        /// <summary>
        /// The null initialisers are overwritten by the constructor, so after construction these
        /// hold whatever the caller injected.
        /// </summary>
        private readonly ICloudUploadValidator _cloudUploadValidator = null;
        private readonly ICloudConnectionManager _cloudConnectionManager = null;
        private readonly IFileUploadFactory _fileUploadFactory = null;
        private readonly IFileManager _fileManager;
        private readonly IProgressNotifier _progressNotifier;
        private readonly IGwClientFactory _gwClientFactory;
        private readonly IAdaptGwClient _adaptGwClient;
        /// <summary>
        /// Refreshed from the factory or the DAL at several points in the loop; it only feeds
        /// progress items and the stop check in the duplicate-request branch.
        /// </summary>
        private int _pendingUploadCount;

        // Upload Retries for failed upload attempts.
        private int _numOfUploadRetries = 0;
        /// <summary>
        /// Attempts per file. The loop runs i = 1 and i = 2, so a file that fails twice is reported
        /// as failed "after 2 tries".
        /// </summary>
        private const int _maxUploadRetries = 2;
        /// <summary>
        /// Mirrors the target of the file being uploaded and is copied into the factory before each
        /// attempt.
        /// </summary>
        private UploadTarget _currentUploadTarget;

        private const string UploaderEventSource = "Uploader";
        private const string _uploadCancelledByUser = "Upload cancelled by user";

        #endregion Attributes 

        #region Events 

        /// <summary>
        /// Raised once for each request that finishes, whether it succeeds, fails validation, fails
        /// quota, fails folder creation, exhausts its retries or is cancelled.
        /// </summary>
        public event EventHandler<UploadCompleteEventArgs> FileUploadCompleted;
        /// <summary>
        /// Parallel service-bundle notification raised next to FileUploadCompleted, carrying a
        /// ServiceBundleState or completion flag as a string.
        /// </summary>
        public event EventHandler<NotifyServiceBundleStatusEventArgs> SBFileUploadCompleted;

        #endregion Events 

        #region Constructors 

        public UploadQueueProcessor(
            ICloudUploadValidator cloudUploadValidator,
            ILocalAgentDb localAgentDb,
            ICloudConnectionManager cloudConnectionManager,
            IProgressNotifier progressNotifier,
            IFileUploadFactory fileUploadFactory,
            IFileManager fileManager,
            IGwClientFactory gwClientFactory,
            IAdaptGwClient adaptGwClient,
            IServiceBundleHistoryManager serviceBundleHistoryManager)
        {
            this._localAgentDb = localAgentDb;
            this._cloudUploadValidator = cloudUploadValidator;
            this._cloudConnectionManager = cloudConnectionManager;
            // Dereferences localAgentDb immediately, so a null database throws
            // NullReferenceException here rather than on first use.
            this._uploadRequestDal = this._localAgentDb.LocalUploadRequestDal;
            this._progressNotifier = progressNotifier;
            this._fileManager = fileManager;
            this._fileUploadFactory = fileUploadFactory;
            this._gwClientFactory = gwClientFactory;
            this._adaptGwClient = adaptGwClient;
            this._serviceBundleHistoryManager = serviceBundleHistoryManager;
        }

        #endregion Constructors 

        #region Public Methods 

        /// <summary>
        /// Blocking call that loops until the queue yields no request, a guard fails, quota is
        /// short or the user cancels; it catches its own exceptions and reports them instead of
        /// throwing.
        /// </summary>
        public void StartUploadAllInQueue()
        {
            try
            {
                // Early exit when the factory reports nothing pending avoids preventing sleep and
                // building a token for an empty queue.
                _pendingUploadCount = _fileUploadFactory.GetPendingUploadCount();

                if (_pendingUploadCount == 0)
                {
                    _progressNotifier.RaiseNotify(UploaderEventSource, "No files to upload in StartUploadAllInQueue()", ProgressNotifyColor.Blue);
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failure while counting is treated like an empty queue: it is reported and
                // nothing is uploaded.
                _progressNotifier.RaiseNotifyError(UploaderEventSource, ex, "Error while checking for pending upload reqeusts", $"{nameof(StartUploadAllInQueue)}");
                return;
            }

            // Declared outside the try so the finally block can report which request was current
            // when the loop ended.
            LocalUploadRequest uploadRequest = null;
            // Holds the request fetched on the previous pass; the next fetch is compared against
            // it by Id.
            LocalUploadRequest previousUploadRequest = null;

            try
            {
                // Paired with AllowSleep in the finally block, which runs on every exit from this
                // try, including the silent return just below.
                SystemSleepBehaviour.PreventSleepAndMonitorOff();

                // Unlike the identical check inside the loop, this one returns without any
                // notification.
                if (!ICAgentSettingsInstance.HasToken())
                {
                    // silently return.
                    return;
                }

                // One token object is reused for the whole run; the username and principal are
                // overwritten per request at the start of each valid upload.
                var unt = new AdaptUserNameInstrumentToken
                {
                    MasterToken = ICAgentSettingsInstance.Token.MasterTokenUnencrypted,
                    DeviceId = ICAgentSettingsInstance.Token.DeviceId,
                    Username = null,
                    UserPrincipalId = null,
                };

                // Counts non-duplicate fetches, including the final null one, so the "queue is
                // empty" message only appears once at least one request was fetched first.
                var numberOfTries = 0;
                Stopwatch stopWatch = new Stopwatch();

                // Each guard below is re-evaluated before every fetch, so losing the network or
                // the token mid-queue stops the run between files.
                while (true)
                {
                    // No network and no cloud connection also show the restart button; the
                    // registration and update-in-progress guards below return without it.
                    if (!DetectNetworkStatusChange.IsNetworkAvailable())
                    {
                        _progressNotifier.RaiseNotify(UploaderEventSource, "Upload cancelled because no network is available.", ProgressNotifyColor.Red);
                        _progressNotifier.RaiseNotifyShowRestartUploadButtonEvent();
                        return;
                    }

                    if (!_cloudConnectionManager.IsConnectAllowed)
                    {
                        _progressNotifier.RaiseNotify(UploaderEventSource, "Upload cancelled because cloud is disconnected from Tfc.", ProgressNotifyColor.Red);
                        _progressNotifier.RaiseNotifyShowRestartUploadButtonEvent();
                        return;
                    }

                    if (!ICAgentSettingsInstance.HasToken())
                    {
                        _progressNotifier.RaiseNotify(UploaderEventSource, "Upload cancelled because instrument not registered.", ProgressNotifyColor.Red);
                        return;
                    }

                    if (IAConstants.IsAgentUpdateInProgress)
                    {
                        _progressNotifier.RaiseNotify(UploaderEventSource, "Upload cancelled because an application update is in progress.", ProgressNotifyColor.Red);
                        return;
                    }

                    // Requests are not removed here. A request is only skipped on a later pass if
                    // the DAL no longer returns it, for example after ValidateRequest marks it
                    // completed.
                    uploadRequest = _uploadRequestDal.GetNextUploadFile();

                    // Getting the same Id twice in a row means the previous pass left the request
                    // pending. It is reported as failed instead of being uploaded again. On the
                    // first pass previousUploadRequest is null, so the comparison is false.
                    if (uploadRequest != null && previousUploadRequest?.Id == uploadRequest.Id)
                    {
                        var error = "Upload cancelled because previous Upload is failed.";
                        _progressNotifier.RaiseNotify(UploaderEventSource, error, ProgressNotifyColor.Red);
                        SetFileUploadComplete(new UploadCompleteEventArgs()
                        {
                            Exception = null,
                            UploadFailureError = error,
                            UploadRequest = uploadRequest
                        });

                        SetSBFileUploadComplete(new NotifyServiceBundleStatusEventArgs()
                        {
                            Error = error,
                            ServiceBundleStatus = ServiceBundleState.NotificationCompleted.ToString(),
                            IsUploaded = false
                        });

                        // Recorded again so that a third consecutive return of the same Id is also
                        // caught by this branch.
                        previousUploadRequest = uploadRequest;

                        // Counted from the DAL here rather than the factory; when zero the loop
                        // breaks and control goes to the finally block.
                        _pendingUploadCount = _uploadRequestDal.CountPendingUploadRequests();
                        if (_pendingUploadCount == 0)
                        {
                            break;
                        }
                        continue;
                    }

                    // Updated before the null check, so a null fetch clears the duplicate
                    // comparison for any later pass.
                    previousUploadRequest = uploadRequest;
                    // Example: one file uploads (tries = 1), then the next fetch is null (tries =
                    // 2) and "Upload queue is empty" is shown; a null on the very first fetch
                    // stays silent.
                    numberOfTries++;

                    if (uploadRequest is null)
                    {
                        if (numberOfTries >= 2)
                        {
                            _progressNotifier.RaiseNotify(UploaderEventSource, "Upload queue is empty", ProgressNotifyColor.Green);
                        }

                        return; // no more files to upload.
                    }

                    //Validate request
                    if (ValidateRequest(uploadRequest))
                    {
                        // Stamps the requester onto the shared token, used later for the metadata
                        // update.
                        unt.UserPrincipalId = uploadRequest.RequestedByPrincipalId;
                        unt.Username = uploadRequest.RequestedByUsername;

                        // The progress item is sent before size validation, so observers see the
                        // file as in progress even if it is rejected just after.
                        _pendingUploadCount = _fileUploadFactory.GetPendingUploadCount();
                        _progressNotifier.RaiseNotifyUploadProgress(new UploadProgressItem
                        {
                            ProgressType = UploadProgressType.Progress,
                            PendingUploadCount = _pendingUploadCount,
                            UploadTarget = uploadRequest.UploadTarget,
                            UploadData = Brimerel.Agent.Service.Model.General.JsonSerializeHelper.Deserialize<UploadData>(uploadRequest.UploadData),
                            FileProgress = new FileUploadProgressData(uploadRequest.SourceFullFilePath)
                            {
                                Id = uploadRequest.Id
                            },
                        });

                        // The FileInfo is reused for the validator, the quota size, the upload
                        // itself and the speed calculation.
                        var fileInfo = _fileManager.GetFileInfo(uploadRequest.SourceFullFilePath);
                        // A non-null return is the failure message; null means the file may be
                        // uploaded.
                        var validationResult = _cloudUploadValidator.ValidateCanUploadFile(fileInfo, uploadRequest);

                        if (validationResult != null)
                        {
                            SetFileUploadComplete(new UploadCompleteEventArgs()
                            {
                                Exception = null,
                                UploadFailureError = validationResult,
                                UploadRequest = uploadRequest
                            });

                            SetSBFileUploadComplete(new NotifyServiceBundleStatusEventArgs()
                            {
                                Error = validationResult,
                                ServiceBundleStatus = uploadRequest.IsCompleted.ToString(),
                                IsUploaded = uploadRequest.IsUploadSuccess,
                                ServiceBundleFullPath = uploadRequest.SourceFullFilePath
                            });

                            // Moves to the next request; whether this one is returned again
                            // depends on what the validator did to its stored state.
                            continue;
                        }

                        // CHECK FOR QUOTA            
                        switch (uploadRequest.UploadTarget)
                        {
                            // Only the plain Cloud target is checked against quota; instrument and
                            // combined targets skip this step.
                            case UploadTarget.Cloud:
                                {
                                    // Uses the file's byte length. See CheckForCloudSpace for how
                                    // quota and usage decide the result.
                                    var quotaValidation = CheckForCloudSpace(unt, fileInfo.Length);
                                    if (!quotaValidation)
                                    {
                                        SetFileUploadComplete(new UploadCompleteEventArgs()
                                        {
                                            Exception = null,
                                            UploadFailureError = "Insufficient cloud storage space for upload",
                                            UploadRequest = uploadRequest,
                                        });

                                        SetSBFileUploadComplete(new NotifyServiceBundleStatusEventArgs()
                                        {
                                            Error = "Insufficient cloud storage space for upload",
                                            IsUploaded = uploadRequest.IsUploadSuccess,
                                            ServiceBundleStatus = uploadRequest.IsCompleted.ToString(),
                                            ServiceBundleFullPath = uploadRequest.SourceFullFilePath
                                        });
                                        // Unlike the other per-file failures, insufficient space
                                        // returns instead of continuing, so the rest of the queue
                                        // is left pending for a later run.
                                        return;
                                    }
                                }
                                break;
                        }

                        // Stays null for non-Cloud targets and is passed as null to the factory
                        // for them.
                        string targetFolderId = null;

                        // create cloud sub-folder as needed
                        try
                        {
                            switch (uploadRequest.UploadTarget)
                            {
                                case UploadTarget.Cloud:
                                    {
                                        // The folder is resolved under the active linked user's
                                        // name, not the request's RequestedByUsername; a missing
                                        // active user gives a null name.
                                        var user = _localAgentDb.LinkedUserDal.GetActiveUser()?.UserName;
                                        // Either returns the configured base folder's Id or
                                        // creates a folder. A gateway list failure throws and
                                        // lands in the catch below.
                                        targetFolderId = GetCloudFolderIdOrCreate(user, uploadRequest.CloudBaseFolderAssetId, uploadRequest.CloudBaseFolderName);
                                        if (targetFolderId == null)
                                        {
                                            // Turns the null result into an exception so both
                                            // failure paths share the reporting below.
                                            throw new Exception($"Unable to create cloud subfolder {uploadRequest.CloudBaseFolderName}/{uploadRequest.CloudSubFolder}");
                                        }
                                        break;
                                    }
                            }
                        }
                        catch (Exception e)
                        {
                            // The message names CloudSubFolder even though only the base folder is
                            // resolved above.
                            var failureReason = @"Unable to create upload folder " + uploadRequest.CloudBaseFolderName + @"\" + uploadRequest.CloudSubFolder + @". Please make sure a valid folder is selected in settings. Error: " + e.Message;
                            SetFileUploadComplete(new UploadCompleteEventArgs()
                            {
                                Exception = e,
                                UploadFailureError = failureReason,
                                UploadRequest = uploadRequest
                            });

                            // The service-bundle event reports Pending here, not
                            // NotificationCompleted, and appends the full exception text to the
                            // message.
                            SetSBFileUploadComplete(new NotifyServiceBundleStatusEventArgs()
                            {
                                Error = failureReason + e.ToString(),
                                IsUploaded = uploadRequest.IsUploadSuccess,
                                ServiceBundleStatus = ServiceBundleState.Pending.ToString()
                            });
                            _progressNotifier.RaiseNotify(UploaderEventSource, failureReason, ProgressNotifyColor.Yellow);
                            // The request is left to the next fetch; if the DAL returns it again,
                            // the duplicate-Id branch reports it as failed.
                            continue;
                        }

                        _progressNotifier.RaiseNotify(UploaderEventSource,
                            $"uploading {fileInfo.Name}  {FormatHelper.FormatDataSize(fileInfo.Length, false)}", ProgressNotifyColor.Grey);

                        // start stopwatch
                        stopWatch.Reset();
                        // Restarted per file so the speed reported after success covers only this
                        // file's attempts, including the 50 ms pause between them.
                        stopWatch.Start();

                        // upload file
                        FileUploadResult result = null;
                        // Both counters are reset per file, so the factory never sees the previous
                        // file's attempt count.
                        _numOfUploadRetries = 0;
                        _fileUploadFactory.NumOfUploadRetries = 0;

                        // Stay at 0 and false unless the upload data carries a parsable queue Id;
                        // only a true flag triggers the gateway failure report.
                        int signatureBroadcastId = 0;
                        bool isValidSigBroadcastQId = false;

                        // Parse signature broadcast queue ID
                        var uploadData = uploadRequest.UploadData != null ? Brimerel.Agent.Service.Model.General.JsonSerializeHelper.Deserialize<UploadData>(uploadRequest.UploadData) : null;

                        if (!string.IsNullOrWhiteSpace(uploadData?.SignatureBroadcastQueueId))
                        {
                            // Example: "42" gives signatureBroadcastId 42 and the flag true; "abc"
                            // leaves the flag false, so no failure status is sent to the gateway.
                            isValidSigBroadcastQId = Int32.TryParse(uploadData.SignatureBroadcastQueueId, out signatureBroadcastId);
                        }

                        // Up to _maxUploadRetries attempts. A non-success result retries after a
                        // short pause, and cancellation or lost network returns from the whole
                        // method.
                        for (int i = 1; i <= _maxUploadRetries; i++)
                        {
                            if (!DetectNetworkStatusChange.IsNetworkAvailable())
                            {
                                _progressNotifier.RaiseNotify(UploaderEventSource, "Upload cancelled because no network is available.", ProgressNotifyColor.Red);
                                _progressNotifier.RaiseNotifyShowRestartUploadButtonEvent();
                                return;
                            }

                            //Check for cancel request
                            if (CheckForCancelRequest(uploadRequest))
                            {
                                return;
                            }

                            // Only Instrument and CloudWithShortcutInstrument get a specific type;
                            // plain Cloud and any other target are passed as Undetermined.
                            UploadType uploadType;
                            switch (uploadRequest.UploadTarget)
                            {
                                case UploadTarget.Instrument:
                                    uploadType = UploadType.LocalOnly;
                                    break;
                                case UploadTarget.CloudWithShortcutInstrument:
                                    uploadType = UploadType.CloudAndLocal;
                                    break;
                                default:
                                    uploadType = UploadType.Undetermined;
                                    break;
                            }

                            // Set before each attempt so the factory sees the target of the file
                            // it is about to upload.
                            _currentUploadTarget = uploadRequest.UploadTarget;
                            _fileUploadFactory.CurrentUploadTarget = _currentUploadTarget;
                            // Result is non-null from here on, and the code after the loop relies
                            // on this. Every loop pass either returns before this call or assigns
                            // it.
                            result = _fileUploadFactory.UploadMultipartFile(fileInfo, targetFolderId, uploadType, uploadRequest.UploadData);

                            // Check for cancel request
                            if (CheckForCancelRequest(uploadRequest))
                            {
                                return;
                            }

                            // A cancelled upload ends the run without raising completion events
                            // for this file.
                            if (result.ResultType == UploadResultType.Cancelled)
                            {
                                return;
                            }

                            // Records attempts completed so far, for example 1 after the first
                            // failure and 2 after the second, before the success or failure branch
                            // runs.
                            _numOfUploadRetries = i;
                            _fileUploadFactory.NumOfUploadRetries = _numOfUploadRetries;

                            // Success raises both completion events, then pushes the metadata
                            // update; a metadata failure is only reported and does not undo the
                            // success.
                            if (result.ResultType == UploadResultType.Success)
                            {
                                SetFileUploadComplete(new UploadCompleteEventArgs()
                                {
                                    Exception = null,
                                    UploadFailureError = null,
                                    UploadRequest = uploadRequest,
                                });
                                SetSBFileUploadComplete(new NotifyServiceBundleStatusEventArgs()
                                {
                                    Error = null,
                                    ServiceBundleFullPath = uploadRequest.SourceFullFilePath,
                                    ServiceBundleStatus = ServiceBundleState.NotificationCompleted.ToString(),
                                    ServiceBundleName = uploadRequest.SourceFullFilePath,
                                    IsUploaded = uploadRequest.IsUploadSuccess,
                                    FileUploadProgressData = new FileUploadProgressData(uploadRequest.SourceFullFilePath)
                                    {
                                        PercentDone = 100
                                    }
                                });

                                // Needs the asset Id and version from the upload result; it
                                // catches its own exceptions, so the loop continues either way.
                                UpdateFileMetadataInDataConnect(result.UploadCompleteResultSM, uploadRequest, unt);

                                // Leaves the retry loop with result still holding Success, which
                                // the check after the loop relies on.
                                break; // stop retrying. upload successful.
                            }
                            else
                            {
                                // Only the last attempt reports failure; earlier failures just
                                // pause and retry silently.
                                if (i == _maxUploadRetries)
                                {
                                    var errorString = string.Format("Unable to upload file '{0}' after {1} tries. Error: {2}",
                                        fileInfo.Name, _maxUploadRetries, result.ResultDisplay);
                                    _progressNotifier.RaiseNotify(UploaderEventSource, errorString, ProgressNotifyColor.Red);
                                    stopWatch.Stop();

                                    _progressNotifier.RaiseNotifyShowRestartUploadButtonEvent();

                                    SetFileUploadComplete(new UploadCompleteEventArgs()
                                    {
                                        Exception = null,
                                        UploadFailureError = errorString,
                                        UploadRequest = uploadRequest
                                    });

                                    SetSBFileUploadComplete(new NotifyServiceBundleStatusEventArgs()
                                    {
                                        Error = errorString,
                                        ServiceBundleFullPath = uploadRequest.SourceFullFilePath,
                                        ServiceBundleStatus = ServiceBundleState.NotificationCompleted.ToString(),
                                    });

                                    // Wrapped separately so a gateway error here cannot reach the
                                    // outer catch and end the whole queue run.
                                    try
                                    {
                                        // The gateway is told about the failure only when a
                                        // signature broadcast queue Id was parsed, and the status
                                        // is always LocalStoreFailed regardless of target.
                                        if (isValidSigBroadcastQId)
                                        {
                                            ServiceBundleUploadStatus serviceBundleUploadStatus = new ServiceBundleUploadStatus
                                            {
                                                SignatureBroadcastQueueId = signatureBroadcastId,
                                                FailureReason = errorString,
                                                RetryCount = _maxUploadRetries,
                                                ServiceBundleUploadStatusFromIcs = UploadResultType.LocalStoreFailed.ToString()
                                            };
                                            // The response is only logged, and a null response
                                            // logs an empty detail through the null-conditional.
                                            var resultAdaptGw = _adaptGwClient.SendServiceBundleUploadStatus(serviceBundleUploadStatus);
                                            _progressNotifier.RaiseNotifyLogOnly("Acquisition", $"instResponse : Unspecified : {resultAdaptGw?.ErrorDetail}");
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // Any exception from building or sending the status is
                                        // reduced to a yellow notification.
                                        var error = "Exception while fecthing the Signature Boradcast Queue ID & calling Adapt Gw API";
                                        _progressNotifier.RaiseNotify(UploaderEventSource, error, ProgressNotifyColor.Yellow);
                                    }
                                }
                                else
                                {
                                    // Short fixed pause before the next attempt; there is no
                                    // growing back-off.
                                    Thread.Sleep(50);
                                }
                            }
                        }

                        // After the last failed attempt the failure is already reported, so the
                        // loop moves on to the next request.
                        if (result.ResultType != UploadResultType.Success)
                        {
                            continue; // the failure was reported above
                        }

                        // upload complete.
                        // Stop Stopwatch
                        stopWatch.Stop();

                        // Example: a 10,000,000-byte file taking 4 seconds gives 2,500,000 bytes
                        // per second, which is formatted and suffixed with "/s".
                        var elapsed = stopWatch.Elapsed.TotalSeconds;
                        var speed = FormatHelper.FormatDataSize((long)Math.Round(fileInfo.Length / elapsed), true) + @"/s";

                        _progressNotifier.RaiseNotify(UploaderEventSource, $"uploaded at {speed}", ProgressNotifyColor.Green);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network loss is re-checked so that failures caused by it get the plain "no
                // network" message instead of the exception details.
                if (!DetectNetworkStatusChange.IsNetworkAvailable())
                {
                    _progressNotifier.RaiseNotify(UploaderEventSource, "Upload cancelled because no network is available.", ProgressNotifyColor.Red);
                }
                else
                {
                    _progressNotifier.RaiseNotifyError(UploaderEventSource, ex, null, nameof(StartUploadAllInQueue));
                }

                // Every unexpected exception ends the run and offers the restart button; the
                // remaining requests stay queued.
                _progressNotifier.RaiseNotifyShowRestartUploadButtonEvent();
                return;
            }
            finally
            {
                // Runs on every exit after the first try block, including normal completion, early
                // returns and exceptions.
                SystemSleepBehaviour.AllowSleep();
                // Reports Id 0 and a null path when the loop never fetched a request or ended on a
                // null fetch.
                var fileId = uploadRequest == null ? 0 : uploadRequest.Id;
                _progressNotifier.RaiseNotifyUploadProgress(new UploadProgressItem
                {
                    ProgressType = UploadProgressType.Terminate,
                    UploadTarget = uploadRequest?.UploadTarget,
                    PendingUploadCount = 0,
                    FileProgress = new FileUploadProgressData(uploadRequest?.SourceFullFilePath)
                    {
                        Id = fileId
                    },
                });
            }
        }

        /// <summary>
        /// The null-conditional invoke makes raising safe when nothing is subscribed; handlers run
        /// synchronously on the upload thread.
        /// </summary>
        private void SetFileUploadComplete(UploadCompleteEventArgs uploadCompleteEventArgs)
        {
            FileUploadCompleted?.Invoke(this, uploadCompleteEventArgs);
        }

        private void SetSBFileUploadComplete(NotifyServiceBundleStatusEventArgs serviceBundleUploadCompleteEventArgs)
        {
            SBFileUploadCompleted?.Invoke(this, serviceBundleUploadCompleteEventArgs);
        }

        #endregion Public Methods 

        #region Upload  
        /// <summary>
        /// Returns false both when the folder is reported NotFound and when any other failure
        /// occurs; only the second case produces a notification.
        /// </summary>
        public bool CheckBaseCloudFolderExists(string userName, string baseCloudFolderId)
        {
            try
            {
                // Looks the folder up by asset Id only; the userName parameter is not passed on.
                var searchResult = _gwClientFactory.GetAssetDetail(baseCloudFolderId);
                if (!searchResult.IsSuccess)
                {
                    // A 404 is read as "folder does not exist" rather than an error, so it returns
                    // false without notifying.
                    if (searchResult.StatusCode == HttpStatusCode.NotFound)
                    {
                        return false;
                    }

                    // Thrown so that the catch below turns any other failure into the same
                    // user-facing message.
                    throw new Exception("Unable to check if cloud base folder exists: " + searchResult.Error);
                }

                return true;
            }
            catch (Exception e)
            {
                var message = "Unable to create upload folder. Please make sure a valid folder is selected in settings. Error: " + e.Message;
                _progressNotifier.RaiseNotify(UploaderEventSource, message, ProgressNotifyColor.Yellow);
                return false;
            }
        }

        /// <summary>
        /// Returns the Id of the configured folder if the gateway confirms it, otherwise tries to
        /// create a folder; it returns null on creation failure and throws on list failure.
        /// </summary>
        public string GetCloudFolderIdOrCreate(string userName, string assetId, string folderName)
        {
            // check self
            var searchResult = _gwClientFactory.ListAssetsInFolder(assetId, userName);

            // Throws rather than returning null, so the caller's catch reports it as a folder
            // creation failure.
            if (!searchResult.IsSuccess)
            {
                throw new Exception("Unable to find the specified folder mentioned in the User settings. " + searchResult.Error);
            }

            // Accepts the folder when the listed folder Id matches the requested Id and the
            // requested name contains the listed name. Example: requested "Lab/Results" with
            // listed name "Results" matches.
            if (searchResult.Result.folderId == assetId && folderName.Contains(searchResult.Result.folderName))
            {
                return searchResult.Result.folderId;
            }

            // Created with no parent Id, so the new folder's location is left to the gateway's
            // default.
            var newDMFolderInfoSM = new NewDMFolderInfoSM
            {
                folderName = folderName,
                parentId = null,
                userName = userName
            };
            var createFolderResult = _gwClientFactory.CreateFolder(newDMFolderInfoSM);

            if (!createFolderResult.IsSuccess)
            {
                _progressNotifier.RaiseNotify(UploaderEventSource,
                    "Cannot create cloud folder '" + folderName + "'. Error: " + createFolderResult.Error,
                    ProgressNotifyColor.Yellow);
                // Null signals failure to the caller, which turns it into an exception.
                return null;
            }

            _progressNotifier.RaiseNotify(UploaderEventSource,
                "Created cloud folder '" + folderName + "'",
                ProgressNotifyColor.Grey);
            return createFolderResult.Result.assetId;
        }

        /// <summary>
        /// Searches the children of parentAssetId for an existing folder before creating one under
        /// that parent, so repeated calls with the same name reuse the folder.
        /// </summary>
        public string GetCloudFolderIdOrCreateForBaseFolder(string userName, string parentAssetId, string folderName)
        {
            var searchResult = _gwClientFactory.ListAssetsInFolder(parentAssetId, userName);

            if (!searchResult.IsSuccess)
            {
                throw new Exception("Unable to ListAssetsInFolder. " + searchResult.Error);
            }

            // Matches assets whose type starts with "FOLDER" and whose name equals folderName
            // ignoring case; the first match wins if several exist.
            var folderAssetInfoSM = searchResult.Result.assetInfoList.FirstOrDefault(m => m.Type.StartsWith("FOLDER")
            && m.Name.Equals(folderName, System.StringComparison.OrdinalIgnoreCase));

            if (folderAssetInfoSM != null)
            {
                return folderAssetInfoSM.AssetId;
            }

            // Unlike GetCloudFolderIdOrCreate, the new folder is created under the given parent.
            var newDMFolderInfoSM = new NewDMFolderInfoSM
            {
                folderName = folderName,
                parentId = parentAssetId,
                userName = userName
            };
            var createFolderResult = _gwClientFactory.CreateFolder(newDMFolderInfoSM);
            if (!createFolderResult.IsSuccess)
            {
                _progressNotifier.RaiseNotify(UploaderEventSource,
                    "Cannot create cloud folder '" + folderName + "'. Error: " + createFolderResult.Error,
                    ProgressNotifyColor.Yellow);
                // A creation failure is reported and returned as null instead of thrown, so
                // callers must check for null.
                return null;
            }

            _progressNotifier.RaiseNotify(UploaderEventSource,
                "Created cloud folder '" + folderName + "'",
                ProgressNotifyColor.Grey);
            return createFolderResult.Result.assetId;
        }

        /// <summary>
        /// Collects every failed field check into one message. A request with any failure is marked
        /// completed with that message and its service-bundle history is updated, then false is
        /// returned.
        /// </summary>
        private bool ValidateRequest(LocalUploadRequest oldestUploadRequest)
        {
            string error = null;
            // Adds ", " before every message except the first. Appending to a null string in C#
            // yields just the appended text, so the first failure starts the message.
            Func<string, string> getErrMsg = (string message) =>
            {
                return error == null ? message : ", " + message;
            };

            // Base folder Id and name are required only for the Cloud target; the other checks
            // apply to every target.
            if (oldestUploadRequest.UploadTarget == UploadTarget.Cloud)
            {
                if (String.IsNullOrWhiteSpace(oldestUploadRequest.CloudBaseFolderAssetId))
                {
                    error += getErrMsg("CloudBaseFolderAssetId is null");
                }
            }
            // Example: Id 0 and an empty SourceFullFilePath together produce "Id is 0,
            // SourceFullFilePath is Empty".
            if (oldestUploadRequest.Id <= 0)
            {
                error += getErrMsg("Id is 0");
            }
            if (oldestUploadRequest.UploadTarget == UploadTarget.Cloud)
            {
                if (String.IsNullOrWhiteSpace(oldestUploadRequest.CloudBaseFolderName))
                {
                    error += getErrMsg("CloudBaseFolder is Empty");
                }
            }
            if (String.IsNullOrWhiteSpace(oldestUploadRequest.RequestedByUsername))
            {
                error += getErrMsg("RequestedByUsername is Empty");
            }
            if (String.IsNullOrWhiteSpace(oldestUploadRequest.SourceFullFilePath))
            {
                error += getErrMsg("SourceFullFilePath is Empty");
            }

            // Only invalid requests are written back; a valid request is left untouched here.
            if (error != null)
            {
                // Marking the request completed with the error is what lets the next fetch move
                // past it.
                _uploadRequestDal.UpdateIsCompleted(oldestUploadRequest.Id, error, oldestUploadRequest.UploadData);
                _serviceBundleHistoryManager.UpdateServiceBundleHistory(oldestUploadRequest.RequestedByPrincipalId,
                    bool.TrueString, oldestUploadRequest.IsUploadSuccess, DateTime.UtcNow, error,
                    null, oldestUploadRequest.Metadata, oldestUploadRequest.UploadData, oldestUploadRequest.Id);
            }

            // The caller skips upload for a false result without raising completion events,
            // because the failure is already recorded here.
            return error == null;
        }

        /// <summary>
        /// Returns true only when an immediate cancel is requested and the current request is not
        /// an instrument upload; the queue is emptied in both of those cases.
        /// </summary>
        private bool CheckForCancelRequest(LocalUploadRequest uploadRequest)
        {
            // Only the Immediately cancel mode is acted on here; other CancelUploadType values let
            // the upload continue.
            if (_fileUploadFactory.CancelRequested == CancelUploadType.Immediately)
            {
                // Cancels every stored request, not just the current one, and reports how many the
                // DAL cancelled.
                int filesCanceled = EmptyRequestQueue();
                _progressNotifier.RaiseNotify(UploaderEventSource, $"{filesCanceled} pending uploads cancelled", ProgressNotifyColor.Red);
                // For instrument uploads the queue is still emptied, but false is returned and no
                // events are raised, so the current transfer continues.
                if (uploadRequest.UploadTarget == UploadTarget.Instrument)
                {
                    return false;
                }

                // Both events report a user cancellation for the current request before the caller
                // returns.
                SetFileUploadComplete(new UploadCompleteEventArgs()
                {
                    Exception = null,
                    UploadFailureError = _uploadCancelledByUser,
                    UploadRequest = uploadRequest
                });

                SetSBFileUploadComplete(new NotifyServiceBundleStatusEventArgs()
                {
                    Error = _uploadCancelledByUser,
                    IsUploaded = false,
                    ServiceBundleStatus = ServiceBundleState.NotificationCompleted.ToString()
                });

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the count from the DAL, which CheckForCancelRequest shows to the user.
        /// </summary>
        private int EmptyRequestQueue()
        {
            return _uploadRequestDal.CancelAllUploadRequests();
        }

        /// <summary>
        /// Update file metadata in datalake service
        /// </summary>
        private void UpdateFileMetadataInDataConnect(UploadCompleteResultSM ucResult, LocalUploadRequest currentUploadRequest, AdaptUserNameInstrumentToken unt)
        {
            // Every failure is reported and swallowed, so a metadata problem never turns a
            // successful upload into a failed one.
            try
            {
                // Without an upload result there is no asset Id to update, so it warns and stops.
                if (ucResult == null)
                {
                    _progressNotifier.RaiseNotify(UploaderEventSource, "Unable to update metadata. asset ID of uploaded file is unknown", ProgressNotifyColor.Orange);
                    return;
                }

                // A request with no stored metadata is a normal case and returns silently.
                if (currentUploadRequest.Metadata == null)
                {
                    return;
                }

                // The stored metadata is a JSON object deserialized into a string-keyed
                // dictionary, and it is sent back as is.
                var metadataDict = Brimerel.Adapt.BaseModel.JsonSerializeHelper.Deserialize<Dictionary<string, object>>(currentUploadRequest.Metadata);

                // An empty JSON object sends nothing, just like missing metadata.
                if (metadataDict == null || metadataDict.Count == 0)
                {
                    return;
                }

                // Targets the exact asset version returned by the upload and carries the request's
                // service-upload flag.
                var updateFileMetadataRequestSM = new UpdateFileMetadataRequestSM
                {
                    AssetId = ucResult.assetId,
                    Metadata = metadataDict,
                    assetVersion = ucResult.assetVersion,
                    isServiceFolder = currentUploadRequest.IsServiceUpload
                };

                // Sent with the token that holds the requesting user's name and principal, as
                // stamped in the main loop.
                var updateMetadataResult = _gwClientFactory.UpdateFileMetadata(updateFileMetadataRequestSM, unt);
                if (!updateMetadataResult.IsSuccess)
                {
                    _progressNotifier.RaiseNotify(UploaderEventSource,
                        string.Format("unable to set metadata for {0}, Error:{1}, ErrorDetail:{2}, StatusCode:{3}",
                            currentUploadRequest.SourceFullFilePath, updateMetadataResult.Error,
                            updateMetadataResult.ErrorDetail, updateMetadataResult.StatusCode),
                        ProgressNotifyColor.Orange);
                }
            }
            catch (Exception ex)
            {
                // Includes the source path so the failed request can be identified from the
                // notification.
                _progressNotifier.RaiseNotifyError(UploaderEventSource, ex, "Error while updating metadata for " + currentUploadRequest.SourceFullFilePath, nameof(UpdateFileMetadataInDataConnect));
            }
        }


        /// <summary>
        /// Returns false when there is no token, the quota query fails, usage already exceeds
        /// quota, or the file would push usage past quota. Less than 5% free only warns.
        /// </summary>
        private bool CheckForCloudSpace(AdaptUserNameInstrumentToken token, long length)
        {
            // The main loop always passes a token, so this branch is reached only by other
            // callers.
            if (token == null)
            {
                return false;
            }

            // The token parameter is not sent; the quota is fetched through the gateway client
            // factory as configured.
            var quotaSearchSMResult = _gwClientFactory.GetQuota();

            if (!quotaSearchSMResult.IsSuccess)
            {
                _progressNotifier.RaiseNotify(UploaderEventSource,
                    "Error while fetching quota: " + quotaSearchSMResult.Error + ",Detail:" + quotaSearchSMResult.ErrorDetail,
                    ProgressNotifyColor.Yellow);
                return false;
            }

            // Quota, usage and file length must be in the same unit for the comparisons below; the
            // file length is in bytes.
            var totalQuota = quotaSearchSMResult.Result.totalQuota;
            var totalUsage = quotaSearchSMResult.Result.totalUsage;
            var totalUsage2 = totalUsage + length;
            // Percent of quota still free before this file. Example: quota 100, usage 97 gives 3.
            var percent = (double)(totalQuota - totalUsage) / totalQuota * 100;

            // Negative only when usage already exceeds quota, so the upload is refused whatever
            // the file size.
            if (percent < 0)
            {
                _progressNotifier.RaiseNotify(UploaderEventSource,
                    "Upload stopped. Your cloud account is full, contact System Administrator to get more storage.",
                    ProgressNotifyColor.Yellow);
                _progressNotifier.RaiseNotify(UploaderEventSource, "uploadRequest.CloudFolder no space on cloud", ProgressNotifyColor.Grey);
                return false;
            }

            // Example: quota 100, usage 97: a file of 1 gives 98 and only the warning; a file of 4
            // gives 101 and returns false.
            if (totalUsage2 > totalQuota || percent < 5)
            {
                // The file cannot fit.
                _progressNotifier.RaiseNotify(UploaderEventSource,
                    "Your cloud account is almost full, contact System Administrator to get more storage.",
                    ProgressNotifyColor.Yellow);
                // The low-space warning alone does not block; only an actual overflow of the quota
                // refuses the upload.
                if (totalUsage2 > totalQuota)
                {
                    return false;
                }
            }

            // Reached when the file fits, even after a low-space warning was shown.
            return true;
        }

        #endregion Upload 
    }
}
