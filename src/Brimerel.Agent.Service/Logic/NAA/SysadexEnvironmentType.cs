namespace Brimerel.Agent.Service.Logic.NAA
{
    /// <summary>
    /// Environment of native-app authentication. NativeAppAuthenticationBootstrap parses
    /// AgentServiceConfiguration.TfcEnvironment.ToString() into it, so every TfcEnvironmentType name is a
    /// member too (Not_Set is the 0 value, treated like Local); names without a NAA environment of their
    /// own select none.
    /// </summary>
    public enum SysadexEnvironmentType
    {
        Not_Set = 0,
        Local,
        Aws_Qa,
        Aws_Qa_Auto1,
        Aws_Qa_Auto2,
        Aws_Staging,
        Aws_Production,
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
        SIM
    }
}
