/*
 * Builds the instrument and acquisition state for the cloud dashboard and keeps it current.
 * CurrentState derives the statuses from the detected instrument system and the acquisition
 * service client. UpdateDCInstrumentStateToDashboard sends that snapshot through the gateway
 * client, but only when a token exists. On Foundation systems AcquisitionListener polls the
 * acquisition service every 10 seconds and pushes a fresh dashboard state on each status change.
 * CmSiiIntrumentConfigurationResponse stops the Chromeleon SII monitor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Agent.InstrumentConfigReporter.InstrumentSoftware;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    /// <summary>Sends the instrument's state (instrument, acquisition, current sample/method) to the cloud dashboard.</summary>
    public class DeviceConnectInstrumentState : IDeviceConnectInstrumentState
    {
        private readonly IGwClientFactory _gwClientFactory;
        private readonly IProgressNotifier _progressNotifier;

        public DeviceConnectInstrumentState(IGwClientFactory gwClientFactory, IProgressNotifier progressNotifier)
        {
            _gwClientFactory = gwClientFactory;
            _progressNotifier = progressNotifier;
        }

        /// <summary>
        /// Connection comes from the acquisition service on Foundation and from the presence of any
        /// Chromeleon device otherwise; acquisition details are read only on Foundation while
        /// connected. Example: Chromeleon with two devices, state null and not offline, gives
        /// InstrumentStatus Online, AcquisitionStatus Unknown, null sample and method, and
        /// IsAcquisitionServiceConnected false. isOffline overrides both statuses to Offline, even
        /// when state is non-null.
        /// </summary>
        public static UpdateInstrumentState CurrentState(string deviceId, string state, bool isOffline)
        {
            var acquisition = AcquisitionServiceClient.GetInstance();
            var connected = !isOffline && (InstrumentConfigSystem.InstrumentSystemType == InstrumentSystemDiType.Foundation
                ? acquisition.IsConnected
                : InstrumentSoftwareRegistry.ChromeleonDevices().Count > 0);
            var acquiring = connected && InstrumentConfigSystem.InstrumentSystemType == InstrumentSystemDiType.Foundation;
            return new UpdateInstrumentState
            {
                DeviceId = deviceId,
                InstrumentStatus = isOffline ? "Offline" : state ?? (connected ? "Online" : "NotConnected"),
                AcquisitionStatus = isOffline ? "Offline" : acquiring ? acquisition.GetStatus() : "Unknown",
                CurrentSample = acquiring ? acquisition.CurrentSample : null,
                CurrentMethod = acquiring ? acquisition.CurrentMethod : null,
                IsAcquisitionServiceConnected = acquiring,
                TimeStamp = UnixTimeUtil.UnixTimeNow()
            };
        }

        /// <summary>
        /// Without a token nothing is sent. The outcome is only logged: a null or failed result is
        /// not thrown to the caller.
        /// </summary>
        public void UpdateDCInstrumentStateToDashboard(string state, bool isOffline)
        {
            if (!ICAgentSettingsInstance.HasToken())
            {
                return;
            }

            var update = CurrentState(ICAgentSettingsInstance.Token.DeviceId, state, isOffline);
            var result = _gwClientFactory.Update(update);
            _progressNotifier.RaiseNotifyLogOnly("InstrumentState", result != null && result.IsSuccess
                ? $"Dashboard state sent: {update.InstrumentStatus}/{update.AcquisitionStatus}"
                : $"Dashboard state not sent: {result?.Error}");
        }
    }

    /// <summary>Watches the acquisition service: connection changes go to the UI and the dashboard.</summary>
    public class AcquisitionListener : IAcquisitionListener, IDisposable
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);
        private readonly IProgressNotifier _progressNotifier;
        private readonly Lazy<IDeviceConnectInstrumentState> _instrumentState;
        private readonly object _sync = new object();
        private Timer _timer;
        /// <summary>
        /// Status from the previous poll; it is null before any status has been read, and a null
        /// previous value forces the connection event below.
        /// </summary>
        private string _lastStatus;

        public AcquisitionListener(IProgressNotifier progressNotifier, Lazy<IDeviceConnectInstrumentState> instrumentState)
        {
            _progressNotifier = progressNotifier;
            _instrumentState = instrumentState;
        }

        /// <summary>
        /// Starts at most one timer, and only when InstrumentSystemType is already Foundation; the
        /// first poll runs immediately.
        /// </summary>
        public Task InitializeAsync()
        {
            lock (_sync)
            {
                if (_timer == null && InstrumentConfigSystem.InstrumentSystemType == InstrumentSystemDiType.Foundation)
                {
                    _timer = new Timer(_ => Poll(), null, TimeSpan.Zero, PollInterval);
                }
            }

            return Task.CompletedTask;
        }

        public void Poll()
        {
            try
            {
                var client = AcquisitionServiceClient.GetInstance();
                var status = client.GetStatus();
                // The atomic swap means overlapping timer callbacks each compare against a stored
                // value instead of losing one.
                var previous = Interlocked.Exchange(ref _lastStatus, status);
                if (previous == status)
                {
                    return;
                }

                // The UI event fires on the first reading and whenever the status moves into or
                // out of Offline; e.g. Idle to Running only updates the dashboard, while Running
                // to Offline also raises Disconnected.
                if (previous == null || (previous == "Offline") != (status == "Offline"))
                {
                    _progressNotifier.RaiseNotifyAcquisitionStatusEvent(status == "Offline" ? IsAcquisitionServiceConnected.Disconnected : IsAcquisitionServiceConnected.Connected);
                }

                // The Lazy defers building the state sender until the first status change.
                _instrumentState.Value.UpdateDCInstrumentStateToDashboard(null, false);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so the timer keeps firing; since _lastStatus
                // was already swapped, a failed dashboard send is not retried while the status
                // stays the same.
                _progressNotifier.RaiseNotifyLogOnly("AcquisitionListener", "Reading the acquisition service failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the same lock as InitializeAsync; a later InitializeAsync would start a new timer.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }

    /// <summary>Ends the Chromeleon SII monitor the agent started (at shutdown).</summary>
    public class CmSiiIntrumentConfigurationResponse : ICmSiiIntrumentConfigurationResponse
    {
        private readonly IProgressNotifier _progressNotifier;

        public CmSiiIntrumentConfigurationResponse(IProgressNotifier progressNotifier)
        {
            _progressNotifier = progressNotifier;
        }

        public void KillChromeleonProcess()
        {
            if (ChromeleonSiiMonitor.Stop())
            {
                _progressNotifier.RaiseNotifyLogOnly("ChromeleonSII", "Chromeleon SII monitor stopped");
            }
        }
    }
}
