// Stand-in for the Brimerel gateway client's model namespace (Brimerel.AgentApiClient.Model).
namespace Brimerel.AgentApiClient.Model
{
    /// <summary>New name of an instrument with the credentials of the renaming user.</summary>
    public class UpdateInstrumentNameSM
    {
        public string username { get; set; }

        public string instrumentName { get; set; }

        public string instrumentToken { get; set; }

        public string deviceId { get; set; }

        public string principalId { get; set; }
    }
}
