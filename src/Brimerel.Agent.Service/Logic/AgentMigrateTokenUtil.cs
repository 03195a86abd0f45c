/*
 * Moves an instrument from its icon registration to a regular one. MigrateIconTokenToAdaptIsNeeded
 * is true only when the agent has no token and an icon registration is stored.
 * MigrateIconTokenToAdapt relies on that check, because it uses the icon registration without
 * testing for null. It sends that registration's device id and unencrypted master token to the
 * cloud and stores the returned pair. MigrateIconTokenToAdaptFailedSoUnregister drops the icon
 * registration when the caller gives up. On success the stored registration is reloaded into the
 * shared ICAgentSettingsInstance.Token.
 */
using System;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Logic
{
    /// <summary>
    /// Migrates the token of an instrument registered by an older ("icon") agent, kept as the second registration,
    /// to an Adapt token: the cloud exchanges it, and the exchanged token becomes the current registration.
    /// </summary>
    public class AgentMigrateTokenUtil : IAgentMigrateTokenUtil
    {
        private const string EventSource = "MigrateToken";
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IGwClientFactory _gwClientFactory;
        private readonly IProgressNotifier _progressNotifier;

        public AgentMigrateTokenUtil(ILocalAgentDb localAgentDb, IGwClientFactory gwClientFactory, IProgressNotifier progressNotifier)
        {
            _localAgentDb = localAgentDb;
            _gwClientFactory = gwClientFactory;
            _progressNotifier = progressNotifier;
        }

        public bool MigrateIconTokenToAdaptIsNeeded()
        {
            // An agent that already has a token never migrates, even while an icon registration is
            // still stored.
            return !ICAgentSettingsInstance.HasToken() && _localAgentDb.InstrumentRegistrationDal.GetIconInstrumentRegistration() != null;
        }

        public bool MigrateIconTokenToAdapt()
        {
            var iconRegistration = _localAgentDb.InstrumentRegistrationDal.GetIconInstrumentRegistration();
            var result = _gwClientFactory.MigrateIconTokenToAdapt(new MigrateInstrumentToken
            {
                DeviceId = iconRegistration.DeviceId,
                IconToken = iconRegistration.MasterTokenUnencrypted
            });
            // A null result and an unsuccessful one are handled alike. The icon registration stays
            // in place, so the caller can retry or abandon it.
            if (result == null || !result.IsSuccess)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Icon token migration failed: {result?.Error}");
                return false;
            }

            // The returned device id and master token are written into the same object.
            // EncryptAndInsert stores it as a regular registration before the icon one is deleted,
            // so a failed delete leaves both registrations rather than neither.
            iconRegistration.DeviceId = result.Result.DeviceId;
            iconRegistration.MasterTokenUnencrypted = result.Result.MasterToken;
            _localAgentDb.InstrumentRegistrationDal.EncryptAndInsert(iconRegistration);
            _localAgentDb.InstrumentRegistrationDal.DeleteIconInstrumentRegistration();
            // The registration is read back from the database, so the shared settings hold what
            // Get returns.
            ICAgentSettingsInstance.Token = _localAgentDb.InstrumentRegistrationDal.Get();
            _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Icon token migrated for device {iconRegistration.DeviceId}");
            return true;
        }

        public void MigrateIconTokenToAdaptFailedSoUnregister()
        {
            _localAgentDb.InstrumentRegistrationDal.DeleteIconInstrumentRegistration();
            _progressNotifier.RaiseNotifyLogOnly(EventSource, "Icon token removed: the instrument must be registered again");
        }
    }
}
