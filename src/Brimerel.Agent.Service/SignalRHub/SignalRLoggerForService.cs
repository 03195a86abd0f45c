/*
 * Routes SignalR hub log messages to the agent's progress notifier under the source name "SignalR
 * Hub", sending errors as error notifications and warnings and info as notices of the matching
 * color; connection status changes are not acted on.
 */
namespace Brimerel.Agent.Service.SignalRHub
{
    using System;
    using Brimerel.Agent.Service.Model.Util;
    using Brimerel.Agent.Service.Util;
    public class SignalRLoggerForService : ISignalRLogger
    {
        private string _sigalRHubEventSource = "SignalR Hub";

        public void Error(string msg, Exception ex)
        {
            ProgressNotifier.Instance.RaiseNotifyError(_sigalRHubEventSource, ex, msg, "Error");
        }

        public void Warn(string msg)
        {
            ProgressNotifier.Instance.RaiseNotify(_sigalRHubEventSource, msg, ProgressNotifyColor.Warning);
        }

        public void Info(string msg)
        {
            ProgressNotifier.Instance.RaiseNotify(_sigalRHubEventSource, msg, ProgressNotifyColor.Info);
        }

        public void AgentConnectionChange(ConnectionStatus status)
        {
        }
    }
}
