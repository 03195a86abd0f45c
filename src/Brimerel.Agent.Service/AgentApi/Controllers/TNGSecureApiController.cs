/*
 * Receives the same TNG callbacks as the unsecured controller, under agent/secure/inst/tng/events,
 * and forwards them to the device event invoker or the signature event source. Session-complete
 * handling branches on SessionType, and the signature event source gets only the
 * "SignatureComplete" type. Unlike the unsecured controller, the Signature action binds the body
 * as an untyped object. It converts that object to JSON, reads the Data and Secret properties, and
 * rebuilds a TngSignatureResponse before raising the event.
 */
using System;
using System.Web.Http;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.Adapt.Signature.Contracts;
using Brimerel.Adapt.Signature.Contracts.Signature;
using System.Web;
using Newtonsoft.Json.Linq;
using Brimerel.Adapt.Signature.Contracts.SerializationHelper;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.AgentApi.Controllers
{
    [RoutePrefix(TNGSecureApiController.TNGSecureServiceEventPath)]
    public class TNGSecureApiController : ApiController
    {
        public const string TNGSecureServiceEventPath = "agent/secure/inst/tng/events";

        private readonly IDeviceEventInvoker _deviceEventInvoker;
        private readonly ISignatureEventSource _signatureEventSource;
        private readonly IProgressNotifier _progressNotifier;
        /// <summary>
        /// Used as the source name for every progress notification this controller raises.
        /// </summary>
        private const string EventSource = nameof(TNGSecureApiController);
        private string tngEventLogger = "TNG Event Logger";

        public TNGSecureApiController(Func<DeviceDiType, IDeviceEventInvoker> deviceCommunicationFactory, ISignatureEventSource signatureEventSource,
            IProgressNotifier progressNotifier)
        {
            _deviceEventInvoker = deviceCommunicationFactory.Invoke(DeviceCommunicationType.DeviceType);
            _signatureEventSource = signatureEventSource;
            _progressNotifier = progressNotifier;
        }

        [HttpPost]
        [Route("ServiceBundleCompleted")]
        public IHttpActionResult ServiceBundleCompleted([FromBody] ServiceBundleCompletedResponse serviceBundleRes)
        {
            try
            {
                // Dispatch is skipped when the invoker is null, and true is still returned.
                _deviceEventInvoker?.Invoke("ServiceBundleCompleted", serviceBundleRes);
                return Ok(true);
            }
            catch (Exception ex)
            {
                return BadRequest($"RegisterInstrument - exception {ex.Message}");
            }
        }

        [HttpPost]
        [Route("SessionComplete")]
        public IHttpActionResult SessionComplete([FromBody] TngSessionCompletedResponse tngSessionRes)
        {
            try
            {
                _progressNotifier?.RaiseNotify(EventSource, "Entered TNG SessionComplete Secure API Controller" + tngSessionRes.SessionType, ProgressNotifyColor.Default, null);

                // Case-sensitive match; every other SessionType value goes to the device event
                // invoker instead.
                if (tngSessionRes.SessionType == "SignatureComplete")
                {
                    _progressNotifier?.RaiseNotify(EventSource, "Entered TNG SessionComplete Secure API , SignatureCompleteEvent " + tngSessionRes.SessionType, ProgressNotifyColor.Default, null);
                    _signatureEventSource?.InvokeSignatureEvent("SignatureComplete", tngSessionRes);
                }
                else
                {
                    _progressNotifier?.RaiseNotify(EventSource, "Entered TNG SessionComplete Secure API , SessionCompleteEvent" + tngSessionRes.SessionType, ProgressNotifyColor.Default, null);
                    _deviceEventInvoker?.Invoke("SessionComplete", tngSessionRes);
                }
                
                return Ok(true);
            }
            catch (Exception ex)
            {
                return BadRequest($"RegisterInstrument - exception {ex.Message}");
            }
        }

        [HttpPost]
        [Route("Signature")]
        public IHttpActionResult Signature([FromBody] object response)
        {
            try
            {
                var helper = new JsonHelper();
                // The untyped body is serialized back to JSON text and parsed into a JObject, so
                // fields can be read by name regardless of the runtime type the binder produced.
                JObject responseObj = JObject.Parse(helper.SearializeJson(response));
                // JObject's indexer is case-sensitive and returns null for a missing key, so a
                // body without "Data" or "Secret" throws here and is turned into a 400 by the
                // catch.
                string data = responseObj["Data"].ToString();
                string secret = responseObj["Secret"].ToString();
                // ToString gives JSON text when Data is a nested object and the raw text when Data
                // is a JSON string, so either form reaches the deserializer.
                var signaturePacket = helper.Deserialize<SignaturePacket>(data);

                var tngSignatureRes = new TngSignatureResponse
                {
                    Data = signaturePacket,
                    Secret = secret
                };
            
                _signatureEventSource?.InvokeSignatureEvent("SignatureComplete", tngSignatureRes);
                return Ok(true);
            }
            catch (Exception ex)
            {
                // The failure is logged through the notifier before the 400 is returned; the other
                // actions return without logging.
                _progressNotifier.RaiseNotifyLogOnly(EventSource,"Response from webhook : " + ex.Message);
                return BadRequest($"Signature exception '{ex.Message}'");
            }
        }
    }
}
