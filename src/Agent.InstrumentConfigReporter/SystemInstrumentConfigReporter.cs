/*
 * The per-system IInstrumentConfigReporter, plus a forwarder used before the system is known.
 * SystemInstrumentConfigReporter is fixed to one InstrumentSystemDiType. Its initialisation logs
 * the connection state, starts the SII monitor for an installed Chromeleon and starts a non-forced
 * configuration report; its status update goes to the dashboard state sender.
 * CurrentSystemInstrumentConfigReporter calls its function for every member, so each call reaches
 * the reporter for the type known at that moment.
 */
using System;
using Agent.InstrumentConfigReporter.Acquisition;
using Agent.InstrumentConfigReporter.InstrumentSoftware;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter
{
    /// <summary>The reporter of one instrument system (registered keyed by its InstrumentSystemDiType).</summary>
    public class SystemInstrumentConfigReporter : IInstrumentConfigReporter
    {
        private const string EventSource = "InstrumentConfigReporter";
        private readonly InstrumentSystemDiType _systemType;
        private readonly IInstrumentConfigurationReporter _configurationReporter;
        private readonly Lazy<IDeviceConnectInstrumentState> _instrumentState;
        private readonly IProgressNotifier _progressNotifier;

        public SystemInstrumentConfigReporter(InstrumentSystemDiType systemType, IInstrumentConfigurationReporter configurationReporter,
            Lazy<IDeviceConnectInstrumentState> instrumentState, IProgressNotifier progressNotifier)
        {
            _systemType = systemType;
            _configurationReporter = configurationReporter;
            _instrumentState = instrumentState;
            _progressNotifier = progressNotifier;
        }

        public void InitializeInstrumentConfigurationSystems()
        {
            _progressNotifier.RaiseNotifyLogOnly(EventSource, $"{_systemType}: instrument service connected: {IsInstrumentServiceSystemConnected()}");
            if (_systemType == InstrumentSystemDiType.Chromeleon && InstrumentSoftwareRegistry.IsChromeleonInstalled)
            {
                ChromeleonSiiMonitor.Start();
            }

            // Runs in the background and is not awaited; with forceReport false the list reaches
            // the cloud only if the stored rows changed.
            _configurationReporter.ReportConfiguredInstrumentsAsync(false);
        }

        public void UpdateDeviceStatusAndAcqDetail()
        {
            _instrumentState.Value.UpdateDCInstrumentStateToDashboard(null, false);
        }

        public void SetChroDataReader()
        {
            // The reader is set to the system type's name while connected, and to null otherwise.
            RealTimeChroMonitor.Instance.DataReader = IsInstrumentServiceSystemConnected() ? _systemType.ToString() : null;
        }

        public bool IsInstrumentServiceSystemConnected()
        {
            // Same rule as DeviceConnectInstrumentState.CurrentState (acquisition service for
            // Foundation, any Chromeleon device otherwise), but without an offline flag.
            return _systemType == InstrumentSystemDiType.Foundation
                ? AcquisitionServiceClient.GetInstance().IsConnected
                : InstrumentSoftwareRegistry.ChromeleonDevices().Count > 0;
        }
    }

    /// <summary>
    /// Handed out while the instrument system is not known yet (components built before LoadInstrumentSystemType):
    /// each call goes to the reporter of the system known at that time.
    /// </summary>
    public class CurrentSystemInstrumentConfigReporter : IInstrumentConfigReporter
    {
        /// <summary>
        /// Invoked again on every call; nothing is cached.
        /// </summary>
        private readonly Func<IInstrumentConfigReporter> _current;

        public CurrentSystemInstrumentConfigReporter(Func<IInstrumentConfigReporter> current)
        {
            _current = current;
        }

        public void InitializeInstrumentConfigurationSystems() => _current().InitializeInstrumentConfigurationSystems();

        public void UpdateDeviceStatusAndAcqDetail() => _current().UpdateDeviceStatusAndAcqDetail();

        public void SetChroDataReader() => _current().SetChroDataReader();

        public bool IsInstrumentServiceSystemConnected() => _current().IsInstrumentServiceSystemConnected();
    }
}
