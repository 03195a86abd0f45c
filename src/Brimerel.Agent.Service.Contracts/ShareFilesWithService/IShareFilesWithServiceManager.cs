namespace Brimerel.Agent.Service.Contracts.ShareFilesWithService
{
    public interface IShareFilesWithServiceManager
    {
        // Queues a file or folder for upload to the service folder; ticketId may be null.
        void QueueShareFilesForUpload(string shareFilePath, string ticketId);
    }
}
