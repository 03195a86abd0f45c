/*
 * Declares the cloud gateway calls the agent makes. Create returns the GwClient. Each request
 * method returns a BaseResult that wraps a typed response, and together they cover instrument
 * registration and state, user linking and roles, data-management folders, assets and multipart
 * uploads, signature packets, security user lists and symptom codes. Methods returning
 * BaseResult<NullResult> give the caller no typed payload.
 */
using System;
using System.Collections.Generic;
using Brimerel.Adapt.BaseModel;
using Brimerel.AgentApiClient;
using Brimerel.ICSCommon.Model.Gw;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Model.Signatures;
using Brimerel.ICSCommon.Model.UserDetails;

namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>
    /// Creates the cloud gateway client and fronts its calls with the agent's connection checks.
    /// </summary>
    public interface IGwClientFactory
    {
        bool IsCloudConnectAllowed { get; }

        GwClient Create();

        BaseResult<RegisterInstrumentInfoResultSM> RegisterInstrument(RegisterInstrumentInfoRequestSM data);
        BaseResult<NewInstrumentAdaptTokenResult> RegisterInstrumentDc(NewInstrumentAdaptTokenRequest data);
        BaseResult<MigrateTokenResult> MigrateIconTokenToAdapt(MigrateInstrumentToken data);
        BaseResult<AppVersionInfo> GwVersionInfo();
        BaseResult<HealthCheckResultv2> GetHealthCheck();
        BaseResult<NullResult> UpdateAlmanacState(AlmanacState almanacState);
        BaseResult<NullResult> UpdateEulaAcceptance();
        BaseResult<UpdateInstrumentStateResponse> Update(UpdateInstrumentState updateState);
        BaseResult<UpdateInstNameWithDeviceIdSM> RenameDevice(UpdateInstNameWithDeviceIdSM instInfo);
        BaseResult<AgentModifyUserRoleResponse> AgentModifyUserRole(AgentModifyUserRoleRequest data);
        BaseResult<ModifyUserRoleResult> ModifyUserRole(ModifyUserRoleSM data);
        BaseResult<UpdateInstConfiguredResult> UpdateConfiguredInstruments(UpdateInstConfiguredRequest data);
        BaseResult<NullResult> UnregisterInstrument(UnregisterInstrumentRequestSM data);
        BaseResult<NullResult> UnregisterIconInstrument(UnregisterInstrumentRequestSM data);
        BaseResult<UserRegistrationResultSM> LinkUser(UserRegistrationRequestSM data);
        BaseResult<UserRegistrationResultSM> LoginUser(UserRegistrationRequestSM data);
        /// <summary>
        /// Takes only a principal id, with no registration request body, unlike LinkUser and
        /// LoginUser.
        /// </summary>
        BaseResult<UserRegistrationResultSM> RemoteLinkUser(string principalId);
        BaseResult<UnlinkUserResult> UnLinkUser(UnlinkUserRequestSM data);
        BaseResult<SimpleUserDetails> GetMyDetails();
        BaseResult<NullResult> UpdateServiceBundleUploadStatus(UpdateServiceBundleExecutionStatus data);
        /// <summary>
        /// Besides the event list, takes a callback with two string arguments, so warnings can
        /// reach the caller outside the returned result.
        /// </summary>
        BaseResult<NullResult> AddInstEvents(List<AddInstrumentEvent> data, Action<string, string> notifyWarning);
        BaseResult<UserDetailsSM> GetUserDetailsByName(string userName);
        BaseResult<UserRegistrationResultSM> ValidateUserCredential(UserRegistrationRequestSM userRegistrationRequest);
        /// <summary>
        /// The device id is passed as its own argument, separate from the wrapped packet.
        /// </summary>
        BaseResult<NullResult> SendSignaturePacket(SignaturePacketWrapper data, string deviceId);
        BaseResult<UserDetailsSM> GetUserDetailsByEmailId(string emailId);
        BaseResult<QuotaUsageSM> GetQuota();
        BaseResult<FolderAssetTreeSM> GetFolderTree(string userName);
        BaseResult<FolderAssetTreeSM> ListRootFolders();
        BaseResult<List<AssetIdAndNameSM>> GetPathToRoot(string assetId);
        BaseResult<FileFolderAssetTreeSM> ListAssetsInFolder(string folderId, string userName);
        BaseResult<AssetDetailInfoSM> GetAssetDetail(string assetId);
        BaseResult<DownloadURLResultSM> GetDownloadURL(DownloadURLDetailSM data);
        BaseResult<CreateFolderResultSM> CreateFolder(NewDMFolderInfoSM data);
        BaseResult<MultipartUploadResultSM> InitiateMultipartUpload(MultipartUploadRequestSM data);
        /// <summary>
        /// The upload id is passed as its own argument, next to the completion body.
        /// </summary>
        BaseResult<UploadCompleteResultSM> CompleteMultipartUpload(MultipartUploadCompleteRequestSM data, string uploadId);
        /// <summary>
        /// Takes an explicit AdaptUserNameInstrumentToken alongside the request body, as do the two
        /// Security_ list calls.
        /// </summary>
        BaseResult<NullResult> UpdateFileMetadata(UpdateFileMetadataRequestSM data, AdaptUserNameInstrumentToken unt);
        BaseResult<MultipartUploadResultSM> InitiateUploadToServiceFolder(ServiceBundleMultipartUploadRequestSM data);
        BaseResult<bool> SendAgentServiceDisconnectedStatus();
        BaseResult<InstSecurityIconSM> Security_ListInstrumentUsers(AdaptUserNameInstrumentToken token);
        BaseResult<InstSecurityAdapt> Security_ListInstrumentUsersFromCloud(AdaptUserNameInstrumentToken token);
        /// <summary>
        /// The return type is written in full because the file imports no namespace that contains
        /// SymptomCode.
        /// </summary>
        BaseResult<Brimerel.ICSCommon.Model.SymptomCode.SymptomCode> GetSymptomCodesByMaterialId(string materialId);
    }
}
