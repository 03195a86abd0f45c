namespace Brimerel.Agent.Service.AgentUpdater
{
    /// <summary>
    /// To check for upgrades available.
    /// </summary>
    public interface ICheckForWixUpdatesTimer
    {
        /// <summary>
        /// Initialization
        /// </summary>
        void InitializeCheckForWixUpdate();

        /// <summary>
        /// Is this service required to update
        /// </summary>
        bool IsAgentUpgradeRequired();

        /// <summary>
        /// Change the time interval if upgrade is required
        /// </summary>
        void ChangeUpgradeTriggerTimer();

    }
}
