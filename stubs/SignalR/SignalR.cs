// Stand-in for the server part of ASP.NET SignalR 2 (package Microsoft.AspNet.SignalR.Core, not served here):
// Hub, HubNameAttribute, HubConfiguration, GlobalHost, the dependency resolver and the hub contexts whose
// Clients.All (dynamic) broadcasts each method call to the connected clients. The HTTP protocol is in HubDispatcher.cs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR
{
    public interface IDependencyResolver : IDisposable
    {
        object GetService(Type serviceType);

        IEnumerable<object> GetServices(Type serviceType);

        void Register(Type serviceType, Func<object> activator);
    }

    public static class DependencyResolverExtensions
    {
        public static T Resolve<T>(this IDependencyResolver resolver)
        {
            return (T)resolver.GetService(typeof(T));
        }
    }

    // Holds the services registered by type; each resolver owns one connection manager and hub dispatcher.
    public class DefaultDependencyResolver : IDependencyResolver
    {
        private readonly ConcurrentDictionary<Type, Func<object>> _activators = new ConcurrentDictionary<Type, Func<object>>();

        /// <summary>
        /// Only the hub dispatcher and the connection manager are registered, so other services
        /// give null here. SignalR's resolver also registers defaults such as the message bus, the
        /// JSON serializer and the trace manager.
        /// </summary>
        public DefaultDependencyResolver()
        {
            var dispatcher = new Lazy<HubDispatcher>(() => new HubDispatcher(this));
            var connectionManager = new Lazy<ConnectionManager>(() => new ConnectionManager(dispatcher.Value));
            Register(typeof(HubDispatcher), () => dispatcher.Value);
            Register(typeof(IConnectionManager), () => connectionManager.Value);
        }

        public virtual object GetService(Type serviceType)
        {
            Func<object> activator;
            return _activators.TryGetValue(serviceType, out activator) ? activator() : null;
        }

        public virtual IEnumerable<object> GetServices(Type serviceType)
        {
            var service = GetService(serviceType);
            return service == null ? new object[0] : new[] { service };
        }

        public virtual void Register(Type serviceType, Func<object> activator)
        {
            _activators[serviceType] = activator;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _activators.ContainsKey(typeof(HubDispatcher)))
            {
                (GetService(typeof(HubDispatcher)) as IDisposable)?.Dispose();
            }
        }
    }

    public static class GlobalHost
    {
        private static IDependencyResolver _resolver = new DefaultDependencyResolver();

        public static IDependencyResolver DependencyResolver
        {
            get { return _resolver; }
            set { _resolver = value ?? throw new ArgumentNullException(nameof(value)); }
        }

        public static IConnectionManager ConnectionManager => DependencyResolver.Resolve<IConnectionManager>();
    }

    public class HubConfiguration
    {
        public IDependencyResolver Resolver { get; set; } = GlobalHost.DependencyResolver;

        // Exception messages of hub methods are sent to the caller (otherwise a generic error).
        public bool EnableDetailedErrors { get; set; }

        // Serves the generated JavaScript proxies at <path>/hubs.
        public bool EnableJavaScriptProxies { get; set; } = true;
    }

    public interface IHubContext
    {
        HubConnectionContext Clients { get; }
    }

    /// <summary>
    /// This Hub has no Groups property, unlike SignalR's Hub.
    /// </summary>
    public abstract class Hub : IHub
    {
        public HubCallerContext Context { get; set; }

        public HubConnectionContext Clients { get; set; }

        public virtual Task OnConnected()
        {
            return Task.FromResult(0);
        }

        public virtual Task OnReconnected()
        {
            return Task.FromResult(0);
        }

        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.FromResult(0);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    public interface IConnectionManager
    {
        IHubContext GetHubContext<T>() where T : IHub;

        IHubContext GetHubContext(string hubName);
    }

    public class ConnectionManager : IConnectionManager
    {
        private readonly HubDispatcher _dispatcher;

        internal ConnectionManager(HubDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public IHubContext GetHubContext<T>() where T : IHub
        {
            return GetHubContext(HubDispatcher.GetHubName(typeof(T)));
        }

        public IHubContext GetHubContext(string hubName)
        {
            return new HubContext(new HubConnectionContext(_dispatcher, hubName, null));
        }

        private class HubContext : IHubContext
        {
            public HubContext(HubConnectionContext clients)
            {
                Clients = clients;
            }

            public HubConnectionContext Clients { get; }
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; }
    }

    public interface IHub : IDisposable
    {
        HubCallerContext Context { get; set; }

        HubConnectionContext Clients { get; set; }

        Task OnConnected();

        Task OnReconnected();

        Task OnDisconnected(bool stopCalled);
    }

    /// <summary>
    /// Holds only the connection id, whereas SignalR's caller context also carries the request,
    /// user, headers, query string and cookies.
    /// </summary>
    public class HubCallerContext
    {
        public HubCallerContext(string connectionId)
        {
            ConnectionId = connectionId;
        }

        public string ConnectionId { get; }
    }

    // The clients of one hub. A method called on All (or Caller) is sent to every connected client (or the caller)
    // as the client-side method of that name, with the arguments serialised to JSON.
    public class HubConnectionContext
    {
        internal HubConnectionContext(HubDispatcher dispatcher, string hubName, string callerConnectionId)
        {
            All = new ClientProxy(dispatcher, hubName, null);
            if (callerConnectionId != null)
            {
                Caller = new ClientProxy(dispatcher, hubName, callerConnectionId);
            }
        }

        /// <summary>
        /// Only All and Caller exist here, whereas SignalR also offers Others, Client, Clients,
        /// Group, Groups and AllExcept.
        /// </summary>
        public dynamic All { get; }

        public dynamic Caller { get; }
    }

    public class ClientProxy : DynamicObject
    {
        private readonly HubDispatcher _dispatcher;
        private readonly string _hubName;
        private readonly string _connectionId;

        internal ClientProxy(HubDispatcher dispatcher, string hubName, string connectionId)
        {
            _dispatcher = dispatcher;
            _hubName = hubName;
            _connectionId = connectionId;
        }

        public Task Invoke(string method, params object[] args)
        {
            _dispatcher.Send(_hubName, method, args, _connectionId);
            // The task is already complete when it is returned, whereas in SignalR it completes
            // once the message is published.
            return Task.FromResult(0);
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = Invoke(binder.Name, args);
            return true;
        }
    }
}
