/*
 * Plain data shapes for the agent's local SQLite rows and the objects built from them, with a few
 * display helpers. LocalInstrumentRegistration holds the registration, including its secrets, in
 * memory, and ToSummary gives callers a copy without those secrets. LocalInstalledSoftware formats
 * a program's name with its full or shortened version, and InstalledPrograms joins those texts or
 * returns the error text. AddLocalUploadRequest holds Metadata and UploadData as objects, while
 * LocalUploadRequest keeps them as JSON text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Model.SqliteModel
{
    /// <summary>A row of the key/value table AppState.</summary>
    public class AppStateItem
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The numbers are set explicitly, so reordering the members does not change the value each one
    /// stands for.
    /// </summary>
    public enum LocalInstUserRole
    {
        User = 0,
        Admin = 1
    }

    /// <summary>A cloud user linked to this instrument.</summary>
    public class LocalLinkedUser
    {
        public string UserName { get; set; }
        public string PrincipalId { get; set; }
        public string ContactNumber { get; set; }
        public LocalInstUserRole Role { get; set; }
        public bool IsServiceContactNumber { get; set; }
        public bool IsActive { get; set; }
    }

    public class UpdateLocalUserContactNumber
    {
        public string UserName { get; set; }
        public string ContactNumber { get; set; }
    }

    /// <summary>The instrument's registration with the cloud (the "token"); secrets are held decrypted in memory.</summary>
    public class LocalInstrumentRegistration : ILocalInstrumentRegistrationGetter
    {
        public string DeviceId { get; set; }
        public string MasterTokenUnencrypted { get; set; }
        public string RegisteredByUserName { get; set; }
        public string RegisteredByPrincipalId { get; set; }
        public string InstrumentName { get; set; }
        public string Cert { get; set; }
        public string PrivKeyUnencrypted { get; set; }
        public string PubKey { get; set; }

        /// <summary>
        /// Only the non-secret fields are copied: the master token, private key, public key and
        /// certificate never reach the summary. hasToken comes from the caller.
        /// IsConnectedToInstrument and AgentUpgradeEnabled stay false here.
        /// </summary>
        public LocalRegistrationSummary ToSummary(bool hasToken)
        {
            return new LocalRegistrationSummary
            {
                HasToken = hasToken,
                DeviceId = DeviceId,
                InstrumentName = InstrumentName,
                RegisteredByUserName = RegisteredByUserName,
                RegisteredByPrincipalId = RegisteredByPrincipalId
            };
        }
    }

    /// <summary>Registration facts without secrets, for GET agent/register/registrationsummary.</summary>
    public class LocalRegistrationSummary
    {
        public bool HasToken { get; set; }
        public string DeviceId { get; set; }
        public string InstrumentName { get; set; }
        public string RegisteredByUserName { get; set; }
        public string RegisteredByPrincipalId { get; set; }
        public bool IsConnectedToInstrument { get; set; }
        public bool AgentUpgradeEnabled { get; set; }
    }

    public class LocalSerialNumberManual
    {
        public string SerialNumber { get; set; }
    }

    /// <summary>A buffered instrument event (AddInstrumentEvent as JSON) waiting to be sent to the cloud.</summary>
    public class LocalBufferedMessage
    {
        public int Id { get; set; }
        public string Message { get; set; }
        public DateTime CreatedUtc { get; set; }
    }

    public class LocalInstalledSoftware
    {
        public string Company { get; set; }
        public string SoftwareName { get; set; }
        public string Version { get; set; }
        public string InstalledDate { get; set; }

        /// <summary>
        /// With no usable Version the bare name is returned; otherwise the two are joined by a
        /// space, e.g. "Tool" and "1.2" give "Tool 1.2".
        /// </summary>
        public string Display()
        {
            return string.IsNullOrWhiteSpace(Version) ? SoftwareName : $"{SoftwareName} {Version}";
        }

        /// <summary>Compound Discoverer: the version without its build part (e.g. 3.3.0.305 -> 3.3.0).</summary>
        public string CDDisplay()
        {
            return ShortDisplay(3);
        }

        /// <summary>Proteome Discoverer: major.minor only (e.g. 2.5.0.400 -> 2.5).</summary>
        public string PDDisplay()
        {
            return ShortDisplay(2);
        }

        private string ShortDisplay(int parts)
        {
            if (string.IsNullOrWhiteSpace(Version))
            {
                return SoftwareName;
            }

            var shortVersion = string.Join(".", Version.Split('.').Take(parts));
            return SoftwareName.Contains(shortVersion) ? SoftwareName : $"{SoftwareName} {shortVersion}";
        }
    }

    public class InstalledPrograms
    {
        /// <summary>
        /// Starts as an empty list, but the setter can assign null, which is why Display still
        /// guards against it.
        /// </summary>
        public List<LocalInstalledSoftware> InstalledBrimerelPrograms { get; set; } = new List<LocalInstalledSoftware>();
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Only a null or empty ErrorMessage counts as success; a whitespace-only message counts as
        /// failure.
        /// </summary>
        public bool IsSuccess => string.IsNullOrEmpty(ErrorMessage);

        /// <summary>
        /// On failure the error text replaces the list. On success an empty list gives an empty
        /// string, and two programs give e.g. "A 1.0, B".
        /// </summary>
        public string Display()
        {
            if (!IsSuccess)
            {
                return ErrorMessage;
            }

            return string.Join(", ", (InstalledBrimerelPrograms ?? new List<LocalInstalledSoftware>()).Select(p => p.Display()));
        }
    }

    /// <summary>A queued upload (row of UploadRequest). Metadata and UploadData are JSON.</summary>
    public class LocalUploadRequest
    {
        public int Id { get; set; }
        public string SourceFullFilePath { get; set; }
        public string CloudSubFolder { get; set; }
        public string Metadata { get; set; }
        public string UploadData { get; set; }
        public string RequestedByUsername { get; set; }
        public string RequestedByPrincipalId { get; set; }
        public string CloudBaseFolderName { get; set; }
        public string CloudBaseFolderAssetId { get; set; }
        public UploadTarget UploadTarget { get; set; }
        public bool IsServiceUpload { get; set; }
        public bool IsCompleted { get; set; }
        public bool IsUploadSuccess { get; set; }
        public string UploadError { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime? CompletedUtc { get; set; }
    }

    /// <summary>An upload request as the callers build it, before it is queued.</summary>
    public class AddLocalUploadRequest
    {
        public string SourceFullFilePath { get; set; }
        public string CloudSubFolder { get; set; }
        public object Metadata { get; set; }
        public UploadTarget UploadTarget { get; set; }
        public UploadData UploadData { get; set; }
    }

    /// <summary>A signature packet kept in the signature database until the cloud has it.</summary>
    public class LocalSignatureRecord
    {
        public int Id { get; set; }
        public string DeviceId { get; set; }
        public string Packet { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime? SentUtc { get; set; }
        public int Attempts { get; set; }
        public string LastError { get; set; }
    }
}
