/*
 * Runs the agent service's one-off startup bookkeeping against the local agent database. It
 * detects an install or upgrade by comparing the stored version with the running assembly version,
 * seeds default app-state keys, moves a manually entered serial number onto instrument
 * configurations, records EULA acceptance and queues startup, shutdown and reboot activity events
 * for synchronization. Every dependency is resolved once from the Autofac container in static
 * field initializers, so AgentDIBootstraper.DIContainer must be built before any member is first
 * used. RecordAgentInstalled chains into SetAgentServiceLastUpgraded and
 * RecordStartupShutdownEvent, and the static session id ties the startup and shutdown events of
 * one process together. Several methods catch and log exceptions instead of throwing.
 */
using System;
using System.Threading.Tasks;
using Autofac;
using Brimerel.Agent.Service.ApiRequestCache;
using Brimerel.Agent.Service.Constants;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Logic;
using Brimerel.Agent.Service.Logic.AccessControl;
using Brimerel.Agent.Service.Logic.DataCleanup;
using Brimerel.Agent.Service.Logic.FileRetryManagement;
using Brimerel.Agent.Service.Logic.FileUpload;
using Brimerel.Agent.Service.Logic.RequestSupport;
using Brimerel.Agent.Service.Logic.SerialNumber;
using Brimerel.Agent.Service.Logic.Synchronization;
using Brimerel.Agent.Service.Model.Database;
using Brimerel.Agent.Service.Model.Extensions;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.NetworkStatus;
using Brimerel.Agent.Service.Util;
using Brimerel.ICSCommon.Model.Constants;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Startup
{
    public static class StartupHelper
    {
        /// <summary>
        /// These initializers run once, when the type is initialized; if the container cannot
        /// resolve one of them, the type initializer fails and every later call into StartupHelper
        /// throws TypeInitializationException.
        /// </summary>
        private static readonly ILocalAgentDb _localAgentDb = AgentDIBootstraper.DIContainer.Resolve<ILocalAgentDb>();
        private static readonly ICloudConnectionManager _cloudConnectionManager = AgentDIBootstraper.DIContainer.Resolve<ICloudConnectionManager>();
        private static readonly IAgentServiceUpgradeManager _agentServiceUpgradeManager = AgentDIBootstraper.DIContainer.Resolve<IAgentServiceUpgradeManager>();
        private static readonly IAlmanacStateManager _almanacStateManager =
            AgentDIBootstraper.DIContainer.Resolve<IAlmanacStateManager>();
        private static readonly IGwClientFactory _gwClientFactory =
            AgentDIBootstraper.DIContainer.Resolve<IGwClientFactory>();

        private static readonly IServiceInventoryManager _serviceInventoryManager =
            AgentDIBootstraper.DIContainer.Resolve<IServiceInventoryManager>();

        private static readonly InstrumentConfigReporter.IValidateInstrumentSerialNumberManager _validateInstrumentSerialNumberManager = AgentDIBootstraper.DIContainer.Resolve<InstrumentConfigReporter.IValidateInstrumentSerialNumberManager>();
        /// <summary>
        /// Created lazily by RecordStartupShutdownEvent and kept for the life of the process, so a
        /// shutdown event carries the same id as the startup event recorded earlier.
        /// </summary>
        private static string _agentSessionId;

        /// <summary>
        /// Classifies this start as a plain restart, a restart after an upgrade, or a fresh install
        /// or version change by comparing the stored SentIsInstalledEvent version with the running
        /// assembly version; any failure, including an unparsable stored version, lands in the
        /// catch and is only reported.
        /// </summary>
        public static void RecordAgentInstalled()
        {
            try
            {
                var sentInstalledVersion = _localAgentDb.LocalAppStateDal.GetByKey(nameof(CloudAgentSQLConstants.SentIsInstalledEvent)).Value;
                var upgradePerformed = _localAgentDb.LocalAppStateDal.GetByKey(nameof(CloudAgentSQLConstants.AgentServiceUpgradePerformed)).Value;
                var currentVersion = AgentAssemblyVersion.CurrentVersion();
                // StartUp Check DB has SentIsInstalledEvent key and AgentServiceUpgradePerformed empty
                if (sentInstalledVersion != null && sentInstalledVersion == currentVersion?.ToString(3) && string.IsNullOrEmpty(upgradePerformed))
                {
                    // Same three-part version and no AgentServiceUpgradePerformed flag: the last
                    // upgrade date is cleared and the method returns here, so no startup activity
                    // event is queued on this path.
                    ProgressNotifier.Instance.RaiseNotifyLogOnly(TraceSourceConstants.ServiceStartup,
                        "Agent Service is installed after recent upgrade");
                    _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem
                    {
                        Key = nameof(CloudAgentSQLConstants.AgentServiceLastUpgradeDate),
                        Value = null
                    });
                    ProgressNotifier.Instance.RaiseNotifyLogOnly(TraceSourceConstants.ServiceStartup,
                        "Upserted AgentServiceLastUpgradeDate to null");
                    return;
                }

                // StartUp Check DB has SentIsInstalledEvent key but doesnt have value? OR DB has values but doesnt match with build
                if (sentInstalledVersion == null || (sentInstalledVersion != null && new Version(sentInstalledVersion) != currentVersion))
                {
                    // Reached when no version was recorded or when the Version objects differ. new
                    // Version keeps only the parts given, so a stored "2.3.1" has an undefined
                    // revision and equals currentVersion only if that also has one. This is a
                    // stricter test than the three-part string match above.
                    ProgressNotifier.Instance.RaiseNotifyLogOnly(TraceSourceConstants.ServiceStartup, "Agent Service is installed manually or upgraded : StartUp Check");
                    _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem
                    {
                        Key = nameof(CloudAgentSQLConstants.SentIsInstalledEvent),
                        Value = currentVersion?.ToString(3)
                    });

                    // The timestamp uses DateTime.ToString() with no format, so its text depends
                    // on the current culture.
                    _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem
                    {
                        Key = nameof(CloudAgentSQLConstants.AgentServiceLastUpgradeDate),
                        Value = DateTime.UtcNow.ToString()
                    });

                    ProgressNotifier.Instance.RaiseNotifyLogOnly(TraceSourceConstants.ServiceStartup,
                        $"Upserted AgentServiceLastUpgradeDate to {DateTime.UtcNow.ToString()} and SentIsInstalledEvent to {currentVersion?.ToString(3)}");
                    _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem
                    {
                        Key = nameof(CloudAgentSQLConstants.AgentServiceForceUpgradeDate),
                        Value = null
                    });
                    _agentServiceUpgradeManager.UpdateCloudVersionInfo(false);
                    // Runs after the date was just written: with no AgentServiceUpgradePerformed
                    // flag that date is cleared again, and with the flag set the flag row is
                    // removed instead.
                    SetAgentServiceLastUpgraded();
                }
                // The startup activity event is queued only for registered agents, meaning those
                // with a token.
                if (!ICAgentSettingsInstance.HasToken())
                {
                    return;
                }
                RecordStartupShutdownEvent(AgentActivityType.AgentStartup);
            }
            catch (Exception ex)
            {
                ProgressNotifier.Instance?.RaiseNotifyError(TraceSourceConstants.ServiceStartup, ex);
            }
        }

        /// <summary>
        /// Reads the AgentServiceUpgradePerformed flag. When it is empty, the start counts as an
        /// install and the last upgrade date is cleared. When both the flag and the date are set,
        /// it counts as a finished upgrade: the flag row is deleted so the next start does not see
        /// it again, and a registered agent has AnonymousSampleMode turned off. A set flag with an
        /// empty date changes nothing.
        /// </summary>
        public static void SetAgentServiceLastUpgraded()
        {
            try
            {
                var upgradePerformed =
                     _localAgentDb.LocalAppStateDal.GetByKey(nameof(CloudAgentSQLConstants.AgentServiceUpgradePerformed))
                         .Value;

                var lastUpgradedDate = _localAgentDb.LocalAppStateDal.GetByKey(nameof(CloudAgentSQLConstants.AgentServiceLastUpgradeDate)).Value;

                ProgressNotifier.Instance.RaiseNotifyLogOnly(TraceSourceConstants.ServiceStartup,
                    "Agent Service is installed manually or upgraded : " + upgradePerformed + ", " + lastUpgradedDate);

                if (string.IsNullOrEmpty(upgradePerformed))
                {
                    ProgressNotifier.Instance.RaiseNotifyLogOnly(TraceSourceConstants.ServiceStartup,
                        "Agent Service is installed");
                    _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem
                    {
                        Key = nameof(CloudAgentSQLConstants.AgentServiceLastUpgradeDate),
                        Value = null
                    });

                    ProgressNotifier.Instance.RaiseNotifyLogOnly(TraceSourceConstants.ServiceStartup,
                        $"SetAgentServiceLastUpgraded : Upsert AgentServiceLastUpgradeDate to null");
                }
                else if (!string.IsNullOrEmpty(upgradePerformed) && !string.IsNullOrEmpty(lastUpgradedDate))
                {
                    ProgressNotifier.Instance.RaiseNotifyLogOnly(TraceSourceConstants.ServiceStartup, "Agent Service is upgraded");
                    _localAgentDb.LocalAppStateDal.DeleteRowEntry(nameof(CloudAgentSQLConstants.AgentServiceUpgradePerformed));
                    if (ICAgentSettingsInstance.Token != null)
                    {
                        var instSettings = _localAgentDb.InstSettingsDal.Get();
                        instSettings.AnonymousSampleMode = false;
                        _localAgentDb.InstSettingsDal.Save(instSettings);
                    }
                    ProgressNotifier.Instance.RaiseNotifyLogOnly(TraceSourceConstants.ServiceStartup,
                        $"SetAgentServiceLastUpgraded : Delete row entry {nameof(CloudAgentSQLConstants.AgentServiceUpgradePerformed)}");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace, and nothing is
                // rethrown to the caller.
                ProgressNotifier.Instance.RaiseNotifyLogOnly(TraceSourceConstants.ServiceStartup,
                     "SetAgentServiceLastUpgraded : Exception - " + ex.Message);

            }
        }

        /// <summary>
        /// Passes false, the same argument RecordStartupShutdownEvent uses for every event except a
        /// reboot.
        /// </summary>
        public static void TrySyncHangfireJob()
        {
            _localAgentDb.SynchronizeManager.TrySynchronize(false);
        }

        /// <summary>
        /// Writes the key only when no row exists at all; an existing row keeps its value, even
        /// when that value is null.
        /// </summary>
        public static void SetDefaultSerialNumber()
        {
            var sn = _localAgentDb.LocalAppStateDal.GetByKey(nameof(CloudAgentSQLConstants.SerialNumber));
            if (sn == null)
            {
                _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = nameof(CloudAgentSQLConstants.SerialNumber), Value = null });
            }
        }

        /// <summary>
        /// ConnectToTfcAllowed becomes True only when the agent has a token and the network is
        /// available; if either is missing it is stored as False and a NotConnected event is
        /// raised.
        /// </summary>
        public static void SetDefaultCloudConnectionStatusValue()
        {
            if (!ICAgentSettingsInstance.HasToken() || !DetectNetworkStatusChange.IsNetworkAvailable())
            {
                _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = nameof(CloudAgentSQLConstants.ConnectToTfcAllowed), Value = Boolean.FalseString });
                ProgressNotifier.Instance.RaiseNotifyConnectionStatusEvent(ConnectionType.TFC, ConnectionStatus.NotConnected);
                ProgressNotifier.Instance.RaiseNotifyLogOnly("Agent", "Cloud Connection set to False as no network is available on startup");
            }
            else
            {
                _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = nameof(CloudAgentSQLConstants.ConnectToTfcAllowed), Value = Boolean.TrueString });
                ProgressNotifier.Instance.RaiseNotifyConnectionStatusEvent(ConnectionType.TFC, ConnectionStatus.Connected);
                ProgressNotifier.Instance.RaiseNotifyLogOnly("Agent", "Cloud Connection set to True as network is available on startup");
            }
        }

        /// <summary>
        /// Pushes the stored IsAlmanacEnabled setting through the state manager; a failed result
        /// and an exception are both only logged, so startup carries on either way.
        /// </summary>
        public static void SyncAlmStateOnStartup()
        {
            try
            {
                var settings = _localAgentDb.InstSettingsDal.Get();
                var result = _almanacStateManager.UpdateAlmanacState(settings.IsAlmanacEnabled);
                if (!result.IsSuccess)
                {
                    ProgressNotifier.Instance.RaiseNotifyLogOnly("Agent",
                        $"Failed to update Almanac State to GW - error: {result.Error}");
                }
            }
            catch(Exception ex)
            {
                ProgressNotifier.Instance.RaiseNotifyLogOnly("Agent",
                    $"Exception while updating Almanac State to GW - error: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs when a manual serial number is stored or any configuration of any instrument type
        /// has a blank serial number. Example: configs A (MS, blank), B (other type, blank) and C
        /// (serial "X") with manual serial "M1" give A = "M1" and editable, B editable but still
        /// blank, and C unchanged.
        /// </summary>
        public static void MigrateManualSerialNumber()
        {
            try
            {
                var manualSerialNumber = _localAgentDb.SerialNumberManualDal.Get();
                var instrumentConfigs = _localAgentDb.LocalInstrumentConfigurationDal.Get();
                var nonSerialNumberMSEntries =
                    instrumentConfigs?.FindAll(c =>
                        string.IsNullOrWhiteSpace(c.SerialNumber));
                if (!string.IsNullOrWhiteSpace(manualSerialNumber?.SerialNumber) || nonSerialNumberMSEntries.Count > 0)
                {
                    foreach (var config in instrumentConfigs)
                    { 
                        if (string.IsNullOrWhiteSpace(config?.SerialNumber))
                        {
                            config.IsEditable = true;
                        }
                        //isEditable = true only for editable MS entry
                        if (string.IsNullOrWhiteSpace(config?.SerialNumber) && config.InstrumentType.Equals("MS"))
                        {
                            // Every blank MS entry gets the same manual serial; if none is stored,
                            // the serial becomes null but the entry is still marked editable.
                            config.SerialNumber = manualSerialNumber?.SerialNumber;
                            config.IsEditable = true;
                        }
                    }
                    _localAgentDb.SerialNumberManualDal.Delete();
                    // Rewriting every row persists the SerialNumber and IsEditable changes made in
                    // memory above, after the manual serial record has been removed.
                    _localAgentDb.LocalInstrumentConfigurationDal.DeleteAllAndInsert(instrumentConfigs);
                }

                // Validation runs for registered agents whether or not the migration above ran.
                if (ICAgentSettingsInstance.HasToken())
                {
                    _validateInstrumentSerialNumberManager.ValidateSerialNumber(instrumentConfigs, true);
                }
            }
            catch (Exception ex)
            {
                ProgressNotifier.Instance.RaiseNotifyError("Agent while migrating SN", ex);
            }
            
        }

        /// <summary>
        /// Calls to check if send manifest is allowed or not based on last sent data and schedules it to run in a separate thread(fire-and-forget)
        /// </summary>
        public static void CreateManifestOnStartup()
        {
            // The returned task is never awaited or observed, so the catch inside the delegate is
            // the only place a failure shows up; the caller continues at once.
            Task.Factory.StartNew(() =>
            {
               
                try
                {
                    // only send manifest if agent has token, otherwise it will occur exception
                    if (ICAgentSettingsInstance.HasToken())
                    {
                        _localAgentDb.AgentServiceManifestDal.Save();
                    }
                }
                catch (Exception ex)
                {
                  
                    ProgressNotifier.Instance.RaiseNotifyError("Agent", ex);
                }
            });
        }

        /// <summary>
        /// For a registered agent, a null EulaAccepted value sends the acceptance through the
        /// gateway client before the key is set to True. Once the key holds a value, later starts
        /// skip the gateway call. Unregistered agents change nothing here.
        /// </summary>
        public static void RecordEulaAcceptance()
        {
            //only update if the agent is registered, otherwise when registration completes
            if (ICAgentSettingsInstance.HasToken())
            {
                var eula = _localAgentDb.LocalAppStateDal.GetByKey(nameof(CloudAgentSQLConstants.EulaAccepted));
                if (eula.Value == null)
                {
                    //existing registered agent so must be accepted - might already be accepted on agent if they accepted via web
                    _gwClientFactory.UpdateEulaAcceptance();
                }

                _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = nameof(CloudAgentSQLConstants.EulaAccepted), Value = Boolean.TrueString });
            }
        }

        public static void RecordStartupShutdownEvent(AgentActivityType agentActivityType)
        {
            try
            {
                // activity session id is used by web ui to match startup and shutdown entries. the first portion of guid should be unique enough
                if (_agentSessionId == null)
                {
                    // The first eight characters of a GUID string are its first hex group, for
                    // example "3f2a9c1b".
                    _agentSessionId = Guid.NewGuid().ToString().Substring(0, 8);
                }

                var activityEvent = new AddInstrumentEvent(EventCategory.Agent, ICAgentSettingsInstance.ActiveTfcUsername, ICAgentSettingsInstance.ActiveTfcPrincipalId)
                {
                    DetailAgentActivity = new DetailAgentActivity
                    {
                        SessionId = _agentSessionId,
                        ActivityType = agentActivityType,
                        AgentVersion = AgentAssemblyVersion.CurrentAppVersion()
                    }
                };

                //if from Sim environment, don't record shutdown event
                if (agentActivityType != AgentActivityType.AgentShutdown ||(AgentServiceConfiguration.TfcEnvironment != DataTransferConstants.TfcEnvironmentName.SIM))
                {
                    // The event is first stored in the buffered message table, and only then is a
                    // sync attempted, so the message is already buffered before synchronization
                    // starts.
                    _localAgentDb.BufferedMessageDal.InsertMessage(activityEvent);
                    ProgressNotifier.Instance?.RaiseNotifyLogOnly(TraceSourceConstants.ServiceStartup,
                        $"RecordStartupShutdownEvent - Inserting Agent Activity type {agentActivityType}");
                    if (agentActivityType == AgentActivityType.AgentReboot)
                    {
                        //when reboot detected, send immediately since shutdown/startup happens within seconds
                        _localAgentDb.SynchronizeManager.TrySynchronize(true);
                    }
                    else
                    {
                        _localAgentDb.SynchronizeManager.TrySynchronize(false);
                    }
                }

            }
            catch (Exception ex)
            {
                ProgressNotifier.Instance?.RaiseNotifyError(TraceSourceConstants.ServiceStartup, ex);
            }
        }

        /// <summary>
        /// Only TFC connection changes start the queued-upload check, and only when a cloud
        /// uploader instance exists; any other connection type just writes the log line.
        /// </summary>
        public static void HandleCloudConnectionStatus(ConnectionType connectionType, ConnectionStatus cloudConnectionStatus)
        {
            ProgressNotifier.Instance.RaiseNotifyLogOnly(TraceSourceConstants.ServiceStartup, "Checking for pending upload");
            if (CloudUploaderInstance.Instance != null && connectionType == ConnectionType.TFC)
            {
                CloudUploaderInstance.Instance?.DoUploadFromQueueWhenReconnected(cloudConnectionStatus);
            }
        }
    }
}
