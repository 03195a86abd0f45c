using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceConnect;
using Brimerel.Agent.Service.Contracts.Models;
using Brimerel.Tfc.Device.Sdk.Initialize;

namespace Brimerel.Agent.DeviceConnect
{
    /// <summary>Initialises the instrument as a new Device Connect device and subscribes to its remote commands.</summary>
    public class RegisterInstrumentManagerInternal : IRegisterInstrumentManagerInternal
    {
        private readonly IRemoteCommandEventListener _remoteCommandEventListener;
        private readonly IProgressNotifier _progressNotifier;

        public RegisterInstrumentManagerInternal(IRemoteCommandEventListener remoteCommandEventListener, IProgressNotifier progressNotifier)
        {
            _remoteCommandEventListener = remoteCommandEventListener;
            _progressNotifier = progressNotifier;
        }

        /// <summary>Throws SdkException (Source "Brimerel.Tfc.Device.Sdk") when the SDK refuses.</summary>
        public InitializeInstrumentData InitializeInstrument(string msSerialNumber)
        {
            var (device, privateKey) = DeviceSdk.InitializeDevice(msSerialNumber);
            _progressNotifier.RaiseNotifyLogOnly("DeviceConnect", $"Device {device.DeviceId} initialized for serial number {device.SerialNumber}, waiting for the admin user");

            // the registration completes when the cloud links the admin user (remote command on this device)
            _remoteCommandEventListener.RenewClientAndControlRemoteCommands(device.DeviceId);
            return new InitializeInstrumentData
            {
                DeviceId = device.DeviceId,
                Certificate = device.Certificate,
                PrivateKey = privateKey,
                PublicKey = device.PublicKey,
                EndpointAddress = device.EndpointAddress
            };
        }
    }
}
