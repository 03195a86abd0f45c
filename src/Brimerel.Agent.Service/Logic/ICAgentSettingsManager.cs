/*
 * Keeps the process-wide settings in the static ICAgentSettingsInstance in step with the local
 * agent database. Those settings are the registration token, the active user's name, principal id
 * and settings, and the instrument settings. The Load methods copy stored values into memory. The
 * switch, set and delete methods change both memory and database, and the order of those two
 * writes decides what survives a failure. Because the state is static, every instance of this
 * class reads and changes the same values.
 */
namespace Brimerel.Agent.Service.Logic
{
    using System.Diagnostics.CodeAnalysis;
    using Brimerel.Agent.Service.Contracts.Logic;
    using Brimerel.Agent.Service.Contracts.SqLite;
    using Brimerel.Agent.Service.Model.SqliteModel;
    using Brimerel.Agent.Service.Model.Util;

    public class ICAgentSettingsManager : IICAgentSettingsManager
    {
        private readonly ILocalAgentDb _localAgentDb;
        /// <summary>
        /// Read-only view of the static token, so it is null after DeleteTokenOnUnregister and can
        /// change between two reads if any caller assigns it.
        /// </summary>
        public ILocalInstrumentRegistrationGetter Token => ICAgentSettingsInstance.Token;

        public ICAgentSettingsManager(ILocalAgentDb localAgentDb)
        {
            this._localAgentDb = localAgentDb;
        }

        public void LoadInstToken()
        {
            ICAgentSettingsInstance.Token = this._localAgentDb.InstrumentRegistrationDal.Get();
        }

        public void LoadActiveUser()
        {
            var activeUser = this._localAgentDb.LinkedUserDal.GetActiveUser();
            // With no active user stored, the in-memory identity is cleared and default user
            // settings are used rather than any stored ones.
            if (activeUser == null)
            {
                ICAgentSettingsInstance.ActiveTfcUsername = null;
                ICAgentSettingsInstance.ActiveTfcPrincipalId = null;
                ICAgentSettingsInstance.UserSettings = ICAgentUserSettings.Default();
            }
            else
            {
                ICAgentSettingsInstance.ActiveTfcUsername = activeUser.UserName;
                ICAgentSettingsInstance.ActiveTfcPrincipalId = activeUser.PrincipalId;
                ICAgentSettingsInstance.UserSettings = this._localAgentDb.UserSettingsDal.Load(activeUser.UserName);
            }
        }

        public void LoadInstSettings()
        {
            ICAgentSettingsInstance.InstSettings = this._localAgentDb.InstSettingsDal.Load();
        }

        public void SwitchActiveUser(string userName)
        {
            // The database update returns the principal id stored for userName, which is then
            // cached; the user's settings are loaded by the same name.
            var principalId = this._localAgentDb.LinkedUserDal.UpdateActiveUser(userName);
            ICAgentSettingsInstance.ActiveTfcUsername = userName;
            ICAgentSettingsInstance.ActiveTfcPrincipalId = principalId;
            ICAgentSettingsInstance.UserSettings = this._localAgentDb.UserSettingsDal.Load(userName);
        }

        public void SetNoActiveUserOnUnregister()
        {
            ICAgentSettingsInstance.ActiveTfcUsername = null;
            ICAgentSettingsInstance.ActiveTfcPrincipalId = null;
            // Settings for every user and every linked user are deleted, not only the active
            // one's, and the in-memory settings then fall back to defaults.
            this._localAgentDb.UserSettingsDal.DeleteSettingsforAllUsers();
            this._localAgentDb.LinkedUserDal.DeleteAll();
            ICAgentSettingsInstance.UserSettings = ICAgentUserSettings.Default();
        }

        public void SetInstrumentSettingsToDefault()
        {
            // Defaults are saved before they are cached, so if Save throws, the in-memory settings
            // keep their previous values.
            var defaultSettings = this._localAgentDb.InstSettingsDal.DefaultInstSettings();
            this._localAgentDb.InstSettingsDal.Save(defaultSettings);
            ICAgentSettingsInstance.InstSettings = defaultSettings;
        }

        /// <summary>
        /// Sets the local instrument registration/token and
        /// saves it into the agent database.
        /// </summary>
        /// <param name="reg">The data for the token.</param>
        [ExcludeFromCodeCoverage]
        public void SetTokenOnRegister(LocalInstrumentRegistration reg)
        {
            // Memory is updated before the encrypted insert, so an insert that throws leaves the
            // new token in memory but not stored.
            ICAgentSettingsInstance.Token = reg;
            this._localAgentDb.InstrumentRegistrationDal.EncryptAndInsert(reg);
        }

        /// <summary>
        /// Removes the local instrument registration/token
        /// from the agent memory and the database.
        /// </summary>
        public void DeleteTokenOnUnregister()
        {
            // Memory is cleared first; if the delete then throws, the stored registration remains
            // and LoadInstToken would load it again.
            ICAgentSettingsInstance.Token = null;
            this._localAgentDb.InstrumentRegistrationDal.Delete();
        }

        /// <summary>
        /// Removes the local icon instrument registration
        /// from the database.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public void DeleteIconTokenOnUnregister()
        {
            // Only the icon registration is deleted; the in-memory token and the main registration
            // are left as they are.
            this._localAgentDb.InstrumentRegistrationDal.DeleteIconInstrumentRegistration();
        }

        /// <summary>
        /// This is necessary since the true browser name is part of the token.
        /// </summary>
        /// <param name="instName">the name of the instrument in controlpanel.</param>
        public void RenameInstrument(string instName)
        {
            // Requires a loaded token: if Token is null this line throws before the database is
            // updated.
            ICAgentSettingsInstance.Token.InstrumentName = instName;
            this._localAgentDb.InstrumentRegistrationDal.UpdateInstrumentName(instName);
        }
    }
}
