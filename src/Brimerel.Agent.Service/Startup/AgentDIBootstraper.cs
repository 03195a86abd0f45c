/*
 * Builds the Autofac container for the agent service from logger singletons,
 * instrument-configuration modules, logic registrations, web API controllers and SignalR, and then
 * feature modules. The built container is kept in the static DIContainer, which
 * AgentHangfireStartup.ConfigureHangfire hands to Hangfire's Autofac activator, so Define must run
 * before that. Callers get a new lifetime scope, not the root container.
 */
using System.Linq;
using Autofac;
using Autofac.Integration.WebApi;
using Autofac.Integration.SignalR;
using Brimerel.Agent.Service.AgentApi;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Managers;
using Brimerel.Agent.Service.Logic;
using Brimerel.Agent.Service.Managers;
using Brimerel.Agent.Service.Util;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.SignalRHub;
using Brimerel.Agent.Service.Logic.NAA;
using Brimerel.Agent.Service.Logic.FileUpload;
using Brimerel.Agent.ServiceBundle;

namespace Brimerel.Agent.Service.Startup
{
    public class AgentDIBootstraper
    {
        public static IContainer DIContainer { get; internal set; }

        public static ILifetimeScope Define()
        {
            var builder = new ContainerBuilder();

            builder.RegisterType<ICAgentLogger>().As<Brimerel.ICSCommon.ApiClient.ISimpleAgentLogger>().SingleInstance();
            builder.RegisterType<SignalRLoggerForService>().As<ISignalRLogger>().SingleInstance();

            // The global:: prefix is required because inside Brimerel.Agent.Service.Startup the
            // name Agent would otherwise bind to the Brimerel.Agent namespace.
            builder.RegisterModule(new global::Agent.InstrumentConfigReporter.InstrumentConfigurationModule());
            builder.RegisterModule(new global::Agent.InstrumentConfigReporter.TngConfigurationModule());

            AgentLogicDI.Register(builder);

            // register controllers and signalr server
            AgentWebHost.RegisterControllersAndSigalR(builder);

            // These modules are registered last, so under Autofac's default of last registration
            // wins, a module here overrides earlier registrations of the same service.
            RegisterModules(builder);

            // The container is built once per Define call; calling Define again builds a new
            // container and replaces the static reference.
            DIContainer = builder.Build();

            // return scope from begining; don't use outer types
            return DIContainer.BeginLifetimeScope();
        }

        // put other project registration functions here
        private static void RegisterModules(ContainerBuilder builder)
        {
            builder.RegisterModule(new DeviceConnect.DeviceConnectModule());
            builder.RegisterModule(new NativeAppAuthenticationModule());
            builder.RegisterModule(new FileUploadModule());
            builder.RegisterModule(new ServiceBundleModule());
        }
    }
}
