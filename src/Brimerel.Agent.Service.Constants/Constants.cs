using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Constants
{
    /// <summary>Keys of the agent's app-state table (the code uses their names through nameof).</summary>
    public static class CloudAgentSQLConstants
    {
        public const string SentIsInstalledEvent = nameof(SentIsInstalledEvent);
        public const string AgentServiceUpgradePerformed = nameof(AgentServiceUpgradePerformed);
        public const string AgentServiceLastUpgradeDate = nameof(AgentServiceLastUpgradeDate);
        public const string AgentServiceForceUpgradeDate = nameof(AgentServiceForceUpgradeDate);
        public const string SerialNumber = nameof(SerialNumber);
        public const string ConnectToTfcAllowed = nameof(ConnectToTfcAllowed);
        public const string EulaAccepted = nameof(EulaAccepted);
    }

    /// <summary>Event sources of progress messages.</summary>
    public static class TraceSourceConstants
    {
        public const string ServiceStartup = "ServiceStartup";
    }

    public static class DataTransferConstants
    {
        /// <summary>Environments that need special handling.</summary>
        public static class TfcEnvironmentName
        {
            /// <summary>The simulator environment (its shutdowns are not recorded).</summary>
            public const TfcEnvironmentType SIM = TfcEnvironmentType.SIM;
        }
    }
}
