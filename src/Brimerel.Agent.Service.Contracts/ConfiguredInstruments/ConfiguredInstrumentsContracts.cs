using System.Collections.Generic;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Contracts.ConfiguredInstruments
{
    // The instruments configured in the instrument software on this PC.
    public interface IKnownConfiguredManager
    {
        List<LocalInstrumentConfiguration> GetConfiguredInstruments();
        // The first configured mass spectrometer, or null when there is none.
        WellKnownConfiguredMassSpec GetWellKnownConfiguredMassSpec();
    }

    public class WellKnownConfiguredMassSpec
    {
        public string InstrumentNameDisplay { get; set; }
        // Serial number reported by the instrument software (may be empty).
        public string MSSerialAutoReported { get; set; }
        // Serial number entered by a user, wins over the reported one.
        public string MSSerialManual { get; set; }

        public string EffectiveMSSerialNumber =>
            string.IsNullOrWhiteSpace(MSSerialManual) ? MSSerialAutoReported : MSSerialManual;
    }

    // Sends the configured instruments stored in SQLite to the cloud.
    public interface IUpdateInstrumentConfiguredToCloud
    {
        UpdateInstConfiguredRequest GetLatestDataFromSQLite();
        void SendToGwApi(UpdateInstConfiguredRequest request);
    }
}
