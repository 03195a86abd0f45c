/*
 * Watches Windows registry keys under HKEY_LOCAL_MACHINE so the agent notices software or
 * instrument systems installed after the service started. InitializeInstalledSoftwareWatcher
 * creates one RegistryMonitor per key supplied by the installed-software and configuration
 * managers and sends their change events to two handlers. Installed-software changes trigger a new
 * software scan, while configured-instrument changes re-detect systems, report configured
 * instruments and notify the Chromeleon signature component. CloseRegWatcher stops every monitor
 * created so far.
 */
using System;
using System.Collections.Generic;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Util;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Agent.InstrumentConfigReporter.Chromeleon_SII;
using RegistryUtils;

namespace Brimerel.Agent.Service.Startup
{
    public class RegistryWatcher : IRegistryWatcher
    {
        private IInstalledSoftwareManager _installedSoftwareManager;
        private ICMConfigurationManager _cmConfigurationManager;
        private IInstrumentConfigurationReporter _instrumentConfigurationReporter;
        private IChromeleonAccessorSignature _chromeleonAccessorSignature;
        /// <summary>
        /// Holds every monitor created, so CloseRegWatcher can stop them later.
        /// </summary>
        private readonly List<RegistryMonitor> _monitors = new List<RegistryMonitor>();

        public RegistryWatcher(
            IInstalledSoftwareManager installedSoftwareManager,
            ICMConfigurationManager cmConfigurationManager,
            IInstrumentConfigurationReporter instrumentConfigurationReporter,
            IChromeleonAccessorSignature chromeleonAccessorSignature)
        {
            _installedSoftwareManager = installedSoftwareManager;
            _cmConfigurationManager = cmConfigurationManager;
            _instrumentConfigurationReporter = instrumentConfigurationReporter;
            _chromeleonAccessorSignature = chromeleonAccessorSignature;
        }

        public void InitializeInstalledSoftwareWatcher()
        {
            //Listen for registry changes related to Installed Software.
            //This is needed to detect Installed Software that is installed after the Agent Service has started.
            foreach (var installedSoftwareRegKey in _installedSoftwareManager.InstalledSoftwareRegistryKeys)
            {
                // Each handler is attached before Start so no change event is missed; calling this
                // method twice adds a second monitor per key.
                var regMon = new RegistryMonitor(Microsoft.Win32.RegistryHive.LocalMachine, installedSoftwareRegKey);
                regMon.RegChanged += OnRegChanged;
                _monitors.Add(regMon);
                regMon.Start();
            }

            //Listen for registry changes related to Configured Instruments.
            //This is needed to detect Configured Instruments systems that are installed after the Agent Service has started.
            foreach (var cmConfigRegKey in _cmConfigurationManager.ConfiguredInstrumentsRegistryKeys)
            {
                var regMon = new RegistryMonitor(Microsoft.Win32.RegistryHive.LocalMachine, cmConfigRegKey);
                regMon.RegChanged += OnSystemRegistryChanged;
                _monitors.Add(regMon);
                regMon.Start();
            }
        }

        /// <summary>
        /// Stops the monitors but leaves them in the list.
        /// </summary>
        public void CloseRegWatcher()
        {
            _monitors.ForEach((m) => { m.Stop(); });
        }

        private void OnRegChanged(object sender, EventArgs e)
        {
            // Passes true to the software check on every installed-software registry change.
            _installedSoftwareManager.CheckForNewInstalledSoftware(true);
        }

        private void OnSystemRegistryChanged(object sender, EventArgs e)
        {
            // Detection runs first, so the report and signature notice that follow see the newly
            // detected systems.
            _cmConfigurationManager.DetectInstalledSystems();

            _instrumentConfigurationReporter.ReportConfiguredInstrumentsAsync(false);

            _chromeleonAccessorSignature.SiiRegistryWatcherChanged();
        }
    }
}
