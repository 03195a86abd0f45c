/*
 * Points the remote-command listener at the device named in the stored token, so that Device
 * Connect commands are read for the current registration. When no device is registered, it either
 * does nothing or, if forced, tells the listener to stop.
 */
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceConnect;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.DeviceConnect
{
    /// <summary>Keeps the Device Connect subscription on the device of the current registration.</summary>
    public class DeviceConnectClientProvider : IDeviceConnectClientProviderBase
    {
        private readonly IRemoteCommandEventListener _remoteCommandEventListener;
        private readonly IProgressNotifier _progressNotifier;

        public DeviceConnectClientProvider(IRemoteCommandEventListener remoteCommandEventListener, IProgressNotifier progressNotifier)
        {
            _remoteCommandEventListener = remoteCommandEventListener;
            _progressNotifier = progressNotifier;
        }

        public void Renew(bool force = false)
        {
            // The device id is read only when HasToken is true; without a token, or with a token
            // that has no DeviceId, it stays null.
            var deviceId = ICAgentSettingsInstance.HasToken() ? ICAgentSettingsInstance.Token?.DeviceId : null;
            // Without force, an unregistered instrument leaves the listener as it was, still on
            // whatever device it last had. force=true is the way to switch it off after an
            // unregister.
            if (deviceId == null && !force)
            {
                return;
            }

            _progressNotifier.RaiseNotifyLogOnly("DeviceConnect", deviceId == null
                ? "Device Connect client closed: the instrument is not registered"
                : "Device Connect client renewed for device " + deviceId);
            // The second argument is true exactly when there is no device id. The listener's
            // CurrentDeviceId then reports null until a later renewal passes a real id.
            _remoteCommandEventListener.RenewClientAndControlRemoteCommands(deviceId, deviceId == null);
        }
    }
}
