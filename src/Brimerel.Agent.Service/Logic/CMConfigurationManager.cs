/*
 * Sets IsXcaliburSystemDetected or IsCmSystemDetected by probing three registry keys under
 * HKEY_LOCAL_MACHINE in order, and the first match wins. The order is CurrentConfig with at least
 * one subkey, then the SiiXcalibur devices key, then the third key in
 * ConfiguredInstrumentsRegistryKeys. Each match sets one flag true and the other false. When no
 * key matches, neither flag is touched, so earlier values stay.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;

namespace Brimerel.Agent.Service.Logic
{
    public class CMConfigurationManager : ICMConfigurationManager
    {
        public const string EventSourceCmDetector = "CMConfigurationManager";
        private readonly IProgressNotifier _progressNotifier;
        private readonly IDirectoryManager _directoryManager;
        public bool IsCmSystemDetected { get; set; }
        public bool IsXcaliburSystemDetected { get; set; }

        /// <summary>
        /// Lists the same three paths that DetectInstalledSystems probes, in the same order. The
        /// method uses its own literals, so editing this list does not change detection.
        /// </summary>
        public List<string> ConfiguredInstrumentsRegistryKeys { get; set; }

        public CMConfigurationManager(IProgressNotifier progressNotifier, IDirectoryManager directoryManager)
        {
            _progressNotifier = progressNotifier;
            _directoryManager = directoryManager;

            // The Wow6432Node paths address the 32-bit registry view on 64-bit Windows.
            ConfiguredInstrumentsRegistryKeys = new List<string> { @"SOFTWARE\Wow6432Node\Finnigan\XCalibur\CurrentConfig", @"SOFTWARE\Wow6432Node\Finnigan\XCalibur\Devices\SiiXcalibur", @"SOFTWARE\Wow6432Node\Dionex\Chromeleon\7" };
        }                

        /// <summary>
        /// Detects CM systems
        /// </summary>
        public void DetectInstalledSystems()
        {
            using (var mainKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Finnigan\XCalibur\CurrentConfig"))
            {
                // OpenSubKey returns null for a missing key. A CurrentConfig key that exists but
                // has no subkeys counts as having no devices and falls through to the next check.
                if (mainKey != null && mainKey?.SubKeyCount > 0)
                {
                    this.IsXcaliburSystemDetected = true;
                    _progressNotifier.RaiseNotifyLogOnly(EventSourceCmDetector, @"Xcalibur System Detected with devices configured");
                    this.IsCmSystemDetected = false;
                }
                else
                {
                    _progressNotifier.RaiseNotifyLogOnly(EventSourceCmDetector, @"No Devices found in CurrentConfig registryKey, Checking /XCalibur/Devices/SIIXcalibur RegistryKey");
                    using (var subKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Finnigan\XCalibur\Devices\SiiXcalibur"))
                    {
                        // The third key is probed only when the SiiXcalibur key is absent, so an
                        // existing SiiXcalibur key always decides the result.
                        if (subKey == null)
                        {
                            using (var secondSubKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Dionex\Chromeleon\7"))
                            {
                                if (secondSubKey != null)
                                {
                                    this.IsCmSystemDetected = true;
                                    this.IsXcaliburSystemDetected = false;
                                    _progressNotifier.RaiseNotifyLogOnly(EventSourceCmDetector, @"CM Detected");
                                }
                            }
                        }
                        else
                        {
                            // The presence of the SiiXcalibur key is enough on its own; its
                            // contents are not examined.
                            this.IsXcaliburSystemDetected = true;
                            this.IsCmSystemDetected = false;
                            _progressNotifier.RaiseNotifyLogOnly(EventSourceCmDetector, @"Xcalibur System Detected but no device configured");
                        }
                    }
                }
            }
        }
    }
}
