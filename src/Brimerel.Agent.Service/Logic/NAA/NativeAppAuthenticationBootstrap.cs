using System;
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

        public void Initialize(string sysadexEnvironment)
        {
            switch ((SysadexEnvironmentType?)Enum.Parse(typeof(SysadexEnvironmentType), sysadexEnvironment))
            {
                case default(SysadexEnvironmentType):
                case SysadexEnvironmentType.Local:
                case SysadexEnvironmentType.Aws_Qa_Auto1:
                    NAAApiCredentials.Initialize(SysadexEnvironmentType.Local.ToString());
                    _nativeAppAuthenticationManager.SetNAAClient(SysadexEnvironmentType.Local.ToString());
                    break;
                case SysadexEnvironmentType.Aws_Qa:
                case SysadexEnvironmentType.Aws_Qa_Auto2:
                    NAAApiCredentials.Initialize(SysadexEnvironmentType.Aws_Qa.ToString());
                    _nativeAppAuthenticationManager.SetNAAClient(SysadexEnvironmentType.Aws_Qa.ToString());
                    break;
                case SysadexEnvironmentType.Aws_Staging:
                    NAAApiCredentials.Initialize(SysadexEnvironmentType.Aws_Staging.ToString());
                    _nativeAppAuthenticationManager.SetNAAClient(SysadexEnvironmentType.Aws_Staging.ToString());
                    break;
                case SysadexEnvironmentType.Aws_Production:
                    NAAApiCredentials.Initialize(SysadexEnvironmentType.Aws_Production.ToString());
                    _nativeAppAuthenticationManager.SetNAAClient(SysadexEnvironmentType.Aws_Production.ToString());
                    break;
            }
        }
    }
}
