/*
 * Runs the instrument configuration reporter's startup and periodic operations without letting
 * their exceptions escape. The constructor obtains the reporter once from a factory, keyed by the
 * instrument system type held in InstrumentConfigSystem at that moment. Each public method
 * forwards one call to the reporter. On any exception it logs only the message through the
 * progress notifier and returns normally.
 */
namespace Brimerel.Agent.Service.Logic
{
    using global::Agent.InstrumentConfigReporter;
    using Brimerel.Agent.Service.Contracts;
    using Brimerel.Agent.Service.Model.Util;

    public class InitializeInstrumentConfigSystemManager : IInitializeInstrumentConfigSystemManager
    {
        private const string eventSource = "InitializeInstrumentConfigSystemManager";
        private readonly IProgressNotifier _progressNotifier;
        private readonly IInstrumentConfigReporter _instrumentConfigReporter;

        public InitializeInstrumentConfigSystemManager(
            System.Func<InstrumentSystemDiType, IInstrumentConfigReporter> instrumentConfigReporterFactory,
            IProgressNotifier progressNotifier)
        {
            // The system type is read only here, so a later change to
            // InstrumentConfigSystem.InstrumentSystemType does not switch reporters; an exception
            // from the factory is not caught and fails construction.
            this._instrumentConfigReporter = instrumentConfigReporterFactory.Invoke(InstrumentConfigSystem.InstrumentSystemType);
            this._progressNotifier = progressNotifier;
        }

        public void InitializeSystem()
        {
            try
            {
                this._instrumentConfigReporter.InitializeInstrumentConfigurationSystems();
            }
            catch (System.Exception e)
            {
                // Callers see no failure; only the exception message reaches the log.
                this._progressNotifier.RaiseNotifyLogOnly(eventSource, "Exception initializating Intrument Configuration Reporter on Agent Service Startup : " + e.Message);
            }
        }

        public void UpdateDeviceStatusAndAcqDetail()
        {
            try
            {
                this._instrumentConfigReporter.UpdateDeviceStatusAndAcqDetail();
            }
            catch (System.Exception e)
            {
                this._progressNotifier.RaiseNotifyLogOnly(eventSource, "Exception while Updating Device Status And AcqDetail to cloud:  " + e.Message);
            }
        }

        public void SetChroDataReader()
        {
            try
            {
                this._instrumentConfigReporter.SetChroDataReader();
            }
            catch (System.Exception e)
            {
                this._progressNotifier.RaiseNotifyLogOnly(eventSource, "Exception while Setting Chro DataReader:  " + e.Message);
            }
        }
    }
}
