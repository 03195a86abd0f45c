/*
 * Builds a gateway API client for the agent's configured environment and wraps it. Most calls
 * first check whether a cloud connection is allowed, and some also check whether the almanac is
 * enabled, before being forwarded. The constructor calls Create once, which stores the client in
 * _gwClient. Every forwarding method reads that stored client at call time, so a later Create call
 * swaps the client for all of them. When a check fails, the method returns a BaseResult holding
 * only an error message and does not call the gateway. Several methods skip every check and always
 * reach the client.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Serilog;
using System.Configuration;
using Serilog.Sinks.RollingFile;
using Serilog.Formatting.Json;
using Brimerel.AgentApiClient;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Startup;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.NetworkStatus;
using Brimerel.Agent.Service.OnlineAlert;
using Brimerel.ICSCommon.Model.Gw;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Model.Signatures;
using Brimerel.Adapt.BaseModel;
using System.Web.Http;
using Autofac.Integration.WebApi;
using Microsoft.Owin.Cors;
using Brimerel.ICSCommon.Model.UserDetails;

namespace Brimerel.Agent.Service.Util
{
    public class GwClientFactory : IGwClientFactory
    {
        /// <summary>
        /// Client type that makes Create build a GwDcClient; any other value gives a plain
        /// GwClient. Methods that cast _gwClient to GwDcClient depend on this choice.
        /// </summary>
        private const string PlatformDeviceConnect = "DEVICECONNECT";
        /// <summary>
        /// Error texts placed in the BaseResult returned by the check helpers; callers receive
        /// these in place of a gateway response.
        /// </summary>
        private const string CloudDisconnectedMessage = "Cloud disconnected";
        private const string AlmanacDisabledMessage = "Almanac Disabled";
        /// <summary>
        /// Reassigned by every Create call; the forwarding methods read it at call time, not at
        /// construction.
        /// </summary>
        private GwClient _gwClient;
        private readonly string _clientType;
        private readonly IAgentServiceStateManager _agentServiceStateManager;
        private readonly ICloudConnectionManager _connectionManager;
        /// <summary>
        /// Filled by CheckIfAlmanacIsEnabled from the DI container on each check rather than in the
        /// constructor.
        /// </summary>
        private IAlmanacStateManager _almanacStateManager;
        /// <summary>
        /// Read from the state manager on each access, so the checks see the current status rather
        /// than a cached value.
        /// </summary>
        private bool IsBusy => _agentServiceStateManager.GetIsBusyStatus();

        private bool IsConnectAllowed => _connectionManager.IsConnectAllowed;
        
        /// <summary>
        /// Public view of the same connection-manager flag that the private checks use.
        /// </summary>
        public bool IsCloudConnectAllowed => _connectionManager.IsConnectAllowed;

        /// <summary>
        /// Assigns _clientType before calling Create, because Create reads it to choose which
        /// client class to build.
        /// </summary>
        public GwClientFactory(string clientType, ICloudConnectionManager connectionManager, IAgentServiceStateManager agentServiceStateManager)
        {
            _connectionManager = connectionManager;
            _agentServiceStateManager = agentServiceStateManager;
            _clientType = clientType;
            _gwClient = Create();
        }

        /// <summary>
        /// Derives the client environment name, base URL and API path from configuration, then
        /// constructs the client, stores it in _gwClient and returns that same instance.
        /// </summary>
        public GwClient Create()
        {
            var env = "";
            // Any environment name containing DEV collapses to DEV and any containing TEST
            // collapses to TEST; other names pass through unchanged. DEV is tested first, so a
            // name containing both becomes DEV.
            var almanacTfcEnv = AgentServiceConfiguration.TfcEnvironment;
            if (almanacTfcEnv.ToString().Contains("DEV"))
            {
                env = TfcEnvironmentType.DEV.ToString();
            }
            else if (almanacTfcEnv.ToString().Contains("TEST"))
            {
                env = TfcEnvironmentType.TEST.ToString();
            }
            else
            {
                env = AgentServiceConfiguration.TfcEnvironment.ToString();
            }

            var clientInfo = new ClientInfo
            {
                ClientEnv = env,
                ClientVersion = AgentAssemblyVersion.CurrentAppVersion()
            };
            
            string apiPath = "/api/lsms-ics";
            string url = AdaptLinkHelper.Instance.IroncladGatewayApiUrl();
            // Only the pass-through branch above can produce LOCAL; in that case every :8082 in
            // the gateway URL is replaced with :8084.
            if(clientInfo.ClientEnv == "LOCAL")
            {
                url = url.Replace(":8082", ":8084");
            }
            // With the setting ENV2, the path gets a lowercase environment suffix, except when the
            // environment string is exactly DEV or is LOCAL. For example, an environment TEST with
            // ENV2 gives /api/lsms-ics-test. DEV with ENV2, or any environment with another
            // setting, keeps /api/lsms-ics. This uses the raw environment string, so a name that
            // merely contains DEV still gets a suffix.
            var selectEnvStr = System.Configuration.ConfigurationManager.AppSettings["TfcEnvironmentNumberType"];
            if (!( AgentServiceConfiguration.TfcEnvironment.ToString() == "DEV" && selectEnvStr == "ENV2"))
            {
                if (selectEnvStr == "ENV2")
                {                                 
                    if(AgentServiceConfiguration.TfcEnvironment.ToString() != "LOCAL")
                    {
                        apiPath = apiPath + "-" + AgentServiceConfiguration.TfcEnvironment.ToString().ToLower();
                    }
                }
            }
            // Both branches pass identical arguments; only the class differs. Methods that cast
            // _gwClient to GwDcClient rely on this branch having been taken.
            if (_clientType == PlatformDeviceConnect)
            {
                _gwClient = new GwDcClient(url + apiPath, TokenConverter.InstrumentTokenToUnt,ProgressNotifier.Instance.RaiseNotifyVerbose, ICAgentLogger.Instance,null, DetectNetworkStatusChange.IsNetworkAvailable, clientInfo);
                return _gwClient;
            }
            _gwClient = new GwClient(url + apiPath, TokenConverter.InstrumentTokenToUnt, ProgressNotifier.Instance.RaiseNotifyVerbose, ICAgentLogger.Instance,null, DetectNetworkStatusChange.IsNetworkAvailable, clientInfo);
            return _gwClient;
        }

        /// <summary>
        /// Check helpers return null to mean proceed. Callers forward to the gateway only on null;
        /// otherwise they return the error result as is. IsConnectAllowed is read fresh on each
        /// call.
        /// </summary>
        private BaseResult<T> CheckIfCloudIsConnected<T>()
        {
            /*Get cloud connectivity info and return.*/
            if (!IsConnectAllowed)
            {
                return new BaseResult<T>() { Error = CloudDisconnectedMessage};
            }
            return null;
        }

        private BaseResult<T> CheckIfAlmanacIsEnabled<T>()
        {
            // Resolves the state manager from the application container on every call, so the
            // container must be built before any almanac-checked method runs. Each lookup
            // overwrites the field.
            _almanacStateManager = AgentDIBootstraper.DIContainer.Resolve<IAlmanacStateManager>();
            if (!_almanacStateManager.IsAlmanacEnabled)
            {
                return new BaseResult<T>() { Error = AlmanacDisabledMessage};
            }
            return null;
        }

        /// <summary>
        /// Blocks only when connection is disallowed and the agent is not busy. A disallowed but
        /// busy agent still proceeds, as does an allowed one in either state. The upload-related
        /// methods use this variant.
        /// </summary>
        private BaseResult<T> CheckIfCloudIsConnectedandIsBusy<T>()
        {
            /*Check both cloud connectivity and AgentServiceStatus and return.*/
            if (!IsConnectAllowed && !IsBusy)
            {
                return new BaseResult<T>() { Error = CloudDisconnectedMessage};
            }
            return null;
        }

        public BaseResult<RegisterInstrumentInfoResultSM> RegisterInstrument(RegisterInstrumentInfoRequestSM data)
        {
            // Every guarded method follows this pattern: build the check result typed to the
            // method's own return type, return it when non-null, otherwise forward the call.
            var result= CheckIfCloudIsConnected<RegisterInstrumentInfoResultSM>();
            if (result != null)
                return result;
            
            return _gwClient.RegisterInstrument(data);
        }

        public BaseResult<NewInstrumentAdaptTokenResult> RegisterInstrumentDc(NewInstrumentAdaptTokenRequest data)
        {
            var result = CheckIfCloudIsConnected<NewInstrumentAdaptTokenResult>();
            if (result != null)
                return result;
            
            // The null-conditional skips the call when the stored client is not a GwDcClient, so
            // this returns null rather than an error result.
            return (_gwClient as GwDcClient)?.RegisterInstrumentDc(data);
        }

        public BaseResult<MigrateTokenResult> MigrateIconTokenToAdapt(MigrateInstrumentToken data)
        {
            // Forwarded with no connection check, so it reaches the client even when cloud
            // connection is disallowed. The same holds for each method below that has no check.
            return _gwClient.MigrateIconTokenToAdapt(data);
        }

        public BaseResult<AppVersionInfo> GwVersionInfo()
        {
            return _gwClient.GwVersionInfo();
        }

        

        public BaseResult<HealthCheckResultv2> GetHealthCheck()
        {
            return _gwClient.GetHealthCheck();
        }

        public BaseResult<NullResult> UpdateAlmanacState(AlmanacState almanacState)
        {
            return _gwClient.UpdateAlmanacState(almanacState);
        }


        public BaseResult<NullResult> UpdateEulaAcceptance()
        {
            return _gwClient.UpdateEulaAcceptance();
        }

        public BaseResult<UpdateInstrumentStateResponse> Update(UpdateInstrumentState updateState)
        {
            var result = CheckIfCloudIsConnected<UpdateInstrumentStateResponse>();
            if (result != null)
                return result;
            
            return _gwClient.Update(updateState);
        }

        public BaseResult<UpdateInstNameWithDeviceIdSM> RenameDevice(UpdateInstNameWithDeviceIdSM instInfo)
        {
            var result = CheckIfCloudIsConnected<UpdateInstNameWithDeviceIdSM>();
            if (result != null)
                return result;
            
            // The almanac check runs only after the cloud check passes. A disconnected cloud
            // therefore reports the cloud error even when the almanac is also disabled, and the
            // container lookup is skipped.
            var almanacResult = CheckIfAlmanacIsEnabled<UpdateInstNameWithDeviceIdSM>();
            if (almanacResult != null)
                return almanacResult;
            
            return _gwClient.RenameDevice(instInfo);
        }

        public BaseResult<AgentModifyUserRoleResponse> AgentModifyUserRole(AgentModifyUserRoleRequest data)
        {
            var result = CheckIfCloudIsConnected<AgentModifyUserRoleResponse>();
            if (result != null)
                return result;
            
            // Casts to GwDcClient without a null check, as ModifyUserRole below also does. Both
            // depend on the factory having been created with the DEVICECONNECT client type.
            return (_gwClient as GwDcClient).AgentModifyUserRole(data);
        }

        public BaseResult<ModifyUserRoleResult> ModifyUserRole(ModifyUserRoleSM data)
        {
            var result = CheckIfCloudIsConnected<ModifyUserRoleResult>();
            if (result != null)
                return result;
            
            return (_gwClient as GwDcClient).ModifyUserRole(data);
        }

        public BaseResult<UpdateInstConfiguredResult> UpdateConfiguredInstruments(UpdateInstConfiguredRequest data)
        {
            var result = CheckIfCloudIsConnected<UpdateInstConfiguredResult>();
            if (result != null)
                return result;
            var almanacResult = CheckIfAlmanacIsEnabled<UpdateInstConfiguredResult>();
            if (almanacResult != null)
                return almanacResult;
            return _gwClient.UpdateConfiguredInstruments(data);
        }

        public BaseResult<NullResult> UnregisterInstrument(UnregisterInstrumentRequestSM data)
        {
            var result = CheckIfCloudIsConnected<NullResult>();
            if (result != null)
                return result;
            
            return _gwClient.UnregisterInstrument(data);
        }

        public BaseResult<NullResult> UnregisterIconInstrument(UnregisterInstrumentRequestSM data)
        {
            var result = CheckIfCloudIsConnected<NullResult>();
            if (result != null)
                return result;
            
            return _gwClient.UnregisterIconInstrument(data);
        }

        

        public BaseResult<UserRegistrationResultSM> LinkUser(UserRegistrationRequestSM data)
        {
            var result = CheckIfCloudIsConnected<UserRegistrationResultSM>();
            if (result != null)
                return result;
            
            return _gwClient.LinkUser(data);
        }

        /// <summary>
        /// Unlike LinkUser and UnLinkUser around it, this has no connection check.
        /// </summary>
        public BaseResult<UserRegistrationResultSM> LoginUser(UserRegistrationRequestSM data)
        {
            return _gwClient.LoginUser(data);
        }

        public BaseResult<UserRegistrationResultSM> RemoteLinkUser(string principalId)
        {
            var result = CheckIfCloudIsConnected<UserRegistrationResultSM>();
            if (result != null)
                return result;
            
            // Like RegisterInstrumentDc, this yields null when the stored client is not a
            // GwDcClient.
            return (_gwClient as GwDcClient)?.RemoteLinkUserDc(principalId);
        }

        public BaseResult<UnlinkUserResult> UnLinkUser(UnlinkUserRequestSM data)
        {
            var result = CheckIfCloudIsConnected<UnlinkUserResult>();
            if (result != null)
                return result;
            
            return _gwClient.UnLinkUser(data);
        }

        public BaseResult<SimpleUserDetails> GetMyDetails()
        {
            var result = CheckIfCloudIsConnected<SimpleUserDetails>();
            if (result != null)
                return result;
            
            return _gwClient.GetMyDetails();
        }

        public BaseResult<NullResult> UpdateServiceBundleUploadStatus(UpdateServiceBundleExecutionStatus data)
        {
            // Uses the busy-aware check, so a busy agent still reports upload status when
            // connection is disallowed. The almanac must still be enabled.
            var result = CheckIfCloudIsConnectedandIsBusy<NullResult>();
            if (result != null)
                return result;
            var almanacResult = CheckIfAlmanacIsEnabled<NullResult>();
            if (almanacResult != null)
                return almanacResult;
            return _gwClient.UpdateServiceBundleUploadStatus(data);
        }

        /// <summary>
        /// notifyWarning is passed through to the client untouched; this class never invokes it.
        /// </summary>
        public BaseResult<NullResult> AddInstEvents(List<AddInstrumentEvent> data, Action<string, string> notifyWarning)
        {
            var result = CheckIfCloudIsConnected<NullResult>();
            if (result != null)
                return result;
            var almanacResult = CheckIfAlmanacIsEnabled<NullResult>();
            if (almanacResult != null)
                return almanacResult;
            
            return _gwClient.AddInstEvents(data, notifyWarning);
        }

        /// <summary>
        /// The user lookup, credential, signature and security methods from here down all forward
        /// without any check.
        /// </summary>
        public BaseResult<UserDetailsSM> GetUserDetailsByName(string userName)
        {
            return _gwClient.GetUserDetailsByName(userName);
        }

        public BaseResult<UserRegistrationResultSM> ValidateUserCredential(UserRegistrationRequestSM userRegistrationRequest)
        {
            return _gwClient.ValidateUserCredential(userRegistrationRequest);
        }

        public BaseResult<NullResult> SendSignaturePacket(SignaturePacketWrapper data, string deviceId)
        {
            return _gwClient.SendSignaturePacket(data, deviceId);
        }

        public BaseResult<UserDetailsSM> GetUserDetailsByEmailId(string emailId)
        {
            return _gwClient.GetUserDetailsByEmailId(emailId);
        }

        public BaseResult<QuotaUsageSM> GetQuota()
        {
            var result = CheckIfCloudIsConnected<QuotaUsageSM>();
            if (result != null)
                return result;
            
            return _gwClient.GetQuota();
        }

        public BaseResult<FolderAssetTreeSM> GetFolderTree(string userName)
        {
            var result = CheckIfCloudIsConnected<FolderAssetTreeSM>();
            if (result != null)
                return result;
            
            return _gwClient.GetFolderTree(userName);
        }

        public BaseResult<FolderAssetTreeSM> ListRootFolders()
        {
            var result = CheckIfCloudIsConnected<FolderAssetTreeSM>();
            if (result != null)
                return result;
            
            return _gwClient.ListRootFolders();
        }

        public BaseResult<List<AssetIdAndNameSM>> GetPathToRoot(string assetId)
        {
            var result = CheckIfCloudIsConnected< List<AssetIdAndNameSM>>();
            if (result != null)
                return result;
            
            return _gwClient.GetPathToRoot(assetId);
        }

        public BaseResult<FileFolderAssetTreeSM> ListAssetsInFolder(string folderId, string userName)
        {
            var result = CheckIfCloudIsConnected<FileFolderAssetTreeSM>();
            if (result != null)
                return result;
            
            return _gwClient.ListAssetsInFolder(folderId, userName);
        }

        public BaseResult<AssetDetailInfoSM> GetAssetDetail(string assetId)
        {
            var result = CheckIfCloudIsConnected<AssetDetailInfoSM>();
            if (result != null)
                return result;
            
            return _gwClient.GetAssetDetail(assetId);
        }

        public BaseResult<DownloadURLResultSM> GetDownloadURL(DownloadURLDetailSM data)
        {
            var result = CheckIfCloudIsConnected<DownloadURLResultSM>();
            if (result != null)
                return result;
            
            return _gwClient.GetDownloadURL(data);
        }

        public BaseResult<CreateFolderResultSM> CreateFolder(NewDMFolderInfoSM data)
        {
            var result = CheckIfCloudIsConnected<CreateFolderResultSM>();
            if (result != null)
                return result;
            
            return _gwClient.CreateFolder(data);
        }

        public BaseResult<MultipartUploadResultSM> InitiateMultipartUpload(MultipartUploadRequestSM data)
        {
            /*Check both cloud connectivity and AgentServiceStatus*/
            var result = CheckIfCloudIsConnectedandIsBusy<MultipartUploadResultSM>();
            if (result != null)
                return result;
            
            return _gwClient.InitiateMultipartUpload(data);
        }

        /// <summary>
        /// Uses the same busy-aware check as InitiateMultipartUpload, so completing an upload is
        /// let through whenever the agent reports busy, whatever the connection flag.
        /// </summary>
        public BaseResult<UploadCompleteResultSM> CompleteMultipartUpload(MultipartUploadCompleteRequestSM data, string uploadId)
        {
            var result = CheckIfCloudIsConnectedandIsBusy<UploadCompleteResultSM>();
            if (result != null)
                return result;
            
            return _gwClient.CompleteMultipartUpload(data, uploadId);
        }

        /// <summary>
        /// Unlike the neighbouring upload steps, this uses the plain cloud check, so it is blocked
        /// whenever connection is disallowed, busy or not.
        /// </summary>
        public BaseResult<NullResult> UpdateFileMetadata(UpdateFileMetadataRequestSM data, AdaptUserNameInstrumentToken unt)
        {
            var result = CheckIfCloudIsConnected<NullResult>();
            if (result != null)
                return result;
            
            return _gwClient.UpdateFileMetadata(data, unt);
        }

        public BaseResult<MultipartUploadResultSM> InitiateUploadToServiceFolder(ServiceBundleMultipartUploadRequestSM data)
        {
            // Same busy-aware check as the multipart upload calls above.
            var result = CheckIfCloudIsConnectedandIsBusy<MultipartUploadResultSM>();
            if (result != null)
                return result;
            
            return _gwClient.InitiateUploadToServiceFolder(data);
        }

        public BaseResult<bool> SendAgentServiceDisconnectedStatus()
        {
            // Forwarded without a check, so it reaches the client even when connection is
            // disallowed.
            return _gwClient.SendAgentServiceDisconnectedStatus();
        }
        public BaseResult<InstSecurityIconSM> Security_ListInstrumentUsers(AdaptUserNameInstrumentToken token)
        {
            return _gwClient.Security_ListInstrumentUsers(token);
        }

        public BaseResult<InstSecurityAdapt> Security_ListInstrumentUsersFromCloud(AdaptUserNameInstrumentToken token)
        {
            return _gwClient.Security_ListInstrumentUsersFromCloud(token);
        }
        public BaseResult<Brimerel.ICSCommon.Model.SymptomCode.SymptomCode> GetSymptomCodesByMaterialId(string materialId)
        {
            return _gwClient.GetSymptomCodesByMaterialId(materialId);
        }
    }
}
