// Stand-in for Autofac.Integration.WebApi (package Autofac.WebApi2, not served): the Web API dependency resolver
// over an Autofac lifetime scope and the ApiController registration.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;
using Autofac;
using Autofac.Builder;
using Autofac.Features.Scanning;

namespace Autofac.Integration.WebApi
{
    public static class MatchingScopeLifetimeTags
    {
        public static readonly object RequestLifetimeScopeTag = "AutofacWebRequest";
    }

    public class AutofacWebApiDependencyScope : IDependencyScope
    {
        public AutofacWebApiDependencyScope(ILifetimeScope lifetimeScope)
        {
            LifetimeScope = lifetimeScope;
        }

        public ILifetimeScope LifetimeScope { get; }

        public object GetService(Type serviceType) => LifetimeScope.ResolveOptional(serviceType);

        public IEnumerable<object> GetServices(Type serviceType)
        {
            if (!LifetimeScope.IsRegistered(serviceType))
                return Enumerable.Empty<object>();
            return (IEnumerable<object>)LifetimeScope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType));
        }

        public void Dispose() => LifetimeScope.Dispose();
    }

    // Resolves from the given scope; each request (BeginScope) gets a child lifetime scope tagged as a Web request.
    public class AutofacWebApiDependencyResolver : IDependencyResolver
    {
        private readonly AutofacWebApiDependencyScope _root;

        public AutofacWebApiDependencyResolver(ILifetimeScope container)
        {
            Container = container ?? throw new ArgumentNullException(nameof(container));
            _root = new AutofacWebApiDependencyScope(container);
        }

        public ILifetimeScope Container { get; }

        public object GetService(Type serviceType) => _root.GetService(serviceType);

        public IEnumerable<object> GetServices(Type serviceType) => _root.GetServices(serviceType);

        public IDependencyScope BeginScope() =>
            new AutofacWebApiDependencyScope(Container.BeginLifetimeScope(MatchingScopeLifetimeTags.RequestLifetimeScopeTag));

        // The container belongs to the caller.
        public void Dispose()
        {
        }
    }

    public static class RegistrationExtensions
    {
        // Registers every concrete IHttpController named "...Controller" (a new one per resolve, as Web API needs).
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterApiControllers(
            this ContainerBuilder builder, params Assembly[] controllerAssemblies)
        {
            return builder.RegisterAssemblyTypes(controllerAssemblies)
                .Where(t => typeof(IHttpController).IsAssignableFrom(t) && t.Name.EndsWith("Controller", StringComparison.Ordinal));
        }
    }
}
