// Stand-in for the Brimerel cloud gateway client (Brimerel.AgentApiClient: GwClient, GwDcClient, ClientInfo,
// GwApiHandlerEx). The real client calls the gateway REST API ("/api/lsms-ics"); this one answers in process from
// the stand-in cloud's files (StandInCloud), checking the instrument token like the gateway does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Brimerel.Adapt.BaseModel;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.ICSCommon.Model.Gw;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Model.Signatures;
using Brimerel.ICSCommon.Model.UserDetails;
using SymptomCodeSM = Brimerel.ICSCommon.Model.SymptomCode.SymptomCode;
using ServiceRequestSM = Brimerel.ICSCommon.Model.ServiceRequest.ServiceRequest;

namespace Brimerel.AgentApiClient
{
    /// <summary>Environment and version of the calling agent, sent with every call.</summary>
    public class ClientInfo
    {
        public string ClientEnv { get; set; }

        public string ClientVersion { get; set; }
    }

    /// <summary>Keeps the gateway client created at start-up for components that need one.</summary>
    public class GwApiHandlerEx
    {
        public static GwApiHandlerEx Instance { get; } = new GwApiHandlerEx();

        public GwClient GwClient { get; private set; }

        public void Init(GwClient gwClient)
        {
            GwClient = gwClient;
        }
    }

    /// <summary>Device Connect flavour of the gateway client.</summary>
    public class GwDcClient : GwClient
    {
        public GwDcClient(string baseUrl, Func<AdaptUserNameInstrumentToken> tokenProvider, Action<string, string> verboseLog,
            ISimpleAgentLogger logger, object proxy, Func<bool> isNetworkAvailable, ClientInfo clientInfo)
            : base(baseUrl, tokenProvider, verboseLog, logger, proxy, isNetworkAvailable, clientInfo)
        {
        }

        /// <summary>Registers the Device Connect device and gives it a master token; the registering user becomes its admin.</summary>
        public BaseResult<NewInstrumentAdaptTokenResult> RegisterInstrumentDc(NewInstrumentAdaptTokenRequest data)
        {
            return Run(nameof(RegisterInstrumentDc), () =>
            {
                if (string.IsNullOrWhiteSpace(data?.DeviceId))
                {
                    return Fail<NewInstrumentAdaptTokenResult>(HttpStatusCode.BadRequest, "DeviceId is required");
                }

                var account = StandInCloud.FindAccount(data.RegisteringUsername);
                if (account == null)
                {
                    return Fail<NewInstrumentAdaptTokenResult>(HttpStatusCode.NotFound, $"Unknown user '{data.RegisteringUsername}'");
                }

                if (!string.IsNullOrEmpty(data.RegisteringUserPrincipalId) && data.RegisteringUserPrincipalId != account.PrincipalId)
                {
                    return Fail<NewInstrumentAdaptTokenResult>(HttpStatusCode.Forbidden, "Principal id does not belong to " + account.UserName);
                }

                var device = AddDevice(data.DeviceId, data.DeviceName, account);
                device.SerialNumber = data.SerialNumber;
                device.InstrumentModel = data.InstrumentModel;
                device.MachineName = data.MachineName;
                device.TimeZoneId = data.InstrumentTimeZoneId;
                device.RemoteAcquisitionEnabled = data.RemoteAcquistionEnabled;
                SaveNewDevice(device);
                return Ok(new NewInstrumentAdaptTokenResult { DeviceId = device.DeviceId, MasterToken = device.MasterToken });
            });
        }

        public BaseResult<AgentModifyUserRoleResponse> AgentModifyUserRole(AgentModifyUserRoleRequest data)
        {
            return RunAsDevice(nameof(AgentModifyUserRole), s =>
            {
                var error = ChangeRole(s, data?.RequestedPrincipalId ?? s.Token.UserPrincipalId, data?.UserPrincipalId ?? data?.UserName,
                    data?.NewRole, out var user, out var oldRole);
                return error != null
                    ? Fail<AgentModifyUserRoleResponse>(error.Item1, error.Item2)
                    : Ok(new AgentModifyUserRoleResponse { RequestId = data.RequestId, UserPrincipalId = user.PrincipalId, UserName = user.UserName, OldRole = oldRole, NewRole = user.Role });
            });
        }

        public BaseResult<ModifyUserRoleResult> ModifyUserRole(ModifyUserRoleSM data)
        {
            return RunAsDevice(nameof(ModifyUserRole), s =>
            {
                var error = ChangeRole(s, s.Token.UserPrincipalId ?? s.Token.Username, data?.UserPrincipalId ?? data?.UserName,
                    data?.NewRole, out var user, out var oldRole);
                return error != null
                    ? Fail<ModifyUserRoleResult>(error.Item1, error.Item2)
                    : Ok(new ModifyUserRoleResult { UserPrincipalId = user.PrincipalId, UserName = user.UserName, OldRole = oldRole, NewRole = user.Role });
            });
        }

        /// <summary>Links the user an admin chose in the cloud (remote link command).</summary>
        public BaseResult<UserRegistrationResultSM> RemoteLinkUserDc(string principalId)
        {
            return RunAsDevice(nameof(RemoteLinkUserDc), s =>
            {
                var account = StandInCloud.FindAccount(principalId);
                return account == null
                    ? Fail<UserRegistrationResultSM>(HttpStatusCode.NotFound, $"Unknown user '{principalId}'")
                    : Ok(ToRegistration(account, Link(s, account)));
            });
        }

        private static Tuple<HttpStatusCode, string> ChangeRole(Session s, string requester, string target, string newRole,
            out StandInLinkedUser user, out string oldRole)
        {
            user = null;
            oldRole = null;
            var role = NormalizeRole(newRole);
            if (role == null)
            {
                return Tuple.Create(HttpStatusCode.BadRequest, $"Unknown role '{newRole}' (Admin or User)");
            }

            var requesting = FindLinked(s.Device, requester);
            if (requesting == null || requesting.Role != AdminRole)
            {
                return Tuple.Create(HttpStatusCode.Forbidden, "Only an admin of this instrument can change roles");
            }

            user = FindLinked(s.Device, target);
            if (user == null)
            {
                return Tuple.Create(HttpStatusCode.NotFound, $"User '{target}' is not linked to this instrument");
            }

            if (user.Role == AdminRole && role != AdminRole && s.Device.LinkedUsers.Count(u => u.Role == AdminRole) == 1)
            {
                return Tuple.Create(HttpStatusCode.BadRequest, "The instrument needs at least one admin");
            }

            oldRole = user.Role;
            user.Role = role;
            s.DevicesChanged = true;
            return null;
        }
    }

    /// <summary>Client of the Brimerel cloud gateway.</summary>
    public class GwClient
    {
        protected const string AdminRole = "Admin";
        protected const string UserRole = "User";
        private const long PartSize = 5L * 1024 * 1024;
        private const string StorageFolder = "storage";

        private readonly Func<AdaptUserNameInstrumentToken> _tokenProvider;
        private readonly Action<string, string> _verboseLog;
        private readonly ISimpleAgentLogger _logger;
        private readonly Func<bool> _isNetworkAvailable;
        private readonly ClientInfo _clientInfo;

        public GwClient(string baseUrl, Func<AdaptUserNameInstrumentToken> tokenProvider, Action<string, string> verboseLog,
            ISimpleAgentLogger logger, object proxy, Func<bool> isNetworkAvailable, ClientInfo clientInfo)
        {
            BaseUrl = baseUrl;
            _tokenProvider = tokenProvider;
            _verboseLog = verboseLog;
            _logger = logger;
            _isNetworkAvailable = isNetworkAvailable;
            _clientInfo = clientInfo ?? new ClientInfo();
        }

        public string BaseUrl { get; }

        internal bool IsNetworkAvailable()
        {
            return _isNetworkAvailable == null || _isNetworkAvailable();
        }

        #region Instrument

        /// <summary>Legacy registration with user name and password: a new device id and master token.</summary>
        public BaseResult<RegisterInstrumentInfoResultSM> RegisterInstrument(RegisterInstrumentInfoRequestSM data)
        {
            return Run(nameof(RegisterInstrument), () =>
            {
                var error = CheckCredentials<RegisterInstrumentInfoResultSM>(data?.Username, data?.Password, out var account);
                if (error != null)
                {
                    return error;
                }

                if (string.IsNullOrWhiteSpace(data.InstrumentName))
                {
                    return Fail<RegisterInstrumentInfoResultSM>(HttpStatusCode.BadRequest, "Instrument name is required");
                }

                var device = AddDevice(Guid.NewGuid().ToString(), data.InstrumentName, account);
                device.SerialNumber = data.SerialNumber;
                device.InstrumentModel = data.InstrumentModel;
                device.MachineName = data.MachineName;
                device.TimeZoneId = data.InstrumentTimeZoneId;
                SaveNewDevice(device);
                return Ok(new RegisterInstrumentInfoResultSM
                {
                    DeviceId = device.DeviceId,
                    MasterToken = device.MasterToken,
                    UserName = account.UserName,
                    InstrumentName = device.DeviceName,
                    UserPrincipalId = account.PrincipalId
                });
            });
        }

        public BaseResult<MigrateTokenResult> MigrateIconTokenToAdapt(MigrateInstrumentToken data)
        {
            return Run(nameof(MigrateIconTokenToAdapt), () =>
            {
                var device = StandInCloud.GetDevice(data?.DeviceId);
                if (device == null)
                {
                    return Fail<MigrateTokenResult>(HttpStatusCode.NotFound, $"Unknown device '{data?.DeviceId}'");
                }

                return device.MasterToken != data.IconToken
                    ? Fail<MigrateTokenResult>(HttpStatusCode.Unauthorized, "Invalid instrument token")
                    : Ok(new MigrateTokenResult { DeviceId = device.DeviceId, MasterToken = device.MasterToken });
            });
        }

        /// <summary>Version information published with the released agent (release manifest).</summary>
        public BaseResult<AppVersionInfo> GwVersionInfo()
        {
            return Run(nameof(GwVersionInfo), () =>
            {
                var info = StandInCloud.ReadReleaseManifest();
                return info == null
                    ? Fail<AppVersionInfo>(HttpStatusCode.NotFound, "No agent release is published (" + StandInCloud.ReleaseManifestPath + ")")
                    : Ok(info);
            });
        }

        public BaseResult<HealthCheckResultv2> GetHealthCheck()
        {
            return Run(nameof(GetHealthCheck), () =>
            {
                var devices = StandInCloud.GetDevices();
                var token = _tokenProvider?.Invoke();
                var registered = token != null && devices.Any(d => d.DeviceId == token.DeviceId && d.MasterToken == token.MasterToken);
                return Ok(new HealthCheckResultv2
                {
                    Status = "Healthy",
                    ServerTimeUtc = DateTime.UtcNow,
                    DeviceRegistered = registered,
                    Detail = $"{devices.Count} registered instrument(s), {StandInCloud.GetAccounts().Count} account(s)"
                });
            });
        }

        public BaseResult<NullResult> UpdateAlmanacState(AlmanacState almanacState)
        {
            return RunAsDevice(nameof(UpdateAlmanacState), s =>
            {
                s.Device.AlmanacEnabled = almanacState?.IsAlmanacEnabled ?? false;
                s.DevicesChanged = true;
                return Ok(new NullResult());
            });
        }

        public BaseResult<NullResult> UpdateEulaAcceptance()
        {
            return RunAsDevice(nameof(UpdateEulaAcceptance), s =>
            {
                s.Device.EulaAcceptedUtc = DateTime.UtcNow;
                s.Device.EulaAcceptedBy = s.Token.Username;
                s.DevicesChanged = true;
                return Ok(new NullResult());
            });
        }

        public BaseResult<UpdateInstrumentStateResponse> Update(UpdateInstrumentState updateState)
        {
            return RunAsDevice(nameof(Update), s =>
            {
                if (updateState == null)
                {
                    return Fail<UpdateInstrumentStateResponse>(HttpStatusCode.BadRequest, "No instrument state");
                }

                s.Device.InstrumentState = JToken.FromObject(updateState);
                s.Device.InstrumentStateUtc = DateTime.UtcNow;
                s.DevicesChanged = true;
                return Ok(new UpdateInstrumentStateResponse { DeviceId = s.Device.DeviceId, ReceivedUtc = s.Device.InstrumentStateUtc.Value });
            });
        }

        public BaseResult<UpdateInstNameWithDeviceIdSM> RenameDevice(UpdateInstNameWithDeviceIdSM instInfo)
        {
            return RunAsDevice(nameof(RenameDevice), s =>
            {
                var rename = instInfo?.UpdateName;
                if (rename == null || string.IsNullOrWhiteSpace(rename.instrumentName))
                {
                    return Fail<UpdateInstNameWithDeviceIdSM>(HttpStatusCode.BadRequest, "Instrument name is required");
                }

                var error = CheckRequestToken<UpdateInstNameWithDeviceIdSM>(s, rename.deviceId, rename.instrumentToken);
                if (error != null)
                {
                    return error;
                }

                var user = rename.principalId ?? rename.username;
                if (!string.IsNullOrEmpty(user) && FindLinked(s.Device, user) == null)
                {
                    return Fail<UpdateInstNameWithDeviceIdSM>(HttpStatusCode.Forbidden, $"User '{user}' is not linked to this instrument");
                }

                s.Device.DeviceName = rename.instrumentName.Trim();
                s.DevicesChanged = true;
                return Ok(instInfo);
            });
        }

        public BaseResult<UpdateInstConfiguredResult> UpdateConfiguredInstruments(UpdateInstConfiguredRequest data)
        {
            return RunAsDevice(nameof(UpdateConfiguredInstruments), s =>
            {
                if (data == null)
                {
                    return Fail<UpdateInstConfiguredResult>(HttpStatusCode.BadRequest, "No configured instruments");
                }

                s.Device.ConfiguredInstruments = JToken.FromObject(data);
                s.Device.ConfiguredInstrumentsUtc = DateTime.UtcNow;
                s.DevicesChanged = true;
                return Ok(new UpdateInstConfiguredResult { InstrumentCount = data.ConfiguredInstruments?.Count ?? 0, ReceivedUtc = s.Device.ConfiguredInstrumentsUtc.Value });
            });
        }

        /// <summary>Removes the registration; a user given in the request must be an admin of the instrument.</summary>
        public BaseResult<NullResult> UnregisterInstrument(UnregisterInstrumentRequestSM data)
        {
            return RunAsDevice(nameof(UnregisterInstrument), s =>
            {
                var error = CheckRequestToken<NullResult>(s, data?.deviceId, data?.instrumentToken);
                if (error != null)
                {
                    return error;
                }

                var user = data.UserPrincipalId ?? data.username;
                if (!string.IsNullOrEmpty(user) && FindLinked(s.Device, user)?.Role != AdminRole)
                {
                    return Fail<NullResult>(HttpStatusCode.Forbidden, $"User '{user}' is not an admin of this instrument");
                }

                s.Devices.Remove(s.Device);
                s.DevicesChanged = true;
                return Ok(new NullResult());
            });
        }

        public BaseResult<NullResult> UnregisterIconInstrument(UnregisterInstrumentRequestSM data)
        {
            return UnregisterInstrument(data);
        }

        public BaseResult<bool> SendAgentServiceDisconnectedStatus()
        {
            return RunAsDevice(nameof(SendAgentServiceDisconnectedStatus), s =>
            {
                s.Device.AgentDisconnectedUtc = DateTime.UtcNow;
                s.DevicesChanged = true;
                return Ok(true);
            });
        }

        #endregion

        #region Users

        public BaseResult<UserRegistrationResultSM> LinkUser(UserRegistrationRequestSM data)
        {
            return RunAsDevice(nameof(LinkUser), s =>
            {
                var error = CheckCredentials<UserRegistrationResultSM>(data?.Username, data?.Password, out var account);
                return error ?? Ok(ToRegistration(account, Link(s, account)));
            });
        }

        public BaseResult<UserRegistrationResultSM> LoginUser(UserRegistrationRequestSM data)
        {
            return RunAsDevice(nameof(LoginUser), s =>
            {
                var error = CheckCredentials<UserRegistrationResultSM>(data?.Username, data?.Password, out var account);
                if (error != null)
                {
                    return error;
                }

                var linked = FindLinked(s.Device, account.PrincipalId);
                return linked == null
                    ? Fail<UserRegistrationResultSM>(HttpStatusCode.Forbidden, $"User '{account.UserName}' is not linked to this instrument")
                    : Ok(ToRegistration(account, linked));
            });
        }

        public BaseResult<UserRegistrationResultSM> ValidateUserCredential(UserRegistrationRequestSM userRegistrationRequest)
        {
            return Run(nameof(ValidateUserCredential), () =>
            {
                var error = CheckCredentials<UserRegistrationResultSM>(userRegistrationRequest?.Username, userRegistrationRequest?.Password, out var account);
                if (error != null)
                {
                    return error;
                }

                // the account signed in on the cloud claims the next device that Device Connect initialises
                Brimerel.Tfc.Device.Sdk.Initialize.DeviceSdk.NoteSignIn(account.UserName);
                return Ok(ToRegistration(account, null));
            });
        }

        public BaseResult<UnlinkUserResult> UnLinkUser(UnlinkUserRequestSM data)
        {
            return RunAsDevice(nameof(UnLinkUser), s =>
            {
                var key = data?.UserPrincipalId ?? data?.Username;
                var linked = FindLinked(s.Device, key);
                if (linked == null)
                {
                    return Fail<UnlinkUserResult>(HttpStatusCode.NotFound, $"User '{key}' is not linked to this instrument");
                }

                s.Device.LinkedUsers.Remove(linked);
                s.DevicesChanged = true;
                return Ok(new UnlinkUserResult { UserPrincipalId = linked.PrincipalId, UserName = linked.UserName, RemainingLinkedUsers = s.Device.LinkedUsers.Count });
            });
        }

        public BaseResult<SimpleUserDetails> GetMyDetails()
        {
            return RunAsDevice(nameof(GetMyDetails), s =>
            {
                var error = CheckUser<SimpleUserDetails>(s, null, out var account);
                return error ?? Ok(new SimpleUserDetails { UserName = account.UserName, PrincipalId = account.PrincipalId, FirstName = account.FirstName, LastName = account.LastName });
            });
        }

        public BaseResult<UserDetailsSM> GetUserDetailsByName(string userName)
        {
            return Run(nameof(GetUserDetailsByName), () => UserDetails(userName));
        }

        public BaseResult<UserDetailsSM> GetUserDetailsByEmailId(string emailId)
        {
            return Run(nameof(GetUserDetailsByEmailId), () => UserDetails(emailId));
        }

        public BaseResult<InstSecurityIconSM> Security_ListInstrumentUsers(AdaptUserNameInstrumentToken token)
        {
            return RunAsDevice(nameof(Security_ListInstrumentUsers), s => Ok(new InstSecurityIconSM
            {
                DeviceId = s.Device.DeviceId,
                Users = s.Device.LinkedUsers.Select(ToInstrumentUser).ToList()
            }), token);
        }

        public BaseResult<InstSecurityAdapt> Security_ListInstrumentUsersFromCloud(AdaptUserNameInstrumentToken token)
        {
            return RunAsDevice(nameof(Security_ListInstrumentUsersFromCloud), s => Ok(new InstSecurityAdapt
            {
                DeviceId = s.Device.DeviceId,
                InstrumentName = s.Device.DeviceName,
                Users = s.Device.LinkedUsers.Select(ToInstrumentUser).ToList()
            }), token);
        }

        #endregion

        #region Events, signatures, service

        /// <summary>Stores logbook events; events without a time stamp are skipped with a warning.</summary>
        public BaseResult<NullResult> AddInstEvents(List<AddInstrumentEvent> data, Action<string, string> notifyWarning)
        {
            return RunAsDevice(nameof(AddInstEvents), s =>
            {
                if (data == null || data.Count == 0)
                {
                    return Fail<NullResult>(HttpStatusCode.BadRequest, "No instrument events");
                }

                var accepted = new List<StandInEvent>();
                foreach (var e in data)
                {
                    if (e == null || e.EventTimestamp <= 0)
                    {
                        notifyWarning?.Invoke("GwClient", "Instrument event without time stamp was not accepted by the cloud");
                        continue;
                    }

                    accepted.Add(NewEvent(s, "InstrumentEvent." + e.EventCategory, e));
                }

                StandInCloud.AddEvents(accepted);
                return Ok(new NullResult());
            });
        }

        public BaseResult<NullResult> SendSignaturePacket(SignaturePacketWrapper data, string deviceId)
        {
            return RunAsDevice(nameof(SendSignaturePacket), s =>
            {
                if (data == null)
                {
                    return Fail<NullResult>(HttpStatusCode.BadRequest, "No signature packet");
                }

                if (!string.IsNullOrEmpty(deviceId) && deviceId != s.Device.DeviceId)
                {
                    return Fail<NullResult>(HttpStatusCode.Forbidden, $"Device '{deviceId}' does not match the instrument token");
                }

                StandInCloud.AddEvents(new[] { NewEvent(s, "Signature", data) });
                return Ok(new NullResult());
            });
        }

        public BaseResult<NullResult> UpdateServiceBundleUploadStatus(UpdateServiceBundleExecutionStatus data)
        {
            return RunAsDevice(nameof(UpdateServiceBundleUploadStatus), s =>
            {
                if (data == null)
                {
                    return Fail<NullResult>(HttpStatusCode.BadRequest, "No service bundle status");
                }

                StandInCloud.AddEvents(new[] { NewEvent(s, "ServiceBundleExecutionStatus", data) });
                return Ok(new NullResult());
            });
        }

        public BaseResult<SymptomCodeSM> GetSymptomCodesByMaterialId(string materialId)
        {
            return RunAsDevice(nameof(GetSymptomCodesByMaterialId), s =>
            {
                var codes = StandInCloud.Load<List<SymptomCodeSM>>(StandInCloud.SymptomCodesFile)
                    .FirstOrDefault(c => c != null && string.Equals(c.MaterialId, materialId?.Trim(), StringComparison.OrdinalIgnoreCase));
                return codes == null
                    ? Fail<SymptomCodeSM>(HttpStatusCode.NotFound, $"No symptom codes for material '{materialId}'")
                    : Ok(codes);
            });
        }

        /// <summary>Opens a support ticket for the instrument (the cloud gives the ticket id and time).</summary>
        public BaseResult<ServiceRequestSM> CreateServiceRequest(ServiceRequestSM request)
        {
            return RunAsDevice(nameof(CreateServiceRequest), s =>
            {
                if (string.IsNullOrWhiteSpace(request?.InstrumentSerialNumber))
                {
                    return Fail<ServiceRequestSM>(HttpStatusCode.BadRequest, "Instrument serial number is required");
                }

                var tickets = StandInCloud.Load<List<ServiceRequestSM>>(StandInCloud.TicketsFile);
                request.TicketId = "TCK-" + (tickets.Count + 1).ToString("D6");
                request.RequestTime = DateTime.UtcNow;
                request.DeviceId = s.Device.DeviceId;
                request.RequestedBy = request.RequestedBy ?? s.Token.Username;
                request.IsOpen = true;
                tickets.Add(request);
                StandInCloud.Save(StandInCloud.TicketsFile, tickets);
                return Ok(request);
            });
        }

        /// <summary>The tickets of an instrument serial number (tickets.json; close one by setting IsOpen to false).</summary>
        public BaseResult<List<ServiceRequestSM>> GetServiceRequests(string instrumentSerialNumber)
        {
            return RunAsDevice(nameof(GetServiceRequests), s => Ok(StandInCloud.Load<List<ServiceRequestSM>>(StandInCloud.TicketsFile)
                .Where(t => t != null && string.Equals(t.InstrumentSerialNumber?.Trim(), instrumentSerialNumber?.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList()));
        }

        #endregion

        #region Data manager (folders and files)

        public BaseResult<QuotaUsageSM> GetQuota()
        {
            return RunAsDevice(nameof(GetQuota), s =>
            {
                var error = CheckUser<QuotaUsageSM>(s, null, out var account);
                return error ?? Ok(new QuotaUsageSM { totalQuota = QuotaOf(s.Storage, account.PrincipalId), totalUsage = UsageOf(s.Storage, account.PrincipalId) });
            });
        }

        public BaseResult<FolderAssetTreeSM> GetFolderTree(string userName)
        {
            return RunAsDevice(nameof(GetFolderTree), s =>
            {
                var error = CheckUser<FolderAssetTreeSM>(s, userName, out var account);
                return error ?? Ok(Tree(s.Storage, UserRoot(s, account), int.MaxValue));
            });
        }

        public BaseResult<FolderAssetTreeSM> ListRootFolders()
        {
            return RunAsDevice(nameof(ListRootFolders), s =>
            {
                var error = CheckUser<FolderAssetTreeSM>(s, null, out var account);
                if (error != null)
                {
                    return error;
                }

                var roots = new FolderAssetTreeSM { folderId = null, folderName = "" };
                roots.subFolders.Add(Tree(s.Storage, UserRoot(s, account), 1));
                roots.subFolders.AddRange(s.Storage.Assets.Where(a => a.ParentId == null && a.Owner == "device:" + s.Device.DeviceId).Select(a => Tree(s.Storage, a, 1)));
                return Ok(roots);
            });
        }

        public BaseResult<List<AssetIdAndNameSM>> GetPathToRoot(string assetId)
        {
            return RunAsDevice(nameof(GetPathToRoot), s =>
            {
                var error = FindAsset<List<AssetIdAndNameSM>>(s, assetId, out var asset);
                if (error != null)
                {
                    return error;
                }

                var path = new List<AssetIdAndNameSM>();
                for (var a = asset; a != null; a = s.Storage.Assets.FirstOrDefault(p => p.AssetId == a.ParentId))
                {
                    path.Insert(0, new AssetIdAndNameSM { assetId = a.AssetId, name = a.Name });
                }

                return Ok(path);
            });
        }

        public BaseResult<FileFolderAssetTreeSM> ListAssetsInFolder(string folderId, string userName)
        {
            return RunAsDevice(nameof(ListAssetsInFolder), s =>
            {
                StandInAsset folder = null;
                var error = CheckUser<FileFolderAssetTreeSM>(s, userName, out var account);
                if (error == null)
                {
                    error = FindFolder<FileFolderAssetTreeSM>(s, account, folderId, out folder);
                }

                if (error != null)
                {
                    return error;
                }

                var result = new FileFolderAssetTreeSM { folderId = folder.AssetId, folderName = folder.Name, parentId = folder.ParentId };
                result.assetInfoList.AddRange(s.Storage.Assets.Where(a => a.ParentId == folder.AssetId)
                    .OrderBy(a => a.IsFolder ? 0 : 1).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(a => new AssetInfoSM
                    {
                        AssetId = a.AssetId,
                        Name = a.Name,
                        Type = a.Type,
                        Size = a.Versions.LastOrDefault()?.Size ?? 0,
                        Version = a.Versions.LastOrDefault()?.Version ?? 0,
                        LastModified = a.ModifiedUtc
                    }));
                return Ok(result);
            });
        }

        public BaseResult<AssetDetailInfoSM> GetAssetDetail(string assetId)
        {
            return RunAsDevice(nameof(GetAssetDetail), s =>
            {
                var error = FindAsset<AssetDetailInfoSM>(s, assetId, out var asset);
                if (error != null)
                {
                    return error;
                }

                var latest = asset.Versions.LastOrDefault();
                return Ok(new AssetDetailInfoSM
                {
                    assetId = asset.AssetId,
                    name = asset.Name,
                    type = asset.Type,
                    parentId = asset.ParentId,
                    size = latest?.Size ?? 0,
                    assetVersion = latest?.Version ?? 0,
                    created = asset.CreatedUtc,
                    lastModified = asset.ModifiedUtc,
                    metadata = latest?.Metadata
                });
            });
        }

        /// <summary>A file:// URL of the stored bytes of the asset (latest version unless one is given).</summary>
        public BaseResult<DownloadURLResultSM> GetDownloadURL(DownloadURLDetailSM data)
        {
            return RunAsDevice(nameof(GetDownloadURL), s =>
            {
                var error = FindAsset<DownloadURLResultSM>(s, data?.assetId, out var asset);
                if (error != null)
                {
                    return error;
                }

                var version = data.assetVersion > 0 ? asset.Versions.FirstOrDefault(v => v.Version == data.assetVersion) : asset.Versions.LastOrDefault();
                if (asset.IsFolder || version == null)
                {
                    return Fail<DownloadURLResultSM>(HttpStatusCode.NotFound, $"No file version {data.assetVersion} for asset '{asset.Name}'");
                }

                return Ok(new DownloadURLResultSM { url = new Uri(StandInCloud.PathOf(version.BlobFile)).AbsoluteUri, fileName = asset.Name, size = version.Size });
            });
        }

        /// <summary>Creates a folder (in the user's home when no parent is given); an existing folder of that name is returned.</summary>
        public BaseResult<CreateFolderResultSM> CreateFolder(NewDMFolderInfoSM data)
        {
            return RunAsDevice(nameof(CreateFolder), s =>
            {
                var name = data?.folderName?.Trim();
                if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                {
                    return Fail<CreateFolderResultSM>(HttpStatusCode.BadRequest, $"Invalid folder name '{data?.folderName}'");
                }

                StandInAsset parent = null;
                var error = CheckUser<CreateFolderResultSM>(s, data.userName, out var account);
                if (error == null)
                {
                    error = FindFolder<CreateFolderResultSM>(s, account, data.parentId, out parent);
                }

                if (error != null)
                {
                    return error;
                }

                var folder = s.Storage.Assets.FirstOrDefault(a => a.ParentId == parent.AssetId && a.IsFolder && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                             ?? NewAsset(s, name, "FOLDER", parent.AssetId, parent.Owner);
                return Ok(new CreateFolderResultSM { assetId = folder.AssetId, folderName = folder.Name, parentId = parent.AssetId });
            });
        }

        /// <summary>Starts an upload into a folder (none: the user's home, or the instrument folder for instrument uploads).</summary>
        public BaseResult<MultipartUploadResultSM> InitiateMultipartUpload(MultipartUploadRequestSM data)
        {
            return RunAsDevice(nameof(InitiateMultipartUpload), s =>
            {
                StandInAccount account = null;
                var error = data == null
                    ? Fail<MultipartUploadResultSM>(HttpStatusCode.BadRequest, "No upload request")
                    : CheckUser<MultipartUploadResultSM>(s, null, out account);
                if (error != null)
                {
                    return error;
                }

                StandInAsset parent;
                if (string.IsNullOrEmpty(data?.parentId) && (data?.uploadType == "LocalOnly" || data?.uploadType == "CloudAndLocal"))
                {
                    parent = SpecialFolder(s, "inst-", "device:", "Instrument ");
                }
                else
                {
                    error = FindFolder<MultipartUploadResultSM>(s, account, data.parentId, out parent);
                    if (error != null)
                    {
                        return error;
                    }
                }

                if (UsageOf(s.Storage, account.PrincipalId) + data.fileSize > QuotaOf(s.Storage, account.PrincipalId))
                {
                    return Fail<MultipartUploadResultSM>((HttpStatusCode)507, "Insufficient cloud storage space");
                }

                return StartUpload(s, data.fileName, data.fileSize, parent, account.PrincipalId, account.UserName);
            });
        }

        /// <summary>Starts an upload into the instrument's service folder (service bundles, files shared with service).</summary>
        public BaseResult<MultipartUploadResultSM> InitiateUploadToServiceFolder(ServiceBundleMultipartUploadRequestSM data)
        {
            return RunAsDevice(nameof(InitiateUploadToServiceFolder), s =>
            {
                var parent = SpecialFolder(s, "svc-", "service:", "Service ");
                if (!string.IsNullOrWhiteSpace(data?.ticketId))
                {
                    parent = s.Storage.Assets.FirstOrDefault(a => a.ParentId == parent.AssetId && a.IsFolder && a.Name == data.ticketId)
                             ?? NewAsset(s, data.ticketId, "FOLDER", parent.AssetId, parent.Owner);
                }

                return StartUpload(s, data?.fileName, data?.fileSize ?? 0, parent, parent.Owner, data?.requestedBy ?? s.Token.Username);
            });
        }

        /// <summary>Joins the uploaded parts (checking their ETags) into a new asset, or a new version of the file of that name.</summary>
        public BaseResult<UploadCompleteResultSM> CompleteMultipartUpload(MultipartUploadCompleteRequestSM data, string uploadId)
        {
            return RunAsDevice(nameof(CompleteMultipartUpload), s =>
            {
                var upload = s.Storage.Uploads.FirstOrDefault(u => u.UploadId == uploadId && u.DeviceId == s.Device.DeviceId);
                if (upload == null)
                {
                    return Fail<UploadCompleteResultSM>(HttpStatusCode.NotFound, $"Unknown upload '{uploadId}'");
                }

                var parts = (data?.parts ?? new List<UploadedPartSM>()).OrderBy(p => p.partNumber).ToList();
                if (parts.Count != upload.PartCount || parts.Select((p, i) => p.partNumber != i + 1).Any(b => b))
                {
                    return Fail<UploadCompleteResultSM>(HttpStatusCode.BadRequest, $"Expected parts 1..{upload.PartCount}, got {parts.Count}");
                }

                var staging = StandInCloud.PathOf(StorageFolder + "/uploads/" + upload.UploadId);
                foreach (var part in parts)
                {
                    var file = Path.Combine(staging, PartName(part.partNumber));
                    if (!File.Exists(file) || !string.Equals(ETagOf(file), part.eTag, StringComparison.OrdinalIgnoreCase))
                    {
                        return Fail<UploadCompleteResultSM>(HttpStatusCode.BadRequest, $"Part {part.partNumber} is missing or its ETag does not match");
                    }
                }

                var total = parts.Sum(p => new FileInfo(Path.Combine(staging, PartName(p.partNumber))).Length);
                if (total != upload.FileSize)
                {
                    return Fail<UploadCompleteResultSM>(HttpStatusCode.BadRequest, $"Uploaded {total} bytes, expected {upload.FileSize}");
                }

                var asset = s.Storage.Assets.FirstOrDefault(a => a.ParentId == upload.ParentId && !a.IsFolder && string.Equals(a.Name, upload.FileName, StringComparison.OrdinalIgnoreCase))
                            ?? NewAsset(s, upload.FileName, "FILE", upload.ParentId, upload.Owner);
                var version = new StandInAssetVersion
                {
                    Version = (asset.Versions.LastOrDefault()?.Version ?? 0) + 1,
                    Size = total,
                    UploadedBy = upload.UserName,
                    CreatedUtc = DateTime.UtcNow
                };
                version.BlobFile = $"{StorageFolder}/blobs/{asset.AssetId}/v{version.Version}/{SafeFileName(upload.FileName)}";
                var blob = StandInCloud.PathOf(version.BlobFile);
                Directory.CreateDirectory(Path.GetDirectoryName(blob));
                using (var output = File.Create(blob))
                {
                    foreach (var part in parts)
                    {
                        using (var input = File.OpenRead(Path.Combine(staging, PartName(part.partNumber))))
                        {
                            input.CopyTo(output);
                        }
                    }
                }

                asset.Owner = upload.Owner;
                asset.Versions.Add(version);
                asset.ModifiedUtc = version.CreatedUtc;
                s.Storage.Uploads.Remove(upload);
                s.StorageChanged = true;
                Directory.Delete(staging, true);
                return Ok(new UploadCompleteResultSM { assetId = asset.AssetId, assetVersion = version.Version });
            });
        }

        /// <summary>Drops an unfinished upload and its parts.</summary>
        public BaseResult<NullResult> AbortMultipartUpload(string uploadId)
        {
            return RunAsDevice(nameof(AbortMultipartUpload), s =>
            {
                var upload = s.Storage.Uploads.FirstOrDefault(u => u.UploadId == uploadId && u.DeviceId == s.Device.DeviceId);
                if (upload == null)
                {
                    return Fail<NullResult>(HttpStatusCode.NotFound, $"Unknown upload '{uploadId}'");
                }

                s.Storage.Uploads.Remove(upload);
                s.StorageChanged = true;
                var staging = StandInCloud.PathOf(StorageFolder + "/uploads/" + upload.UploadId);
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, true);
                }

                return Ok(new NullResult());
            });
        }

        public BaseResult<NullResult> UpdateFileMetadata(UpdateFileMetadataRequestSM data, AdaptUserNameInstrumentToken unt)
        {
            return RunAsDevice(nameof(UpdateFileMetadata), s =>
            {
                var error = FindAsset<NullResult>(s, data?.AssetId, out var asset);
                if (error != null)
                {
                    return error;
                }

                var version = data.assetVersion > 0 ? asset.Versions.FirstOrDefault(v => v.Version == data.assetVersion) : asset.Versions.LastOrDefault();
                if (version == null)
                {
                    return Fail<NullResult>(HttpStatusCode.NotFound, $"No version {data.assetVersion} of asset '{asset.Name}'");
                }

                version.Metadata = version.Metadata ?? new Dictionary<string, object>();
                foreach (var pair in data.Metadata ?? new Dictionary<string, object>())
                {
                    version.Metadata[pair.Key] = pair.Value;
                }

                s.StorageChanged = true;
                return Ok(new NullResult());
            }, unt);
        }

        #endregion

        #region Plumbing

        protected class Session
        {
            private StandInStorage _storage;

            public AdaptUserNameInstrumentToken Token { get; set; }
            public List<StandInDevice> Devices { get; set; }
            public StandInDevice Device { get; set; }
            public bool DevicesChanged { get; set; }
            public bool StorageChanged { get; set; }

            public StandInStorage Storage => _storage ?? (_storage = StandInCloud.Load<StandInStorage>(StandInCloud.StorageFile));

            public void Save()
            {
                if (DevicesChanged)
                {
                    StandInCloud.Save(StandInCloud.DevicesFile, Devices);
                }

                if (StorageChanged)
                {
                    StandInCloud.Save(StandInCloud.StorageFile, _storage);
                }
            }
        }

        /// <summary>Runs a call: fails as unreachable without network, serializes access to the cloud's files.</summary>
        protected BaseResult<T> Run<T>(string operation, Func<BaseResult<T>> body)
        {
            BaseResult<T> result;
            if (!IsNetworkAvailable())
            {
                result = Fail<T>(0, "Unable to reach the Brimerel cloud: no network");
            }
            else
            {
                try
                {
                    lock (StandInCloud.Sync)
                    {
                        result = body();
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Error($"Stand-in cloud: {operation} failed", ex);
                    result = Fail<T>(HttpStatusCode.InternalServerError, ex.Message, ex.ToString());
                }
            }

            _verboseLog?.Invoke("GwClient", $"{operation} ({_clientInfo.ClientEnv} {BaseUrl}): " +
                                            (result.IsSuccess ? "OK" : $"{(int)result.StatusCode} {result.Error}"));
            return result;
        }

        /// <summary>Runs a call made with the instrument token (from the token provider unless given).</summary>
        protected BaseResult<T> RunAsDevice<T>(string operation, Func<Session, BaseResult<T>> body, AdaptUserNameInstrumentToken token = null)
        {
            return Run(operation, () =>
            {
                var t = token ?? _tokenProvider?.Invoke();
                if (string.IsNullOrEmpty(t?.DeviceId) || string.IsNullOrEmpty(t.MasterToken))
                {
                    return Fail<T>(HttpStatusCode.Unauthorized, "No instrument token: the instrument is not registered");
                }

                var s = new Session { Token = t, Devices = StandInCloud.GetDevices() };
                s.Device = s.Devices.FirstOrDefault(d => d.DeviceId == t.DeviceId);
                if (s.Device == null || s.Device.MasterToken != t.MasterToken)
                {
                    return Fail<T>(HttpStatusCode.Unauthorized, s.Device == null ? $"Unknown instrument '{t.DeviceId}'" : "Invalid instrument token");
                }

                if (s.Device.ClientVersion != _clientInfo.ClientVersion || s.Device.ClientEnv != _clientInfo.ClientEnv)
                {
                    s.Device.ClientVersion = _clientInfo.ClientVersion;
                    s.Device.ClientEnv = _clientInfo.ClientEnv;
                    s.DevicesChanged = true;
                }

                var result = body(s);
                s.Save();
                return result;
            });
        }

        protected static BaseResult<T> Ok<T>(T value)
        {
            return BaseResult<T>.Success(value);
        }

        protected static BaseResult<T> Fail<T>(HttpStatusCode status, string error, string detail = null)
        {
            return BaseResult<T>.Failure(status, error, detail);
        }

        protected StandInDevice AddDevice(string deviceId, string name, StandInAccount admin)
        {
            return new StandInDevice
            {
                DeviceId = deviceId,
                MasterToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"),
                DeviceName = name,
                RegisteredBy = admin.UserName,
                RegisteredByPrincipalId = admin.PrincipalId,
                RegisteredUtc = DateTime.UtcNow,
                ClientEnv = _clientInfo.ClientEnv,
                ClientVersion = _clientInfo.ClientVersion,
                LinkedUsers = { new StandInLinkedUser { PrincipalId = admin.PrincipalId, UserName = admin.UserName, Role = AdminRole, LinkedUtc = DateTime.UtcNow } }
            };
        }

        /// <summary>Stores a new registration, replacing an earlier one of the same device.</summary>
        protected static void SaveNewDevice(StandInDevice device)
        {
            var devices = StandInCloud.GetDevices();
            devices.RemoveAll(d => d.DeviceId == device.DeviceId);
            devices.Add(device);
            StandInCloud.Save(StandInCloud.DevicesFile, devices);
        }

        protected static string NormalizeRole(string role)
        {
            return string.Equals(role, AdminRole, StringComparison.OrdinalIgnoreCase) ? AdminRole
                : string.Equals(role, UserRole, StringComparison.OrdinalIgnoreCase) ? UserRole : null;
        }

        protected static StandInLinkedUser FindLinked(StandInDevice device, string userNameOrPrincipalId)
        {
            return string.IsNullOrEmpty(userNameOrPrincipalId) ? null : device.LinkedUsers.FirstOrDefault(u =>
                string.Equals(u.PrincipalId, userNameOrPrincipalId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(u.UserName, userNameOrPrincipalId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Links an account to the device (as admin when it has none yet).</summary>
        protected static StandInLinkedUser Link(Session s, StandInAccount account)
        {
            var linked = FindLinked(s.Device, account.PrincipalId);
            if (linked == null)
            {
                linked = new StandInLinkedUser
                {
                    PrincipalId = account.PrincipalId,
                    UserName = account.UserName,
                    Role = s.Device.LinkedUsers.Any(u => u.Role == AdminRole) ? UserRole : AdminRole,
                    LinkedUtc = DateTime.UtcNow
                };
                s.Device.LinkedUsers.Add(linked);
                s.DevicesChanged = true;
            }

            return linked;
        }

        protected static UserRegistrationResultSM ToRegistration(StandInAccount account, StandInLinkedUser linked)
        {
            return new UserRegistrationResultSM
            {
                UserPrincipalId = account.PrincipalId,
                UserName = account.UserName,
                FirstName = account.FirstName,
                LastName = account.LastName,
                Role = linked?.Role
            };
        }

        private static InstrumentUserSM ToInstrumentUser(StandInLinkedUser user)
        {
            var account = StandInCloud.FindAccount(user.PrincipalId);
            return new InstrumentUserSM { UserName = user.UserName, PrincipalId = user.PrincipalId, Role = user.Role, FirstName = account?.FirstName, LastName = account?.LastName };
        }

        private static BaseResult<UserDetailsSM> UserDetails(string userName)
        {
            var account = StandInCloud.FindAccount(userName);
            return account == null
                ? Fail<UserDetailsSM>(HttpStatusCode.NotFound, $"Unknown user '{userName}'")
                : Ok(new UserDetailsSM
                {
                    UserName = account.UserName,
                    EmailId = account.UserName,
                    PrincipalId = account.PrincipalId,
                    FirstName = account.FirstName,
                    LastName = account.LastName,
                    ContactNumber = account.ContactNumber
                });
        }

        private static BaseResult<T> CheckCredentials<T>(string userName, string password, out StandInAccount account)
        {
            account = StandInCloud.FindAccount(userName);
            if (account == null || !string.Equals(account.UserName, userName?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                account = null;
                return Fail<T>(HttpStatusCode.NotFound, $"Unknown user '{userName}'");
            }

            return account.Password != password ? Fail<T>(HttpStatusCode.Unauthorized, "Wrong user name or password") : null;
        }

        /// <summary>The acting user (given, or the token's) must exist and be linked to the instrument.</summary>
        private static BaseResult<T> CheckUser<T>(Session s, string userName, out StandInAccount account)
        {
            var key = !string.IsNullOrEmpty(userName) ? userName : s.Token.UserPrincipalId ?? s.Token.Username;
            account = StandInCloud.FindAccount(key);
            if (account == null)
            {
                return string.IsNullOrEmpty(key)
                    ? Fail<T>(HttpStatusCode.Unauthorized, "No user is signed in on the instrument")
                    : Fail<T>(HttpStatusCode.NotFound, $"Unknown user '{key}'");
            }

            return FindLinked(s.Device, account.PrincipalId) == null
                ? Fail<T>(HttpStatusCode.Forbidden, $"User '{account.UserName}' is not linked to this instrument")
                : null;
        }

        private static BaseResult<T> CheckRequestToken<T>(Session s, string deviceId, string instrumentToken)
        {
            if (!string.IsNullOrEmpty(deviceId) && deviceId != s.Device.DeviceId)
            {
                return Fail<T>(HttpStatusCode.Forbidden, $"Device '{deviceId}' does not match the instrument token");
            }

            return !string.IsNullOrEmpty(instrumentToken) && instrumentToken != s.Device.MasterToken
                ? Fail<T>(HttpStatusCode.Unauthorized, "Invalid instrument token")
                : null;
        }

        private static StandInEvent NewEvent(Session s, string kind, object data)
        {
            return new StandInEvent { DeviceId = s.Device.DeviceId, Kind = kind, ReceivedUtc = DateTime.UtcNow, Data = JToken.FromObject(data) };
        }

        private static long QuotaOf(StandInStorage storage, string principalId)
        {
            return storage.QuotaBytes.TryGetValue(principalId, out var quota) ? quota : storage.DefaultQuotaBytes;
        }

        private static long UsageOf(StandInStorage storage, string principalId)
        {
            return storage.Assets.Where(a => a.Owner == principalId).SelectMany(a => a.Versions).Sum(v => v.Size);
        }

        private static StandInAsset NewAsset(Session s, string name, string type, string parentId, string owner)
        {
            var asset = new StandInAsset
            {
                AssetId = Guid.NewGuid().ToString(),
                Name = name,
                Type = type,
                ParentId = parentId,
                Owner = owner,
                CreatedUtc = DateTime.UtcNow,
                ModifiedUtc = DateTime.UtcNow
            };
            s.Storage.Assets.Add(asset);
            s.StorageChanged = true;
            return asset;
        }

        private static StandInAsset UserRoot(Session s, StandInAccount account)
        {
            var id = "root-" + account.PrincipalId;
            var root = s.Storage.Assets.FirstOrDefault(a => a.AssetId == id);
            if (root == null)
            {
                root = NewAsset(s, "Home", "FOLDER", null, account.PrincipalId);
                root.AssetId = id;
            }

            return root;
        }

        /// <summary>The instrument's own top-level folder ("inst-" files uploaded to the instrument, "svc-" shared with service).</summary>
        private static StandInAsset SpecialFolder(Session s, string idPrefix, string ownerPrefix, string namePrefix)
        {
            var id = idPrefix + s.Device.DeviceId;
            var folder = s.Storage.Assets.FirstOrDefault(a => a.AssetId == id);
            if (folder == null)
            {
                folder = NewAsset(s, namePrefix + s.Device.DeviceName, "FOLDER", null, ownerPrefix + s.Device.DeviceId);
                folder.AssetId = id;
            }

            return folder;
        }

        /// <summary>An asset the instrument's user may see: under the user's home or one of the instrument's folders.</summary>
        private static BaseResult<T> FindAsset<T>(Session s, string assetId, out StandInAsset asset, StandInAccount account = null)
        {
            var found = s.Storage.Assets.FirstOrDefault(a => a.AssetId == assetId);
            var top = found;
            for (var guard = 0; top?.ParentId != null && guard < 1000; guard++)
            {
                var parentId = top.ParentId;
                top = s.Storage.Assets.FirstOrDefault(a => a.AssetId == parentId);
            }

            var principal = (account ?? StandInCloud.FindAccount(s.Token.UserPrincipalId ?? s.Token.Username))?.PrincipalId;
            var visible = top != null && ((principal != null && top.Owner == principal && FindLinked(s.Device, principal) != null)
                                          || top.Owner == "device:" + s.Device.DeviceId || top.Owner == "service:" + s.Device.DeviceId);
            asset = visible ? found : null;
            return visible ? null : Fail<T>(HttpStatusCode.NotFound, $"Asset '{assetId}' not found");
        }

        /// <summary>A folder by id, or the user's home when no id is given.</summary>
        private static BaseResult<T> FindFolder<T>(Session s, StandInAccount account, string folderId, out StandInAsset folder)
        {
            folder = null;
            if (string.IsNullOrEmpty(folderId))
            {
                folder = UserRoot(s, account);
                return null;
            }

            var error = FindAsset<T>(s, folderId, out var asset, account);
            if (error != null || !asset.IsFolder)
            {
                return error ?? Fail<T>(HttpStatusCode.BadRequest, $"'{asset.Name}' is not a folder");
            }

            folder = asset;
            return null;
        }

        private static FolderAssetTreeSM Tree(StandInStorage storage, StandInAsset folder, int depth)
        {
            var node = new FolderAssetTreeSM { folderId = folder.AssetId, folderName = folder.Name };
            if (depth > 0)
            {
                node.subFolders.AddRange(storage.Assets.Where(a => a.ParentId == folder.AssetId && a.IsFolder)
                    .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).Select(a => Tree(storage, a, depth - 1)));
            }

            return node;
        }

        private static BaseResult<MultipartUploadResultSM> StartUpload(Session s, string fileName, long fileSize, StandInAsset parent, string owner, string userName)
        {
            if (string.IsNullOrWhiteSpace(fileName) || fileSize < 0)
            {
                return Fail<MultipartUploadResultSM>(HttpStatusCode.BadRequest, "File name and size are required");
            }

            var upload = new StandInUpload
            {
                UploadId = Guid.NewGuid().ToString("N"),
                DeviceId = s.Device.DeviceId,
                UserName = userName,
                ParentId = parent.AssetId,
                FileName = Path.GetFileName(fileName),
                Owner = owner,
                FileSize = fileSize,
                PartSize = PartSize,
                PartCount = (int)Math.Max(1, (fileSize + PartSize - 1) / PartSize),
                StartedUtc = DateTime.UtcNow
            };
            var staging = StandInCloud.PathOf(StorageFolder + "/uploads/" + upload.UploadId);
            Directory.CreateDirectory(staging);
            s.Storage.Uploads.Add(upload);
            s.StorageChanged = true;
            var result = new MultipartUploadResultSM { uploadId = upload.UploadId, parentId = parent.AssetId, partSize = PartSize };
            for (var i = 1; i <= upload.PartCount; i++)
            {
                result.partUrls.Add(new Uri(Path.Combine(staging, PartName(i))).AbsoluteUri);
            }

            return Ok(result);
        }

        private static string PartName(int partNumber)
        {
            return "part-" + partNumber.ToString("D5");
        }

        private static string SafeFileName(string name)
        {
            return string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        }

        /// <summary>ETag of a part: the hex MD5 of its bytes, as S3 gives it.</summary>
        public static string ETagOf(string file)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(file))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        #endregion
    }
}
