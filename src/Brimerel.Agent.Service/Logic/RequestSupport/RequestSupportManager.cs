/*
 * Opens support tickets in the cloud for an instrument serial number. GenerateRequestSupport
 * validates the input and, if the instrument setting asks for it, allows only admin users. It then
 * refuses when VerifyServiceRequestTicket finds an open ticket for the same serial number and
 * material. Otherwise it creates the ticket and requests a service bundle of the incident day.
 * Refusals and failed creation are shown to the user in red and return false. The ticket check
 * throws instead when the cloud connection is not allowed or the lookup fails. GetUserdetails
 * looks up a user by e-mail.
 */
using System;
using System.Globalization;
using System.Linq;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic.RequestSupport;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.ServiceRequest;
using Brimerel.ICSCommon.Model.UserDetails;

namespace Brimerel.Agent.Service.Logic.RequestSupport
{
    /// <summary>
    /// Support requests: one open ticket per instrument serial number and material, kept by the cloud;
    /// opening one also sends a service bundle of the incident day.
    /// </summary>
    public class RequestSupportManager : IRequestSupportManager
    {
        private const string EventSource = "RequestSupport";
        private readonly IGwClientFactory _gwClientFactory;
        private readonly ICloudConnectionManager _cloudConnectionManager;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IServiceBundleManager _serviceBundleManager;
        private readonly IProgressNotifier _progressNotifier;

        public RequestSupportManager(IGwClientFactory gwClientFactory, ICloudConnectionManager cloudConnectionManager,
            ILocalAgentDb localAgentDb, IServiceBundleManager serviceBundleManager, IProgressNotifier progressNotifier)
        {
            _gwClientFactory = gwClientFactory;
            _cloudConnectionManager = cloudConnectionManager;
            _localAgentDb = localAgentDb;
            _serviceBundleManager = serviceBundleManager;
            _progressNotifier = progressNotifier;
        }

        /// <summary>The open ticket of this serial number and material, or null when there is none.</summary>
        public ServiceRequest VerifyServiceRequestTicket(string instrumentSerialNumber, string materialId)
        {
            EnsureConnected();
            // The cloud is queried by serial number only; the open flag and the material are
            // matched here.
            var result = _gwClientFactory.Create().GetServiceRequests(instrumentSerialNumber);
            if (!result.IsSuccess)
            {
                throw new Exception("Unable to read the open tickets from the cloud: " + (result.ErrorDetail ?? result.Error));
            }

            // Serial numbers compare trimmed and ignoring case, and a null material equals an
            // empty one. Of several matches, the one with the earliest RequestTime is returned. A
            // null list from the cloud gives null.
            return result.Result?
                .Where(r => r.IsOpen
                            && string.Equals(r.InstrumentSerialNumber?.Trim(), instrumentSerialNumber?.Trim(), StringComparison.OrdinalIgnoreCase)
                            && string.Equals(r.MaterialId ?? "", materialId ?? "", StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.RequestTime)
                .FirstOrDefault();
        }

        public bool GenerateRequestSupport(RequestSupportParams args)
        {
            var error = Validate(args);
            // The admin check runs only on valid input when the setting is true; missing settings
            // count as no restriction.
            if (error == null && ICAgentSettingsInstance.InstSettings?.RestrictRequestSupportToAdmin == true)
            {
                var user = _localAgentDb.LinkedUserDal.GetActiveUser();
                if (user == null || user.Role != LocalInstUserRole.Admin)
                {
                    error = "Only admin users can request support on this instrument";
                }
            }
            // The cloud is only asked once no error has been found, so invalid input never reaches
            // it. Exceptions from the check leave this method.
            var open = error == null ? VerifyServiceRequestTicket(args.InstrumentSerialNumber, args.MaterialId) : null;
            if (open != null)
            {
                error = $"A ticket has already been opened for this instrument serial number: ticket # {open.TicketId} opened on {open.RequestTime:MM/dd/yyyy HH:mm:ss}";
            }
            if (error != null)
            {
                _progressNotifier.RaiseNotify(EventSource, error, ProgressNotifyColor.Red);
                return false;
            }

            // The serial number is stored trimmed, matching the trimmed comparison in
            // VerifyServiceRequestTicket. RequestTime is UTC.
            var created = _gwClientFactory.Create().CreateServiceRequest(new ServiceRequest
            {
                InstrumentSerialNumber = args.InstrumentSerialNumber.Trim(),
                MaterialId = args.MaterialId,
                ContactEmail = args.ContactEmail,
                ContactPhone = args.ContactPhone,
                IncidentDate = args.IncidentDate,
                RequestTime = DateTime.UtcNow,
                RequestedBy = ICAgentSettingsInstance.ActiveTfcUsername,
                IsOpen = true
            });
            // A success without a ticket counts as a failure, so a bundle is never requested
            // without a ticket number.
            if (!created.IsSuccess || created.Result == null)
            {
                _progressNotifier.RaiseNotify(EventSource, "Unable to open the support ticket: " + (created.ErrorDetail ?? created.Error), ProgressNotifyColor.Red);
                return false;
            }

            _progressNotifier.RaiseNotify(EventSource, $"Support ticket # {created.Result.TicketId} opened for {args.InstrumentSerialNumber}", ProgressNotifyColor.Success);
            // The incident date is formatted as yyyy-MM-dd with the invariant culture, so the
            // target day does not depend on the service's culture.
            _serviceBundleManager.GenerateServiceBundleRequest(
                new ServiceBundleArgs { RequestTargetDay = args.IncidentDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                ICAgentSettingsInstance.ActiveTfcUsername, ICAgentSettingsInstance.ActiveTfcPrincipalId, args);
            // true means the ticket was created; the outcome of the bundle request does not change
            // it.
            return true;
        }

        public UserDetailsSM GetUserdetails(string contactEmail)
        {
            if (string.IsNullOrWhiteSpace(contactEmail))
            {
                return null;
            }
            var result = _gwClientFactory.GetUserDetailsByEmailId(contactEmail.Trim());
            // A blank address, a null result or an unsuccessful lookup all give null.
            return result != null && result.IsSuccess ? result.Result : null;
        }

        private static string Validate(RequestSupportParams args)
        {
            if (args == null) return "RequestSupportParams is required";
            if (string.IsNullOrWhiteSpace(args.InstrumentSerialNumber)) return "Serial Number is required";
            if (string.IsNullOrWhiteSpace(args.ContactEmail)) return "Contact Email is required";
            // An unset DateTime holds DateTime.MinValue, so that value counts as missing.
            if (args.IncidentDate == DateTime.MinValue) return "Incident Date is required";
            if (string.IsNullOrWhiteSpace(args.ContactPhone)) return "Contact Phone is required";
            return null;
        }

        private void EnsureConnected()
        {
            // Throwing stops VerifyServiceRequestTicket and every caller before any request
            // reaches the cloud.
            if (!_cloudConnectionManager.IsConnectAllowed)
            {
                throw new InvalidOperationException("Disconnected from cloud");
            }
        }
    }
}
