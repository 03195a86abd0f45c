namespace Agent.InstrumentConfigReporter
{
    /// <summary>Façade over one instrument control software (Chromeleon, Foundation/Xcalibur).</summary>
    public interface IInstrumentConfigReporter
    {
        /// <summary>Connects to the software and stores/reports its configured instruments.</summary>
        void InitializeInstrumentConfigurationSystems();

        /// <summary>Pushes the device status and acquisition details to the cloud dashboard.</summary>
        void UpdateDeviceStatusAndAcqDetail();

        /// <summary>Points the real-time chromatogram monitor at the software's data.</summary>
        void SetChroDataReader();

        bool IsInstrumentServiceSystemConnected();
    }

    /// <summary>Detects the installed instrument software at start-up.</summary>
    public interface IInstrumentConfigurationBootstrap
    {
        /// <summary>Sets InstrumentConfigSystem.InstrumentSystemType.</summary>
        void LoadInstrumentSystemType();

        bool IsFoundationInstalled();
    }

    /// <summary>Detects the TNG instrument at start-up.</summary>
    public interface ITngConfigurationBootstrap
    {
        /// <summary>Sets DeviceCommunicationType.DeviceType and subscribes the instrument's event handling.</summary>
        void LoadTngDeviceInfo();
    }
}
