using Autofac;
using Brimerel.Sysadex.Device.Sdk;

namespace Brimerel.Agent.Service.Logic
{
    public static class AgentCommonDI
    {
        public static void Register(ContainerBuilder builder)
        {
        }
    }
}
