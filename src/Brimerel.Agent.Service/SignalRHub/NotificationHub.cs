/*
 * A SignalR hub, exposed to clients as "NotificationHub", lets a connected client start
 * notification consumption through the static NotificationMediator. Each hub instance also owns a
 * child Autofac lifetime scope, which it releases when the hub is disposed.
 */
using Autofac;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System.Threading.Tasks;

namespace Brimerel.Agent.Service.SignalRHub
{
    [HubName("NotificationHub")]
    public class NotificationHub : Hub
    {
        private readonly ILifetimeScope _hubLifetimeScope;

        public NotificationHub(ILifetimeScope lifetimeScope)
        {
            //Begin a new lifetime scope that is created per hub instance
            _hubLifetimeScope = lifetimeScope.BeginLifetimeScope();
        }

        public void StartNotify()
        {
            // The call goes to a static mediator, so its effect is not tied to this hub instance
            // or to its lifetime scope.
            NotificationMediator.StartConsume();
        }

        public override Task OnConnected()
        {
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            return base.OnDisconnected(stopCalled);
        }

        protected override void Dispose(bool disposing)
        {
            // The child scope is released only on the disposing path; base disposal runs in both
            // cases.
            if (disposing)
            {
                // Dispose hub lifetime scope
                _hubLifetimeScope?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
