namespace Brimerel.Agent.Service.Contracts.Models
{
    // Result of initialising a device with the device SDK: its id, credentials and endpoint.
    public class InitializeInstrumentData
    {
        public string DeviceId { get; set; }
        public string Certificate { get; set; }
        public string PrivateKey { get; set; }
        public string PublicKey { get; set; }
        public string EndpointAddress { get; set; }
    }
}
