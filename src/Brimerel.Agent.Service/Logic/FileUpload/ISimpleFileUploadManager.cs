namespace Brimerel.Agent.Service.Logic.FileUpload
{
    /// <summary>
    /// Queues files or folders for upload
    /// </summary>
    public interface ISimpleFileUploadManager
    {
        /// <summary>
        /// The single string carries either a folder or files. isFileUpload stays false unless the
        /// caller passes true.
        /// </summary>
        void QueueFilesForUpload(string sourceFolderOrFiles, bool isFileUpload = false);
    }
}
