/*
 * Re-reads the Chromeleon SII settings when the watched configuration keys change and logs only
 * transitions: the configured flag is sampled before and after ChromeleonSiiMonitor.Reload, and
 * configured or removed is logged when the two differ.
 */
using Agent.InstrumentConfigReporter.InstrumentSoftware;
using Brimerel.Agent.Service.Contracts;

namespace Agent.InstrumentConfigReporter.Chromeleon_SII
{
    /// <summary>Access to the Chromeleon SII (electronic-signature) settings.</summary>
    public interface IChromeleonAccessorSignature
    {
        /// <summary>The Xcalibur/Chromeleon configuration keys changed: re-read the SII settings.</summary>
        void SiiRegistryWatcherChanged();
    }

    public class ChromeleonAccessorSignature : IChromeleonAccessorSignature
    {
        private readonly IProgressNotifier _progressNotifier;

        public ChromeleonAccessorSignature(IProgressNotifier progressNotifier)
        {
            _progressNotifier = progressNotifier;
        }

        public void SiiRegistryWatcherChanged()
        {
            // Sampled before Reload, so a reload that leaves the flag unchanged logs nothing.
            var before = ChromeleonSiiMonitor.SiiConfigured;
            ChromeleonSiiMonitor.Reload();
            if (before != ChromeleonSiiMonitor.SiiConfigured)
            {
                _progressNotifier.RaiseNotifyLogOnly("ChromeleonSII", "SII for Xcalibur " + (ChromeleonSiiMonitor.SiiConfigured ? "configured" : "removed"));
            }
        }
    }
}
