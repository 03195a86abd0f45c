/*
 * Supplies the updater's download locations. The manifest and installer URLs are appended to the
 * cloud root URL on every read, and downloaded installers go under an Updates folder in the agent
 * root.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Brimerel.Agent.CheckForUpdates.Logic;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.ApiClient;

namespace Brimerel.Agent.Service.AgentUpdater
{
    public class AgentUpdaterPaths : IAgentUpdaterPaths
    {
        public string ReleasesManifestUrl => AdaptLinkHelper.Instance.BrimerelCloudRootUrl() + "/apps/lsms/instagent/releases.txt";

        [ExcludeFromCodeCoverage]
        public string AgentInstallerUrl => AdaptLinkHelper.Instance.BrimerelCloudRootUrl() + "/apps/lsms/instagent/BrimerelAlmanacAgentInstaller.exe";

        [ExcludeFromCodeCoverage]
        public string UpdatesPath => Path.Combine(ICAgentPaths.ICAgentRootFolder, "Updates");

        [ExcludeFromCodeCoverage]
        public string DownloadInstallerPath(string env, string ver) => Path.Combine(UpdatesPath, env + "_" + ver);
    }
}
