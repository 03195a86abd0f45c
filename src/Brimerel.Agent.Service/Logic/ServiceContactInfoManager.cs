/*
 * Gathers the instrument's service-contact data from the local database and the current token and
 * writes it to the signature database. Send reads the service-contact user, their contact number
 * and the distinct trimmed serial numbers of the stored configurations. It joins the serial
 * numbers with commas, saves the record and returns it, letting exceptions pass to the caller.
 * SendServiceContactInfoToSignatureDB wraps Send, logs any failure and returns false instead.
 */
using System;
using System.Linq;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Logic
{
    /// <summary>Who to call about this instrument, as written to the signature database.</summary>
    public class ServiceContactInfo
    {
        public string DeviceId { get; set; }
        public string InstrumentName { get; set; }
        public string SerialNumbers { get; set; }
        public string ServiceContactUserName { get; set; }
        public string ServiceContactNumber { get; set; }
        /// <summary>
        /// Set when the record is built and returned to the caller, but not passed to
        /// SaveServiceContactInfo.
        /// </summary>
        public DateTime UpdatedUtc { get; set; }
    }

    /// <summary>
    /// Writes the instrument's service-contact information (instrument name, serial numbers, the linked user who is
    /// the service contact and their phone number) into the signature database, whose signed records carry it.
    /// </summary>
    public class ServiceContactInfoManager : IServiceContactInfoManager
    {
        private const string EventSource = "ServiceContact";
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IProgressNotifier _progressNotifier;
        private readonly ISignatureDb _signatureDb;

        public ServiceContactInfoManager(ILocalAgentDb localAgentDb, IProgressNotifier progressNotifier, ISignatureDb signatureDb)
        {
            _signatureDb = signatureDb;
            _localAgentDb = localAgentDb;
            _progressNotifier = progressNotifier;
        }

        /// <summary>False when it could not be written.</summary>
        public bool SendServiceContactInfoToSignatureDB()
        {
            try
            {
                Send();
                return true;
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError(EventSource, ex, "Unable to write the service contact info to the signature database", nameof(SendServiceContactInfoToSignatureDB));
                return false;
            }
        }

        public ServiceContactInfo Send()
        {
            // Without a service-contact user, both the name and the number are null; the record is
            // still written.
            var contactUser = _localAgentDb.LinkedUserDal.GetServiceContactUser();
            // Null configurations give null serial numbers. Otherwise each trimmed value appears
            // once, in order of first appearance: " A1", "A1" and "B2" give "A1,B2". An empty list
            // gives an empty string.
            var serials = _localAgentDb.LocalInstrumentConfigurationDal.Get()?
                .Where(c => !string.IsNullOrWhiteSpace(c.SerialNumber)).Select(c => c.SerialNumber.Trim()).Distinct();
            var info = new ServiceContactInfo
            {
                DeviceId = ICAgentSettingsInstance.Token?.DeviceId,
                InstrumentName = ICAgentSettingsInstance.Token?.InstrumentName,
                SerialNumbers = serials == null ? null : string.Join(",", serials),
                ServiceContactUserName = contactUser?.UserName,
                ServiceContactNumber = contactUser == null ? null : _localAgentDb.LinkedUserDal.GetUserServiceContactNumber(contactUser.UserName)?.ContactNumber,
                UpdatedUtc = DateTime.UtcNow
            };

            _signatureDb.SaveServiceContactInfo(info.DeviceId, info.InstrumentName,
                info.SerialNumbers, info.ServiceContactUserName, info.ServiceContactNumber);
            _progressNotifier.RaiseNotifyLogOnly(EventSource,
                $"Service contact info written to the signature database: {info.ServiceContactUserName} {info.ServiceContactNumber}, serial numbers {info.SerialNumbers}");
            return info;
        }
    }
}
