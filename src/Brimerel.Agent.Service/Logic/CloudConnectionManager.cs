/*
 * Keeps the in-memory IsConnectAllowed flag in step with the ConnectToTfcAllowed app-state entry
 * and carries out the side effects of connecting to or disconnecting from the cloud. Connect and
 * Disconnect resolve collaborators from the DI container at call time. Both renew the
 * remote-command client for the current device id, start or stop the instrument status timer and
 * raise a connection status event. SetConnectAllowed only records the flag.
 */
using System;
using Autofac;
using Brimerel.Agent.Service.Contracts;
using global::Agent.InstrumentConfigReporter.Acquisition;
using Brimerel.Agent.Service.Contracts.DeviceConnect;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Startup;
using Brimerel.Agent.Service.Util;
using Brimerel.Agent.Service.NetworkStatus;

namespace Brimerel.Agent.Service.Logic
{
    public class CloudConnectionManager : ICloudConnectionManager, IDisposable
    {
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IInstrumentStatusTimer _instrumentStatusTimer;
        private IDeviceConnectInstrumentState _dcInstrumentState;
        private IServiceBundleLogbookManager _serviceBundleLogbookManager;
        private IRemoteCommandEventListener _remoteCommandEventListener;
        /// <summary>
        /// Starts as true in memory; the constructor does not read the stored entry.
        /// </summary>
        public bool IsConnectAllowed { get; private set; }

        public CloudConnectionManager(ILocalAgentDb localAgentDb, IInstrumentStatusTimer instrumentStatusTimer)
        {
            IsConnectAllowed = true;
            _localAgentDb = localAgentDb;
            _instrumentStatusTimer = instrumentStatusTimer;
        }

        /// <summary>
        /// Sets connection allowed value to true and saves the state to localdb.
        /// </summary>
        public void Connect()
        {
            // Without a network the call throws before any state changes, so the flag and the
            // stored entry stay as they were.
            if (!DetectNetworkStatusChange.IsNetworkAvailable())
            {
                throw new Exception("Error while getting information on network status");
            }
            IsConnectAllowed = true;
            _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = "ConnectToTfcAllowed", Value = IsConnectAllowed.ToString() });
            // The null-conditional calls let Connect go on to the timer and the notification even
            // when the container or the listener is not available.
            _remoteCommandEventListener = AgentDIBootstraper.DIContainer?.Resolve<IRemoteCommandEventListener>();
             _remoteCommandEventListener?.RenewClientAndControlRemoteCommands(ICAgentSettingsInstance.Token?.DeviceId);
            _instrumentStatusTimer.TriggerNow();
            ProgressNotifier.Instance.RaiseNotifyConnectionStatusEvent(ConnectionType.CommunicationStatus, ConnectionStatus.Connect);
        }

        /// <summary>
        /// Disables connectivity with cloud
        /// </summary>
        public void Disconnect()
        {
            // Reporting is stopped and the dashboard and logbook states are updated before the
            // flag is stored as False. The remote-command client is then renewed with an extra
            // true argument.
            _instrumentStatusTimer.Stop();
            _dcInstrumentState = AgentDIBootstraper.DIContainer.Resolve<IDeviceConnectInstrumentState>();
            _dcInstrumentState.UpdateDCInstrumentStateToDashboard(null, true);
            _serviceBundleLogbookManager = AgentDIBootstraper.DIContainer.Resolve<IServiceBundleLogbookManager>();
            _serviceBundleLogbookManager.UpdateStateOnAgentDisconnect();
            _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = "ConnectToTfcAllowed", Value = "False" });
            IsConnectAllowed = false;
            _remoteCommandEventListener = AgentDIBootstraper.DIContainer.Resolve<IRemoteCommandEventListener>();
            _remoteCommandEventListener.RenewClientAndControlRemoteCommands(ICAgentSettingsInstance.Token?.DeviceId,true);
            ProgressNotifier.Instance.RaiseNotifyConnectionStatusEvent(ConnectionType.CommunicationStatus, ConnectionStatus.Disconnect);
        }

        /// <summary>
        /// Records the flag in memory and in storage without touching the timer, the listener or
        /// the notifications.
        /// </summary>
        public void SetConnectAllowed(bool allow)
        {
            IsConnectAllowed = allow;
            _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem { Key = "ConnectToTfcAllowed", Value = IsConnectAllowed.ToString() });
        }

        public void Dispose()
        {
        }
    }
}
