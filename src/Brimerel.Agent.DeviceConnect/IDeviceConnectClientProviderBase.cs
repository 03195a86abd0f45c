namespace Brimerel.Agent.DeviceConnect
{
    /// <summary>Provides the device's Device Connect (MQTT) client and its credentials.</summary>
    public interface IDeviceConnectClientProviderBase
    {
        /// <summary>Re-creates the client for the current registration; force: also after the registration went away.</summary>
        void Renew(bool force = false);
    }
}
