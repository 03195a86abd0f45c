using System;
using System.Globalization;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Model.General
{
    /// <summary>Outcome of a local operation: success unless <see cref="Error"/> is set.</summary>
    public class LocalSimpleResult
    {
        /// <summary>
        /// Any non-empty text marks the operation as failed. Null or empty means success.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Does not affect IsSuccess, so a successful result can still carry a warning.
        /// </summary>
        public string Warning { get; set; }

        /// <summary>
        /// Whitespace-only Error text counts as a failure, because only null and empty pass this
        /// test.
        /// </summary>
        public bool IsSuccess => string.IsNullOrEmpty(Error);
    }

    /// <summary>Boolean answer of the local REST API; operations that return it without setting it succeeded.</summary>
    public class BoolRestResponse
    {
        /// <summary>
        /// The name stays all lower case, and the camel-case resolver leaves it unchanged, so the
        /// JSON key is "boolvalue".
        /// </summary>
        public bool boolvalue { get; set; } = true;
    }

    /// <summary>Empty answer of the local REST API (e.g. no registration).</summary>
    public class NullRestResponse
    {
    }

    /// <summary>Thrown when a cloud call made for a local API request fails.</summary>
    public class AgentServiceException : Exception
    {
        public AgentServiceException(string message)
            : base(message)
        {
        }
    }

    /// <summary>Busy state of the agent: the flags of AgentServiceState, 0 when idle.</summary>
    public static class LocalAgentState
    {
        /// <summary>
        /// This is compared with the value from GetAgentServiceState. Any value above it means
        /// busy, and checkforupdates refuses to run then.
        /// </summary>
        public const int Ready = 0;
    }

    public class ActiveTfcUser
    {
        public string ActiveTfcUserName { get; set; }

        public string ActiveTfcPrincipalId { get; set; }
    }

    public class HostClientInfo
    {
        public bool IsTrayUI { get; set; }
    }

    public class AgentServiceStatus
    {
        public string AgentServiceVersion { get; set; }

        public bool IsInstrumentConnected { get; set; }

        public bool IsCloudConnectAllowed { get; set; }

        /// <summary>AgentServiceState flags (0 = not busy).</summary>
        public int IsBusy { get; set; }
    }

    public class LocalAlmanacStateModel
    {
        public bool isAlmanacEnabled { get; set; }

        public ICAgentInstSettings InstrumentSettings { get; set; }
    }

    public class UpdateUserSettingsLastSourceFolderSM
    {
        public string LastSourceFolder { get; set; }

        public bool FileUpload { get; set; }
    }

    public class QueueFilesForUploadRequest
    {
        /// <summary>A folder, or with <see cref="FileUpload"/> a '|'-separated list of files.</summary>
        public string SourceFolderOrFile { get; set; }

        /// <summary>
        /// Selects how SourceFolderOrFile is read: false for a single folder, true for a
        /// '|'-separated list of files.
        /// </summary>
        public bool FileUpload { get; set; }
    }

    public class RegisterInstrumentRequestParams
    {
        public string cloudUserName { get; set; }

        public string cloudInstName { get; set; }

        public string msSerialNumber { get; set; }

        /// <summary>A TfcEnvironmentType name.</summary>
        public string agentEnv { get; set; }

        public bool AutoUpgradeEnabled { get; set; }

        public string ContactNumber { get; set; }
    }

    public class InitializeInstrumentDetail
    {
        public string cloudUserName { get; set; }

        public string cloudInstName { get; set; }

        public string msSerialNumber { get; set; }

        public string ContactNumber { get; set; }

        public string DeviceId { get; set; }

        public string Certificate { get; set; }

        public string PrivateKey { get; set; }

        public string PublicKey { get; set; }

        public string EndpointAddress { get; set; }

        public bool AutoUpgradeEnabled { get; set; }

        public bool AnonymousSampleMode { get; set; }

        public bool isAlmanacEnabled { get; set; }
    }

    public class RequestSupportParams
    {
        public string InstrumentSerialNumber { get; set; }

        public string MaterialId { get; set; }

        public string ContactEmail { get; set; }

        public string ContactPhone { get; set; }

        /// <summary>
        /// This is a value type, so when it is missing from the JSON body it stays
        /// DateTime.MinValue rather than null.
        /// </summary>
        public DateTime IncidentDate { get; set; }

        public string SymptomCode { get; set; }

        public string Description { get; set; }
    }

    /// <summary>User name and password of a cloud user, both base64 encoded.</summary>
    public class LocalLinkUser
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }

    /// <summary>User name and password of a cloud user, both base64 encoded.</summary>
    public class LocalRegisterUser
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }

    public class UploadFileInfo
    {
        public string FullFilePath { get; set; }

        public string SecureUrl { get; set; }
    }

    public class DownloadFileInfo
    {
        public string PresignedUrl { get; set; }

        public string DownloadPath { get; set; }
    }

    /// <summary>The mass spectrometer the agent reports (agent/runmanager).</summary>
    public class ConfiguredInstruments
    {
        public string AutoReportedSerialNumber { get; set; }

        public string EffectiveSerialNumber { get; set; }

        public string FirstMassSpecDisplayName { get; set; }

        public TfcInstrumentPlatform TfcDevicePlatform { get; set; }
    }

    /// <summary>One instrument (module) configured in the instrument software.</summary>
    public class LocalInstrumentConfiguration
    {
        public string InstrumentName { get; set; }

        /// <summary>"MS" for a mass spectrometer.</summary>
        public string InstrumentType { get; set; }

        public string SerialNumber { get; set; }

        /// <summary>True when the user may edit the serial number (it was not reported by the instrument).</summary>
        public bool IsEditable { get; set; }
    }

    public class ServiceBundleArgs
    {
        /// <summary>"YYYY-MM-DD".</summary>
        public string RequestTargetDay { get; set; }
    }

    public class UploadServiceBundleArgs
    {
        public string ServiceBundleName { get; set; }

        public string ServiceBundleFullPath { get; set; }
    }

    public class UploadServiceBundleRequest
    {
        /// <summary>True when <paramref name="day"/> is a date written "YYYY-MM-DD".</summary>
        public static bool ValidateStartDay(string day)
        {
            // Null and blank input is rejected before Trim is called, so Trim never sees null.
            DateTime parsed;
            // The match is exact and uses the invariant culture. A month or day without its
            // leading zero fails, a trailing time part fails, and so does a day that does not
            // exist in its month. Surrounding spaces are trimmed first.
            return !string.IsNullOrWhiteSpace(day) &&
                   DateTime.TryParseExact(day.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed);
        }
    }
}
