/*
 * Exposes the agent's local HTTP endpoints under agent/linkedusers for the users linked to this
 * agent: reading them from the local database, linking and unlinking, switching the active user,
 * tracking login status, changing roles and keeping service contact details. Most string inputs
 * arrive encoded and are passed through ConvertFromBase64 before use. Endpoints that change
 * cloud-side state first ask the cloud connection manager and answer BadRequest when connecting is
 * not allowed. Login state is shared through the AgentLoginStatus entry in the local app-state
 * store, written by the login, logout and unlink paths and read by the status endpoint. Service
 * contact changes are pushed on through the service contact info manager when the database reports
 * changed rows.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Web.Http;
using Brimerel.ICSCommon.Model.Gw;
using Newtonsoft.Json;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.AgentApi.Filters;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.AgentApi.Controllers
{
    [RoutePrefix("agent/linkedusers")]
    public class LocalLinkUserController : LocalApiControllerBase
    {

        #region Private fields

        private readonly ILinkUserManager _linkusermanager;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IICAgentSettingsManager _iCAgentSettingsManager;
        private readonly ICloudConnectionManager _cloudConnectionManager;
        /// <summary>
        /// Matches what bool.ToString() gives for true, so AgentLoginStatus holds "True" or "False"
        /// whether it was set by login or by logout.
        /// </summary>
        private const string AuthenticatedUser = "True";
        private readonly IProgressNotifier _progressNotifier;

        /// <summary>
        /// Source tag attached to every log-only notification raised by this controller.
        /// </summary>
        private const string linkUserEventSource = "LinkUser";
        private readonly IServiceContactInfoManager _serviceContactInfoManager;
   
        

        #endregion

        #region Constructor

        /// <summary>
        /// Dependencies are injected and only stored here; nothing is called until a request
        /// arrives.
        /// </summary>
        public LocalLinkUserController(ILinkUserManager linkusermanager,
            ILocalAgentDb localAgentDb,
            IICAgentSettingsManager iCAgentSettingsManager,
            ICloudConnectionManager connectionManager,
            IProgressNotifier progressNotifier,
            IServiceContactInfoManager serviceContactInfoManager)
        {

            _linkusermanager = linkusermanager;
            _localAgentDb = localAgentDb;
            _iCAgentSettingsManager = iCAgentSettingsManager;
            _cloudConnectionManager = connectionManager;
            _progressNotifier = progressNotifier;
            _serviceContactInfoManager = serviceContactInfoManager;
        }

        #endregion

        #region Rest APIs

        [HttpGet]
        [Route("getlinkeduserbyusername/{linkedUserName}")]
        public IHttpActionResult GetLinkedUserByUserName(string linkedUserName)
        {
            // Decoding comes first so the validator and the database lookup both see the plain
            // user name, not the encoded route value.
            var userName = linkedUserName.ConvertFromBase64();

            var validationResult = Validator.VaidatelinkedUserName(userName);

            // The validator returns null when the name passes and an error message otherwise,
            // which is appended to the response.
            if (validationResult != null)
            {
                return BadRequest("AgentService getlinkeduserbyusername: - " + validationResult);
            }

            // A missing row is a client error here, not an empty success.
            var activeUser = _localAgentDb.LinkedUserDal.GetLinkedUserByUserName(userName);
            if (activeUser == null)
            {
                return BadRequest("Authenticated user is not in linkedusers");
            }

            return Ok(activeUser);
        }

        [HttpGet]
        [Route("listlinkedusers")]
        public IHttpActionResult ListLinkedUsers()
        {
            var localLinkUsers = _localAgentDb.LinkedUserDal.ListLinkedUsers();

            // Only a null list is an error; an empty list is returned as a normal Ok result.
            if (localLinkUsers == null)
            {
                return BadRequest("AgentService listlinkeduser: returned null value");
            }

            return Ok(localLinkUsers);
        }

       

        [HttpPost]
        [Route("switchactiveuser")]
        public IHttpActionResult SwitchActiveUser([FromBody] string userName)
        {
            // The user name in the body is passed on as given, without the Base64 step used by the
            // other endpoints.
            if (!_cloudConnectionManager.IsConnectAllowed)
            {
                return BadRequest("Disconnected from cloud");
            }

            // The response is a fresh BoolRestResponse with its default values; the outcome of the
            // switch is not copied into it.
            var simpleResult = new BoolRestResponse();
            _iCAgentSettingsManager.SwitchActiveUser(userName);

            return Ok(simpleResult);
        }

        [HttpPost]
        [Route("addlinkeduser")]
        public IHttpActionResult LinkedUser([FromBody] LocalLinkUser localLinkUser)
        {
            // A null body skips decoding and goes on to the validator, which decides how to reject
            // it; decoding also happens before the cloud check, so it runs even when the request
            // is then refused.
            if (localLinkUser != null)
            {
                localLinkUser.UserName = localLinkUser.UserName.ConvertFromBase64();
                localLinkUser.Password = localLinkUser.Password.ConvertFromBase64();
            }

            if (!_cloudConnectionManager.IsConnectAllowed)
            {
                return BadRequest("Disconnected from cloud");
            }

            var validationResult = Validator.ValidateLinkUser(localLinkUser);
            if (validationResult != null)
            {
                return BadRequest("AgentService addlinkeduser: - " + validationResult);
            }

            // The link manager's result is returned as is, success or failure, with an Ok status.
            var linkedUser = _linkusermanager.LinkUser(localLinkUser);

            return Ok(linkedUser);
        }

        [HttpGet]
        [Route("getcodes")]
        public IHttpActionResult GetCodes()
        {
            // Any exception from code generation becomes a BadRequest whose message names QR
            // generation as the failing step.
            try
            {
                // getting result from link user manager
                var codes = _linkusermanager.GetCodes();
                return Ok(codes);
            }
            catch (Exception ex)
            {
                return BadRequest("Source:Agent : Exception generating QR - " + ex.Message);
            }
        }

        [HttpPost]
        [Route("updateLoggedInActiveUser/{userName}")]
        public IHttpActionResult UpdateLoggedinActiveUserDetails(string userName)
        {
            // Validation runs on the encoded route value; decoding happens only after it passes.
            var validationResult = Validator.ValidateLoginUser(userName);

            if (validationResult != null)
            {
                return BadRequest("ValidateLoggedInUser: - " + validationResult);
            }

            try
            {
                var loginasUserName = userName.ConvertFromBase64();

                // Steps run in order: switch the active user, mark the agent logged in, convert
                // the token, then announce the cloud connection; if one throws, the steps before
                // it stay done and the exception message is returned as BadRequest.
                _iCAgentSettingsManager.SwitchActiveUser(loginasUserName);

                _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem {Key = "AgentLoginStatus", Value = AuthenticatedUser});
                TokenConverter.InstrumentTokenToUnt();
                // Raised through the static ProgressNotifier.Instance rather than the injected
                // notifier.
                ProgressNotifier.Instance.RaiseNotifyConnectionStatusEvent(ConnectionType.CloudConnectionType, ConnectionStatus.Connected);
                return Ok(true);
            }
            catch (Exception exception)
            {
                return BadRequest(exception.Message);
            }
        }

        [HttpPost]
        [Route("logoutuser")]
        public IHttpActionResult LogoutUser([FromBody] bool logout)
        {
            // Passing true stores "True", the same value login stores, and passing false stores
            // "False"; the response is always a default BoolRestResponse.
            var simpleResult = new BoolRestResponse { };

            _localAgentDb.LocalAppStateDal.Upsert(new AppStateItem {Key = "AgentLoginStatus", Value = logout.ToString()});

            return Ok(simpleResult);
        }

        [HttpGet]
        [Route("loginstatus")]
        public IHttpActionResult GetAgentLoginStatus()
        {
            // The stored string is returned unchanged, e.g. "True" after a login and "False" after
            // an unlink of the active user.
            var loginstatus = _localAgentDb.LocalAppStateDal.GetByKey("AgentLoginStatus").Value;

            return Ok(loginstatus);
        }

        [HttpPost]
        [Route("agentmodifyuserrole")]
        public IHttpActionResult AgentModifyUserRole([FromBody] AgentModifyUserRoleRequest data)
        {
            try
            {
                var activeUser = _localAgentDb.LinkedUserDal.GetActiveUser();
                // Client-supplied values are overwritten: the requester becomes the current active
                // user's principal id, or null when there is none, and each call gets a new GUID
                // request id. A null body throws here and is returned as BadRequest.
                data.RequestedPrincipalId = activeUser?.PrincipalId;
                data.RequestId = Guid.NewGuid().ToString();

                var modifyResult = _linkusermanager.ModifyUserRole(data);
                return Ok(modifyResult);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost]
        [Route("unlinkuser")]
        public IHttpActionResult UnlinkUser([FromBody] LocalLinkedUser localLinkedUser)
        {
            // The cloud check comes before the null check, so a null body while disconnected is
            // reported as a disconnect.
            if (!_cloudConnectionManager.IsConnectAllowed)
            {
                return BadRequest("Disconnected from cloud");
            }

            if (localLinkedUser == null)
            {
                return BadRequest("LocalLinkedUser is null");
            }

            // The user name, principal id and contact number are all decoded before the record is
            // handed to the link manager.
            localLinkedUser.UserName = localLinkedUser.UserName.ConvertFromBase64();
            localLinkedUser.PrincipalId = localLinkedUser.PrincipalId.ConvertFromBase64();
            localLinkedUser.ContactNumber = localLinkedUser.ContactNumber.ConvertFromBase64();

            var activeUser = _localAgentDb.LinkedUserDal.GetActiveUser();
            // The active user's name is taken before the unlink call, so the comparison below uses
            // the active user as it was beforehand.
            var currentUserName = activeUser?.UserName;
            var unlinkedUser = _linkusermanager.UnlinkUser(localLinkedUser);

            // Only a successful unlink of the user who was active triggers logout; unlinking any
            // other user leaves login state alone.
            if (unlinkedUser.IsSuccess && (currentUserName == localLinkedUser.UserName))
            {
                // Called for its side effect of storing "False" as the login status; its HTTP
                // result is discarded.
                LogoutUser(false);
                _progressNotifier.RaiseNotifyUnlinkUser(localLinkedUser.IsActive);
            }

            return Ok(unlinkedUser);
        }

        

        [HttpGet]
        [Route("activetfcuser")]
        public IHttpActionResult GetActiveTfcUser()
        {
            // Built from the in-memory settings instance, not the database; GetActiveTfcUserFull
            // reads the full record from the database instead.
            var user = new ActiveTfcUser()
            {
                ActiveTfcUserName = ICAgentSettingsInstance.ActiveTfcUsername,
                ActiveTfcPrincipalId = ICAgentSettingsInstance.ActiveTfcPrincipalId
            };

            if (user == null)
            {
                return BadRequest("ActiveTfcUser is null");
            }

            return Ok(user);
        }

        [HttpGet]
        [Route("activetfcuserfull")]
        public IHttpActionResult GetActiveTfcUserFull()
        {
            var fullUser = _localAgentDb.LinkedUserDal.GetActiveUser();
            if (fullUser == null)
            {
                return BadRequest("ActiveTfcUserFull is null");
            }

            return Ok(fullUser);
        }

        [HttpGet]
        [Route("usersWithContactNumber")]
        public IHttpActionResult GetUsersWithServiceContactNumbers()
        {
            var serviceContactUserNameList = _localAgentDb.LinkedUserDal.GetUsersWithContactNumber();
            if (serviceContactUserNameList == null)
            {

                return BadRequest("ServiceContactUserList is null");
            }

            return Ok(serviceContactUserNameList);
        }

        [HttpGet]
        [Route("getUserContactNumber/{userName}")]
        public IHttpActionResult GetUserServiceContactNumber(string userName)
        {
            userName = userName.ConvertFromBase64();

            // The route value is decoded before lookup, so the database is queried with the plain
            // user name.
            var userContactNumber = _localAgentDb.LinkedUserDal.GetUserServiceContactNumber(userName);
            if (userContactNumber == null)
            {
                return BadRequest("UserContactNumber is null");
            }

            // Only the contact number is returned; it can still be null when the user's record
            // exists but has no number.
            return Ok(userContactNumber?.ContactNumber);
        }

        [ExcludeFromCodeCoverage]
        [HttpGet]
        [Route("activeuserdetailsfromtfc")]
        public IHttpActionResult GetActiveUserDetailsFromTfc()
        {
            try
            {
                var myDetails = _linkusermanager.GetMyDetails();
                return Ok(myDetails);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost]
        [Route("updateServiceContactProvider")]
        public IHttpActionResult UpdateServiceContactProvider([FromBody] string userName)
        {
            try
            {
                var update = _localAgentDb.LinkedUserDal.UpdateServiceContactProvider(userName);
                // A non-zero count means rows changed, and only then is the contact info sent on;
                // the log entry below is written either way.
                if (update != 0)
                {
                    _serviceContactInfoManager.SendServiceContactInfoToSignatureDB();
                }

                _progressNotifier.RaiseNotifyLogOnly(linkUserEventSource, "Updated service contact provider to " + userName);
                return Ok(update);
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(linkUserEventSource,
                    "Failed to update service contact provider to " + userName + ex.Message);
                return BadRequest(ex.Message);
            }
        }

        [HttpPost]
        [Route("updateServiceContactNumber")]
        public IHttpActionResult UpdateServiceContactNumber([FromBody] UpdateLocalUserContactNumber userDetails)
        {
            try
            {
                // Decoding happens before anything else, so a null body throws here and ends in
                // the catch block, which uses null-conditional access for that reason.
                userDetails.UserName = userDetails.UserName.ConvertFromBase64();
                var update = _localAgentDb.LinkedUserDal.UpdateServiceContactNumber(userDetails);

                // A blank or whitespace number also removes the user's service contact provider
                // role, after the number itself has been updated.
                if (string.IsNullOrWhiteSpace(userDetails?.ContactNumber))
                {
                    _localAgentDb.LinkedUserDal.RemoveServiceContactProvider(userDetails?.UserName);
                    _progressNotifier.RaiseNotifyLogOnly(linkUserEventSource,
                        "Contact number is empty for user: " + userDetails.UserName);
                }

                // Contact info is sent on only when the update changed rows; clearing the provider
                // alone does not trigger it.
                if (update != 0)
                {
                    _serviceContactInfoManager.SendServiceContactInfoToSignatureDB();
                }

                _progressNotifier.RaiseNotifyLogOnly(linkUserEventSource, "Updated contact number for user: " + userDetails.UserName);
                return Ok(update);
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(linkUserEventSource,
                    "Failed to update contact number for user: " + userDetails?.UserName + ex.Message);
                return BadRequest(ex.Message);
            }
        }

        [HttpGet]
        [Route("getservicecontactuser")]
        public IHttpActionResult GetServiceContactUser()
        {
            try
            {
                var user = _localAgentDb.LinkedUserDal.GetServiceContactUser();
                // Only the provider's user name is returned, or null when no user holds that role.
                return Ok(user?.UserName);
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(linkUserEventSource,
                    "Failed to getservicecontactuser details" + ex.Message);
                return BadRequest(ex.Message);
            }
        }

        [HttpPost]
        [Route("syncservicecontactinfo")]
        public IHttpActionResult SyncServiceContactInfo()
        {
            try
            {
                // Sends the current service contact info on demand and returns the manager's
                // result; a failure is logged and returned as BadRequest.
                var result = _serviceContactInfoManager.SendServiceContactInfoToSignatureDB();
                return Ok(result);
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(linkUserEventSource,
                    "Failed to SendServiceContactInfo details" + ex.Message);
                return BadRequest(ex.Message);
            }
        }
        #endregion
    }
}
