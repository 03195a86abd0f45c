using System;
using System.Collections.Generic;
using System.IO;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Contracts.Logic
{
    // Keeps the static ICAgentSettingsInstance (token, active user, settings) in sync with the DALs.
    public interface IICAgentSettingsManager
    {
        ILocalInstrumentRegistrationGetter Token { get; }
        void LoadInstToken();
        void LoadActiveUser();
        void LoadInstSettings();
        void SwitchActiveUser(string userName);
        void SetNoActiveUserOnUnregister();
        void SetInstrumentSettingsToDefault();
        void SetTokenOnRegister(LocalInstrumentRegistration reg);
        void DeleteTokenOnUnregister();
        void DeleteIconTokenOnUnregister();
        void RenameInstrument(string instName);
    }

    public interface IInstalledSoftwareManager
    {
        List<string> InstalledSoftwareRegistryKeys { get; }
        InstalledPrograms CollectBrimerelInstalledPrograms();
        void CheckForNewInstalledSoftware(bool triggeredByRegistryWatcher = false);
    }

    public interface ICMConfigurationManager
    {
        bool IsCmSystemDetected { get; }
        bool IsXcaliburSystemDetected { get; }
        List<string> ConfiguredInstrumentsRegistryKeys { get; }
        void DetectInstalledSystems();
    }

    public interface ICloudUploader
    {
        bool IsRunning { get; }
        void AddUploadRequestToQueue(LocalUploadRequest uploadRequest);
        void DoUploadFromQueue();
        void SetCloudUploadType(CancelUploadType cancelUploadType);
        bool CheckBaseCloudFolderExists(string userName, string baseCloudFolderId);
        // null when the folder cannot be found or created
        string GetCloudFolderIdOrCreate(string userName, string parentAssetId, string folderName);
    }

    public interface ICloudUploadValidator
    {
        // null when the file can be uploaded, else the reason it cannot
        string ValidateCanUploadFile(FileInfo fileInfoSource, LocalUploadRequest currentUploadRequest);
    }

    public interface IUploadQueueProcessor
    {
        event EventHandler<UploadCompleteEventArgs> FileUploadCompleted;
        event EventHandler<NotifyServiceBundleStatusEventArgs> SBFileUploadCompleted;
        void StartUploadAllInQueue();
        bool CheckBaseCloudFolderExists(string userName, string baseCloudFolderId);
        string GetCloudFolderIdOrCreate(string userName, string assetId, string folderName);
        string GetCloudFolderIdOrCreateForBaseFolder(string userName, string parentAssetId, string folderName);
    }

    public class UploadCompleteEventArgs : EventArgs
    {
        public LocalUploadRequest UploadRequest { get; set; }
        // null when the upload succeeded
        public string UploadFailureError { get; set; }
        public Exception Exception { get; set; }
    }

    // Hangfire jobs: re-send unsent electronic signatures, clean up old signature records.
    public interface ILocalSignatureRetryLogic
    {
        void RetrySendingSignature();
        void CleanupOldSignatureRecords();
    }

    public interface ISymptomCodeManager
    {
        // null on error
        global::Brimerel.ICSCommon.Model.SymptomCode.SymptomCode GetSymptomCodesByMaterialId(string materialId);
        void RefreshSymptomCodes();
    }

    public interface IServiceContactInfoManager
    {
        // Sends the service contact (provider, number, instrument name, serial) to the signature DB; false on failure.
        bool SendServiceContactInfoToSignatureDB();
    }

    public interface IFileExtensionManager
    {
        bool IsFileExtensionDangerous(string extension);
        bool CheckForRiskyFileExtensions(string fileNamesString);
        void RefreshFileExtensions();
    }

    // TNG instrument events (session complete) written to the cloud logbook.
    public interface ITNGEventLogic
    {
        void OnServerEventHandler(object sender, ServerEventArgs serverEventArgs);
        void InitializeServerEventSubscription();
        void SessionComplete(TngSessionCompletedResponse tngSessionRes);
    }
}
