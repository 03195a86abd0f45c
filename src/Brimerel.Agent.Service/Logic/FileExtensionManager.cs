namespace Brimerel.Agent.Service.Logic
{
    using Brimerel.Agent.Service.Contracts;
    using Brimerel.Agent.Service.Contracts.Logic;
    using Brimerel.Agent.Service.Contracts.SqLite;

    /// <summary>
    /// Checks file names against the risky-extension list held in the local database and refreshes
    /// that list from the gateway.
    /// </summary>
    public class FileExtensionManager : IFileExtensionManager
    {
        private readonly ILocalAgentDb _localAgentDb;
        private const string eventSource = "FileExtensionManager";

        /// <summary>
        /// Adapt Gateway Client instance.
        /// </summary>
        private readonly IAdaptGwClient _adaptGwClient;

        /// <summary>
        ///     progress Notifier.
        /// </summary>
        private readonly IProgressNotifier _progressNotifier;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileExtensionManager" /> class.
        /// </summary>
        /// <param name="localAgentDb">The local Agent Database instance.</param>
        /// <param name="adaptGwClient">The adaptGwClient client instance that provides connection to the gateway.</param>
        /// <param name="progressNotifier">The logging instance.</param>
        public FileExtensionManager(ILocalAgentDb localAgentDb, IAdaptGwClient adaptGwClient, IProgressNotifier progressNotifier)
        {
            this._localAgentDb = localAgentDb;
            this._progressNotifier = progressNotifier;
            this._adaptGwClient = adaptGwClient;
        }

        /// <summary>
        /// Both checks go to the same DAL method; how a single extension or a list of names is
        /// parsed is decided there.
        /// </summary>
        public bool IsFileExtensionDangerous(string extension)
        {
            return this._localAgentDb.LocalFileExtensionsDal.CheckForRiskyFileExtensions(extension);
        }

        /// <summary>
        /// Checks for risky file names.
        /// </summary>
        /// <param name="fileNamesString">A string containing a list of file names to be checked.</param>
        /// <returns>True if there are any risky file extensions.</returns>
        public bool CheckForRiskyFileExtensions(string fileNamesString)
        {
            return this._localAgentDb.LocalFileExtensionsDal.CheckForRiskyFileExtensions(fileNamesString);
        }

        public void RefreshFileExtensions()
        {
            try
            {
                var response = this._adaptGwClient.AnonymousGwClient.GetFileExtensions();
                if (!response.IsSuccess)
                {
                    this._progressNotifier.RaiseNotifyLogOnly(eventSource, "Failed to retrieve file extensions from inventory: " + response.Error);
                    return;
                }

                // An empty list from the gateway leaves the stored list untouched rather than
                // clearing it.
                if (response.Result.Count > 0)
                {
                    this._localAgentDb.LocalFileExtensionsDal.InsertFileExtensions(response.Result);
                }
            }
            catch (System.Exception e)
            {
                // Failures are only logged; checks keep using whatever list is stored.
                this._progressNotifier.RaiseNotifyLogOnly(eventSource, "Exception while retrieving file extensions from inventory: " + e.Message);
            }
        }
    }
}
