/*
 * Maps an environment name to the environment whose native-app-auth credentials and client are set
 * up, with several environments sharing one configuration. Enum.Parse is case-sensitive here and
 * throws ArgumentException for a name that is not an enum member.
 */
using System;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.ApiClient;

namespace Brimerel.Agent.Service.Logic.NAA
{
    public class NativeAppAuthenticationBootstrap : INativeAppAuthenticationBootstrap
    {
        private readonly INativeAppAuthenticationManager _nativeAppAuthenticationManager;

        public NativeAppAuthenticationBootstrap(INativeAppAuthenticationManager nativeAppAuthenticationManager)
        {
            _nativeAppAuthenticationManager = nativeAppAuthenticationManager;
        }

        public void Initialize(string tfcEnvironment)
        {
            // A parsed value that matches none of the cases leaves both the credentials and the
            // client unset.
            switch ((TfcEnvironmentType)Enum.Parse(typeof(TfcEnvironmentType), tfcEnvironment))
            {
                // The enum's zero value, Local and Aws_Qa_Auto1 all use the Local configuration,
                // and the two QA automation environments map to different targets.
                case default(TfcEnvironmentType):
                case TfcEnvironmentType.Local:
                case TfcEnvironmentType.Aws_Qa_Auto1:
                    NAAApiCredentials.Initialize(TfcEnvironmentType.Local.ToString());
                    _nativeAppAuthenticationManager.SetNAAClient(TfcEnvironmentType.Local.ToString());
                    break;
                case TfcEnvironmentType.Aws_Qa:
                case TfcEnvironmentType.Aws_Qa_Auto2:
                    NAAApiCredentials.Initialize(TfcEnvironmentType.Aws_Qa.ToString());
                    _nativeAppAuthenticationManager.SetNAAClient(TfcEnvironmentType.Aws_Qa.ToString());
                    break;
                case TfcEnvironmentType.Aws_Staging:
                    NAAApiCredentials.Initialize(TfcEnvironmentType.Aws_Staging.ToString());
                    _nativeAppAuthenticationManager.SetNAAClient(TfcEnvironmentType.Aws_Staging.ToString());
                    break;
                case TfcEnvironmentType.Aws_Production:
                    NAAApiCredentials.Initialize(TfcEnvironmentType.Aws_Production.ToString());
                    _nativeAppAuthenticationManager.SetNAAClient(TfcEnvironmentType.Aws_Production.ToString());
                    break;
            }
        }
    }
}
