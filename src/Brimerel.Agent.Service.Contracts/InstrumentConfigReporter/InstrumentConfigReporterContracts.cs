using System;
using System.Threading.Tasks;

namespace Brimerel.Agent.Service.Contracts.InstrumentConfigReporter
{
    // Periodically reports instrument configuration, connectivity and status to the cloud.
    public interface IInstrumentStatusTimer : IDisposable
    {
        void Initialize();
        void TriggerNow();
        void Stop();
    }

    public interface IInstrumentConfigurationReporter
    {
        // forceReport=false sends only when the configuration changed since the last report.
        Task ReportConfiguredInstrumentsAsync(bool forceReport = true);
    }

    // Instrument state shown on the DeviceConnect dashboard.
    public interface IDeviceConnectInstrumentState
    {
        // state null: derive it from the instrument; isOffline true: the agent goes offline (disconnect, shutdown).
        void UpdateDCInstrumentStateToDashboard(string state, bool isOffline);
    }

    // Listens to the instrument acquisition service (sequence/run events).
    public interface IAcquisitionListener
    {
        Task InitializeAsync();
    }

    // Chromeleon SII monitor started by the agent.
    public interface ICmSiiIntrumentConfigurationResponse
    {
        void KillChromeleonProcess();
    }
}
