/*
 * Provides a shared registration hook whose body adds nothing to the given container builder.
 */
using Autofac;
using Brimerel.Tfc.Device.Sdk;

namespace Brimerel.Agent.Service.Logic
{
    public static class AgentCommonDI
    {
        public static void Register(ContainerBuilder builder)
        {
        }
    }
}
