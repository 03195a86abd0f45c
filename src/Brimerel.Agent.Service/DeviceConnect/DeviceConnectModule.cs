/*
 * Autofac module that registers the Device Connect services, each as a single instance shared
 * across the container: the remote-command listener, the client provider, the SDK bootstrap and
 * the internal instrument registration manager.
 */
using Autofac;
using Brimerel.Agent.DeviceConnect;
using Brimerel.Agent.Service.Contracts.DeviceConnect;
using Brimerel.Agent.Service.Logic;

namespace Brimerel.Agent.Service.DeviceConnect
{
    /// <summary>Registers the Device Connect side: SDK bootstrap, device initialisation, remote commands, client provider.</summary>
    public class DeviceConnectModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<RemoteCommandEventListener>().As<IRemoteCommandEventListener>().SingleInstance();
            // The provider is exposed under the base provider interface of the
            // Brimerel.Agent.DeviceConnect assembly, so resolving that interface yields this one
            // shared provider.
            builder.RegisterType<DeviceConnectClientProvider>()
                .As<Brimerel.Agent.DeviceConnect.IDeviceConnectClientProviderBase>()
                .SingleInstance();
            builder.RegisterType<DeviceConnectBootStrap>().As<IDeviceConnectBootStrap>().SingleInstance();
            builder.RegisterType<RegisterInstrumentManagerInternal>().As<IRegisterInstrumentManagerInternal>().SingleInstance();
        }
    }
}
