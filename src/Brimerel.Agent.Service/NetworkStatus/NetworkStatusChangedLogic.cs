/*
 * Wires the agent's reaction to network changes: once initialized, each change reported by
 * DetectNetworkStatusChange publishes a connection status and then either reconnects the agent's
 * cloud services or disconnects the SignalR connection. Services are resolved from the static
 * container on each call.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Startup;
using Brimerel.Agent.Service.Util;

namespace Brimerel.Agent.Service.NetworkStatus
{
    [ExcludeFromCodeCoverage]
    public static class NetworkStatusChangedLogic
    {
        public static void Initialize()
        {
            DetectNetworkStatusChange.InitializeNetworkHandler();
            // Added straight to the Handler field after InitializeNetworkHandler has hooked the
            // system events, so it runs after the internal flag-updating handler in invocation
            // order.
            DetectNetworkStatusChange.Handler += HandleNetworkUpOrDown;
        }
        private static void HandleNetworkUpOrDown(object sender, NetworkStatusChangedArgs args)
        {
            // Resolved outside the try, so a resolution failure is not reported by the catch below
            // and propagates to the signalling code.
            var cloudConnectionManager = AgentDIBootstraper.DIContainer.Resolve<ICloudConnectionManager>();
            try
            {
                if (args == null)
                    throw new ArgumentNullException(nameof(args));
                ConnectionStatus status = args.IsNetworkAvailable ? ConnectionStatus.Connected : ConnectionStatus.Disconnected;
                Brimerel.Agent.Service.Util.ProgressNotifier.Instance.RaiseNotifyConnectionStatusEvent( ConnectionType.Network, status );
                var tokenUtility = AgentDIBootstraper.DIContainer.Resolve<Brimerel.Agent.DeviceConnect.IDeviceConnectClientProviderBase>();
                if (args.IsNetworkAvailable)
                {
                    // The steps run in order: token renewal, immediate status report, hub connect,
                    // then configuration report; an exception in any step skips the ones after it
                    // and is reported by the catch below.
                    tokenUtility.Renew();
                    AgentDIBootstraper.DIContainer.Resolve<Contracts.InstrumentConfigReporter.IInstrumentStatusTimer>().TriggerNow();// reporting instrument configuration and connectivity on intrument status to cloud
                    cloudConnectionManager.Connect();// connect to the signalr hub
                    AgentDIBootstraper.DIContainer.Resolve<Contracts.InstrumentConfigReporter.IInstrumentConfigurationReporter>().ReportConfiguredInstrumentsAsync();
                }
                else
                {
                    cloudConnectionManager.Disconnect();
                }
            }
            catch (Exception ex)
            {
                ProgressNotifier.Instance.RaiseNotifyError("Agent", ex, caller: nameof(HandleNetworkUpOrDown));
            }
        }
    }
}
