/*
 * Implements IFileSystemWorker as a class that receives an instrument configuration reporter, a
 * directory manager and a progress notifier through its constructor and keeps them in read-only
 * fields.
 */
using System.IO;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Util;

namespace Brimerel.Agent.Service.Startup
{
    public class FileSystemWorker : IFileSystemWorker
    {
        private bool _isWatcherInitialized;
        private readonly IDirectoryManager _directoryManager;
        private readonly IInstrumentConfigurationReporter _instrumentConfigurationReporter;
        private readonly IProgressNotifier _progressNotifier;
        public const string FileSystemWatcher = "FileSystemWatcher";
        /// <summary>
        /// Stores the three injected services as given.
        /// </summary>
        public FileSystemWorker(IInstrumentConfigurationReporter instrumentConfigurationReporter,
            IDirectoryManager directoryManager,
            IProgressNotifier progressNotifier)
        {
            _instrumentConfigurationReporter = instrumentConfigurationReporter;
            _directoryManager = directoryManager;
            _progressNotifier = progressNotifier;
        }

        public void InitializeFileSystemWatcher()
        {
          
        }

        private void OnChanged(object source, FileSystemEventArgs e)
        {
            
        }
    }
}
