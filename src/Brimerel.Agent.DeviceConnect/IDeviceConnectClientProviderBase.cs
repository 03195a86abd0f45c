namespace Brimerel.Agent.DeviceConnect
{
    /// <summary>Renews the Device Connect subscription for the current registration.</summary>
    public interface IDeviceConnectClientProviderBase
    {
        /// <summary>Re-creates the client for the current registration; force: also after the registration went away.</summary>
        void Renew(bool force = false);
    }
}
