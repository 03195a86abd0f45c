using System.Data.SQLite;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>
    /// Facade over the agent's local SQLite database: one open connection shared by all DALs.
    /// </summary>
    public interface ILocalAgentDb
    {
        void InitializeInstance();

        ILocalInstrumentRegistrationDal InstrumentRegistrationDal { get; }
        ISerialNumberManualDal SerialNumberManualDal { get; }
        ILocalBufferedMessageDal BufferedMessageDal { get; }
        ILocalMethodRuntimeDal MethodRuntimeDal { get; }
        ILocalUserSettingsDal UserSettingsDal { get; }
        ILocalInstSettingsDal InstSettingsDal { get; }
        ILocalLinkedUserDal LinkedUserDal { get; }
        ILocalAppStateDal LocalAppStateDal { get; }
        ILocalLastReceivedCommandDal LocalLastReceivedCommandDal { get; }
        ILocalLastSeenCommandDal LocalLastSeenCommandDal { get; }
        IAgentServiceManifestDal AgentServiceManifestDal { get; }
        ILocalInstalledSoftwareDal LocalInstalledSoftwareDal { get; }
        ILocalInstrumentConfigurationDal LocalInstrumentConfigurationDal { get; }
        ILocalInstrumentConfigurationHistoryDal LocalInstrumentConfigurationHistoryDal { get; }
        ILocalServiceBundleHistoryDal LocalServiceBundleHistoryDal { get; }
        ILocalUploadRequestDal LocalUploadRequestDal { get; }
        ILocalSymptomCodeDal LocalSymptomCodeDal { get; }
        ILocalFileExtensionsDal LocalFileExtensionsDal { get; }
        ISynchronizeDataToCloud SynchronizeManager { get; }
    }

    /// <summary>Opens (and creates on first use) the agent's local SQLite database.</summary>
    public interface ISQLiteConnFactory
    {
        SQLiteConnection CreateSQLiteConnection();
    }

    /// <summary>Sends the buffered instrument events to the cloud.</summary>
    public interface ISynchronizeDataToCloud
    {
        /// <param name="immediately">true: send now on the caller's thread; false: send in the background.</param>
        void TrySynchronize(bool immediately);
    }

    /// <summary>The agent service manifest (who/what this agent is), kept beside the database.</summary>
    public interface IAgentServiceManifestDal
    {
        void Save();
        void Delete();
    }
}
