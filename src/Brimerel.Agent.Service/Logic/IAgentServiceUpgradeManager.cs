using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Logic
{
    /// <summary>
    /// Interface for the agent service upgrade manager
    /// </summary>
    public interface IAgentServiceUpgradeManager
    {
        /// <summary>
        /// Capture information about the running service.
        /// </summary>
        /// <returns>ServiceInfo containing info about the running service</returns>
        ServiceInfo CaptureServiceInfo();

        /// <summary>
        /// Update the cloud with version info about the client running this instance and upgrade-related information for the cloud
        /// </summary>
        /// <param name="updateForceUpgradeDateTime">Set to true to update the force-upgrade timer on the cloud</param>
        void UpdateCloudVersionInfo(bool updateForceUpgradeDateTime);

        /// <summary>
        /// Check for available upgrades that target this instance of agent
        /// </summary>
        void CheckForUpgrade();

        /// <summary>
        /// Perform the upgrade to the latest version
        /// </summary>
        void UpgradeToLatestVersion(bool isManuallyTiggered);

        /// <summary>
        /// Method to check whether any updates required for agent
        /// </summary>
        /// <returns>true or false</returns>
        bool GetIsUpgradeRequired();
    }
}
