/*
 * Pushes the instrument state to the dashboard only when Foundation is installed. It asks
 * IDeviceConnectInstrumentState to derive the state itself and to treat the agent as online.
 */
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.InstrumentConfigReporter.FoundationManager
{
    /// <summary>Thermo Foundation → cloud: device status and acquisition details.</summary>
    public interface IFoundationUpdateInstrumetStatusOnCloud
    {
        void UpdateDeviceStatusAndAcqDetail();
    }

    public class FoundationUpdateInstrumetStatusOnCloud : IFoundationUpdateInstrumetStatusOnCloud
    {
        private readonly IDeviceConnectInstrumentState _instrumentState;

        public FoundationUpdateInstrumetStatusOnCloud(IDeviceConnectInstrumentState instrumentState)
        {
            _instrumentState = instrumentState;
        }

        /// <summary>Sends the Foundation instrument's state when Foundation is installed.</summary>
        public void UpdateDeviceStatusAndAcqDetail()
        {
            // IsFoundationInstalled is read from the static settings on every call, so a change
            // applies from the next update.
            if (ICAgentSettingsInstance.IsFoundationInstalled)
            {
                _instrumentState.UpdateDCInstrumentStateToDashboard(null, false);
            }
        }
    }
}
