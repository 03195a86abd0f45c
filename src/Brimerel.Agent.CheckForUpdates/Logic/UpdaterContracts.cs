using System;

namespace Brimerel.Agent.CheckForUpdates.Logic
{
    /// <summary>
    /// Checks the cloud release manifest for a newer agent, downloads its WiX installer and runs it.
    /// </summary>
    public interface IUpdateManager
    {
        /// <summary>Raised at each stage of an update run; the string is the error, if any.</summary>
        event Action<UpgradeStatusEventArgs, string> OnUpgradeStatusChanged;

        bool IsCheckingForUpdates { get; }

        bool IsApplyingUpdate { get; }

        /// <summary>Starts an update run in the background (nothing when one is running).</summary>
        void CheckForWixUpdates(UpdaterArgs args);

        /// <summary>The latest released version named in the release manifest.</summary>
        Version GetCloudVersion();
    }

    public interface IAgentUpdaterPaths
    {
        string ReleasesManifestUrl { get; }

        string AgentInstallerUrl { get; }

        string UpdatesPath { get; }

        string DownloadInstallerPath(string env, string ver);
    }

    public interface ICheckForUpdatesLogger
    {
        void Info(string message, bool isBold = false);

        void Diagnostic(string message);

        void Error(Exception ex, string message = null);

        void Warn(string message);
    }

    /// <summary>What the host tells the updater about itself for one update run.</summary>
    public class UpdaterArgs
    {
        /// <summary>Environment name, part of the download folder (DownloadInstallerPath(env, ver)).</summary>
        public string Environment { get; set; }

        public Version InstalledVersion { get; set; }

        public bool IsManuallyTriggered { get; set; }

        /// <summary>Command line handed to the installer.</summary>
        public string InstallerArguments { get; set; }

        /// <summary>Called with true when the update is being applied and with false when the run ends.</summary>
        public Action<bool> UpdateInProgressChanged { get; set; }
    }
}
