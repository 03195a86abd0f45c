// Stand-in for the Brimerel Device Connect device SDK (Brimerel.Tfc.Device.Sdk): it initialises (provisions) a
// device in the Device Connect cloud and returns its id, certificate, keys and MQTT endpoint. The real SDK talks to
// the Device Connect cloud; this one provisions in the stand-in cloud (StandInCloud, file deviceconnect.json) and
// makes the cloud link the registering account as the device's admin (remote command "LinkAdminUser").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Brimerel.AgentApiClient;

namespace Brimerel.Tfc.Device.Sdk.Initialize
{
    public class SdkResponse
    {
        public int Status { get; set; }

        public string ReasonPhrase { get; set; }
    }

    /// <summary>Error of the device SDK; its Source is always "Brimerel.Tfc.Device.Sdk".</summary>
    public class SdkException : Exception
    {
        public const string SdkSource = "Brimerel.Tfc.Device.Sdk";

        public SdkException(int status, string reasonPhrase)
            : base($"Device SDK error {status}: {reasonPhrase}")
        {
            SdkResponse = new SdkResponse { Status = status, ReasonPhrase = reasonPhrase };
            Source = SdkSource;
        }

        public SdkResponse SdkResponse { get; }
    }

    /// <summary>A device provisioned by Device Connect (what the cloud keeps; the private key stays with the device).</summary>
    public class ProvisionedDevice
    {
        public string DeviceId { get; set; }
        public string SerialNumber { get; set; }
        public string Environment { get; set; }
        public string ClientType { get; set; }
        public string Certificate { get; set; }
        public string PublicKey { get; set; }
        public string EndpointAddress { get; set; }
        public DateTime ProvisionedUtc { get; set; }
        /// <summary>Account the cloud linked as admin (null while nobody claimed the device).</summary>
        public string AdminUserName { get; set; }
    }

    public static class DeviceSdk
    {
        public const string ProvisionedDevicesFile = "deviceconnect.json";
        private static readonly object Sync = new object();
        private static string _environment;
        private static string _clientType;

        public static string RootFolder { get; private set; }

        public static bool IsInitialized => _environment != null;

        /// <summary>Configures the SDK for a cloud environment; the device keeps its files under rootFolder.</summary>
        public static void Configure(string environment, string clientType, string rootFolder)
        {
            lock (Sync)
            {
                _environment = string.IsNullOrWhiteSpace(environment) ? null : environment;
                _clientType = clientType;
                RootFolder = rootFolder;
            }
        }

        /// <summary>MQTT endpoint of the environment: here the stand-in cloud's folder.</summary>
        public static string EndpointAddress => new Uri(StandInCloud.Folder).AbsoluteUri;

        /// <summary>
        /// Initialises a new device for the instrument with this serial number. The cloud then links the account that
        /// signed in last (or the only account) as admin, through the remote command "LinkAdminUser".
        /// </summary>
        public static (ProvisionedDevice device, string privateKey) InitializeDevice(string serialNumber)
        {
            string environment, clientType;
            lock (Sync)
            {
                environment = _environment;
                clientType = _clientType;
            }

            if (environment == null)
            {
                throw new SdkException(412, "Device SDK is not initialized for an environment");
            }

            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                throw new SdkException(400, "Serial number is required");
            }

            string publicKey, privateKey;
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                publicKey = Convert.ToBase64String(rsa.ExportCspBlob(false));
                privateKey = Convert.ToBase64String(rsa.ExportCspBlob(true));
            }

            var device = new ProvisionedDevice
            {
                DeviceId = Guid.NewGuid().ToString(),
                SerialNumber = serialNumber.Trim(),
                Environment = environment,
                ClientType = clientType,
                PublicKey = publicKey,
                EndpointAddress = EndpointAddress,
                ProvisionedUtc = DateTime.UtcNow
            };
            device.Certificate = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
                Subject = "CN=" + device.DeviceId,
                Issuer = "CN=Stand-in Device Connect CA",
                device.SerialNumber,
                NotBefore = device.ProvisionedUtc,
                NotAfter = device.ProvisionedUtc.AddYears(2),
                PublicKey = publicKey
            })));

            var admin = ClaimingAccount();
            device.AdminUserName = admin?.UserName;
            lock (StandInCloud.Sync)
            {
                var devices = StandInCloud.Load<List<ProvisionedDevice>>(ProvisionedDevicesFile);
                devices.Add(device);
                StandInCloud.Save(ProvisionedDevicesFile, devices);
            }

            if (admin != null)
            {
                StandInCloud.QueueRemoteCommand(device.DeviceId, "LinkAdminUser",
                    new Dictionary<string, string> { { "UserName", admin.UserName }, { "PrincipalId", admin.PrincipalId } });
            }

            return (device, privateKey);
        }

        /// <summary>
        /// Called by the stand-in cloud when an account signs in (its credentials are validated): that account
        /// claims the next device initialised, as the cloud's device-claim page would.
        /// </summary>
        public static void NoteSignIn(string userName)
        {
            lock (Sync)
            {
                _lastSignIn = userName;
            }
        }

        private static string _lastSignIn;

        /// <summary>The account that claims a new device: the one signed in last on the cloud, else the only account.</summary>
        private static StandInAccount ClaimingAccount()
        {
            string last;
            lock (Sync)
            {
                last = _lastSignIn;
            }

            var accounts = StandInCloud.GetAccounts();
            return (last == null ? null : StandInCloud.FindAccount(last)) ?? (accounts.Count == 1 ? accounts[0] : null);
        }
    }
}
