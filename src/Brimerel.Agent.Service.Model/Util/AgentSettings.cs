using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>
    /// In-memory session state of the agent: the instrument registration (token), the active linked
    /// user and the user/instrument settings. Loaded at start-up and kept in sync by ICAgentSettingsManager.
    /// </summary>
    public static class ICAgentSettingsInstance
    {
        /// <summary>The instrument registration, or null when the instrument is not registered.</summary>
        public static LocalInstrumentRegistration Token { get; set; }

        /// <summary>
        /// Null until a user's settings are loaded. GET agent/general/usersettings answers
        /// BadRequest while it is null.
        /// </summary>
        public static ICAgentUserSettings UserSettings { get; set; }

        /// <summary>
        /// The instsettings POST and changealmanacstatus replace this object. sendClientInfo edits
        /// it in place.
        /// </summary>
        public static ICAgentInstSettings InstSettings { get; set; }

        /// <summary>User name of the active linked user.</summary>
        public static string ActiveTfcUsername { get; set; }

        /// <summary>Principal id of the active linked user.</summary>
        public static string ActiveTfcPrincipalId { get; set; }

        public static bool IsFoundationInstalled { get; set; }

        public static bool IsChromeleonInstalled { get; set; }

        /// <summary>True when the instrument is registered (a registration with a master token is loaded).</summary>
        public static bool HasToken()
        {
            // Token is read once into a local, so if another thread resets it to null between the
            // check and the member access, the call cannot throw.
            var token = Token;
            // A registration object whose master token is blank counts as not registered.
            return token != null && !string.IsNullOrWhiteSpace(token.MasterTokenUnencrypted);
        }
    }

    /// <summary>Settings of one linked user (body of agent/general/usersettings).</summary>
    public class ICAgentUserSettings
    {
        /// <summary>
        /// Used by Default(). The matching asset id starts out null.
        /// </summary>
        public const string DefaultCloudBaseFolderName = "IC_Uploads";

        public string CloudBaseFolderAssetId { get; set; }

        public string CloudBaseFolderName { get; set; }

        public string LastSourceFolder { get; set; }

        public bool FileUpload { get; set; }

        /// <summary>
        /// Settings of a user who has none yet: uploads go to the base folder "IC_Uploads", whose asset id
        /// is filled in when the folder is first created in the cloud.
        /// </summary>
        public static ICAgentUserSettings Default()
        {
            return new ICAgentUserSettings { CloudBaseFolderName = DefaultCloudBaseFolderName };
        }
    }

    /// <summary>Instrument-wide settings (body of agent/general/instsettings).</summary>
    public class ICAgentInstSettings
    {
        /// <summary>
        /// Defaults to true, like IsAlmanacEnabled below. When a JSON body leaves either member
        /// out, Json.NET keeps the initializer value, so the feature stays enabled.
        /// </summary>
        public bool AutoUpgradeIsEnabled { get; set; } = true;

        public bool IsAlmanacEnabled { get; set; } = true;

        /// <summary>
        /// False by default. The controller also forces it to false whenever IsAlmanacEnabled is
        /// false.
        /// </summary>
        public bool RealTimeChroIsEnabled { get; set; }

        public bool RestrictRequestSupportToAdmin { get; set; }

        public bool AnonymousSampleMode { get; set; }

        public bool VerboseAcquisition { get; set; }

        public bool VerboseSendData { get; set; }

        public bool VerboseRealtimeChro { get; set; }

        public bool VerboseRunTimeEstimate { get; set; }
    }

    /// <summary>Environment settings of the running service.</summary>
    public static class AgentServiceConfiguration
    {
        /// <summary>
        /// The cloud environment. Starts from app setting "TfcEnvironment" (Not_Set when missing or unknown);
        /// registration sets it to the environment chosen by the user.
        /// </summary>
        public static TfcEnvironmentType TfcEnvironment { get; set; } = ReadEnvironment();

        /// <summary>Client type handed to the Device Connect bootstrap (app setting "DeviceConnectClientType", else the platform name).</summary>
        public static string DeviceConnectClientType
        {
            get
            {
                // A missing or blank setting falls back to the enum name of the platform,
                // "DEVICECONNECT".
                var value = ConfigurationManager.AppSettings["DeviceConnectClientType"];
                return string.IsNullOrWhiteSpace(value) ? FeatureToggle.TfcPlatform.ToString() : value;
            }
        }

        private static TfcEnvironmentType ReadEnvironment()
        {
            TfcEnvironmentType env;
            var value = ConfigurationManager.AppSettings["TfcEnvironment"];
            // TryParse is case-sensitive here (ignoreCase is false) and also accepts numeric text
            // such as "3". IsDefined then rejects numbers outside the enum, such as "99". A
            // missing setting fails TryParse and gives Not_Set.
            return Enum.TryParse(value, false, out env) && Enum.IsDefined(typeof(TfcEnvironmentType), env)
                ? env
                : TfcEnvironmentType.Not_Set;
        }
    }

    /// <summary>Build-time feature switches.</summary>
    public static class FeatureToggle
    {
        /// <summary>
        /// The device platform: registration goes through Device Connect (TokenConverter), and the gateway
        /// client is the Device Connect flavour (GwClientFactory compares the name with "DEVICECONNECT").
        /// </summary>
        public static TfcInstrumentPlatform TfcPlatform { get; } = TfcInstrumentPlatform.DEVICECONNECT;
    }

    /// <summary>Folders of the agent.</summary>
    public static class ICAgentPaths
    {
        /// <summary>
        /// Lazy, so the app setting and base directory are resolved once, on first use. Later
        /// changes to the setting are not picked up.
        /// </summary>
        private static readonly Lazy<string> RootFolder = new Lazy<string>(ResolveRootFolder);

        /// <summary>
        /// The agent's data folder: app setting "ICAgentRootFolder" (absolute, or relative to the program's
        /// folder; "AgentData" when missing). Created when missing.
        /// </summary>
        public static string ICAgentRootFolder
        {
            // The existence check runs on every access, so a folder deleted while the service runs
            // is created again.
            get { return EnsureFolder(RootFolder.Value); }
        }

        /// <summary>The log folder, "Logs" under the root folder. Created when missing.</summary>
        public static string CloudAgentLogPath()
        {
            return EnsureFolder(Path.Combine(ICAgentRootFolder, "Logs"));
        }

        private static string ResolveRootFolder()
        {
            var configured = ConfigurationManager.AppSettings["ICAgentRootFolder"];
            if (string.IsNullOrWhiteSpace(configured))
            {
                configured = "AgentData";
            }

            // Path.Combine returns the configured value unchanged when it is absolute. GetFullPath
            // then resolves ".." segments, so base folder "C:\Agent\" with "AgentData" gives
            // "C:\Agent\AgentData".
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configured.Trim()));
        }

        private static string EnsureFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                // CreateDirectory also creates missing parent folders and does not fail if the
                // folder already exists.
                Directory.CreateDirectory(path);
            }

            return path;
        }
    }

    /// <summary>Version of the running agent (the assembly version, major.minor.build).</summary>
    public static class AgentAssemblyVersion
    {
        public static Version CurrentVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // three parts, so that it equals new Version(CurrentVersion().ToString(3)) stored in the app state
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
        }

        public static string CurrentAppVersion()
        {
            return CurrentVersion().ToString(3);
        }
    }

    /// <summary>The instrument control software this agent reports on.</summary>
    public static class InstrumentConfigSystem
    {
        /// <summary>Set by the instrument-configuration bootstrap (LoadInstrumentSystemType) at start-up.</summary>
        public static InstrumentSystemDiType InstrumentSystemType { get; set; } = InstrumentSystemDiType.Chromeleon;
    }

    /// <summary>Global state of the service-bundle / share-with-service jobs and the agent update.</summary>
    public static class IAConstants
    {
        public static bool IsServiceBundleGenerationInProgess { get; set; }

        public static bool IsServiceBundleUploadInProgess { get; set; }

        public static bool IsShareFileWithServiceGenerationInProgress { get; set; }

        public static bool IsSharewithServiceServiceBundleUploadInProgress { get; set; }

        public static bool IsAgentUpdateInProgress { get; set; }

        /// <summary>
        /// These values describe one service bundle at a time. A new request overwrites them.
        /// </summary>
        public static string ServiceBundleName { get; set; }

        public static string ServiceBundleRequestedBy { get; set; }

        public static string ServiceBundleRequestByPrincipalId { get; set; }

        public static string ServiceBundleFullPath { get; set; }

        public static string RequestId { get; set; }

        public static string MsSerialNumber { get; set; }

        /// <summary>Requested day of the service bundle, "YYYY-MM-DD".</summary>
        public static string RequestTargetDay { get; set; }
    }
}
