using System;
using System.Configuration;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.AppConfig
{
    /// <summary>Loads the App.config appSettings the agent needs before anything else starts.</summary>
    public static class AgentConfigurationManager
    {
        public static void LoadConfigurationSettings()
        {
            // registration rewrites TfcEnvironment in the config file, so read it fresh
            ConfigurationManager.RefreshSection("appSettings");
            var value = ConfigurationManager.AppSettings["TfcEnvironment"];
            TfcEnvironmentType environment;
            AgentServiceConfiguration.TfcEnvironment =
                !string.IsNullOrWhiteSpace(value) && Enum.TryParse(value.Trim(), false, out environment) && Enum.IsDefined(typeof(TfcEnvironmentType), environment)
                    ? environment
                    : TfcEnvironmentType.Not_Set;
        }
    }
}
