/*
 * Detects which instrument system the agent works with from the installed software and stores it
 * in the shared InstrumentConfigSystem.InstrumentSystemType. IsLoaded is then set so other
 * components know the value is final, and the result is logged together with both installation
 * flags.
 */
using Agent.InstrumentConfigReporter.InstrumentSoftware;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter
{
    /// <summary>
    /// Decides the instrument system from the registry, as CMConfigurationManager does: Xcalibur devices configured (or
    /// its SII key) means Foundation, else a Chromeleon 7 installation means Chromeleon.
    /// </summary>
    public class InstrumentConfigurationBootstrap : IInstrumentConfigurationBootstrap
    {
        private readonly IProgressNotifier _progressNotifier;

        public InstrumentConfigurationBootstrap(IProgressNotifier progressNotifier)
        {
            _progressNotifier = progressNotifier;
        }

        /// <summary>False until LoadInstrumentSystemType ran: InstrumentSystemType is still its default then.</summary>
        public static bool IsLoaded { get; private set; }

        /// <summary>
        /// Configured Xcalibur devices or the Xcalibur SII key decide Foundation first. Otherwise
        /// Chromeleon wins when it is installed, and also when neither product is installed; only
        /// Xcalibur installed with nothing configured yields Foundation.
        /// </summary>
        public static InstrumentSystemDiType DetectSystemType()
        {
            if (InstrumentSoftwareRegistry.XcaliburDevices().Count > 0 || InstrumentSoftwareRegistry.KeyExists(InstrumentSoftwareRegistry.SiiXcaliburKey))
            {
                return InstrumentSystemDiType.Foundation;
            }

            return InstrumentSoftwareRegistry.IsChromeleonInstalled || !InstrumentSoftwareRegistry.IsXcaliburInstalled
                ? InstrumentSystemDiType.Chromeleon
                : InstrumentSystemDiType.Foundation;
        }

        public void LoadInstrumentSystemType()
        {
            InstrumentConfigSystem.InstrumentSystemType = DetectSystemType();
            // Once true, the reporter factory in InstrumentConfigurationModule resolves reporters
            // by the requested type instead of following the current type.
            IsLoaded = true;
            _progressNotifier.RaiseNotifyLogOnly("InstrumentConfiguration",
                $"Instrument system: {InstrumentConfigSystem.InstrumentSystemType} (Xcalibur installed: {InstrumentSoftwareRegistry.IsXcaliburInstalled}, Chromeleon installed: {InstrumentSoftwareRegistry.IsChromeleonInstalled})");
        }

        public bool IsFoundationInstalled()
        {
            return InstrumentSoftwareRegistry.IsXcaliburInstalled;
        }
    }
}
