namespace Brimerel.Agent.Service.Startup
{
    /// <summary>
    /// Interface to get instrument file system from notification
    /// </summary>
    public interface IFileSystemWorker
    {
        /// <summary>
        /// Takes and returns nothing, so the watched location must come from the implementing
        /// instance.
        /// </summary>
        void InitializeFileSystemWatcher();
    }
}
