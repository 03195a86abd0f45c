/*
 * Event handler signature for network status changes: sender plus change arguments.
 */
namespace Brimerel.Agent.Service.NetworkStatus
{
    public delegate void NetworkStatusChangedHandler(object sender, NetworkStatusChangedArgs e);
}
