namespace Brimerel.Agent.DeviceConnect
{
    /// <summary>Provides the device's Device Connect (MQTT) client and its credentials.</summary>
    public interface IDeviceConnectClientProviderBase
    {
        /// <summary>Re-creates the client for the current registration; force: also after the registration went away.</summary>
        void Renew(bool force = false);
    }
}

namespace Brimerel.Agent.Service.DeviceConnect
{
    /// <summary>
    /// The same provider as <see cref="Brimerel.Agent.DeviceConnect.IDeviceConnectClientProviderBase"/>: code inside
    /// Brimerel.Agent.Service.* reaches it as DeviceConnect.IDeviceConnectClientProviderBase. One singleton serves both.
    /// </summary>
    public interface IDeviceConnectClientProviderBase : Brimerel.Agent.DeviceConnect.IDeviceConnectClientProviderBase
    {
    }
}
