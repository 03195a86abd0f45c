/*
 * Static front end that builds upload requests from caller input and user settings and hands them
 * to the container-resolved ICloudUploader. Init must run first: it resolves the database and the
 * uploader from AgentDIBootstraper's container into static fields, then creates Instance, and
 * every other member depends on those fields. AddToUploadQueue validates registration and inputs,
 * makes sure user settings hold a cloud base folder (creating IC_Uploads when none is set), stores
 * each request and then starts one processing run. A connection status that returns to Connected
 * after being lost also starts a run.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Brimerel.Adapt.BaseModel;
using Brimerel.AgentApiClient;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Startup;
using Brimerel.Agent.Service.Util;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Security;

namespace Brimerel.Agent.Service.Logic.FileUpload
{
    public class CloudUploaderInstance
    {
        public static string EventSourceName = "CloudUploaderInstance";

        /// <summary>
        /// Set only by Init; it stays null until Init has run.
        /// </summary>
        public static CloudUploaderInstance Instance { get; set; }

        public object InstanceObject { get; set; }
        private static ICloudUploader _cloudUploader;
        private static ILocalAgentDb _localAgentDb;
        private const string DefaultBaseFolderName = "IC_Uploads";

        /// <summary>
        /// This starts at DateTime.MinValue, so the first call to
        /// EnsureCloudBaseFolderinUserSettings always performs the check.
        /// </summary>
        private DateTime _lastTimeChecked;

        public static void Init()
        {
            _localAgentDb = AgentDIBootstraper.DIContainer.Resolve<ILocalAgentDb>();
            _cloudUploader = AgentDIBootstraper.DIContainer.Resolve<ICloudUploader>();
            Instance = new CloudUploaderInstance();
        }
       
        public bool IsUploadRunning()
        {
            return _cloudUploader.IsRunning;
        }

        public void CancelUpload(CancelUploadType cancelUploadType)
        {
            _cloudUploader.SetCloudUploadType(cancelUploadType);
        }

        public void DoUploadFromQueue()
        {
            _cloudUploader.DoUploadFromQueue();
        }

        /// <summary>
        /// Starts as true, so the first Connected status after the service starts also triggers a
        /// queue run.
        /// </summary>
        private bool _wasDisconnected = true;

        public void DoUploadFromQueueWhenReconnected(ConnectionStatus connectionStatus)
        {
            // Any status other than Connected re-arms the flag for the next reconnection.
            if (connectionStatus != ConnectionStatus.Connected)
            {
                _wasDisconnected = true;
                return;
            }

            // Only a change back to Connected starts a run; repeated Connected statuses do nothing
            // until a disconnect arms the flag again.
            if (connectionStatus == ConnectionStatus.Connected && _wasDisconnected)
            {
                _wasDisconnected = false;
                ProgressNotifier.Instance.RaiseNotifyLogOnly(EventSourceName,
                    "Start upload from queue after restart of agent service");
                _cloudUploader.DoUploadFromQueue();
            }
        }

        public void AddToUploadQueue(string sourceFullFilePath, string cloudFolder,
            Dictionary<string, object> metadata, UploadTarget uploadTarget, UploadData uploadData = null)
        {
            // The single-file overload wraps its arguments in a one-item list, so it shares the
            // validation and base-folder setup of the list overload.
            List<AddLocalUploadRequest> uploadRequests = new List<AddLocalUploadRequest>
            {
                new AddLocalUploadRequest
                {
                    SourceFullFilePath = sourceFullFilePath,
                    CloudSubFolder = cloudFolder,
                    Metadata = metadata,
                    UploadTarget = uploadTarget,
                    UploadData = uploadData
                }
            };
            AddToUploadQueue(uploadRequests);
        }

        public void AddToUploadQueue(List<AddLocalUploadRequest> uploadRequests)
        {
            // Every request is validated before any of them is stored, so one bad entry throws and
            // nothing from the batch is queued.
            Validate(uploadRequests);
            EnsureCloudBaseFolderinUserSettings();
            foreach (var request in uploadRequests)
            {
                // Metadata and upload data are kept on the stored row as serialized strings.
                var metaDataJson = ((Dictionary<string, object>)request.Metadata).Serialize();
                var uploadDataJson = request.UploadData.Serialize();
                LocalUploadRequest uploadRequest = new LocalUploadRequest
                {
                    SourceFullFilePath = request.SourceFullFilePath,
                    CloudSubFolder = request.CloudSubFolder,
                    Metadata = metaDataJson,
                    RequestedByUsername = ICAgentSettingsInstance.ActiveTfcUsername,
                    RequestedByPrincipalId = ICAgentSettingsInstance.ActiveTfcPrincipalId,
                    UploadTarget = request.UploadTarget,
                    UploadData = uploadDataJson
                };

                // Personal and Project targets carry no base folder; all other targets take the
                // name and id from user settings as they stand when the request is queued.
                if (uploadRequest.UploadTarget == UploadTarget.Personal ||
                    uploadRequest.UploadTarget == UploadTarget.Project)
                {
                    uploadRequest.CloudBaseFolderName = null;
                    uploadRequest.CloudBaseFolderAssetId = null;
                }
                else
                {
                    uploadRequest.CloudBaseFolderName = ICAgentSettingsInstance.UserSettings.CloudBaseFolderName;
                    uploadRequest.CloudBaseFolderAssetId = ICAgentSettingsInstance.UserSettings.CloudBaseFolderAssetId;
                }

                _cloudUploader.AddUploadRequestToQueue(uploadRequest);
            }

            // A single run is started for the whole batch; if one is already running, the call
            // returns without effect.
            DoUploadFromQueue();
        }

        private void EnsureCloudBaseFolderinUserSettings()
        {
            // When no network is available the check is skipped, so requests are queued with
            // whatever base folder the settings already hold, which may be blank.
            if (!NetworkStatus.DetectNetworkStatusChange.IsNetworkAvailable())
                return;

            // This throttles the check: once an id is set, it is rechecked at most every five
            // minutes (a check at 10:00 skips a call at 10:03, and a call at 10:06 checks again),
            // while a missing id is retried on every call.
            if (!string.IsNullOrEmpty(ICAgentSettingsInstance.UserSettings.CloudBaseFolderAssetId) &&
                DateTime.Now - _lastTimeChecked < TimeSpan.FromMinutes(5))
                return;

            _lastTimeChecked = DateTime.Now;

            AdaptUserNameInstrumentToken nameInstrumentToken = new AdaptUserNameInstrumentToken();
            nameInstrumentToken.MasterToken = ICAgentSettingsInstance.Token.MasterTokenUnencrypted;
            nameInstrumentToken.DeviceId = ICAgentSettingsInstance.Token.DeviceId;
            nameInstrumentToken.Username = ICAgentSettingsInstance.ActiveTfcUsername;
            nameInstrumentToken.UserPrincipalId = ICAgentSettingsInstance.ActiveTfcPrincipalId;
            // The user name comes from the active linked user and is null when there is none.
            var userName = _localAgentDb.LinkedUserDal.GetActiveUser()?.UserName;
            if (string.IsNullOrEmpty(ICAgentSettingsInstance.UserSettings.CloudBaseFolderAssetId))
            {
                CreateDefaultCloudBaseFolder(userName);
            }
            else
            {
                _cloudUploader.CheckBaseCloudFolderExists(userName,
                    ICAgentSettingsInstance.UserSettings.CloudBaseFolderAssetId);
            }
        }

        private void CreateDefaultCloudBaseFolder(string userName)
        {
            // Passing a null parent asks for the IC_Uploads folder without a parent asset id.
            var cloudBaseFolderId = _cloudUploader.GetCloudFolderIdOrCreate(userName, null, DefaultBaseFolderName);
            if (cloudBaseFolderId == null)
            {
                // This exception escapes AddToUploadQueue before any request in the batch has been
                // stored.
                throw new Exception("Unable to create cloud base upload folder IC_Uploads");
            }

            // The new id and name are saved to the user settings table, so later calls take the
            // existing-folder branch instead of creating the folder again.
            ICAgentSettingsInstance.UserSettings.CloudBaseFolderAssetId = cloudBaseFolderId;
            ICAgentSettingsInstance.UserSettings.CloudBaseFolderName = DefaultBaseFolderName;
            _localAgentDb.UserSettingsDal.Update(ICAgentSettingsInstance.ActiveTfcUsername,
                ICAgentSettingsInstance.UserSettings);
        }

        private void Validate(List<AddLocalUploadRequest> uploadRequests)
        {
            if (!ICAgentSettingsInstance.HasToken())
                throw new Exception("Unable to queue up files for upload because instrument is not registered.");

            if (string.IsNullOrWhiteSpace(ICAgentSettingsInstance.ActiveTfcUsername))
                throw new Exception("Unable to queue up files for upload because ActiveTfcUsername is null");
            
            if (!ICAgentSettingsInstance.HasToken())
                throw new Exception("Unable to queue up files for upload because instrument token is null");

            foreach (var uploadRequest in uploadRequests)
            {
                // An empty or whitespace path rejects the whole batch.
                if (string.IsNullOrWhiteSpace(uploadRequest.SourceFullFilePath))
                    throw new ArgumentException("sourceFullFilePath");
                // A cloud subfolder is required only for the CloudStorage target; other targets
                // may leave it blank.
                if (uploadRequest.UploadTarget == UploadTarget.CloudStorage &&
                    string.IsNullOrWhiteSpace(uploadRequest.CloudSubFolder))
                    throw new ArgumentException("cloudFolder");
            }
        }
    }
}
