namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>
    /// Cloud environment of the agent (app setting "TfcEnvironment"): the registration widget's names, the
    /// on-premise names, the DEV/TEST client names and the native-app sign-in environments. Not_Set (0) means
    /// "no environment".
    /// </summary>
    public enum TfcEnvironmentType
    {
        /// <summary>
        /// 0 is the default of an unset field, so an uninitialised value reads as Not_Set. Members
        /// are matched and serialised by name, so renaming one changes the expected spelling of the
        /// app setting and of the JSON.
        /// </summary>
        Not_Set = 0,
        On_Prem_QA,
        QUALITY,
        TFC_Dev,
        Localhost,
        On_Prem_CM_QA,
        PRODUCTION,
        Dev,
        DevInt,
        Systest,
        Staging,
        Integration,
        StagingReal,
        Prod,
        IntegratedPacs,
        DEV,
        TEST,
        SIM,
        Local,
        Aws_Qa,
        Aws_Qa_Auto1,
        Aws_Qa_Auto2,
        Aws_Staging,
        Aws_Production
    }

    /// <summary>
    /// The device platform of the agent: the value of <see cref="FeatureToggle.TfcPlatform"/> and the key of the
    /// Func&lt;TfcInstrumentPlatform, ...&gt; factories of the web-internal managers.
    /// </summary>
    public enum TfcInstrumentPlatform
    {
        /// <summary>
        /// Its name is the fallback for DeviceConnectClientType, so renaming it changes what Device
        /// Connect receives.
        /// </summary>
        DEVICECONNECT = 0,
        ChromeleonConnect
    }

    /// <summary>Instrument control software the agent reports on (DI key of the config reporters).</summary>
    public enum InstrumentSystemDiType
    {
        Chromeleon = 0,
        Foundation
    }

    /// <summary>
    /// The link a connection event is about. TFC and ConnectionToTFC are the same (cloud) link.
    /// </summary>
    public enum ConnectionType
    {
        TFC = 0,
        /// <summary>
        /// This is an alias with an equal value, so a switch cannot list both. .NET does not define
        /// which name ToString or StringEnumConverter picks for shared values.
        /// </summary>
        ConnectionToTFC = TFC,
        /// <summary>
        /// Implicit values continue from the alias: CloudConnectionType is 1 and Network is 4.
        /// </summary>
        CloudConnectionType,
        CommunicationStatus,
        DeviceConnect,
        Network
    }

    /// <summary>
    /// State of a link: Connected or Disconnected, each under several names.
    /// </summary>
    public enum ConnectionStatus
    {
        Disconnected = 0,
        /// <summary>
        /// The aliases share only 0 and 1, so FAILED and NotConnected compare equal. Only Connected
        /// versus Disconnected can be told apart.
        /// </summary>
        NotConnected = Disconnected,
        FAILED = Disconnected,
        Disconnect = Disconnected,
        CloudDisconnected = Disconnected,
        Connected = 1,
        OK = Connected,
        Connect = Connected,
        CloudConnected = Connected
    }

    /// <summary>Kind/colour of a progress message. <c>none</c> is not forwarded to SignalR clients.</summary>
    public enum ProgressNotifyColor
    {
        Default = 0,
        Info,
        Info_Highlight,
        Info_Silent,
        Verbose,
        Diagnostic,
        LogOnly,
        Warning,
        Error,
        Success,
        Bold,
        Black,
        Blue,
        Green,
        Grey,
        Orange,
        Red,
        Yellow,
        /// <summary>
        /// Value 18. Any member inserted above it shifts its number.
        /// </summary>
        none
    }

    public enum AgentUpgradeStatus
    {
        CheckingForUpdate = 0,
        Downloading,
        Completed,
        Error
    }

    /// <summary>Where an upload request puts the file.</summary>
    public enum UploadTarget
    {
        Cloud = 0,
        CloudStorage,
        CloudWithShortcutInstrument,
        Instrument,
        Personal,
        Project
    }

    public enum CancelUploadType
    {
        /// <summary>
        /// OnUnregistration is 2. PendingRequestOnly below shares the value 1 with Immediately.
        /// </summary>
        NoCancel = 0,
        Immediately,
        OnUnregistration,
        // cancelalluploads sets this; the queue processor empties the queue on Immediately (one value)
        PendingRequestOnly = Immediately
    }

    public enum UploadProgressType
    {
        Progress = 0,
        InProgress,
        UploadCompleted,
        Terminate
    }

    public enum ServiceBundleState
    {
        Pending = 0,
        Failed,
        NotificationCompleted
    }

    public enum ShareWithServiceType
    {
        Almanac = 0,
        ServiceBundle
    }

    /// <summary>
    /// Agent activity recorded in the instrument logbook. Startup/AgentStartup and
    /// Shutdown/AgentShutdown are the same activity.
    /// </summary>
    public enum AgentActivityType
    {
        AgentStartup = 0,
        /// <summary>
        /// Startup and Shutdown are aliases. The explicit values keep AgentReboot at 2 and
        /// Installed at 3.
        /// </summary>
        Startup = AgentStartup,
        AgentShutdown = 1,
        Shutdown = AgentShutdown,
        AgentReboot = 2,
        Installed = 3
    }

    /// <summary>State of the connection to the instrument acquisition service.</summary>
    public enum IsAcquisitionServiceConnected
    {
        Disconnected = 0,
        Connected
    }
}
