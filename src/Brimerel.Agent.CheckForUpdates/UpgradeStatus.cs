namespace Brimerel.Agent.CheckForUpdates
{
    /// <summary>
    /// The stages of an update run, in order: CheckingForUpdates, then NoUpdateAvailable or
    /// DownloadingInstaller, RunningInstaller and Completed; Failed when a stage went wrong.
    /// </summary>
    public enum UpdateToWixStatus
    {
        CheckingForUpdates,
        NoUpdateAvailable,
        DownloadingInstaller,
        RunningInstaller,
        Completed,
        Failed
    }

    public class UpgradeStatusEventArgs
    {
        public UpgradeStatusEventArgs(UpdateToWixStatus upgradeStatus, System.Version cloudVersion = null)
        {
            UpgradeStatus = upgradeStatus;
            CloudVersion = cloudVersion;
        }

        public UpdateToWixStatus UpgradeStatus { get; }

        /// <summary>The released version, once the release manifest was read.</summary>
        public System.Version CloudVersion { get; }
    }
}
