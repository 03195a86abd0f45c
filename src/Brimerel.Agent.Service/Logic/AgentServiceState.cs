namespace Brimerel.Agent.Service.Logic
{
    /// <summary>
    /// Busy state of the agent service
    /// </summary>
    public enum AgentServiceState
    {
        NotBusy = 0,
        IsUploading = 1,
        IsAcquiring = 2,
        /// <summary>
        /// The values are explicit, so member order does not change the stored numbers.
        /// </summary>
        IsUploadingSB = 8,
        IsGenerating = 4,
    }
}
