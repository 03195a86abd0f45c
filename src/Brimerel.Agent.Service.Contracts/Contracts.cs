/*
 * Declares service-level interfaces shared across the agent. IProgressNotifier is the one that
 * DeviceConnect classes take in their constructors and log through with RaiseNotifyLogOnly. The
 * rest are contracts for cloud connection, service state, file system and path access,
 * registration, user linking, token migration and signature processing. This file contains
 * declarations only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Gw;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Model.Signatures;
using Brimerel.ICSCommon.Model.UserDetails;

namespace Brimerel.Agent.Service.Contracts
{
    // Notifications shown in the tray UI / pushed over SignalR (implemented by Util.ProgressNotifier).
    public interface IProgressNotifier
    {
        /// <summary>
        /// The colour defaults to Info and the exception is optional, so a plain call passes just a
        /// source and a message.
        /// </summary>
        void RaiseNotify(string eventSource, string message, ProgressNotifyColor notifyColor = ProgressNotifyColor.Info, Exception ex = null);
        void RaiseNotifyVerbose(string eventSource, string message);
        void RaiseNotifyLogOnly(string eventSource, string message);
        /// <summary>
        /// When caller is omitted, the compiler fills in the name of the calling member through
        /// CallerMemberName.
        /// </summary>
        void RaiseNotifyError(string eventSource, Exception ex, string msg = null, [CallerMemberName] string caller = null);
        void RaiseNotifyWarning(string eventSource, string message);
        /// <summary>
        /// Two overloads: a bool for simple connected/disconnected, or a ConnectionStatus value for
        /// finer states.
        /// </summary>
        void RaiseNotifyConnectionStatusEvent(ConnectionType connectionType, bool connected);
        void RaiseNotifyConnectionStatusEvent(ConnectionType connectionType, ConnectionStatus status);
        void RaiseNotifyAcquisitionStatusEvent(IsAcquisitionServiceConnected status);
        void RaiseNotifyUploadProgress(UploadProgressItem progress);
        void RaiseNotifyAdminLinkUserOnRegister(LinkAdminUserEvent linkAdminUserEvent);
        void RaiseNotifyLinkUser(LinkUserRemoteEvent linkUserRemoteEvent);
        void RaiseNotifyUnlinkUser(bool isActive);
        void RaiseNotifyNewVersion(ServiceInfo serviceInfo);
        void RaiseNotifyInstConfigChangedEvent(List<LocalInstrumentConfiguration> instConfig);
        void RaiseNotifyUpgradeProgressEvent(AgentUpgradeStatus agentUpgradeStatus);
        void RaiseNotifyShowRestartUploadButtonEvent();
        void RaiseNotifyCloudUnlinkUser();
        void RaiseNotifyCloudUnRegister();
        void RaiseNotifyRemoteRenameInstrument(string instrumentName);
        void RaiseNotifyModifyUserRole(string userName, string oldRole, string newRole);
        /// <summary>
        /// Every part of a service-bundle update is passed as a separate parameter. Callers must
        /// supply all of them, using null or empty values where they have none.
        /// </summary>
        void RaiseNotifyServiceBundleStatus(ServiceBundleState serviceBundleStatus, ShareWithServiceType type,
            string serviceBundleName, string serviceBundleFullPath, string error,
            List<string> warnings, FileUploadProgressData fileUploadProgressData, bool isUploaded, string historyDateString);
        void RaiseNotifyServerForceDisconnect();
        void RaiseNotifyNaaAuthorizedEvent(string userEmailId, string firstName, string lastName);
        void RaiseNotifyNaaAuthorizationEvent(string url);
    }

    public interface ICloudConnectionManager
    {
        /// <summary>
        /// Read through the property but changed only through SetConnectAllowed.
        /// </summary>
        bool IsConnectAllowed { get; }
        void Connect();
        void Disconnect();
        void SetConnectAllowed(bool allow);
    }

    public interface IAlmanacStateManager
    {
        bool IsAlmanacEnabled { get; set; }
        /// <summary>
        /// Unlike the property setter and SetAlmanacState, this returns a LocalSimpleResult that
        /// the caller can check.
        /// </summary>
        LocalSimpleResult UpdateAlmanacState(bool isEnabled);
        void SetAlmanacState(bool allow);
    }

    // State is a bitwise OR of Logic.AgentServiceState flags.
    public interface IAgentServiceStateManager : IDisposable
    {
        /// <summary>
        /// The bool argument carries the new busy value; GetIsBusyStatus returns the current one on
        /// demand.
        /// </summary>
        event EventHandler<bool> OnChangeOfIsBusy;
        int GetAgentServiceState();
        bool GetIsBusyStatus();
    }

    public interface IDirectoryManager
    {
        bool Exists(string path);
        DirectoryInfo CreateDirectory(string path);
        string[] GetFiles(string path, string searchPattern);
        string[] GetFiles(string path);
        DirectoryInfo GetDirectoryInfo(string path);
        FileInfo[] GetFilesFromDirectory(DirectoryInfo directory, string searchPattern);
        string[] GetDirectories(string path);
        /// <summary>
        /// One of three GetDirectories overloads: string path, path with pattern and SearchOption,
        /// or a DirectoryInfo.
        /// </summary>
        string[] GetDirectories(string path, string searchPattern, SearchOption searchOption);
        void Delete(string path, bool recursive);
        void Move(string sourcePath, string destPath);
        DirectoryInfo[] GetDirectories(DirectoryInfo directoryInfo);
        void CopyDirectoryFiles(string sourceDirName, string destDirName, DateTime startDate, DateTime endDate);
    }

    public interface IFileManager
    {
        void Copy(string sourceFileName, string destFileName, bool overwrite);
        void WriteAllLines(string path, List<string> lines);
        void WriteAllText(string path, string contents);
        FileInfo GetFileInfo(string fullPath);
        void DeleteFile(string path);
        FileVersionInfo GetVersionInfo(string fileName);
        /// <summary>
        /// Takes the version as a string and returns a System.Version.
        /// </summary>
        Version GetVersion(string version);
        bool Exists(string path);
    }

    public interface IDriveManager
    {
        DriveInfo GetDriveInfo(string path);
    }

    public interface IAgentRemoteSettingsManager
    {
    }

    public interface IGlobalSystemInfo
    {
        TfcEnvironmentType TfcEnvironment { get; set; }
        bool RemoteAcquisitionCommandsEnabled { get; }
    }

    public interface ITokenUtilityWrapper
    {
        AdaptUserNameInstrumentToken InstrumentTokenToUnt();
    }

    public interface IRegisterInstrumentManager
    {
        LocalSimpleResult ValidateUserCredential(string userName, string password);
        BaseResult<UserDetailsSM> GetUserDetailsByEmailId(string emailId);
        /// <summary>
        /// Takes request parameters and returns a LocalSimpleResult.
        /// RegisterInstrumentManagerInternal.InitializeInstrument, by contrast, returns the device
        /// data and can throw SdkException.
        /// </summary>
        LocalSimpleResult InitializeInstrument(RegisterInstrumentRequestParams registerInstrumentRequestParams);
        LocalSimpleResult UnregisterInstrument();
        LocalSimpleResult RenameInstrument(string newName);
        LocalSimpleResult DoCloudConnectivityCheck();
    }

    // Linking cloud users to this instrument (implemented by DeviceConnect.LinkUserManager).
    public interface ILinkUserManager
    {
        LocalSimpleResult LinkUser(LocalLinkUser localLinkUser);
        // Text the UI turns into a QR code that links a user from the mobile app.
        string GetCodes();
        LocalSimpleResult ModifyUserRole(AgentModifyUserRoleRequest data);
        LocalSimpleResult UnlinkUser(LocalLinkedUser localLinkedUser);
        SimpleUserDetails GetMyDetails();
    }

    // Migration of the legacy "icon" token to an Adapt token at start-up.
    public interface IAgentMigrateTokenUtil
    {
        /// <summary>
        /// Returns a bool check that is separate from the migration itself, so callers can skip
        /// MigrateIconTokenToAdapt when it is not needed.
        /// </summary>
        bool MigrateIconTokenToAdaptIsNeeded();
        bool MigrateIconTokenToAdapt();
        void MigrateIconTokenToAdaptFailedSoUnregister();
    }

    public interface IPathManager
    {
        string AgentRootFolder { get; }
        string AgentLogFolder { get; }
        string ServiceBundleFolder { get; }
        /// <summary>
        /// The folder depends on the request id passed in.
        /// </summary>
        string GetWorkFolder(string requestId);
    }

    public interface IZipFileManager
    {
        void CreateZipFromDirectory(string sourceFolder, string zipFullPath);
    }

    public interface ISignatureManager
    {
    }

    public interface ISignatureProcessingManager
    {
        /// <summary>
        /// The result is only a bool; no error detail is returned to the caller.
        /// </summary>
        bool ProcessSignature(SignaturePacketWrapper packet);
    }
}
