/*
 * Exposes the agent's local HTTP endpoints under agent/servicerequest for opening support
 * requests, checking instrument serial numbers and looking up user details by contact email. A
 * support request is meant to be checked first through validaterequestsupport, which rejects
 * missing fields and instruments that already have an open ticket, before requestsupport asks the
 * request support manager to create one. Serial number validation goes through the service
 * inventory manager and, when it passes, pushes service contact info on. Every endpoint turns an
 * exception into a BadRequest with the exception message.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.ICSCommon.Model.ServiceRequest;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Util;
using System.Net.Http;
using Brimerel.Agent.Service.Logic.RequestSupport;
using Brimerel.Agent.Service.Contracts.Logic.RequestSupport;
using Newtonsoft.Json;
using Brimerel.ICSCommon.Model.UserDetails;

namespace Brimerel.Agent.Service.AgentApi.Controllers
{
    [RoutePrefix("agent/servicerequest")]
    public class LocalRequestSupportController : LocalApiControllerBase
    {
        #region Private fields

        private readonly IRequestSupportManager _serviceRequestManager;

        #endregion

        private readonly IServiceInventoryManager _serviceInventoryManager;
        private readonly IServiceContactInfoManager _serviceContactInfoManager;

        #region Constructor

        public LocalRequestSupportController(IRequestSupportManager serviceRequestManager, IServiceInventoryManager serviceInventoryManager, IServiceContactInfoManager serviceContactInfoManager)
        {
            _serviceRequestManager = serviceRequestManager;
            _serviceInventoryManager = serviceInventoryManager;
            _serviceContactInfoManager = serviceContactInfoManager;
        }

        #endregion

        #region Rest APIs

        [HttpPost]
        [Route("validaterequestsupport")]
        public IHttpActionResult ValidateRequestSupport([FromBody] RequestSupportParams args)
        {
            try
            {
                var response = new BoolRestResponse();

                // The static validator below checks required fields; any message it returns is
                // sent back unchanged.
                string validationResult = RequestSupportValidator.ValidateRequestSupport(args);

                if (validationResult != null)
                {
                    return BadRequest(validationResult);
                }

                // An existing ticket for the same serial number and material id blocks a new one;
                // null means none was found.
                ServiceRequest verifyServiceRequestTicket = _serviceRequestManager.VerifyServiceRequestTicket(args.InstrumentSerialNumber, args.MaterialId);

                if (verifyServiceRequestTicket != null)
                {
                    var message = "A ticket has already been opened for this instrument serial number.";
                    // Example: a ticket opened at 14:05:09 on 3 March 2024 reads "opened on
                    // 03/03/2024 at 14:05:09", though the "/" becomes the current culture's date
                    // separator.
                    message += " Please refer to ticket # " + verifyServiceRequestTicket.TicketId + " opened on " + verifyServiceRequestTicket.RequestTime.ToString("MM/dd/yyyy") + " at " + verifyServiceRequestTicket.RequestTime.ToString("HH:mm:ss") + ".";
                    message += " You may contact technical support for further assistance";
                    return BadRequest(message);
                }

                response.boolvalue = true;

                return Ok(response);
            }
            catch (Exception ex)
            {
                return BadRequest("ValidateRequestSupport - exception " + ex.Message);
            }
        }

        [HttpPost]
        [Route("requestsupport")]
        public IHttpActionResult RequestSupport([FromBody] RequestSupportParams args)
        {
            try
            {
                var response = new BoolRestResponse();
                // No validation is run here; the manager's bool result is passed back in the
                // response.
                var result = _serviceRequestManager.GenerateRequestSupport(args);
                response.boolvalue = result;
                return Ok(response);

            }
            catch (Exception ex)
            {
                return BadRequest("RequestSupport - exception " + ex.Message);
            }
        }

        [HttpPost]
        [Route("validateserialnumber")]
        public IHttpActionResult ValidateSerialNumber([FromBody] List<LocalInstrumentConfiguration> instConfigs)
        {
            try
            {
                // The result is a pair: Item1 holds the instrument configurations to return and
                // Item2 an error text that is empty or whitespace on success.
                var response = _serviceInventoryManager.ValidateSerialNumber(instConfigs, true);
                var instConfig = response.Item1;
                var validationResult = response.Item2;
         

                
                if (!string.IsNullOrWhiteSpace(validationResult))
                {
                    return BadRequest("ValidateSerialNumber - exception " + validationResult);
                }

                // Contact info is sent on only after the serial numbers pass, and before the
                // configurations are returned.
                _serviceContactInfoManager.SendServiceContactInfoToSignatureDB();

                return Ok(instConfig);
            }
            catch (Exception ex)
            {
                return BadRequest("Validate Serial Number - exception " + ex.Message);
            }
        }
        [HttpGet]
        [Route("userdetailsbyname/{contactEmail}")]
        public IHttpActionResult GetUserDetails(string contactEmail)
        {
            try
            {
                // The route value is decoded before the lookup; a null result from the manager
                // becomes a BadRequest.
                contactEmail = contactEmail.ConvertFromBase64();
                UserDetailsSM response = _serviceRequestManager.GetUserdetails(contactEmail);
                
                if (response == null)
                {
                    var errorMessage = "Unable to fetch the user details";
                    return BadRequest(errorMessage);
                }

                return Ok(response);
            }
            catch (Exception ex)
            {
                return BadRequest("RequestSupport - exception " + ex.Message);
            }
        }
        #endregion

        #region Class

        /// <summary>
        /// Checks fields in a fixed order and returns the message for the first one missing, or
        /// null when all are present.
        /// </summary>
        public static class RequestSupportValidator
        {
            public static string ValidateRequestSupport(RequestSupportParams data)
            {
                if (data == null)
                {
                    return "RequestSupportParams is required";
                }

                if (string.IsNullOrWhiteSpace(data.InstrumentSerialNumber))
                {
                    return "Serial Number is required";
                }

                if (string.IsNullOrWhiteSpace(data.ContactEmail))
                {
                    return "Contact Email is required";
                }

                // DateTime.MinValue is a DateTime's default value, so a date left unset in the
                // request is treated as missing.
                if (data.IncidentDate == DateTime.MinValue)
                {
                    return "Incident Date is required";
                }

                if (string.IsNullOrWhiteSpace(data.ContactPhone))
                {
                    return "Contact Phone is required";
                }

                return null;
            }
        }
        #endregion
    }
}
