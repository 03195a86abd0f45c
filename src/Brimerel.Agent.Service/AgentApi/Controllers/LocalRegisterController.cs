/*
 * Exposes the agent's local HTTP endpoints under agent/register for checking cloud credentials,
 * looking up users by email, reporting the registration summary, and registering, unregistering
 * and renaming this instrument. Requests are decoded where needed, checked against the cloud
 * connection and almanac state, validated, and then handed to the register instrument manager,
 * whose result is returned. The summary endpoint instead combines the stored settings token with
 * live instrument connectivity from the config reporter and the auto-upgrade flag from the local
 * database.
 */
using System;
using Brimerel.Agent.Service.AgentApi.Filters;
using Agent.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Newtonsoft.Json;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Util;
using Newtonsoft.Json.Linq;
using Brimerel.ICSCommon.Model.Inst;
using System.Net.Http;
using System.Web.Http;
using System.Diagnostics.CodeAnalysis;
using Brimerel.ICSCommon.Model;
using Brimerel.ICSCommon.Model.UserDetails;

namespace Brimerel.Agent.Service.AgentApi.Controllers
{
    [RoutePrefix("agent/register")]
    public class LocalRegisterController : LocalApiControllerBase
    {
        #region Private fields

        private readonly IInstrumentConfigReporter _instrumentConfigReporter;
        private readonly IRegisterInstrumentManager _registerInstrumentManager;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IKnownConfiguredManager _knownConfiguredManager;
        private readonly ICloudConnectionManager _cloudConnectionManager;
        private readonly IAlmanacStateManager _almanacStateManager;
        private readonly IProgressNotifier _progressNotifier;

        /// <summary>
        /// Source tag for the log-only notifications raised when credential checks or user lookups
        /// fail.
        /// </summary>
        private const string registrationEventSource = "Registration";

        #endregion

        #region Constructor
        /// <summary>
        /// Leaves every injected field null.
        /// </summary>
        public LocalRegisterController()
        {
        }
        public LocalRegisterController(Func<InstrumentSystemDiType, IInstrumentConfigReporter> instrumentConfigReporterFactory,
            IRegisterInstrumentManager registerInstrumentManager,
            ILocalAgentDb localAgentDb,
            IKnownConfiguredManager knownConfiguredManager,
            ICloudConnectionManager connectionManager,
            IAlmanacStateManager almanacStateManager,
            IProgressNotifier progressNotifier)
        {
            // The factory is called once, with the configured instrument system type, to pick the
            // reporter used for the connectivity check in the summary.
            _instrumentConfigReporter = instrumentConfigReporterFactory(InstrumentConfigSystem.InstrumentSystemType);
            _registerInstrumentManager = registerInstrumentManager;
            _localAgentDb = localAgentDb;
            _knownConfiguredManager = knownConfiguredManager;
            _cloudConnectionManager = connectionManager;
            _almanacStateManager = almanacStateManager;
            _progressNotifier = progressNotifier;

        }

        #endregion

        #region Rest APIs

        [HttpPost]
        [Route("validateusercredential")]
        public IHttpActionResult ValidateUserCredential([FromBody] LocalRegisterUser registerUserRequestParams)
        {
            // Both credentials arrive encoded and are decoded before the check; the password is
            // never logged, only the manager's error text.
            var userName = registerUserRequestParams.UserName.ConvertFromBase64();
            var password = registerUserRequestParams.Password.ConvertFromBase64();
            var simpleResult = _registerInstrumentManager.ValidateUserCredential(userName, password);

            // A failed check is logged and returned as BadRequest carrying the same error; on
            // success the whole result object is returned.
            if (!simpleResult.IsSuccess)
            {
                _progressNotifier.RaiseNotifyLogOnly(registrationEventSource, "ValidateUserCredential failed : " + simpleResult.Error);
                return BadRequest("AgentService verifyusercredential : " + simpleResult.Error);
            }

            return Ok(simpleResult);
        }
       
        [HttpGet]
        [Route("getuserdetailsbyemailId/{emailId}")]
        public IHttpActionResult GetUserDetailsByEmailId(string emailId)
        {
            emailId = emailId.ConvertFromBase64();
            var userDetails = _registerInstrumentManager.GetUserDetailsByEmailId(emailId);
            if (userDetails == null)
            {
                var errorMessage = "Unable to fetch the user details";
                _progressNotifier.RaiseNotifyLogOnly(registrationEventSource, errorMessage);
                return BadRequest(errorMessage);
            }
            // The wrapper's Result payload is returned, not the wrapper itself.
            return Ok(userDetails.Result);
        }

        [HttpGet]
        [Route("registrationsummary")]
        public IHttpActionResult GetRegistrationSummary()
        {
            var token = ICAgentSettingsInstance.Token;

            // With no token the agent is treated as unregistered, which is a normal Ok carrying a
            // NullRestResponse rather than an error.
            if (token == null)
            {
                var simpleResult = new NullRestResponse();
                return Ok(simpleResult);
            }

            var agentSummary = token.ToSummary(ICAgentSettingsInstance.HasToken());
            if (agentSummary == null)
            {
                return BadRequest("Registration Summary is null");
            }

            // The summary from the token is filled out with the live instrument connection state
            // and the stored auto-upgrade setting.
            agentSummary.IsConnectedToInstrument = _instrumentConfigReporter.IsInstrumentServiceSystemConnected();
            agentSummary.AgentUpgradeEnabled = _localAgentDb.InstSettingsDal.Load().AutoUpgradeIsEnabled;

            return Ok(agentSummary);
        }

        #region registration related apis

        [HttpPost]
        [Route("registerInstrument")]
        public IHttpActionResult RegisterInstrument([FromBody] RegisterInstrumentRequestParams registerInstRequestParams)
        {
            if (registerInstRequestParams != null)
            {
                // Only the cloud user name is decoded; the rest of the request is validated and
                // used as sent, and a null request goes straight to the validator.
                registerInstRequestParams.cloudUserName = registerInstRequestParams?.cloudUserName.ConvertFromBase64();
            }

            var validationResult = Validator.ValidateRegisterInstrument(registerInstRequestParams);

            if (validationResult != null)
            {
                return BadRequest("AgentService renameinstrument : " + validationResult);
            }

            var simpleResult = _registerInstrumentManager.InitializeInstrument(registerInstRequestParams);
            return Ok(simpleResult);
        }

        [HttpPost]
        [Route("unregisterinstrument")]
        public IHttpActionResult UnregisterInstrument()
        {
            if (!_cloudConnectionManager.IsConnectAllowed)
            {
                return BadRequest("Disconnected from cloud");
            }

            var unregisterResult = _registerInstrumentManager.UnregisterInstrument();

            // A null result throws instead of returning BadRequest, leaving the Web API pipeline
            // to form the error response; a non-null failure returns its Error text.
            if (unregisterResult == null)
            {

                throw new NullReferenceException("AgentService registerinstrument : null exception");
            }

            if (!unregisterResult.IsSuccess)
            {
                return BadRequest(unregisterResult.Error);
            }
                return Ok(unregisterResult);

        }

        [HttpPost]
        [Route("renameinstrument")]
        public IHttpActionResult RenameInstrument([FromBody] string newName)
        {
            // Checks run in order: cloud connection, then almanac enabled, then the name itself,
            // and the first failure is reported.
            if (!_cloudConnectionManager.IsConnectAllowed)
            {
                return BadRequest("Disconnected from cloud");
            }

            if (!_almanacStateManager.IsAlmanacEnabled)
            {
                return BadRequest("Almanac is Disabled");
            }

            string validationResult = Validator.ValidateRenameInstrument(newName);

            if (validationResult != null)
            {
                return BadRequest("AgentService renameinstrument : " + validationResult);
            }

            var simpleResult = _registerInstrumentManager.RenameInstrument(newName);
            return Ok(simpleResult);
        }

        [HttpGet]
        [Route("cloudconnectivitycheck")]
        public IHttpActionResult CloudConnectivityCheck()
        {
            if (!_cloudConnectionManager.IsConnectAllowed)
            {
                return BadRequest("Disconnected from cloud");
            }

            var cloudConnectivityResult = _registerInstrumentManager.DoCloudConnectivityCheck();
            return Ok(cloudConnectivityResult);
        }

        #endregion

      

        #endregion
    }
}
