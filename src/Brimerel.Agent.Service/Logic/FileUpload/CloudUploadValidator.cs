/*
 * Decides whether a queued upload request can go ahead, returning an error message for the first
 * failed check or null when all pass. The checks run in a fixed order: the source file exists, it
 * can be opened for reading, and, for cloud-storage targets only, a base folder name, a base
 * folder id and a subfolder are all set.
 */
using System;
using System.IO;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Logic.FileUpload
{
    internal class CloudUploadValidator : ICloudUploadValidator
    {
        public string ValidateCanUploadFile(FileInfo fileInfoSource, LocalUploadRequest currentUploadRequest)
        {
            // Check source file exists
            if (!fileInfoSource.Exists)
            {
                return "Source file not found '" + currentUploadRequest.SourceFullFilePath + "'";
            }

            // Check if source file is locked
            try
            {
                // The stream is opened and disposed at once, only as a probe; FileShare.Read makes
                // the open fail while another process holds the file open for writing, and any
                // exception is reported as a lock.
                using (var stream = new FileStream(fileInfoSource.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                }
            }
            catch (Exception)
            {
                return "Source file '" + currentUploadRequest.SourceFullFilePath + "' is locked, unable to upload";
            }

            if (currentUploadRequest.UploadTarget == UploadTarget.CloudStorage)
            {
                if (string.IsNullOrEmpty(currentUploadRequest.CloudBaseFolderName) || string.IsNullOrEmpty(currentUploadRequest.CloudBaseFolderAssetId))
                {
                    return "Cloud base folder cannot be blank. Please select a cloud folder in Settings.";
                }
            }

            if (currentUploadRequest.UploadTarget == UploadTarget.CloudStorage && string.IsNullOrEmpty(currentUploadRequest.CloudSubFolder))
            {
                return "uploadRequest.CloudFolder cannot be blank";
            }

            // Null means that no check failed.
            return null;
        }
    }
}
