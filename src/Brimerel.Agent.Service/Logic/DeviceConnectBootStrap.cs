/*
 * Configures the device SDK with the environment, client type and root folder, then logs the
 * setup. When a device id is given, it also has the remote-command listener renew its client and
 * take up that device's commands.
 */
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceConnect;
using Brimerel.Tfc.Device.Sdk.Initialize;

namespace Brimerel.Agent.Service.Logic
{
    /// <summary>Starts the Device Connect (MQTT) client: SDK environment and folder, and the registered device's commands.</summary>
    public class DeviceConnectBootStrap : IDeviceConnectBootStrap
    {
        private readonly IRemoteCommandEventListener _remoteCommandEventListener;
        private readonly IProgressNotifier _progressNotifier;

        public DeviceConnectBootStrap(IRemoteCommandEventListener remoteCommandEventListener, IProgressNotifier progressNotifier)
        {
            _remoteCommandEventListener = remoteCommandEventListener;
            _progressNotifier = progressNotifier;
        }

        public void Initialize(string environment, string clientType, string rootFolder, string deviceId)
        {
            DeviceSdk.Configure(environment, clientType, rootFolder);
            _progressNotifier.RaiseNotifyLogOnly("DeviceConnect", $"Device Connect initialized: environment {environment}, client {clientType}, device {deviceId ?? "(none)"}");
            // With a null or empty device id the SDK is configured but no command client is
            // started. The log shows "(none)" only for null.
            if (!string.IsNullOrEmpty(deviceId))
            {
                _remoteCommandEventListener.RenewClientAndControlRemoteCommands(deviceId);
            }
        }
    }
}
