/*
 * Holds the agent's local SQLite database. InitializeInstance opens one connection through the
 * connection factory and builds the data-access objects on it, resolving the gateway client
 * factory and progress notifier from the static DI container. Callers must run InitializeInstance
 * before reading any property, since all of them are unset until then. Dispose closes the shared
 * connection once.
 */
using Autofac;
using System;
using System.Data.Common;
using System.Data.SQLite;
using Brimerel.Agent.InstrumentConfigReporter.AgentServiceManifest;
using Brimerel.Agent.InstrumentConfigReporter.Bl;
using Brimerel.Agent.InstrumentConfigReporter.Dal.Connection;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Startup;

namespace Brimerel.Agent.Service.Db
{
    public class LocalAgentDb : ILocalAgentDb, IDisposable
    {
        /// <summary>
        /// The factory is fixed at construction; each InitializeInstance call asks it for a new
        /// connection.
        /// </summary>
        private readonly ISQLiteConnFactory _sqLiteConnFactory = new SQLiteConnFactory();
        private IGwClientFactory _gwClientFactory;
        private IProgressNotifier _progressNotifier;
        /// <summary>
        /// Guards Dispose so the connection is closed only once. InitializeInstance clears the
        /// flag, letting a later Dispose close the newly opened connection.
        /// </summary>
        private bool _isDisposed;

        public void InitializeInstance()
        {
            _isDisposed = false;
            // The static container must already be built when this runs, since both services are
            // resolved from it here.
            _gwClientFactory = AgentDIBootstraper.DIContainer.Resolve<IGwClientFactory>();
            _progressNotifier = AgentDIBootstraper.DIContainer.Resolve<Contracts.IProgressNotifier>();

            // All DALs except AgentServiceManifestDal receive this same connection object, so
            // closing it affects them all.
            SQLiteConnection = _sqLiteConnFactory.CreateSQLiteConnection();
            InstrumentRegistrationDal = new LocalInstrumentRegistrationDal(SQLiteConnection);
            SerialNumberManualDal = new LocalSerialNumberManualDal(SQLiteConnection);
            BufferedMessageDal = new LocalBufferedMessageDal(SQLiteConnection);
            MethodRuntimeDal = new LocalMethodRuntimeDal(SQLiteConnection);
            UserSettingsDal = new LocalUserSettingsDal(SQLiteConnection);
            InstSettingsDal = new LocalInstSettingsDal(SQLiteConnection);
            LinkedUserDal = new LocalLinkedUserDal(SQLiteConnection);
            LocalAppStateDal = new LocalAppStateDal(SQLiteConnection);
            LocalLastReceivedCommandDal = new LocalLastReceivedCommandDal(SQLiteConnection);
            // global:: is needed because a bare Agent would resolve against the enclosing
            // namespace's own Agent segment.
            LocalLastSeenCommandDal = new global::Agent.InstrumentConfigReporter.Dal.LocalLastSeenCommandDal(SQLiteConnection);
            // The manifest DAL is built from the progress notifier only, not from the SQLite
            // connection.
            AgentServiceManifestDal = new AgentServiceManifestDal(_progressNotifier);
            LocalInstalledSoftwareDal = new LocalInstalledSoftwareDal(SQLiteConnection);
            LocalInstrumentConfigurationDal = new LocalInstrumentConfigurationDal(SQLiteConnection);
            LocalInstrumentConfigurationHistoryDal = new LocalInstrumentConfigurationHistoryDal(SQLiteConnection);
            // This must come after BufferedMessageDal is assigned, since the synchronizer is
            // handed that DAL.
            SynchronizeManager = new SynchronizeDataToCloud(_gwClientFactory, BufferedMessageDal, _progressNotifier);
            LocalServiceBundleHistoryDal = new LocalServiceBundleHistoryDal(SQLiteConnection);
            LocalUploadRequestDal = new LocalUploadRequestDal(SQLiteConnection);
            LocalSymptomCodeDal = new LocalSymptomCodeDal(SQLiteConnection);
            LocalFileExtensionsDal = new LocalFileExtensionsDal(SQLiteConnection);
        }
        public SQLiteConnection SQLiteConnection { get; private set; }
        /// <summary>
        /// A few DALs have public setters, so unlike the private-set ones they can be replaced
        /// after InitializeInstance.
        /// </summary>
        public ILocalInstrumentRegistrationDal InstrumentRegistrationDal { get; set; }
        public ISerialNumberManualDal SerialNumberManualDal { get; set; }
        public ILocalBufferedMessageDal BufferedMessageDal { get; private set; }
        public ILocalMethodRuntimeDal MethodRuntimeDal { get; private set; }
        public ILocalUserSettingsDal UserSettingsDal { get; private set; }
        public ILocalInstSettingsDal InstSettingsDal { get; private set; }
        public ILocalLinkedUserDal LinkedUserDal { get; private set; }
        public ILocalAppStateDal LocalAppStateDal { get; private set; }
        public ILocalLastReceivedCommandDal LocalLastReceivedCommandDal { get; private set; }
        public ILocalLastSeenCommandDal LocalLastSeenCommandDal { get; private set; }
        public IAgentServiceManifestDal AgentServiceManifestDal { get; private set; }
        public ILocalInstalledSoftwareDal LocalInstalledSoftwareDal { get; private set; }
        public ILocalInstrumentConfigurationDal LocalInstrumentConfigurationDal { get; set; }
        public ILocalInstrumentConfigurationHistoryDal LocalInstrumentConfigurationHistoryDal { get; set; }
        public ILocalServiceBundleHistoryDal LocalServiceBundleHistoryDal { get; private set; }
        public ILocalUploadRequestDal LocalUploadRequestDal { get; private set; }
        public ILocalSymptomCodeDal LocalSymptomCodeDal { get; private set; }
        public ILocalFileExtensionsDal LocalFileExtensionsDal { get; private set; }
        public ISynchronizeDataToCloud SynchronizeManager { get; private set; }

        public void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                // Close runs on the connection created in InitializeInstance, so Dispose requires
                // that initialisation has already happened.
                SQLiteConnection.Close();
            }
        }
    }
}
