// Stand-in for the Brimerel cloud's per-environment URL table (Brimerel.ICSCommon.ApiClient.AdaptLinkHelper).
// The real table names the cloud hosts of each environment; here every environment points into the stand-in
// cloud folder: appSetting "BrimerelCloudRootUrl" (file:// URL or a folder, relative to the program's folder),
// by default the folder of appSetting "StandInCloudFolder".
using System;
using System.Configuration;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.AgentApiClient;

namespace Brimerel.ICSCommon.ApiClient
{
    public class AdaptLinkHelper
    {
        private static AdaptLinkHelper _instance;

        private AdaptLinkHelper(TfcEnvironmentType environment)
        {
            Environment = environment;
        }

        /// <summary>The helper of the environment last initialized (the configured one when none was).</summary>
        public static AdaptLinkHelper Instance => _instance ?? (_instance = new AdaptLinkHelper(AgentServiceConfiguration.TfcEnvironment));

        public TfcEnvironmentType Environment { get; }

        public static void InitializeInstance(TfcEnvironmentType environment)
        {
            _instance = new AdaptLinkHelper(environment);
        }

        /// <summary>Root of the cloud's web content (release manifest and installer under /apps/lsms/instagent).</summary>
        public string BrimerelCloudRootUrl()
        {
            var setting = ConfigurationManager.AppSettings["BrimerelCloudRootUrl"];
            var folder = string.IsNullOrWhiteSpace(setting) ? StandInCloud.Folder : StandInCloud.ResolveFolder(setting);
            return new Uri(folder).AbsoluteUri.TrimEnd('/');
        }

        /// <summary>Base URL of the environment's gateway API.</summary>
        public string IroncladGatewayApiUrl()
        {
            return BrimerelCloudRootUrl() + "/gateway/" + Environment.ToString().ToLowerInvariant();
        }
    }
}
