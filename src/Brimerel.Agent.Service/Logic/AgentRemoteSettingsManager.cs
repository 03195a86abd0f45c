/*
 * Keeps a gateway client factory and a progress notifier, both container singletons injected
 * through the constructor, in readonly fields for the class's members.
 */
using Newtonsoft.Json;
using Brimerel.Agent.Service.Contracts;

namespace Brimerel.Agent.Service.Logic
{
    public class AgentRemoteSettingsManager : IAgentRemoteSettingsManager
    {
        private readonly IGwClientFactory _gwClientFactory;
        private readonly IProgressNotifier _progressNotifier;

        public AgentRemoteSettingsManager(IGwClientFactory gwClientFactory, IProgressNotifier progressNotifier)
        {
            _gwClientFactory = gwClientFactory;
            _progressNotifier = progressNotifier;
        }
    }
}
