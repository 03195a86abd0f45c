namespace Brimerel.Agent.Service.Startup
{
    /// <summary>
    /// Interface for Registry watcher
    /// To initialize and close the watcher on startup and stop
    /// </summary>
    public interface IRegistryWatcher
    {
        /// <summary>
        /// Initialize Software watcher
        /// </summary>
        void InitializeInstalledSoftwareWatcher();

        /// <summary>
        /// Close Reg Watcher
        /// </summary>
        void CloseRegWatcher();
    }
}
