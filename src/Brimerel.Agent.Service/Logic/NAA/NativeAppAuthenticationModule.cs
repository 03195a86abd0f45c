/*
 * Registers the native-app-auth bootstrap and manager as Autofac singletons; DIContainer is a
 * static slot for a built container that only this assembly can set.
 */
using Autofac;

namespace Brimerel.Agent.Service.Logic.NAA
{
    public class NativeAppAuthenticationModule : Module
    {
        public static IContainer DIContainer { get; internal set; }

        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<NativeAppAuthenticationBootstrap>().As<INativeAppAuthenticationBootstrap>()
                .SingleInstance();
            builder.RegisterType<NativeAppAuthenticationManager>().As<INativeAppAuthenticationManager>()
                .SingleInstance();
        }
    }
}
