/*
 * Receives TNG event callbacks over plain HTTP under agent/inst/tng/events and forwards them as
 * in-process events. Service bundle completions and most session completions go to the device
 * event invoker, while signature completions go to the signature event source. The controller
 * derives from ApiController instead of LocalApiControllerBase. Each action returns true once
 * forwarding returns without an exception and 400 with the exception message when one is thrown.
 * Session handling also writes progress notifications under a fixed logger label.
 */
using System;
using System.Web.Http;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.AgentApi.Controllers
{
    [RoutePrefix(TNGApiController.TNGServiceEventPath)]
    public class TNGApiController : ApiController
    {
        /// <summary>
        /// Public const so that the RoutePrefix attribute, which needs a compile-time constant, can
        /// use it.
        /// </summary>
        public const string TNGServiceEventPath = "agent/inst/tng/events";

        private readonly IDeviceEventInvoker _deviceEventInvoker;
        private readonly ISignatureEventSource _signatureEventSource;
        private readonly IProgressNotifier _progressNotifier;
        private string tngEventLogger = "TNG Event Logger HTTP";
        public TNGApiController(Func<DeviceDiType, IDeviceEventInvoker> deviceCommunicationFactory, ISignatureEventSource signatureEventSource, IProgressNotifier progressNotifier)
        {
            // The invoker is picked once by the static device type, and later calls use ?., so a
            // null invoker skips dispatch but the action still returns true.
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
                _deviceEventInvoker?.Invoke("ServiceBundleCompleted", serviceBundleRes);
                return Ok(true);
            }
            catch (Exception ex)
            {
                return BadRequest($"ServiceBundleCompleted exception '{ex.Message}'");
            }
        }

        [HttpPost]
        [Route("SessionComplete")]
        public IHttpActionResult SessionComplete([FromBody] TngSessionCompletedResponse tngSessionRes)
        {
            try
            {
                // When the notifier is null, ?. also skips evaluating the arguments, so a null
                // body is first dereferenced at the SessionType check below, and that exception
                // ends as a 400.
                _progressNotifier?.RaiseNotify(tngEventLogger, "Entered TNG SessionComplete Non Secure Controller" + tngSessionRes.SessionType, ProgressNotifyColor.Default, null);

                // Exact, case-sensitive comparison; any other session type, including null, is
                // routed to the device event invoker.
                if (tngSessionRes.SessionType == "SignatureComplete")
                {
                    _progressNotifier?.RaiseNotify(tngEventLogger, "Entered TNG InvokeSignatureEvent , SignatureCompleteEventSignatureComplete" + tngSessionRes.Id, ProgressNotifyColor.Default, null);
                    _signatureEventSource?.InvokeSignatureEvent("SignatureComplete", tngSessionRes);
                }
                else
                {
                    _progressNotifier?.RaiseNotify(tngEventLogger, "Entered TNG Invoke , SessionCompleteEventSignatureComplete" + tngSessionRes.Id, ProgressNotifyColor.Default, null);
                    _deviceEventInvoker?.Invoke("SessionComplete", tngSessionRes);
                }
                
                return Ok(true);
            }
            catch (Exception ex)
            {
                return BadRequest($"SessionComplete exception '{ex.Message}'");
            }
        }

        [HttpPost]
        [Route("Signature")]
        public IHttpActionResult Signature([FromBody] TngSignatureResponse tngSignatureRes)
        {
            try
            {
                // The bound body is forwarded unchanged under the fixed "SignatureComplete" event
                // name.
                _signatureEventSource?.InvokeSignatureEvent("SignatureComplete", tngSignatureRes);
                return Ok(true);
            }
            catch (Exception ex)
            {
                return BadRequest($"Signature exception '{ex.Message}'");
            }
        }
    }
}
