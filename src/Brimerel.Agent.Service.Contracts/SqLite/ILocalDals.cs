using System;
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.ServiceBundle;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>What the rest of the agent reads from the instrument registration (the "token").</summary>
    public interface ILocalInstrumentRegistrationGetter
    {
        /// <summary>
        /// All members are read-only except InstrumentName.
        /// </summary>
        string DeviceId { get; }
        string MasterTokenUnencrypted { get; }
        string InstrumentName { get; set; }
        LocalRegistrationSummary ToSummary(bool hasToken);
    }

    public interface ILocalInstrumentRegistrationDal
    {
        /// <summary>The current registration (secrets decrypted), or null when not registered.</summary>
        LocalInstrumentRegistration Get();
        /// <summary>
        /// Always writes the current registration (slot 1), encrypting the master token and private
        /// key; null throws ArgumentNullException.
        /// </summary>
        void EncryptAndInsert(LocalInstrumentRegistration reg);
        /// <summary>
        /// Removes slot 1 only; the legacy registration in slot 2 has its own delete.
        /// </summary>
        void Delete();
        /// <summary>Deletes the legacy ("icon") registration kept in slot 2.</summary>
        void DeleteIconInstrumentRegistration();
        /// <summary>The legacy ("icon") registration kept in slot 2, or null.</summary>
        LocalInstrumentRegistration GetIconInstrumentRegistration();
        /// <summary>
        /// Renames only the current registration in slot 1.
        /// </summary>
        void UpdateInstrumentName(string instName);
    }

    public interface ISerialNumberManualDal
    {
        /// <summary>The manually entered MS serial number of older agents, or null.</summary>
        LocalSerialNumberManual Get();
        void Delete();
    }

    public interface ILocalBufferedMessageDal
    {
        void InsertMessage(AddInstrumentEvent message);
        /// <summary>The oldest buffered messages, at most <paramref name="max"/>.</summary>
        List<LocalBufferedMessage> GetMessages(int max);
        void DeleteMessages(IEnumerable<int> ids);
        void DeleteAll();
    }

    public interface ILocalUserSettingsDal
    {
        /// <summary>The settings of the user, or the defaults when none were saved.</summary>
        ICAgentUserSettings Load(string userName);
        void Update(string userName, ICAgentUserSettings settings);
        void DeleteSettingsforAllUsers();
    }

    public interface ILocalInstSettingsDal
    {
        /// <summary>The saved instrument settings, or the defaults when none were saved.</summary>
        ICAgentInstSettings Load();
        /// <summary>Same as <see cref="Load"/>.</summary>
        ICAgentInstSettings Get();
        void Save(ICAgentInstSettings settings);
        ICAgentInstSettings DefaultInstSettings();
    }

    public interface ILocalLinkedUserDal
    {
        LocalLinkedUser GetLinkedUserByUserName(string userName);
        List<LocalLinkedUser> ListLinkedUsers();
        /// <summary>
        /// At most one user is active, because UpdateActiveUser makes its user the only active one.
        /// </summary>
        LocalLinkedUser GetActiveUser();
        List<LocalLinkedUser> GetUsersWithContactNumber();
        LocalLinkedUser GetUserServiceContactNumber(string userName);
        /// <summary>Makes the user the (only) service contact; returns the rows changed for that user.</summary>
        int UpdateServiceContactProvider(string userName);
        int UpdateServiceContactNumber(UpdateLocalUserContactNumber details);
        void RemoveServiceContactProvider(string userName);
        /// <summary>
        /// At most one service contact, because UpdateServiceContactProvider makes its user the
        /// only one.
        /// </summary>
        LocalLinkedUser GetServiceContactUser();
        void DeleteAll();
        void Delete(string userName);
        /// <summary>Inserts or replaces the user.</summary>
        void Insert(LocalLinkedUser user);
        /// <summary>Makes the user the only active one; returns its principal id (null when not linked).</summary>
        string UpdateActiveUser(string userName);
    }

    /// <summary>Key/value store of the agent's state.</summary>
    public interface ILocalAppStateDal
    {
        /// <summary>
        /// An existing key is overwritten.
        /// </summary>
        void Upsert(AppStateItem item);
        /// <summary>Never null: an absent key gives an item whose Value is null.</summary>
        AppStateItem GetByKey(string key);
        /// <summary>
        /// After deletion GetByKey still returns an item, with a null Value, so callers test Value,
        /// not the item.
        /// </summary>
        void DeleteRowEntry(string key);
    }

    public interface ILocalLastSeenCommandDal
    {
        /// <summary>
        /// Saving -1 cannot be told apart from nothing saved.
        /// </summary>
        void Save(int lastSeen);
        /// <summary>-1 when nothing was saved.</summary>
        int Get();
    }

    public interface ILocalLastReceivedCommandDal
    {
        void Save(int lastReceived);
        int Get();
    }

    public interface ILocalInstalledSoftwareDal
    {
        List<LocalInstalledSoftware> Get();
        void ReplaceAll(List<LocalInstalledSoftware> current);
        void DeleteAll();
    }

    public interface ILocalInstrumentConfigurationDal
    {
        /// <summary>Never null.</summary>
        List<LocalInstrumentConfiguration> Get();
        bool DeleteAllAndInsert(List<LocalInstrumentConfiguration> configs);
        /// <summary>On unregister: forgets manually entered serial numbers and the service provider.</summary>
        void UpdateSerialNumberAndServiceProvider();
    }

    /// <summary>Service bundle history, one row per request id.</summary>
    public interface ILocalServiceBundleHistoryDal
    {
        /// <summary>Inserts, or replaces the row with the same RequestId.</summary>
        void InsertOrUpdate(ServiceBundleHistory history);
        ServiceBundleHistory GetByRequestId(string requestId);
        ServiceBundleHistory GetByUploadRequestId(int uploadRequestId);
        List<ServiceBundleHistory> GetAll();
        /// <summary>
        /// Returns the rows deleted: 0 when no row has the request id, and at most 1 since there is
        /// one row per request id.
        /// </summary>
        int DeleteByRequestId(string requestId);
        void DeleteAllServiceBundleHistory();
    }

    public interface ILocalUploadRequestDal
    {
        void Insert(LocalUploadRequest request);
        /// <summary>Marks the request completed; it succeeded when uploadError is empty.</summary>
        void UpdateIsCompleted(int id, string uploadError, string uploadData);
        /// <summary>The oldest pending request, or null when the queue is empty.</summary>
        LocalUploadRequest GetNextUploadFile();
        /// <summary>
        /// 0 exactly when GetNextUploadFile returns null.
        /// </summary>
        int CountPendingUploadRequests();
        /// <summary>Completes every pending request as cancelled; returns how many.</summary>
        int CancelAllUploadRequests();
        void DeleteAllUploadRequests();
    }

    public interface ILocalFileExtensionsDal
    {
        /// <summary>True if the extension, file name, or any of a list of names (separated by | ; , or new lines) is risky.</summary>
        bool CheckForRiskyFileExtensions(string fileNameOrList);
        /// <summary>Replaces the risky-extension list.</summary>
        void InsertFileExtensions(IEnumerable<string> extensions);
    }

    public interface ILocalSymptomCodeDal
    {
        void Save(string materialId, global::Brimerel.ICSCommon.Model.SymptomCode.SymptomCode symptomCode);
        /// <summary>null when nothing is stored for the material.</summary>
        global::Brimerel.ICSCommon.Model.SymptomCode.SymptomCode Get(string materialId);
        List<string> GetMaterialIds();
    }

    public interface ILocalMethodRuntimeDal
    {
    }

    public interface ILocalInstrumentConfigurationHistoryDal
    {
    }

    /// <summary>The local electronic-signature store (its own SQLite file): packets kept until the cloud has them.</summary>
    public interface ISignatureDb
    {
        void InitializeInstance(IProgressNotifier progressNotifier);
        /// <summary>Stores a signature packet (JSON); returns its id.</summary>
        int InsertSignature(string deviceId, string packetJson);
        /// <summary>Unsent records created at or after <paramref name="sinceUtc"/>, oldest first.</summary>
        List<LocalSignatureRecord> GetUnsentSignatures(DateTime sinceUtc);
        /// <summary>
        /// A record marked sent no longer comes back from GetUnsentSignatures.
        /// </summary>
        void MarkSent(int id);
        void MarkFailed(int id, string error);
        /// <summary>Deletes records created before <paramref name="cutoffUtc"/>; returns how many.</summary>
        int DeleteOlderThan(DateTime cutoffUtc);
        /// <summary>Keeps the one row of service contact information (replaced on each call).</summary>
        void SaveServiceContactInfo(string deviceId, string instrumentName, string serialNumbers, string contactUserName, string contactNumber);
    }
}
