/*
 * Holds the messages the agent exchanges with the cloud about an instrument: registration and
 * token requests, configured-instrument and state reports, role changes, service bundle progress,
 * version and health replies, and logbook events. Nearly every type is a plain property bag. The
 * only logic is in UnixTimeUtil, which turns DateTime values into whole Unix seconds and back, the
 * AddInstrumentEvent constructor, which stamps an event with the current Unix time and its
 * category name, and AppVersionInfo.ToString. An event has one category plus four optional detail
 * objects, and nothing here ties a detail object to its category.
 */
using System;
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.AgentApiClient.Model;
using Brimerel.ICSCommon.Model.Basic;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>Whether Almanac (data sharing with the cloud) is enabled on the instrument.</summary>
    public class AlmanacState
    {
        public bool IsAlmanacEnabled { get; set; }
    }

    /// <summary>Unix time stamps (seconds since 1970-01-01 UTC) as the cloud logbook stores them.</summary>
    public static class UnixTimeUtil
    {
        /// <summary>
        /// The epoch is marked as UTC, so subtracting it from a UTC value gives the exact elapsed
        /// time. AddSeconds on it also returns UTC values.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long DateTimeToUnixTimeStamp(DateTime dateTime)
        {
            // Local values are converted to UTC. Utc and Unspecified values are only relabelled as
            // UTC, without any shift. So an Unspecified 01:00 on the epoch day gives 3600 whatever
            // the machine's time zone is.
            var utc = dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            // Floor, unlike a cast, rounds down before 1970 too: 1.5 seconds before the epoch
            // gives -2, where a cast would give -1. Fractions are dropped, so 00:00:01.9 gives 1.
            return (long)Math.Floor((utc - Epoch).TotalSeconds);
        }

        public static long UnixTimeNow()
        {
            // UtcNow already has Kind Utc, so it passes through SpecifyKind unchanged.
            return DateTimeToUnixTimeStamp(DateTime.UtcNow);
        }

        public static DateTime UnixTimeStampToDateTime(long unixTimeStamp)
        {
            // The result has Kind Utc. A round trip through DateTimeToUnixTimeStamp loses only the
            // sub-second part. AddSeconds throws ArgumentOutOfRangeException when the result falls
            // outside the range of DateTime.
            return Epoch.AddSeconds(unixTimeStamp);
        }
    }

    /// <summary>
    /// The member names are sent as text, because the constructor below copies ToString into
    /// EventValue. Renaming a member therefore changes the value the cloud receives.
    /// </summary>
    public enum EventCategory
    {
        System,
        Calibration,
        SoftwareAndMetadata,
        Agent
    }

    /// <summary>An instrument logbook event sent to the cloud.</summary>
    public class AddInstrumentEvent
    {
        /// <summary>
        /// An event built this way has EventTimestamp 0, EventCategory System (the first member)
        /// and null strings until they are set.
        /// </summary>
        public AddInstrumentEvent()
        {
        }

        public AddInstrumentEvent(EventCategory category, string operatorName, string operatorPrincipalId)
        {
            EventCategory = category;
            Operator = operatorName;
            OperatorPrincipalId = operatorPrincipalId;
            // The time is taken when the object is built, not when it is sent, and it is in whole
            // Unix seconds.
            EventTimestamp = UnixTimeUtil.UnixTimeNow();
            // EventValue starts as the category name, for example "Calibration". A caller may
            // overwrite it afterwards.
            EventValue = category.ToString();
        }

        public long EventTimestamp { get; set; }

        public string Operator { get; set; }

        public string OperatorPrincipalId { get; set; }

        public EventCategory EventCategory { get; set; }

        public string EventValue { get; set; }

        /// <summary>
        /// The constructor sets none of the four detail objects, so each stays null unless a caller
        /// assigns it.
        /// </summary>
        public DetailPowerCycleEvent DetailPowerCycleEvent { get; set; }

        public DetailCalibrationEvent DetailCalibration { get; set; }

        public DetailSoftwareChangeEvent DetailSoftwareChangeEvent { get; set; }

        public DetailAgentActivity DetailAgentActivity { get; set; }
    }

    public class DetailPowerCycleEvent
    {
        public string Id { get; set; }

        public string SoftwareVersion { get; set; }

        public long TimeStart { get; set; }

        public long TimeEnd { get; set; }

        public List<CalibrationResult> Results { get; set; }
    }

    public class DetailCalibrationEvent
    {
        public string Id { get; set; }

        public CalibrationCategory Category { get; set; }

        public string InstModule { get; set; }

        public long TimeStart { get; set; }

        public long TimeEnd { get; set; }

        public List<CalibrationResult> Results { get; set; }
    }

    public class DetailSoftwareChangeEvent
    {
        /// <summary>
        /// The list starts empty, so details can be added without a null check. The public setter
        /// can still replace it, including with null.
        /// </summary>
        public List<SoftwareChangeDetail> SoftwareChangeDetails { get; set; } = new List<SoftwareChangeDetail>();

        public bool FirstTimeDetectingSoftware { get; set; }
    }

    public enum SoftwareChangeType
    {
        NewSoftware,
        Change,
        Removed
    }

    public class SoftwareChangeDetail
    {
        public SoftwareChangeDetail()
        {
        }

        public SoftwareChangeDetail(SoftwareChangeType type, string softwareDisplay)
        {
            Type = type;
            SoftwareDisplay = softwareDisplay;
        }

        public SoftwareChangeType Type { get; set; }

        public string SoftwareDisplay { get; set; }
    }

    public class DetailAgentActivity
    {
        public string SessionId { get; set; }

        public AgentActivityType ActivityType { get; set; }

        public string AgentVersion { get; set; }
    }

    /// <summary>Rename request: the new name and the instrument credentials.</summary>
    public class UpdateInstNameWithDeviceIdSM
    {
        public UpdateInstrumentNameSM UpdateName { get; set; }
    }

    public class UnregisterInstrumentRequestSM
    {
        public string deviceId { get; set; }

        public string instrumentToken { get; set; }

        public string username { get; set; }

        public string UserPrincipalId { get; set; }
    }

    /// <summary>Device Connect registration: asks the gateway for the instrument's master token.</summary>
    public class NewInstrumentAdaptTokenRequest
    {
        /// <summary>Bearer token of the signed-in user (set by the native-app sign-in).</summary>
        public static string AuthorizedBearerToken { get; set; }

        /// <summary>
        /// This per-request token is separate from the static AuthorizedBearerToken, which every
        /// instance and thread shares. Nothing here copies one into the other.
        /// </summary>
        public string BearerToken { get; set; }

        public string DeviceId { get; set; }

        public string DeviceName { get; set; }

        public string InstrumentTimeZoneId { get; set; }

        public string MachineName { get; set; }

        public string SerialNumber { get; set; }

        public string InstrumentModel { get; set; }

        public string RegisteringUsername { get; set; }

        public string RegisteringUserPrincipalId { get; set; }

        public bool RemoteAcquistionEnabled { get; set; }

        public long TimeStamp { get; set; }
    }

    public class NewInstrumentAdaptTokenResult
    {
        public string DeviceId { get; set; }

        public string MasterToken { get; set; }
    }

    /// <summary>Legacy (non Device Connect) registration with user name and password.</summary>
    public class RegisterInstrumentInfoRequestSM
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public string InstrumentName { get; set; }

        public string SerialNumber { get; set; }

        public string InstrumentModel { get; set; }

        public string MachineName { get; set; }

        public string InstrumentTimeZoneId { get; set; }
    }

    public class RegisterInstrumentInfoResultSM
    {
        public string DeviceId { get; set; }

        public string MasterToken { get; set; }

        public string UserName { get; set; }

        public string InstrumentName { get; set; }

        public string UserPrincipalId { get; set; }
    }

    /// <summary>The instruments configured on this PC, as reported to the cloud.</summary>
    public class UpdateInstConfiguredRequest
    {
        public string DeviceId { get; set; }

        /// <summary>
        /// The list starts empty, so a request with no instruments carries an empty list rather
        /// than null, unless a caller sets it to null.
        /// </summary>
        public List<ConfiguredInstrumentSM> ConfiguredInstruments { get; set; } = new List<ConfiguredInstrumentSM>();
    }

    public class ConfiguredInstrumentSM
    {
        public string InstrumentName { get; set; }

        public string InstrumentModel { get; set; }

        public string SerialNumber { get; set; }

        public string MaterialId { get; set; }

        public string ServiceProvider { get; set; }

        public string FirmwareVersion { get; set; }

        public string InstrumentType { get; set; }
    }

    public class UpdateInstConfiguredResult
    {
        public int InstrumentCount { get; set; }

        public DateTime ReceivedUtc { get; set; }
    }

    /// <summary>Instrument state shown on the cloud dashboard.</summary>
    public class UpdateInstrumentState
    {
        public string DeviceId { get; set; }

        public string InstrumentStatus { get; set; }

        public string AcquisitionStatus { get; set; }

        public string CurrentSample { get; set; }

        public string CurrentMethod { get; set; }

        public bool IsAcquisitionServiceConnected { get; set; }

        public long TimeStamp { get; set; }
    }

    public class UpdateInstrumentStateResponse
    {
        public string DeviceId { get; set; }

        public DateTime ReceivedUtc { get; set; }
    }

    public class MigrateInstrumentToken
    {
        public string DeviceId { get; set; }

        public string IconToken { get; set; }
    }

    public class MigrateTokenResult
    {
        public string DeviceId { get; set; }

        public string MasterToken { get; set; }
    }

    /// <summary>Progress of a service bundle requested from the cloud.</summary>
    public class UpdateServiceBundleExecutionStatus
    {
        public string RequestId { get; set; }

        public string Status { get; set; }

        public string FileName { get; set; }

        public string ErrorMessage { get; set; }

        public string RequestedBy { get; set; }
    }

    public class AgentModifyUserRoleRequest
    {
        public string RequestId { get; set; }

        public string RequestedPrincipalId { get; set; }

        public string UserPrincipalId { get; set; }

        public string UserName { get; set; }

        public string NewRole { get; set; }
    }

    public class AgentModifyUserRoleResponse
    {
        public string RequestId { get; set; }

        public string UserPrincipalId { get; set; }

        public string UserName { get; set; }

        public string OldRole { get; set; }

        public string NewRole { get; set; }
    }

    public class ModifyUserRoleSM
    {
        public string UserPrincipalId { get; set; }

        public string UserName { get; set; }

        public string NewRole { get; set; }
    }

    public class ModifyUserRoleResult
    {
        public string UserPrincipalId { get; set; }

        public string UserName { get; set; }

        public string OldRole { get; set; }

        public string NewRole { get; set; }
    }

    /// <summary>Released agent version as published by the cloud.</summary>
    public class AppVersionInfo
    {
        public string CurrentVersion { get; set; }

        public DateTime ReleaseDate { get; set; }

        public string MinimumAgentSupported { get; set; }

        public override string ToString()
        {
            // Gives the version, then the release date as yyyy-MM-dd, then the minimum supported
            // agent. A null CurrentVersion or MinimumAgentSupported prints as empty text, not as
            // "null".
            return $"{CurrentVersion} ({ReleaseDate:yyyy-MM-dd}, minimum {MinimumAgentSupported})";
        }
    }

    public class HealthCheckResultv2
    {
        public string Status { get; set; }

        public DateTime ServerTimeUtc { get; set; }

        public bool DeviceRegistered { get; set; }

        public string Detail { get; set; }
    }
}
