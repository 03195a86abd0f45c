/*
 * Registers and unregisters this instrument with the cloud gateway and keeps the local database,
 * settings and cloud connection in step with that state. A local registration starts with
 * InitializeInstrument. It checks the input, selects the environment, persists it to the app
 * config and stores the device details in a field. The registration finishes later, when a remote
 * "admin user linked" event arrives and the handler uses those stored details to request the
 * master token and run PostRegisterTasks. Remote rename and disconnect commands arrive as events
 * subscribed in the constructor. Unregistering, whether local or remote, ends in
 * PostUnRegisterTasks, which wipes local registration state and disconnects.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json.Linq;
using Serilog;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.CheckForUpdates;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.DeviceConnect;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Logic.CommandLogger;
using Brimerel.Agent.Service.Logic.FileUpload;
using Brimerel.Agent.Service.Model.ExternalApiModel;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.SignalR;
using Brimerel.Agent.Service.Startup;
using Brimerel.Agent.Service.Util;
using Brimerel.AgentApiClient.Model;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.UserDetails;
using Brimerel.Tfc.Device.Sdk.Initialize;
using static Brimerel.Agent.Service.Logic.DeviceConnectBootStrap;
using ConnectionType = Brimerel.Agent.Service.Model.Util.ConnectionType;

namespace Brimerel.Agent.Service.Logic
{
    /// <summary>
    /// Registered with Autofac as IStartable, so the container builds it eagerly and the
    /// constructor's event subscriptions are live from startup, even though Start itself does
    /// nothing.
    /// </summary>
    internal class RegisterInstrumentManager : IRegisterInstrumentManager, IStartable
    {
        /// <summary>
        /// Source tag passed to the progress notifier for every registration log and notification
        /// raised here.
        /// </summary>
        public const string EventSourceRegister = "Register";
        private readonly IGwClientFactory _gwClientFactory;
        private readonly IKnownConfiguredManager _knownConfiguredManager;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IICAgentSettingsManager _iCAgentSettingsManager;
        private readonly IInstalledSoftwareManager _installedSoftwareManager;
        private readonly IRegisterInstrumentManagerWebInternal _registerInstrumentManagerWebInternal;
        private readonly IRegisterInstrumentManagerInternal _registerInstrumentManagerInternal;
        private readonly IRemoteCommandEventListener _remoteCommandEventListener;
        private readonly Brimerel.Agent.DeviceConnect.IDeviceConnectClientProviderBase _deviceConnectClientProvider;
        private readonly IProgressNotifier _progressNotifier;
        private readonly IUpdateInstrumentConfiguredToCloud _updateInstrumentConfiguredToCloud;
        private readonly IInstrumentStatusTimer _instrumentStatusTimer;
        private readonly ICloudConnectionManager _cloudConnectionManager;
        private readonly IInstrumentConfigurationReporter _instrumentConfigurationReporter;
        private readonly global::Agent.InstrumentConfigReporter.IInstrumentConfigReporter _instrumentConfigReporter;
        private readonly IServiceContactInfoManager _serviceContactInfoManager;
        private readonly IAlmanacStateManager _almanacStateManager;
        private readonly IAcquisitionListener _acquisitionListener;
        private readonly IGlobalSystemInfo _systemInfo;
        private readonly IDeviceConnectBootStrap _deviceConnectBootStrap;
        /// <summary>
        /// Shared state between InitializeInstrument, which fills it, and
        /// RemoteCommandRegisterAdminLinkUserEventHandler, which reads it and then sets it back to
        /// null whether or not registration succeeds.
        /// </summary>
        private InitializeInstrumentDetail _initializeInstrumentDetail;
        public const string ICONClientSerialNumber = "SRLMASSSPEC";

        public RegisterInstrumentManager(
            Func<InstrumentSystemDiType, global::Agent.InstrumentConfigReporter.IInstrumentConfigReporter> instrumentConfigReporterFactory,
            ILocalAgentDb localAgentDb,
            IGwClientFactory gwClientFactory,
            IKnownConfiguredManager knownConfiguredManager,
            IICAgentSettingsManager iCAgentSettingsManager,
            IInstalledSoftwareManager installedSoftwareManager,
            IRegisterInstrumentManagerInternal registerInstrumentManagerInternal,
            Func<TfcInstrumentPlatform, IRegisterInstrumentManagerWebInternal> registerInstrumentManagerFactory,
            Brimerel.Agent.DeviceConnect.IDeviceConnectClientProviderBase deviceConnectClientProvider,
            IRemoteCommandEventListener remoteCommandEventListener,
            IProgressNotifier progressNotifier,
            IUpdateInstrumentConfiguredToCloud updateInstrumentConfiguredToCloud,
            IInstrumentStatusTimer instrumentStatusTimer,
            ICloudConnectionManager cloudConnectionManager,
            IInstrumentConfigurationReporter instrumentConfigurationReporter,
            IServiceContactInfoManager serviceContactInfoManager,
            IAlmanacStateManager almanacStateManager,
            IAcquisitionListener acquisitionListener,
            IGlobalSystemInfo systemInfo,
            IDeviceConnectBootStrap deviceConnectBootStrap
        )
        {
            // The config reporter is chosen by the instrument system type and the web-internal
            // implementation by the TFC platform toggle; both are picked once per instance and
            // never change.
            _instrumentConfigReporter = instrumentConfigReporterFactory(InstrumentConfigSystem.InstrumentSystemType);
            _localAgentDb = localAgentDb;
            _knownConfiguredManager = knownConfiguredManager;
            _gwClientFactory = gwClientFactory;
            _iCAgentSettingsManager = iCAgentSettingsManager;
            _installedSoftwareManager = installedSoftwareManager;
            _registerInstrumentManagerInternal = registerInstrumentManagerInternal;
            _updateInstrumentConfiguredToCloud = updateInstrumentConfiguredToCloud;
            _instrumentStatusTimer = instrumentStatusTimer;
            _cloudConnectionManager = cloudConnectionManager;
            _almanacStateManager = almanacStateManager;
            _acquisitionListener = acquisitionListener;
            _systemInfo = systemInfo;
            _deviceConnectBootStrap = deviceConnectBootStrap;
            _registerInstrumentManagerWebInternal = registerInstrumentManagerFactory(FeatureToggle.TfcPlatform);

            _remoteCommandEventListener = remoteCommandEventListener;
            // These subscriptions are what route remote disconnect, rename and admin-link commands
            // into this class; each handler is async void, so it catches and reports its own
            // errors.
            _remoteCommandEventListener.OnDisconnectInstrumentEventReceived += RemoteCommandDisconnectInstrumenEventHandler;
            _remoteCommandEventListener.OnRenameInstrumentEventReceived += RemoteCommandRenameInstrumenEventHandler;
            _remoteCommandEventListener.OnRegisterAdminLinkUserEventReceived += RemoteCommandRegisterAdminLinkUserEventHandler;
            _deviceConnectClientProvider = deviceConnectClientProvider;
            _progressNotifier = progressNotifier;
            _instrumentConfigurationReporter = instrumentConfigurationReporter;
            _serviceContactInfoManager = serviceContactInfoManager;
        }

        /// <summary>
        /// Handles a 'Rename' command from DC: renames the device in GW and in the Agent settings
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public async void RemoteCommandRenameInstrumenEventHandler(object sender, RenameInstrumentEventArgs e)
        {            
            // The username, master token and device id all come from the currently stored
            // instrument token, so this only makes sense while the instrument is registered.
            var agentToken = TokenConverter.InstrumentTokenToUnt();

            var rename = new UpdateInstNameWithDeviceIdSM()
            {
                UpdateName = new UpdateInstrumentNameSM()
                {
                    username = agentToken.Username,
                    instrumentName = e.RenameInstResponse.instNewName,
                    instrumentToken = agentToken.MasterToken,
                    deviceId = agentToken.DeviceId
                }
            };
            // The gateway call is blocking, so it runs on a task; awaiting it keeps the handler
            // from returning before the rename is applied or reported.
            await Task.Factory.StartNew(() =>
            {
                try
                {
                    var renameResult = _gwClientFactory.RenameDevice(rename);
                    // Local settings are renamed and the UI notified only after the gateway
                    // accepts the new name, so a failed call leaves the old name everywhere.
                    if (renameResult.IsSuccess)
                    {
                        _iCAgentSettingsManager.RenameInstrument(e.RenameInstResponse.instNewName);
                        _progressNotifier.RaiseNotifyRemoteRenameInstrument(e.RenameInstResponse.instNewName);
                    }
                    else
                    {
                        // A 401 skips the coloured error notification, but the throw below still
                        // runs, so even an unauthorized result reaches RaiseNotifyError through
                        // the catch.
                        if (renameResult.StatusCode != HttpStatusCode.Unauthorized)
                        {
                            _progressNotifier.RaiseNotify(
                                "Agent",
                                $"Error:{renameResult.Error}, Status:{renameResult.StatusCode}, ErrorDetail:{renameResult.ErrorDetail}",
                                ProgressNotifyColor.Error);
                        }
                        // Thrown only to be caught a few lines down; this turns the failed gateway
                        // result into the same error-report path used for unexpected exceptions.
                        throw new Exception("Error in GW response for Rename Instrument : " + renameResult.Error);
                    }
                }
                catch (Exception ex)
                {
                    _progressNotifier.RaiseNotifyError("Acquisition", ex, null, $"{nameof(RemoteCommandRenameInstrumenEventHandler)}");
                }

            });
        }

        /// <summary>
        /// Remote disconnect: asks the gateway to unregister, then clears local state and renews
        /// the DeviceConnect client.
        /// </summary>
        public async void RemoteCommandDisconnectInstrumenEventHandler(object sender,
            DisconnectInstrumentEventArgs e)
        {
            try
            {
                BaseResult<NullResult> unregisterInstResult = null;
                var instToken = TokenConverter.InstrumentTokenToUnt();
                var unregisterInstrumentRequest =
                    new UnregisterInstrumentRequestSM
                    {
                        deviceId = instToken.DeviceId,
                        instrumentToken = instToken.MasterToken,
                        UserPrincipalId = e.principalId
                    };
                // Exceptions thrown inside the task come back through the await and land in the
                // outer catch. Local cleanup runs after the gateway call whatever
                // unregisterInstResult says, unless that call throws.
                await Task.Factory.StartNew(() =>
                {
                    unregisterInstResult = _gwClientFactory.UnregisterInstrument(unregisterInstrumentRequest);
                    PostUnRegisterTasks();
                    // Renew(true) runs after the local token and state are deleted, so the renewed
                    // DeviceConnect client starts from the unregistered state.
                    _deviceConnectClientProvider.Renew(true);
                    _progressNotifier.RaiseNotifyCloudUnRegister();
                });
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError("Acquisition", ex, null, $"{nameof(RemoteCommandDisconnectInstrumenEventHandler)}");
            }
        }

        /// <summary>
        /// An empty Error on the returned result means the gateway health check passed; on failure
        /// the gateway's error text is copied over unchanged.
        /// </summary>
        public LocalSimpleResult DoCloudConnectivityCheck()
        {
            var result = new LocalSimpleResult();
            var healthResult = _gwClientFactory.GetHealthCheck();
            if (!healthResult.IsSuccess)
            {
                result.Error = healthResult.Error;
            }
            return result;
        }

        /// <summary>
        /// Local rename, which differs from the remote handler: it goes through the
        /// platform-selected web-internal client, includes the user principal id, and reports
        /// failure in the result instead of throwing.
        /// </summary>
        public LocalSimpleResult RenameInstrument(string newName)
        {
            var result = new LocalSimpleResult();
            var instToken = TokenConverter.InstrumentTokenToUnt();

            var rename = new UpdateInstNameWithDeviceIdSM()
            {
                UpdateName = new UpdateInstrumentNameSM()
                {
                    username = instToken.Username,
                    instrumentName = newName,
                    instrumentToken = instToken.MasterToken,
                    deviceId = instToken.DeviceId,
                    principalId = instToken.UserPrincipalId
                }
            };
            var renameResult = _registerInstrumentManagerWebInternal.RenameDevice(rename);

            if (renameResult.IsSuccess)
            {
                _iCAgentSettingsManager.RenameInstrument(newName);
                // After a successful rename, the service contact info is sent again so the
                // signature database holds the new device name.
                _serviceContactInfoManager.SendServiceContactInfoToSignatureDB();
            }
            else
            {
                if (renameResult.StatusCode != HttpStatusCode.Unauthorized)
                {
                    ProgressNotifier.Instance.RaiseNotify(
                        "Agent",
                        $"Error:{renameResult.Error}, Status:{renameResult.StatusCode}, ErrorDetail:{renameResult.ErrorDetail}",
                        ProgressNotifyColor.Error);
                }
                // The caller gets the gateway error text even for a 401, where no notification is
                // raised.
                result.Error = renameResult.Error;
            }
            return result;
        }

        /// <summary>
        /// Counts as valid only when the call succeeds and returns a non-empty UserPrincipalId.
        /// Every failure, including transport errors, gives the same generic message, so the
        /// gateway's own error text is not passed back.
        /// </summary>
        public LocalSimpleResult ValidateUserCredential(string userName, string password)
        {
            var result = new LocalSimpleResult();
            var validateUserRequest = new UserRegistrationRequestSM()
            {
                Username = userName,
                Password = password
            };
            var validateUserResult = _gwClientFactory.ValidateUserCredential(validateUserRequest);
            if (!validateUserResult.IsSuccess || validateUserResult.Result == null || string.IsNullOrEmpty(validateUserResult.Result.UserPrincipalId))
            {
                result.Error = "Enter Valid Username And Password";
            }
            return result;
        }

        public BaseResult<UserDetailsSM> GetUserDetailsByEmailId(string emailId)
        {
            return _gwClientFactory.GetUserDetailsByEmailId(emailId);
        }

        /// <summary>
        /// First step of registration. The order matters: validate the input, allow connecting,
        /// select the environment, save it to config, then initialize the device and keep its
        /// details for the later admin-link step.
        /// </summary>
        public LocalSimpleResult InitializeInstrument(RegisterInstrumentRequestParams registerInstrumentRequestParams)
        {
            var result = new LocalSimpleResult();
            var validationResult = ValidateForRegisterInstrument(registerInstrumentRequestParams);
            if (validationResult != null)
            {
                result.Error = validationResult;
                return result;
            }

            // Connecting is allowed before the environment is set, because initializing the device
            // below needs the cloud connection manager to permit a connection.
            _cloudConnectionManager.SetConnectAllowed(true);
            if (!SetAgentEnvironment(registerInstrumentRequestParams.agentEnv))
            {
                result.Error = "Unknown environment: " + registerInstrumentRequestParams.agentEnv;
                return result;
            }
            // Writes the chosen environment name into the exe config so it is still set after a
            // restart.
            UpdateConfigurationSettings(registerInstrumentRequestParams.agentEnv);
            try
            {
                var initializeInstumentResult = _registerInstrumentManagerInternal.InitializeInstrument(registerInstrumentRequestParams.msSerialNumber);
                // The combined request and device result are stored in the field, which the
                // admin-link handler needs later; without a successful initialize here that
                // handler cannot register.
                _initializeInstrumentDetail = TokenConverter.ToLocalInstInitializeFromDC(registerInstrumentRequestParams, initializeInstumentResult);
            }
            catch (Exception ex)
            {
                // Any initialization failure drops the cloud connection that was just allowed.
                _cloudConnectionManager.Disconnect();
                // SDK exceptions are recognised by their Source string, and their HTTP reason
                // phrase and status are shown instead of the bare message, e.g. "Device
                // Initialization Error : Not Found, Status Code : 404".
                if (ex.Source == "Brimerel.Tfc.Device.Sdk")
                {
                    var sdkException = (SdkException)ex;
                    result.Error = $"Device Initialization Error : {sdkException.SdkResponse?.ReasonPhrase}, Status Code : {sdkException.SdkResponse?.Status}";
                }
                else
                {
                    result.Error = ex.Message;
                }
                _progressNotifier.RaiseNotifyLogOnly(EventSourceRegister, result.Error + ", " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns false instead of throwing, so InitializeInstrument can report "Unknown
        /// environment".
        /// </summary>
        private bool SetAgentEnvironment(string widgetEnv)
        {
            try
            {
                // Enum.Parse with this overload is case-sensitive and throws on an unknown name,
                // which the catch turns into false; e.g. "Prod" parses but "prod" does not.
                TfcEnvironmentType? env = (TfcEnvironmentType)Enum.Parse(typeof(TfcEnvironmentType), widgetEnv);

                AgentServiceConfiguration.TfcEnvironment = env.Value;

                string currentTokenDeviceId = null;
                // The existing device id, if a token is already stored, is handed to the
                // DeviceConnect bootstrap; with no token it stays null.
                if (ICAgentSettingsInstance.HasToken())
                {
                    currentTokenDeviceId = ICAgentSettingsInstance.Token.DeviceId;
                }

                if (env != null)
                    switch (env)
                    {
                        case TfcEnvironmentType.Dev:
                        case TfcEnvironmentType.DevInt:
                        case TfcEnvironmentType.Systest:
                            AdaptLinkHelper.InitializeInstance(TfcEnvironmentType.Systest);
                            break;
                        case TfcEnvironmentType.Staging:
                        case TfcEnvironmentType.Integration:
                            AdaptLinkHelper.InitializeInstance(TfcEnvironmentType.Staging);
                            break;
                        case TfcEnvironmentType.StagingReal:
                            AdaptLinkHelper.InitializeInstance(TfcEnvironmentType.StagingReal);
                            break;
                        case TfcEnvironmentType.Prod:
                        case TfcEnvironmentType.IntegratedPacs:
                            AdaptLinkHelper.InitializeInstance(TfcEnvironmentType.Prod);
                            break;
                    }

                // The bootstrap gets the raw environment string as passed in, together with the
                // client type and the agent root folder.
                _deviceConnectBootStrap.Initialize(widgetEnv, AgentServiceConfiguration.DeviceConnectClientType, ICAgentPaths.ICAgentRootFolder 
                    , currentTokenDeviceId);
                _systemInfo.TfcEnvironment = AgentServiceConfiguration.TfcEnvironment;

                _progressNotifier.RaiseNotifyLogOnly(EventSourceRegister, "SetAgentEnvironment() - Before Gw Client Factory Create");
                // The gateway client is created only after the environment has been stored in the
                // service configuration and the system info.
                _gwClientFactory.Create();

                _progressNotifier.RaiseNotifyLogOnly(EventSourceRegister, "SetAgentEnvironment() - After Gw Client Factory Create");
                return true;
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSourceRegister, $"SetAgentEnvironment() - {ex.Message}, {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A null environment skips the config write and still returns true; errors while opening
        /// or saving the config return false.
        /// </summary>
        private bool UpdateConfigurationSettings(string widgetEnv)
        {
            try
            {
                if (widgetEnv != null)
                {
                    var currentConfiguration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    var appSettings = currentConfiguration.AppSettings.Settings;

                    // Update settings
                    if (appSettings["TfcEnvironment"] != null)
                    {
                        appSettings["TfcEnvironment"].Value = widgetEnv;
                    }


                    // Save the changes in App.config file.
                    currentConfiguration.Save(ConfigurationSaveMode.Modified);

                    // Force a reload of a changed section.
                    ConfigurationManager.RefreshSection(currentConfiguration.AppSettings.SectionInformation.Name);
                }
                return true;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Completes the registration over DC once an admin user has been linked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void RemoteCommandRegisterAdminLinkUserEventHandler(object sender, LinkUserEventArgs e)
        {
            _progressNotifier.RaiseNotifyLogOnly("Agent", "Admin User Linked processing further- " + e.LinkUserResponse.FriendlyName);
            // One response object is filled in on every outcome (success, gateway failure or
            // exception) and sent through RaiseNotifyAdminLinkUserOnRegister, so the caller always
            // gets a reply.
            LinkAdminUserEvent linkUserResponse = new LinkAdminUserEvent();
            linkUserResponse.CommandInvokedFromSubscribe = e.LinkUserResponse.CommandInvokedFromSubscribe;
            var principalId = e.LinkUserResponse.LinkedUserPrincipalId;
            try
            {
                var machineName = System.Environment.MachineName;
                // Clears cached time zone data so the zone sent below reflects the current system
                // setting, not one cached earlier in the process.
                TimeZoneInfo.ClearCachedData();
                var knownConfiguredMassSpec = _knownConfiguredManager.GetWellKnownConfiguredMassSpec();
                // Precondition: InitializeInstrument must have filled _initializeInstrumentDetail.
                // If it is null, this line throws and the catch reports the error to the caller.
                ICAgentSettingsInstance.InstSettings.AutoUpgradeIsEnabled = _initializeInstrumentDetail.AutoUpgradeEnabled;
                // The auto-upgrade choice from initialization is persisted before the gateway
                // call, so it is saved even when registration then fails.
                _localAgentDb.InstSettingsDal.Save(ICAgentSettingsInstance.InstSettings);
                await Task.Factory.StartNew(() =>
                {
                    // The registration request combines the device details from initialization,
                    // this machine's name and time zone, the linked admin's principal id and the
                    // current Unix time.
                    var registerRequest = new NewInstrumentAdaptTokenRequest
                    {
                        BearerToken = NewInstrumentAdaptTokenRequest.AuthorizedBearerToken,
                        DeviceId = _initializeInstrumentDetail.DeviceId,
                        DeviceName = _initializeInstrumentDetail.cloudInstName,
                        InstrumentTimeZoneId = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneInfo.Local.Id).Id,
                        MachineName = machineName,
                        SerialNumber = _initializeInstrumentDetail.msSerialNumber,
                        InstrumentModel = knownConfiguredMassSpec.InstrumentNameDisplay,
                        RegisteringUsername = _initializeInstrumentDetail.cloudUserName,
                        RegisteringUserPrincipalId = principalId,
                        RemoteAcquistionEnabled = _systemInfo.RemoteAcquisitionCommandsEnabled,
                        TimeStamp = UnixTimeUtil.UnixTimeNow()
                    };
                    BaseResult<NewInstrumentAdaptTokenResult> registerInstrumentResult = _gwClientFactory.RegisterInstrumentDc(registerRequest);
                    if (registerInstrumentResult.IsSuccess)
                    {
                        // CREATE THE LOCAL REGISTRATION
                        // We have the icon token
                        // We now need to store the encrypted version in SqLite
                        var localInstRegistration = TokenConverter.ToLocalInstRegFromDC(_initializeInstrumentDetail.DeviceId, _initializeInstrumentDetail.Certificate,
                            _initializeInstrumentDetail.PrivateKey, _initializeInstrumentDetail.PublicKey, principalId, _initializeInstrumentDetail.cloudUserName, _initializeInstrumentDetail.cloudInstName);
                        // The master token from the gateway is attached to the local registration
                        // before it is stored, and SetTokenOnRegister has to run before
                        // PostRegisterTasks, which checks HasToken.
                        localInstRegistration.MasterTokenUnencrypted = registerInstrumentResult.Result.MasterToken;
                        _iCAgentSettingsManager.SetTokenOnRegister(localInstRegistration);
                        // now do the rest of post register tasks, such as open-connection & db inserts
                        PostRegisterTasks(_initializeInstrumentDetail.cloudInstName, _initializeInstrumentDetail.cloudUserName, principalId,
                                        _initializeInstrumentDetail.ContactNumber, _initializeInstrumentDetail.AutoUpgradeEnabled, _initializeInstrumentDetail.AnonymousSampleMode, _initializeInstrumentDetail.isAlmanacEnabled);
                        // A null ErrorMessage in the response is how success is reported to the
                        // listener.
                        linkUserResponse.UserName = _initializeInstrumentDetail.cloudUserName;
                        linkUserResponse.ErrorMessage = null;
                        _progressNotifier.RaiseNotifyAdminLinkUserOnRegister(linkUserResponse);
                    }
                    else
                    {
                        _progressNotifier.RaiseNotifyLogOnly("Agent", "Retrieved device certificate, but unable to retrieve master gw api token. "
                                            + registerInstrumentResult.Error);
                    linkUserResponse.ErrorMessage = "Retrieved device certificate, but unable to retrieve master gw api token. " + registerInstrumentResult.Error;
                    _progressNotifier.RaiseNotifyAdminLinkUserOnRegister(linkUserResponse);
                }
                // Clearing the details after either outcome means a repeated link event cannot
                // re-register with stale data; it would fail on the null field instead.
                _initializeInstrumentDetail = null;
            });
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly("Agent", "Error registering Agent after linking Admin User: " + ex.Message);
                linkUserResponse.ErrorMessage = "Error registering Agent after linking Admin User: " + ex.Message;
                _progressNotifier.RaiseNotifyAdminLinkUserOnRegister(linkUserResponse);
                _initializeInstrumentDetail = null;
            }
        }

        /// <summary>
        /// Connects to the cloud and stores the local state after a successful registration
        /// </summary>
        /// <param name="instName"></param>
        /// <param name="userName"></param>
        /// <param name="userPrincipalId"></param>
        public void PostRegisterTasks(string instName, string userName, string userPrincipalId, string contactNumber, bool autoUpgradeFlag, bool anonymousSampleMode, bool isAlmanacEnabled)
        {
            // All three identity values are required because they become the single linked admin
            // user and the active user below.
            if (instName == null)
            {
                throw new ArgumentNullException("instName");
            }
            if (userName == null)
            {
                throw new ArgumentNullException("userName");
            }
            if (userPrincipalId == null)
            {
                throw new ArgumentNullException("userPrincipalId");
            }
            // Connection comes first, then local state is rewritten: the linked-user table is
            // emptied so the registering user is the only user, as an admin.
            _cloudConnectionManager.Connect();
            _progressNotifier.RaiseNotifyConnectionStatusEvent(ConnectionType.DeviceConnect, ConnectionStatus.CloudConnected);
            _localAgentDb.LinkedUserDal.DeleteAll();
            var linkedUser = new LocalLinkedUser()
            {
                UserName = userName,
                PrincipalId = userPrincipalId,
                Role = LocalInstUserRole.Admin,
                ContactNumber = contactNumber,
                IsServiceContactNumber = true,
            };
            _localAgentDb.LinkedUserDal.Insert(linkedUser);

            _iCAgentSettingsManager.SwitchActiveUser(userName);

            // Registration counts as EULA acceptance by the registering user; PostUnRegisterTasks
            // sets this back to "False".
            _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem() {Key = "EulaAccepted", Value = "True" });
            _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem() { Key = "EulaAcceptedUserName", Value = userName });

            _localAgentDb.AgentServiceManifestDal.Save();
            // The auto-upgrade flag is only logged here; its stored value is set by the admin-link
            // handler before this runs.
            _progressNotifier.RaiseNotifyLogOnly(EventSourceRegister, $"Updating the AutoUpgrade flag- {autoUpgradeFlag}");
            _instrumentConfigReporter.InitializeInstrumentConfigurationSystems();
            // With Foundation installed and a token present, the status timer and acquisition
            // listener are fully started; otherwise the timer only fires once now. The async
            // listener start is not awaited.
            if (ICAgentSettingsInstance.IsFoundationInstalled && ICAgentSettingsInstance.HasToken())
            {

                _instrumentStatusTimer.Initialize();
                _acquisitionListener.InitializeAsync();
            }
            else
            {
                _instrumentStatusTimer.TriggerNow();
            }
            // Sends the current configured-instrument data from SQLite to the gateway right after
            // registering, then records a startup event for this session.
            var updateInstConfiguredRequest = _updateInstrumentConfiguredToCloud.GetLatestDataFromSQLite();
            _updateInstrumentConfiguredToCloud.SendToGwApi(updateInstConfiguredRequest);
            StartupHelper.RecordStartupShutdownEvent(AgentActivityType.Startup);

            _installedSoftwareManager.CheckForNewInstalledSoftware(false);
            _almanacStateManager.UpdateAlmanacState(isAlmanacEnabled);
        }

        /// <summary>
        /// Checks run in order and the first failure is returned; null means valid. E.g. ("Admin",
        /// "pw", "x") returns "User name should be all lowercase" before the password is checked.
        /// </summary>
        public static string ValidateForRegisterInstrument(
            string username,
            string password,
            string instName)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return "User name is required";
            }
            if (username != username.ToLower())
            {
                return "User name should be all lowercase";
            }
            if (string.IsNullOrWhiteSpace(password))
            {
                return "Password is required";
            }
            if (string.IsNullOrWhiteSpace(instName))
            {
                return "Device Name is required";
            }
            return null;
        }

        public static string ValidateForRegisterInstrument(
            RegisterInstrumentRequestParams registerInstrumentRequestParams)
        {
            if (string.IsNullOrWhiteSpace(registerInstrumentRequestParams.cloudUserName))
            {
                return "User name is required";
            }
            if (registerInstrumentRequestParams.cloudUserName != registerInstrumentRequestParams.cloudUserName.ToLower())
            {
                return "Invalid Email-id";
            }
            if (string.IsNullOrWhiteSpace(registerInstrumentRequestParams.msSerialNumber))
            {
                return "Serial Number is required";
            }
            if (string.IsNullOrWhiteSpace(registerInstrumentRequestParams.cloudInstName))
            {
                return "Device Name is required";
            }
            return null;
        }

        /// <summary>
        /// Returns false only when a linked user exists for the active username and is not an
        /// admin. If no linked user is found, currentUser is null and the method returns true.
        /// </summary>
        public bool IsUserAdmin(LocalSimpleResult simpleResult, out LocalLinkedUser currentUser)
        {
            currentUser = _localAgentDb.LinkedUserDal.GetLinkedUserByUserName(ICAgentSettingsInstance.ActiveTfcUsername);
            if (currentUser != null && currentUser.Role != LocalInstUserRole.Admin)
            {
                simpleResult.Error = "Current user '" + currentUser.UserName
                                            + "' is not an admin, only admin users can disconnect.";
                return false;
            }

            return true;
        }

        public LocalSimpleResult UnregisterInstrument()
        {
            var result = new LocalSimpleResult();
            // With no linked user the method goes on without a gateway call: success stays true
            // and local state is still cleared.
            if (!IsUserAdmin(result, out var currentUser))
            {
                return result;
            }

            var success = true;
            BaseResult<NullResult> unregisterInstResult = null;
            var tokenFound = 0;
            // handle sending unregister request to cloud (if possible)
            if (currentUser != null)
            {
                var instToken = TokenConverter.InstrumentTokenToUnt();
                // The request carries the linked user's name and principal id in place of the ones
                // stored in the token.
                instToken.Username = currentUser.UserName;
                instToken.UserPrincipalId = currentUser.PrincipalId;
                var unregisterInstrumentRequest =
                    new UnregisterInstrumentRequestSM
                    {
                        deviceId = instToken.DeviceId,
                        instrumentToken = instToken.MasterToken,
                        username = instToken.Username,
                        UserPrincipalId = instToken.UserPrincipalId
                    };
                unregisterInstResult = _registerInstrumentManagerWebInternal.UnregisterInstrument(unregisterInstrumentRequest);
                success = unregisterInstResult.IsSuccess;
            }
            // A 401 or 403 from the gateway is treated as success with a warning, so local state
            // is still wiped and the instrument can be registered again; e.g. 403 gives a warning
            // and cleanup, while 500 gives "Error during unregister instrument".
            if (tokenFound ==0 && (unregisterInstResult?.StatusCode == HttpStatusCode.Unauthorized || unregisterInstResult?.StatusCode == HttpStatusCode.Forbidden))
            {
                success = true;
                result.Warning =
                    "Instrument token is invalid, clearning local token anyway so the instrument can be re-registered";
            }
            if (success)
            {
                PostUnRegisterTasks();
            }
            else
            {
                result.Error = "Error during unregister instrument";
            }

            return result;
        }

        /// <summary>
        /// Shared by local and remote unregistration; it wipes token, users, buffered and upload
        /// data and resets app state to unregistered.
        /// </summary>
        public void PostUnRegisterTasks()
        {
            // The name is read before the token is deleted, because the success message below
            // needs it.
            var instName = ICAgentSettingsInstance.Token.InstrumentName;
            _iCAgentSettingsManager.DeleteTokenOnUnregister();
            _progressNotifier.RaiseNotifyConnectionStatusEvent(ConnectionType.DeviceConnect, ConnectionStatus.CloudDisconnected);
            _progressNotifier.RaiseNotify(EventSourceRegister, "Instrument '" + instName + "' unregistered successfully", ProgressNotifyColor.Success, null);
            // Resets the last-seen remote command marker to -1, so command tracking starts over on
            // the next registration.
            _localAgentDb.LocalLastSeenCommandDal.Save(-1);
            _localAgentDb.SerialNumberManualDal.Delete();
            _localAgentDb.AgentServiceManifestDal.Delete();
            _localAgentDb.LocalInstalledSoftwareDal.DeleteAll();
            _localAgentDb.LocalInstrumentConfigurationDal.UpdateSerialNumberAndServiceProvider();
            _localAgentDb.LinkedUserDal.DeleteAll();
            _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem() { Key = "EulaAccepted", Value = "False" });
            _iCAgentSettingsManager.SetNoActiveUserOnUnregister();
            _instrumentStatusTimer.Stop();
            // Uploads in progress are cancelled before the buffered-message and upload-request
            // tables are emptied.
            CloudUploaderInstance.Instance.CancelUpload(CancelUploadType.OnUnregistration);
            _localAgentDb.BufferedMessageDal.DeleteAll();
            _localAgentDb.LocalServiceBundleHistoryDal.DeleteAllServiceBundleHistory();
            _localAgentDb.LocalUploadRequestDal.DeleteAllUploadRequests();
            _almanacStateManager.SetAlmanacState(true);
            // This is to reset Device-Connect EventQ on UnregisterInstrument
            _cloudConnectionManager.Disconnect();
            _progressNotifier.RaiseNotifyCloudUnRegister();
        }
        public void Start()
    {
    }

        /// <summary>
        /// Legacy web-internal implementation that passes unregister and rename requests straight
        /// to the gateway client without changing them.
        /// </summary>
        public class RegisterInstrumentManagerWebLegacy : IRegisterInstrumentManagerWebInternal
        {
            private readonly IGwClientFactory _gwClientFactory;
            public RegisterInstrumentManagerWebLegacy(IGwClientFactory gwClientFactory)
            {
                _gwClientFactory = gwClientFactory;
            }
            public BaseResult<NullResult> UnregisterInstrument(UnregisterInstrumentRequestSM data)
            {
                return _gwClientFactory.UnregisterInstrument(data);
            }
            public BaseResult<UpdateInstNameWithDeviceIdSM> RenameDevice(UpdateInstNameWithDeviceIdSM instInfo)
            {
                return _gwClientFactory.RenameDevice(instInfo);
            }
        }
    }
}
