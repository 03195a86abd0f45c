/*
 * Manages which cloud users are linked to this instrument and keeps the local linked-user table in
 * step with the cloud. Linking and unlinking first check the local table, then call the
 * per-platform cloud service chosen by FeatureToggle.TfcPlatform. They change the local table only
 * after the cloud call succeeds, and role changes work the same way. Refusals come back as a
 * LocalSimpleResult with Error set, while GetCodes and GetMyDetails throw. The nested legacy class
 * passes each call straight to the gateway client.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceConnect;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Gw;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Model.UserDetails;

namespace Brimerel.Agent.Service.DeviceConnect.LinkUserManager
{
    /// <summary>
    /// Links cloud users to this instrument and unlinks them (cloud first, then the local linked-user table),
    /// changes their roles and reads the active user's details. The cloud calls that differ per platform go
    /// through ILinkUserManagerWebInternal.
    /// </summary>
    public class LinkUserManager : ILinkUserManager
    {
        private const string EventSource = "LinkUser";
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IGwClientFactory _gwClientFactory;
        private readonly IProgressNotifier _progressNotifier;
        private readonly Func<TfcInstrumentPlatform, ILinkUserManagerWebInternal> _webInternalFactory;

        public LinkUserManager(ILocalAgentDb localAgentDb, IGwClientFactory gwClientFactory, IProgressNotifier progressNotifier,
            Func<TfcInstrumentPlatform, ILinkUserManagerWebInternal> webInternalFactory)
        {
            _localAgentDb = localAgentDb;
            _gwClientFactory = gwClientFactory;
            _progressNotifier = progressNotifier;
            _webInternalFactory = webInternalFactory;
        }

        // The per-platform cloud calls.
        private ILinkUserManagerWebInternal Web => _webInternalFactory(FeatureToggle.TfcPlatform);

        public LocalSimpleResult LinkUser(LocalLinkUser user)
        {
            var result = new LocalSimpleResult();
            // Refuses before any cloud call when the instrument has no registration token or the
            // user name already has a local row.
            if (!ICAgentSettingsInstance.HasToken())
            {
                result.Error = "Instrument is not registered";
                return result;
            }
            if (_localAgentDb.LinkedUserDal.GetLinkedUserByUserName(user.UserName) != null)
            {
                result.Error = $"User '{user.UserName}' is already linked to this instrument";
                return result;
            }

            var linked = Web.LinkUser(new UserRegistrationRequestSM { Username = user.UserName, Password = user.Password });
            // The cloud answer counts as a link only when it succeeded and carries a principal id,
            // which is stored on the local row.
            if (linked == null || !linked.IsSuccess || string.IsNullOrEmpty(linked.Result?.UserPrincipalId))
            {
                // An Unauthorized status, or an answer that has a result but no principal id, is
                // shown as bad credentials. Any other failure shows the cloud's error detail, or
                // its error when the detail is null.
                result.Error = linked?.StatusCode == System.Net.HttpStatusCode.Unauthorized || linked?.Result != null
                    ? "Enter Valid Username And Password"
                    : "Unable to link user: " + (linked?.ErrorDetail ?? linked?.Error);
                _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Link of '{user.UserName}' refused: {result.Error}");
                return result;
            }

            // The first user linked to an instrument with no active user and no linked rows
            // becomes Admin; every later one becomes User. A null list counts as empty.
            var anyLinked = _localAgentDb.LinkedUserDal.GetActiveUser() != null
                            || (_localAgentDb.LinkedUserDal.ListLinkedUsers()?.Any() ?? false);
            _localAgentDb.LinkedUserDal.Insert(new LocalLinkedUser
            {
                UserName = user.UserName,
                PrincipalId = linked.Result.UserPrincipalId,
                Role = anyLinked ? LocalInstUserRole.User : LocalInstUserRole.Admin
            });
            _progressNotifier.RaiseNotify(EventSource, $"User '{user.UserName}' linked to this instrument", ProgressNotifyColor.Success);
            return result;
        }

        /// <summary>
        /// The text of the QR code a phone or browser reads to link a user to this instrument: the device id,
        /// the instrument name and a short link code worked out from the registration (device id and instrument token).
        /// </summary>
        public string GetCodes()
        {
            var token = ICAgentSettingsInstance.Token;
            if (!ICAgentSettingsInstance.HasToken() || string.IsNullOrEmpty(token?.DeviceId))
            {
                throw new InvalidOperationException("Instrument is not registered");
            }
            // The device id and instrument name are URL-escaped, and a null name gives an empty
            // name parameter.
            return $"brimerel-link://device/{Uri.EscapeDataString(token.DeviceId)}?name={Uri.EscapeDataString(token.InstrumentName ?? "")}&code={LinkCode(token.DeviceId, token.MasterTokenUnencrypted)}";
        }

        /// <summary>
        /// Hashes "deviceId:masterToken" as UTF-8 with SHA-256 and keeps the first eight hex
        /// digits, upper case as BitConverter writes them, split four and four into a code shaped
        /// like 1A2B-3C4D. The same device id and token always give the same code, and a different
        /// master token gives a different input.
        /// </summary>
        public static string LinkCode(string deviceId, string masterToken)
        {
            using (var sha = SHA256.Create())
            {
                var hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(deviceId + ":" + masterToken))).Replace("-", "");
                return hex.Substring(0, 4) + "-" + hex.Substring(4, 4);
            }
        }

        public LocalSimpleResult ModifyUserRole(AgentModifyUserRoleRequest data)
        {
            var result = new LocalSimpleResult();
            // The role is changed in the cloud first. The local row is touched only when that call
            // succeeds, and a cloud failure shows up only in Error and the log.
            var modified = Web.ModifyUserRole(data);
            if (modified == null || !modified.IsSuccess)
            {
                result.Error = "Unable to modify the user role: " + (modified?.ErrorDetail ?? modified?.Error);
            }
            else
            {
                // Matches on principal id when the request carries one, or on user name; the first
                // matching row wins.
                var local = _localAgentDb.LinkedUserDal.ListLinkedUsers()?.FirstOrDefault(u =>
                    (!string.IsNullOrEmpty(data.UserPrincipalId) && u.PrincipalId == data.UserPrincipalId) || u.UserName == data.UserName);
                LocalInstUserRole role;
                // Takes the role from the cloud answer, falling back to the requested role, parsed
                // case-insensitively. When the role name is unknown or no local row matches, the
                // table stays unchanged and Error is not set.
                if (local != null && Enum.TryParse(modified.Result?.NewRole ?? data.NewRole, true, out role))
                {
                    var oldRole = local.Role.ToString();
                    local.Role = role;
                    // The changed row is written back through Insert. The change is then announced
                    // with the old and new role names through the static ProgressNotifier instance
                    // rather than the injected notifier.
                    _localAgentDb.LinkedUserDal.Insert(local);
                    Brimerel.Agent.Service.Util.ProgressNotifier.Instance.RaiseNotifyModifyUserRole(local.UserName, oldRole, role.ToString());
                }
            }
            _progressNotifier.RaiseNotifyLogOnly(EventSource, "Modify user role request " + data.RequestId + ": " + (result.Error ?? "done"));
            return result;
        }

        public LocalSimpleResult UnlinkUser(LocalLinkedUser user)
        {
            var result = new LocalSimpleResult();
            var local = _localAgentDb.LinkedUserDal.GetLinkedUserByUserName(user.UserName);
            if (local == null)
            {
                result.Error = $"User '{user.UserName}' is not linked to this instrument";
                return result;
            }
            // Counts the Admin rows, with zero for a null list. An admin is refused when at most
            // one admin exists, so the last admin cannot be unlinked here.
            var admins = _localAgentDb.LinkedUserDal.ListLinkedUsers()?.Count(u => u.Role == LocalInstUserRole.Admin) ?? 0;
            if (local.Role == LocalInstUserRole.Admin && admins <= 1)
            {
                result.Error = "The only admin user cannot be unlinked";
                return result;
            }

            // The cloud is unlinked first, using the principal id from the local row. If that call
            // fails the local row is kept, so the user still shows as linked.
            var unlinked = Web.UnLinkUser(new UnlinkUserRequestSM { Username = local.UserName, UserPrincipalId = local.PrincipalId });
            if (unlinked == null || !unlinked.IsSuccess)
            {
                result.Error = "Unable to unlink user: " + (unlinked?.ErrorDetail ?? unlinked?.Error);
                return result;
            }
            _localAgentDb.LinkedUserDal.Delete(local.UserName);
            _progressNotifier.RaiseNotify(EventSource, $"User '{local.UserName}' unlinked from this instrument", ProgressNotifyColor.Info);
            return result;
        }

        /// <summary>The active user's details from the cloud; throws when the cloud does not answer.</summary>
        public SimpleUserDetails GetMyDetails()
        {
            // Reads through the gateway client factory directly, not through the per-platform
            // service that the other calls use.
            var details = _gwClientFactory.GetMyDetails();
            if (details == null || !details.IsSuccess)
            {
                throw new InvalidOperationException("Unable to read the user details: " + (details?.ErrorDetail ?? details?.Error));
            }
            return details.Result;
        }

        /// <summary>The user-link calls of the legacy (gateway) platform.</summary>
        public class LinkUserManagerWebLegacy : ILinkUserManagerWebInternal
        {
            private readonly IGwClientFactory _gwClientFactory;

            public LinkUserManagerWebLegacy(IGwClientFactory gwClientFactory)
            {
                _gwClientFactory = gwClientFactory;
            }

            /// <summary>
            /// Each legacy call returns the gateway client's result unchanged, null or failed
            /// results included, and LinkUserManager checks them.
            /// </summary>
            public BaseResult<UserRegistrationResultSM> LinkUser(UserRegistrationRequestSM data)
            {
                return _gwClientFactory.LinkUser(data);
            }

            public BaseResult<UnlinkUserResult> UnLinkUser(UnlinkUserRequestSM data)
            {
                return _gwClientFactory.UnLinkUser(data);
            }

            public BaseResult<AgentModifyUserRoleResponse> ModifyUserRole(AgentModifyUserRoleRequest data)
            {
                return _gwClientFactory.AgentModifyUserRole(data);
            }
        }
    }
}
