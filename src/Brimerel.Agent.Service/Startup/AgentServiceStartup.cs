/*
 * Brings the agent service up and down through static methods that share one set of static fields.
 * StartupInit builds the Autofac scope, loads instrument-system and device info, opens the
 * signature and local SQLite databases, and loads tokens and settings. It then starts the client
 * modules, Hangfire and the local web host, and wires the gateway, registry and update watchers
 * plus two daily refresh timers. Most steps run inside MeasureUtil.Measure, so their elapsed time
 * is logged through ProgressNotifier under the ServiceStartup source. StartupInit must run before
 * PostStartupInitAsync, the Initialize helpers and Shutdown, because they read the fields it
 * fills.
 */
using System;
using System.IO;
using System.ServiceModel.Configuration;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.Service.AgentApi;
using Brimerel.Agent.Service.Autofac;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceConnect;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Logic;
using Brimerel.Agent.Service.Logic.FileUpload;
using Brimerel.Agent.Service.Logic.NAA;
using Brimerel.Agent.Service.Model.Comms.Acq;
using Brimerel.Agent.Service.Model.Comms.Ast;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.NAA;
using Brimerel.Agent.Service.NetworkStatus;
using Brimerel.Agent.Service.Util;
using Brimerel.Agent.ServiceBundle;
using Brimerel.ICSCommon.Model.Basic;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.AgentApiClient;
using Brimerel.Agent.Service.AgentUpdater;
// ReSharper disable All

namespace Brimerel.Agent.Service.Startup
{
    public class AgentServiceStartup
    {
        /// <summary>
        /// Source name passed to every ProgressNotifier call in this class, so all startup and
        /// shutdown log lines can be grouped by it.
        /// </summary>
        public const string ServiceStartupEventSource = "ServiceStartup"; 
        /// <summary>
        /// Static fields are filled by StartupInit and read later by the other static methods and
        /// by Shutdown; they stay null until StartupInit reaches the step that sets them.
        /// </summary>
        private static AgentWebHost _agentWebHost;
        private static ILifetimeScope _scope;
        private static IICAgentSettingsManager _ICAgentSettingsManager;
        private static ILocalAgentDb _localAgentDb;
        private static IAgentHangfireStartup _agentHangfireStartup;
        /// <summary>
        /// The timer objects are kept in static fields so they stay referenced; a
        /// System.Threading.Timer with no live reference can be garbage collected and stop firing.
        /// </summary>
        private static Timer _symptomCodeTimer;
        private static ISignatureDb _signatureDb;
        private static IInitializeInstrumentConfigSystemManager _initializeInstrumentConfigSystemManager;
        private static global::Agent.InstrumentConfigReporter.IInstrumentConfigurationBootstrap _instrumentConfigurationBootstrap;
        private static Timer _fileExtensionTimer;
	    /// <summary>
	    /// Timer period in milliseconds: 24 * 60 * 60 * 1000 = 86,400,000 ms, one day.
	    /// </summary>
	    private const int EVERY24HOURS = 24 * 60 * 60 * 1000;

        public static void StartupInit()
        {
           // Some services below are resolved from this scope and others from
           // AgentDIBootstraper.DIContainer; Shutdown disposes both.
           _scope = AgentDIBootstraper.Define();

            //This has to happen first because it is needed by other things
            var globalSystemInfoObj = _scope.Resolve<IGlobalSystemInfo>();
            globalSystemInfoObj.TfcEnvironment = AgentServiceConfiguration.TfcEnvironment;

            // Must be assigned before InitializeInstrumentConfigurationReporterDi runs, because
            // that method calls through this static field.
            _instrumentConfigurationBootstrap = _scope.Resolve<global::Agent.InstrumentConfigReporter.IInstrumentConfigurationBootstrap>();

	        InitializeInstrumentConfigurationReporterDi();
            InitializeTNGDI();

	        // Measure runs the first delegate and hands an elapsed value to the second, which logs
	        // it in milliseconds.
	        MeasureUtil.Measure(() =>
	        {
		        NetworkStatusChangedLogic.Initialize();
		        ProgressNotifier.Instance.NotifyConnectionStatusEvent += StartupHelper.HandleCloudConnectionStatus;
	        },
                (el) =>
                {
                    ProgressNotifier.Instance.RaiseNotifyLogOnly(
                        ServiceStartupEventSource,
                    $"STARTUP STEP InitializeNetworkHandler, elapsed: {el}ms");
                });

            ICAgentSettingsInstance.IsFoundationInstalled = _instrumentConfigurationBootstrap.IsFoundationInstalled();
            // Runs after InitializeInstrumentConfigurationReporterDi has called
            // LoadInstrumentSystemType, so the system type is read after that load step.
            ICAgentSettingsInstance.IsChromeleonInstalled = (InstrumentConfigSystem.InstrumentSystemType == InstrumentSystemDiType.Chromeleon);

            _signatureDb = AgentDIBootstraper.DIContainer.Resolve<ISignatureDb>();
            // Signature database failures are wrapped and rethrown, so StartupInit stops here; the
            // instrument-configuration failures further down are only logged.
            try
            {
                _signatureDb.InitializeInstance(ProgressNotifier.Instance);
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to initialize sqliteConn for signature database", ex);
            }            

            _agentHangfireStartup = AgentDIBootstraper.DIContainer.Resolve<IAgentHangfireStartup>();
            _localAgentDb = AgentDIBootstraper.DIContainer.Resolve<ILocalAgentDb>();
	        // The settings manager is built over the local database before that database is
	        // initialized below; its Load calls come only after InitializeInstance.
	        _ICAgentSettingsManager = new ICAgentSettingsManager(_localAgentDb);
            
            MeasureUtil.Measure(() =>
            {
                try
                {
                    // A failure here is rethrown with its inner exception and aborts the rest of
                    // StartupInit.
                    _localAgentDb.InitializeInstance();
                }
                catch (Exception ex)
                {
                    throw new Exception("Unable to initialize sqliteConn", ex);
                }
            },
                (el) =>
                {
                    ProgressNotifier.Instance.RaiseNotifyLogOnly(
                        ServiceStartupEventSource,
                          $"STARTUP STEP Initialize sqliteConn, elapsed: {el}ms");
                });
            
            MeasureUtil.Measure(() => 
	        {
		        // Token, settings and active user load in this order, all from the local database
		        // opened in the previous step.
		        _ICAgentSettingsManager.LoadInstToken();
		        _ICAgentSettingsManager.LoadInstSettings();
		        _ICAgentSettingsManager.LoadActiveUser();
                StartupHelper.RecordAgentInstalled();
            },
	        (el) =>
	        {
	            ProgressNotifier.Instance.RaiseNotifyLogOnly(
	                ServiceStartupEventSource,
	                $"STARTUP STEP Load tokens and settings, elapsed: {el}ms, TfcEnvironment:{AgentServiceConfiguration.TfcEnvironment}");
	        });

	        // Cloud uploader and default connection status and serial number are set before the
	        // MQTT and native-app-auth clients start.
	        CloudUploaderInstance.Init();
	        StartupHelper.SetDefaultCloudConnectionStatusValue();
	        StartupHelper.SetDefaultSerialNumber();
            
	        // Reads the device id from the token loaded above, so it must follow the settings
	        // load.
	        InitializeMqttClient();
	        InitializeNAAClient();

	        // The Upsert below writes the text "False" under AgentLoginStatus on every start,
	        // replacing any earlier value.
	        StartupHelper.MigrateManualSerialNumber();
            
            // Need to remember the state of login. We will set value in this table so the value persists.
            _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = "AgentLoginStatus", Value = false.ToString() });

	        MeasureUtil.Measure(() =>
	        {
		        _agentHangfireStartup.ConfigureHangfire();
	        },
	        (el) =>
	        {
	            ProgressNotifier.Instance.RaiseNotifyLogOnly(
	                ServiceStartupEventSource,
	                $"STARTUP STEP hangfire configuration, elapsed: {el}ms");
	        });

            MeasureUtil.Measure(() =>
            {
               _agentWebHost = new AgentWebHost();
               // The web host receives the same scope that services are resolved from.
               _agentWebHost.Start(_scope);
            },
	        (el) =>
	        {
	            ProgressNotifier.Instance.RaiseNotifyLogOnly(
	                ServiceStartupEventSource,
	                $"STARTUP STEP Start Agent local api at http://127.0.0.1:42830, elapsed: {el}ms");
            });

	        // Failures in the three instrument configuration steps are logged with the exception
	        // message only, and startup continues with the gateway and watchers.
	        try
            {                
                _initializeInstrumentConfigSystemManager = AgentDIBootstraper.DIContainer.Resolve<IInitializeInstrumentConfigSystemManager>();
                _initializeInstrumentConfigSystemManager.InitializeSystem();
                _initializeInstrumentConfigSystemManager.SetChroDataReader();
                _initializeInstrumentConfigSystemManager.UpdateDeviceStatusAndAcqDetail();
            }
            catch (Exception ex)
            {
                ProgressNotifier.Instance.RaiseNotifyLogOnly(ServiceStartupEventSource, "Exception Initializing Instrument Configuration System : " + ex.Message);
            }

            // The gateway client created here is handed to GwApiHandlerEx; the object returned by
            // the adapt gateway factory below is not kept.
            GwClient gwClient = _scope.Resolve<IGwClientFactory>().Create();

            StartupHelper.SyncAlmStateOnStartup();
            _scope.Resolve<IAdaptGwClient>().Create();
            GwApiHandlerEx.Instance.Init(gwClient);

            _scope.Resolve<ITNGConfigurationManager>().RegisterTngCommunicationManagerOnStartup();
            _scope.Resolve<IRegistryWatcher>().InitializeInstalledSoftwareWatcher();
            _scope.Resolve<ICheckForWixUpdatesTimer>().InitializeCheckForWixUpdate();
            StartupHelper.CreateManifestOnStartup();

            // Due time 0 makes each callback run once right away on a thread-pool thread, then
            // every 86,400,000 ms.
            _symptomCodeTimer = new Timer(SymptomCodeTimerCallback, null, 0, EVERY24HOURS);
            _fileExtensionTimer = new Timer(FileExtensionsTimerCallback, null, 0, EVERY24HOURS);
        }

        /// <summary>
        /// Resolves the symptom code manager on each tick instead of holding it, so every refresh
        /// goes through the container.
        /// </summary>
        private static void SymptomCodeTimerCallback(Object state)
        {
            MeasureUtil.Measure(() =>
            {
                AgentDIBootstraper.DIContainer.Resolve<ISymptomCodeManager>().RefreshSymptomCodes();
            },
                (el) =>
                {
                    ProgressNotifier.Instance.RaiseNotifyLogOnly(
                        ServiceStartupEventSource,
                        $"STARTUP STEP refresh local symptom code database, elapsed: {el}ms");
                });
        }

        private static void FileExtensionsTimerCallback(Object state)
        {
            MeasureUtil.Measure(() =>
            {
                // Same pattern as the symptom code refresh, for the file extension data.
                AgentDIBootstraper.DIContainer.Resolve<IFileExtensionManager>().RefreshFileExtensions();
            },
            (el) =>
            {
                ProgressNotifier.Instance.RaiseNotifyLogOnly(
                    ServiceStartupEventSource,
                    $"STARTUP STEP refresh local file extension database, elapsed: {el}ms");
            });
        }

	    /// <summary>
	    /// Returns at once; the work runs on a Task that nothing waits on. Example: a
	    /// ConnectToTfcAllowed value of "False" gives FAILED, while any other value or a missing
	    /// key gives OK.
	    /// </summary>
	    public static void PostStartupInitAsync()
        {
            // Read on the calling thread before the task starts, so the status passed to
            // HandleCloudConnectionStatus is fixed at call time.
            var notifyCloudStatus = _localAgentDb.LocalAppStateDal.GetByKey("ConnectToTfcAllowed")?.Value == false.ToString() ? 
                ConnectionStatus.FAILED :
                ConnectionStatus.OK;

            Task.Factory.StartNew(() =>
            {
                // Any exception in the recording or status steps is reported as an error instead
                // of escaping the task.
                try
                {
                    StartupHelper.RecordStartupShutdownEvent(AgentActivityType.Installed);
                    StartupHelper.RecordEulaAcceptance();

                    StartupHelper.HandleCloudConnectionStatus(ConnectionType.ConnectionToTFC, notifyCloudStatus);
                }
                catch (Exception ex)
                {
                    ProgressNotifier.Instance.RaiseNotifyError(ServiceStartupEventSource, ex, null, nameof(PostStartupInitAsync));
                }
            }); 
        }

	    /// <summary>
	    /// Runs an action with timing, logs it under the given name and reports any exception as an
	    /// error rather than letting it propagate.
	    /// </summary>
	    private static void StartNonCriticalTask(Action action, string name)
	    {
	        try
	        {
	            MeasureUtil.Measure(() => { action.Invoke(); },
	                (el) =>
	                {
	                    ProgressNotifier.Instance.RaiseNotifyLogOnly(ServiceStartupEventSource,
	                        $"POST STARTUP {name}, elasped: {el}ms");
	                });
	        }
	        catch (Exception e)
	        {
	            ProgressNotifier.Instance.RaiseNotifyError(ServiceStartupEventSource, e, @"Post startup error", @"StartNonCriticalTask");
	        }
	    }

        /// <summary>
        /// Exceptions are caught and logged by message, so StartupInit continues even if the
        /// instrument system type cannot be loaded.
        /// </summary>
        public static void InitializeInstrumentConfigurationReporterDi()
        {
            try
            {
                MeasureUtil.Measure(() =>
                {
                    _instrumentConfigurationBootstrap.LoadInstrumentSystemType();
                },
                        (el) =>
                        {
                            ProgressNotifier.Instance.RaiseNotifyLogOnly(
                                ServiceStartupEventSource,
                                $"STARTUP STEP Initialize InstrumentConfigurationReporterDi, elapsed: {el}ms, TfcEnvironment:{AgentServiceConfiguration.TfcEnvironment}");
                        });
            }
            catch (Exception ex)
            {
                ProgressNotifier.Instance.RaiseNotifyLogOnly(ServiceStartupEventSource, "Error while Loading Instrument Configuration DI info : " + ex.Message);
            }
        }

        public static void InitializeTNGDI()
        {
            try
            {
                MeasureUtil.Measure(() =>
                {
                    _scope.Resolve<global::Agent.InstrumentConfigReporter.ITngConfigurationBootstrap>().LoadTngDeviceInfo();
                },
                (el) =>
                {
                    ProgressNotifier.Instance.RaiseNotifyLogOnly(
                        ServiceStartupEventSource,
                        $"STARTUP STEP Initialize Tng DI, elapsed: {el}ms, TfcEnvironment:{AgentServiceConfiguration.TfcEnvironment}");
                });
            }
            catch (Exception)
            {
                ProgressNotifier.Instance.RaiseNotifyLogOnly(ServiceStartupEventSource, "Error while Loading Tng Device info");
            }
        }

	    /// <summary>
		/// Initializing the optional Device Connect module.
		/// The current build configuration must enable the Device Connect feature
	    /// </summary>
	    public static void InitializeMqttClient()
	    {
	        // The module is set up only when the platform toggle is DEVICECONNECT; otherwise
	        // nothing is initialized or logged.
	        if (FeatureToggle.TfcPlatform != TfcInstrumentPlatform.DEVICECONNECT)
	        {
	            return;
	        }

	        MeasureUtil.Measure(() =>
	            {
	                // Stays null when no token is loaded, so the module is initialized without a
	                // device id.
	                string deviceId = null;
	                if (ICAgentSettingsInstance.HasToken())
	                {
	                    deviceId = ICAgentSettingsInstance.Token.DeviceId;
	                }

	                _scope.Resolve<IDeviceConnectBootStrap>().Initialize(AgentServiceConfiguration.TfcEnvironment.ToString(),
	                    AgentServiceConfiguration.DeviceConnectClientType, ICAgentPaths.ICAgentRootFolder, deviceId);
	            },
	            (el) =>
	            {
	                ProgressNotifier.Instance.RaiseNotifyLogOnly(
	                    ServiceStartupEventSource,
	                    $"STARTUP STEP Initialize MQTT Client, elapsed: {el}ms, TfcEnvironment:{AgentServiceConfiguration.TfcEnvironment}");
	            });
	    }

	    /// <summary>
	    /// Initializing the native app authentication client.
	    /// </summary>
	    public static void InitializeNAAClient()
	    {
	        // Runs on every start, with no platform check.
	        MeasureUtil.Measure(() =>
	            {
	                _scope.Resolve<INativeAppAuthenticationBootstrap>().Initialize(AgentServiceConfiguration.TfcEnvironment.ToString());
	            },
	            (el) =>
	            {
	                ProgressNotifier.Instance.RaiseNotifyLogOnly(
	                    ServiceStartupEventSource,
	                    $"STARTUP STEP Initialize MQTT Client, elapsed: {el}ms, TfcEnvironment:{AgentServiceConfiguration.TfcEnvironment}");
	            });
        }


        /// <summary>
        /// Migration is tried only when it is reported as needed; if it then returns false, the
        /// agent is unregistered.
        /// </summary>
        public static void MigrateIconToken()
	    {
	        var agentMigrateTokenUtil = AgentDIBootstraper.DIContainer.Resolve<IAgentMigrateTokenUtil>();

	        MeasureUtil.Measure(() =>
	        {
	            if (agentMigrateTokenUtil.MigrateIconTokenToAdaptIsNeeded())
	            {
	                if (!agentMigrateTokenUtil.MigrateIconTokenToAdapt())
	                {
	                    agentMigrateTokenUtil.MigrateIconTokenToAdaptFailedSoUnregister();
	                }
	            }
	        },
                (el) =>
                {
                    ProgressNotifier.Instance.RaiseNotifyLogOnly(
                        ServiceStartupEventSource,
                        $"STARTUP STEP Migrate Icon token, elapsed: {el}ms");
                });
        }

	    public static void Shutdown()
        {
            // Sends the forced-disconnect notice first, then blocks the calling thread for 10,000
            // ms before releasing resources.
            ProgressNotifier.Instance.RaiseNotifyServerForceDisconnect();
            Thread.Sleep(10000);
            // Null-conditional calls let Shutdown run even if StartupInit failed before these
            // fields were set.
            _agentWebHost?.Dispose();
            _scope?.Dispose();
            AgentDIBootstraper.DIContainer?.Dispose();
            _symptomCodeTimer?.Dispose();
            _fileExtensionTimer?.Dispose();
        }
    }
}
