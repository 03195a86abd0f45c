using System.Diagnostics;
using Brimerel.Agent.CheckForUpdates.Logic;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.AgentUpdater
{
    /// <summary>
    /// Builds the updater's arguments for this agent: its environment and version, and the installer's command line
    /// (with progress UI when the user asked for the upgrade, silent otherwise).
    /// </summary>
    public static class ConstructUpdaterArgs
    {
        /// <summary>
        /// Example: a manual trigger gives "/passive /norestart TFCENVIRONMENT=" followed by the
        /// environment name. An automatic one starts with "/quiet" instead.
        /// </summary>
        public static UpdaterArgs GetArgs(bool isManuallyTriggered)
        {
            // Read once so that Environment and the installer's TFCENVIRONMENT always agree.
            var environment = AgentServiceConfiguration.TfcEnvironment.ToString();
            return new UpdaterArgs
            {
                Environment = environment,
                InstalledVersion = AgentAssemblyVersion.CurrentVersion(),
                IsManuallyTriggered = isManuallyTriggered,
                InstallerArguments = (isManuallyTriggered ? "/passive" : "/quiet") + " /norestart TFCENVIRONMENT=" + environment,
                UpdateInProgressChanged = inProgress => IAConstants.IsAgentUpdateInProgress = inProgress
            };
        }

        /// <summary>An update may start: none is being applied and no debugger runs this (developer) build.</summary>
        public static bool ShouldRun()
        {
            return !IAConstants.IsAgentUpdateInProgress && !Debugger.IsAttached;
        }
    }
}
