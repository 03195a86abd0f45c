using Autofac;

namespace Brimerel.Agent.ServiceBundle
{
    /// <summary>
    /// The service-bundle component. Its classes (ServiceBundleManager, ServiceBundleLocalCopyManager,
    /// ServiceBundleHistoryManager, ServiceBundleLogbookManager, ServiceBundleFileNameManager and the
    /// collectors ServiceBundleManagerBaseFiles/XC/Exactive/Chrome/TNG/RequestSupportFiles) are already
    /// registered as singletons by AgentLogicDI, so registering them here again would only replace those
    /// registrations; the module adds nothing of its own.
    /// </summary>
    public class ServiceBundleModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
        }
    }
}
