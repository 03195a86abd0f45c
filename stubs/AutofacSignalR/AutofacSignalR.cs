// Stand-in for Autofac.Integration.SignalR (package Autofac.SignalR, not served): a SignalR dependency resolver over
// an Autofac lifetime scope, and RegisterHubs, which registers the hubs so that each call gets a new hub instance
// with its constructor dependencies (SignalR disposes the hub after the call).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac.Builder;
using Autofac.Features.Scanning;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

namespace Autofac.Integration.SignalR
{
    public class AutofacDependencyResolver : DefaultDependencyResolver
    {
        public AutofacDependencyResolver(ILifetimeScope lifetimeScope)
        {
            LifetimeScope = lifetimeScope ?? throw new ArgumentNullException(nameof(lifetimeScope));
        }

        public ILifetimeScope LifetimeScope { get; }

        public override object GetService(Type serviceType)
        {
            return LifetimeScope.ResolveOptional(serviceType) ?? base.GetService(serviceType);
        }

        public override IEnumerable<object> GetServices(Type serviceType)
        {
            var services = (IEnumerable<object>)LifetimeScope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType));
            return services.Any() ? services : base.GetServices(serviceType);
        }
    }

    public static class SignalRRegistrationExtensions
    {
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterHubs(
            this ContainerBuilder builder, params Assembly[] assemblies)
        {
            return builder.RegisterAssemblyTypes(assemblies)
                .Where(t => typeof(IHub).IsAssignableFrom(t) && !t.IsAbstract)
                .ExternallyOwned();
        }
    }
}
