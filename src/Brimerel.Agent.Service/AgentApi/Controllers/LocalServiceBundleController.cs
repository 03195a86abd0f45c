/*
 * Exposes local HTTP endpoints under agent/servicebundle that start a service bundle request,
 * start a local-copy bundle, upload a bundle file, and read or delete service bundle history
 * records. Each input check goes through the static validator classes at the bottom of the file,
 * which return null when the input passes and otherwise a message that the controller returns as
 * 400. Creating, uploading and reading history are handed to the injected bundle and local-copy
 * managers. Most endpoints also catch exceptions and return 400 with the exception message.
 * StartCreateServiceBundle and UploadServiceBundle have no catch, so failures there leave as
 * unhandled errors.
 */
using System;
using System.Web.Http;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.AgentApi.Controllers
{
	[RoutePrefix("agent/servicebundle")]
	public class LocalServiceBundleController : LocalApiControllerBase
    {
        private readonly IServiceBundleManager _serviceBundle;
        private readonly IServiceBundleLocalCopyManager _serviceBundleLocalCopyManager;
        private readonly IKnownConfiguredManager _knownConfiguredManager;

        public LocalServiceBundleController(IServiceBundleManager serviceBundle, IKnownConfiguredManager knownConfiguredManager, IServiceBundleLocalCopyManager serviceBundleLocalCopyManager)
        {
            _serviceBundle = serviceBundle;
            _knownConfiguredManager = knownConfiguredManager;
            _serviceBundleLocalCopyManager = serviceBundleLocalCopyManager;
        }

        [HttpPost]
        [Route("startcreateservicebundle")]
        public IHttpActionResult StartCreateServiceBundle([FromBody]ServiceBundleArgs args)
        {
            var localMsg = LocalServiceBundleValidator.Validate(args);
            if (localMsg != null)
            {
                return BadRequest(localMsg);
            }

            // The user name and principal id are read from static settings at call time and passed
            // along with the request arguments.
            var currentUserName = ICAgentSettingsInstance.ActiveTfcUsername;
            var activeUserPrincipalId = ICAgentSettingsInstance.ActiveTfcPrincipalId;

            // Returns true as soon as the manager call comes back; any exception escapes this
            // action uncaught.
            _serviceBundle.GenerateServiceBundleRequest(args, currentUserName, activeUserPrincipalId, null);
            return Ok(true);
        }

        [HttpPost]
        [Route("uploadservicebundle")]
        public IHttpActionResult UploadServiceBundle([FromBody]UploadServiceBundleArgs args)
        {
            var localMsg = UploadServiceBundleValidator.Validate(args);
            if (localMsg != null)
            {
                return BadRequest(localMsg);
            }

            // The validator only requires non-blank name and path, so whether the file exists is
            // left to the local-copy manager.
            _serviceBundleLocalCopyManager.UploadServiceBundle(args.ServiceBundleName,args.ServiceBundleFullPath);
            return Ok(true);
        }

        [HttpPost]
        [Route("startcreatelocalcopyservicebundle")]
        public IHttpActionResult StartCreateLocalCopyServiceBundle([FromBody] RequestSupportParams args)
        {
            try
            {
                // Requires a serial number, a set incident date and a contact email, in that
                // order; the first failure is returned.
                var localMsg = LocalServiceBundleValidator.ValidateServiceBundleOnly(args);
                if (localMsg != null)
                {
                    return BadRequest(localMsg);
                }

                _serviceBundleLocalCopyManager.GenerateServiceBundleRequest(args);
                return Ok(true);
            }
            catch (Exception ex)
            {
                return BadRequest("CreateLocalCopyServiceBundle - exception " + ex.Message);
            }
        }
        
        [HttpGet]
        [Route("getservicebundlehistory/{requestId}")]
        public IHttpActionResult GetServiceBundleHistoryByRequestId(string requestId)
        {
            try
            {
                var localMsg = LocalServiceBundleValidator.ValidateRequestId(requestId);
                if (localMsg != null)
                {
                    // The validator's message is prefixed here, so a blank id gives a 400 whose
                    // text combines both parts.
                    return BadRequest("AgentService error while getting servicebundle by requestId : - " + localMsg);
                }

                // Only reached with a non-blank requestId, and the manager's result is returned as
                // is, including null.
                var result = _serviceBundleLocalCopyManager.GetServiceBundleByRequestId(requestId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest("GetServiceBundleHistoryByRequestId - exception " + ex.Message);
            }
        }

        [HttpGet]
        [Route("getservicebundlehistories")]
        public IHttpActionResult GetServiceBundleHistories()
        {
            try
            {
                var result = _serviceBundleLocalCopyManager.GetServiceBundleHistories();
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest("GetServiceBundleHistories - exception " + ex.Message);
            }
        }

        [HttpGet]
        [Route("deletependingservicebundlehistory")]
        public IHttpActionResult DeletePendingServiceBundleHistory(string requestId)
        {
            try
            {
                // The route has no placeholder, so requestId binds from the query string and is
                // passed on without validation.
                var result = _serviceBundleLocalCopyManager.DeletePendingServiceBundleHistory(requestId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest("DeletePendingServiceBundleHistory - exception " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Checks run in order and return the first failure, so a null args object never reaches the
    /// property checks.
    /// </summary>
    public static class UploadServiceBundleValidator
    {
        public static string Validate(UploadServiceBundleArgs data)
        {
            if (data == null)
            {
                return "UploadServiceBundleArgs is required";
            }

            // Whitespace-only values count as missing, the same as null or empty.
            if (string.IsNullOrWhiteSpace(data.ServiceBundleName))
            {
                return "ServiceBundle Name is required";
            }

            if (string.IsNullOrWhiteSpace(data.ServiceBundleFullPath))
            {
                return "ServiceBundle File Path is required";
            }

            return null;
        }
    }
    /// <summary>
    /// Uses the same contract as UploadServiceBundleValidator: null means valid, and any other
    /// value is the message for the 400 response.
    /// </summary>
    public static class LocalServiceBundleValidator
    {
        public static string Validate(ServiceBundleArgs data)
        {
            if (data == null)
            {
                return "ServiceBundleArgs is required";
            }
            // Date format checking is delegated to ValidateStartDay; only its false result is
            // turned into the YYYY-MM-DD message.
            if(UploadServiceBundleRequest.ValidateStartDay(data.RequestTargetDay) == false)
            {
                return "RequestStartDay format should be YYYY-MM-DD";
            }
            return null;
        }

        public static string ValidateServiceBundleOnly(RequestSupportParams data)
        {
            if (data == null)
            {
                return "RequestSupportParams is required";
            }
            if (string.IsNullOrWhiteSpace(data.InstrumentSerialNumber))
            {
                return "Serial Number is required";
            }
            // DateTime.MinValue, the default of an unassigned DateTime, is treated as an absent
            // incident date.
            if (data.IncidentDate == DateTime.MinValue)
            {
                return "Incident Date is required";
            }
            if (string.IsNullOrWhiteSpace(data.ContactEmail))
            {
                return "Contact Email is required";
            }
            return null;
        }

        /// <summary>
        /// Returns null for any id that has a non-whitespace character, and the message for null,
        /// empty or whitespace-only input.
        /// </summary>
        public static string ValidateRequestId(string requestId)
        {
            if (!string.IsNullOrWhiteSpace(requestId))
                return null;
            return "RequestId cannot be null or whitespace";
        }
    }
}
