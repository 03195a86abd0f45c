/*
 * Exposes local HTTP endpoints under agent/runmanager for instrument-connection status, the
 * instrument system type, a manual trigger of the instrument status timer, and the configured mass
 * spectrometer's details. The constructor resolves one config reporter through a factory keyed by
 * the static InstrumentConfigSystem.InstrumentSystemType; the other services come straight from
 * injection. The knownconfiguredinstruments endpoint waits for that reporter to see the instrument
 * service system before it reads the configured mass spec record, so the cloud is less likely to
 * get data from before the instrument side has reported.
 */
using System;
using System.Web.Http;
using Agent.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Logic.RequestSupport;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;

// ReSharper disable InconsistentNaming

namespace Brimerel.Agent.Service.AgentApi.Controllers
{
    [RoutePrefix("agent/runmanager")]
    public class LocalRunManagerController : LocalApiControllerBase
    {
        private readonly IKnownConfiguredManager _knownConfiguredManager;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly Contracts.ICloudConnectionManager _cloudConnectionManager;
        private readonly IUpdateInstrumentConfiguredToCloud _updateInstrumentConfiguredToCloud;
        private readonly IInstrumentStatusTimer _instrumentStatusTimer;
        private readonly IServiceInventoryManager _serviceInventoryManager;
        private readonly IInstrumentConfigReporter _instrumentConfigReporter;
        public LocalRunManagerController(Func<InstrumentSystemDiType, IInstrumentConfigReporter> instrumentConfigReporterFactory, IKnownConfiguredManager knownConfiguredManager, ILocalAgentDb localAgentDb, Contracts.ICloudConnectionManager connectionManager, IUpdateInstrumentConfiguredToCloud updateInstrumentConfiguredToCloud, IInstrumentStatusTimer instrumentStatusTimer, IServiceInventoryManager serviceInventoryManager)
        {
            // The system type is read when the controller is constructed, so the reporter is fixed
            // for this instance even if InstrumentSystemType changes later.
            _instrumentConfigReporter = instrumentConfigReporterFactory.Invoke(InstrumentConfigSystem.InstrumentSystemType);
            _knownConfiguredManager = knownConfiguredManager;
            _localAgentDb = localAgentDb;
            _cloudConnectionManager = connectionManager;
            _updateInstrumentConfiguredToCloud = updateInstrumentConfiguredToCloud;
            _instrumentStatusTimer = instrumentStatusTimer;
            _serviceInventoryManager = serviceInventoryManager;
        }

        [HttpGet]
        [Route("acquisitionserviceconnected")]
        public IHttpActionResult AcquisitionServiceConnected()
        {
            // The reporter's bool goes straight into the body; there is no try/catch here, so an
            // exception reaches the Web API pipeline as an error response instead of a 400.
            return Ok(_instrumentConfigReporter.IsInstrumentServiceSystemConnected());
        }

        [HttpGet]
        [Route("instrumentsystemtype")]
        public IHttpActionResult GetInstrumentSystemType()
        {
            try
            {
                return Ok(InstrumentConfigSystem.InstrumentSystemType);
            }
            catch (Exception ex)
            {
                return BadRequest("Instrumentsystemtype - exception " + ex.Message);
            }
        }

        [HttpPost]
        [Route("triggerinstrumentstatustimer")]
        public IHttpActionResult TriggerInstrumentStatusTimer()
        {
            // Refuses with 400 and skips the trigger whenever the cloud connection manager
            // disallows connecting.
            if (!_cloudConnectionManager.IsConnectAllowed)
            {
                return BadRequest("Disconnected from cloud");
            }

            // The response is a default-constructed BoolRestResponse; nothing from TriggerNow is
            // copied into it.
            var result = new BoolRestResponse();
            _instrumentStatusTimer.TriggerNow();
            return Ok(result);
        }

        [HttpGet]
        [Route("getconfiguredinstruments")]
        public IHttpActionResult GetConfiguredInstruments()
        {
            try
            {
                var detail= _knownConfiguredManager.GetConfiguredInstruments();
                return Ok(detail);
            }
            catch (Exception ex)
            {
                return BadRequest("RequestSupport - exception " + ex.Message);
            }
        }

        [HttpGet]
        [Route("knownconfiguredinstruments")]
        public IHttpActionResult GetKnownConfiguredInstruments()
        {
            // If we are here, chances are we just started up.
            // Give the InstrumentServiceSystem a little time
            // to report in before we send possibly incorrect
            // data back to the cloud.

            for (int ii = 0; _instrumentConfigReporter.IsInstrumentServiceSystemConnected() == false && ii < 6; ii++)
            {
                // The connection check runs before each one-second sleep and the counter stops at
                // 6, so the request thread blocks for at most about six seconds and not at all if
                // the system is already connected.
                System.Threading.Thread.Sleep(1000);
            }

            // Reached whether or not the wait ended with a connection, so data can still be read
            // while the system is disconnected.
            var item = _knownConfiguredManager.GetWellKnownConfiguredMassSpec();
            if (item == null)
            {
                // A missing mass spec record is reported as 400 rather than an empty 200.
                return BadRequest("GetWellKnownConfiguredMassSpec is null");
            }

            // A blank or whitespace auto-reported serial is normalized to null (for example "  "
            // becomes null), while the effective serial and display name are copied unchanged and
            // the platform comes from the static feature toggle.
            var result = new ConfiguredInstruments()
            {
                AutoReportedSerialNumber = string.IsNullOrWhiteSpace(item.MSSerialAutoReported) ? null : item.MSSerialAutoReported,
                EffectiveSerialNumber = item.EffectiveMSSerialNumber,
                FirstMassSpecDisplayName = item.InstrumentNameDisplay,
                TfcDevicePlatform = FeatureToggle.TfcPlatform
            };

            return Ok(result);
        }
    }
}
