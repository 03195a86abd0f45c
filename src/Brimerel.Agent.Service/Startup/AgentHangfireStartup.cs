using Autofac;
using Hangfire;
using Hangfire.Autofac;
using Hangfire.MemoryStorage;
using System;
using System.Linq.Expressions;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;

namespace Brimerel.Agent.Service.Startup
{
    public class AgentHangfireStartup : IAgentHangfireStartup
    {
        private static BackgroundJobServer _server;

        /// <summary>
        /// AgentDIBootstraper.Define must already have run, or a null container is handed to the
        /// activator.
        /// </summary>
        public void ConfigureHangfire()
        {
            // Memory storage keeps no jobs or recurring schedules across restarts, so DefineJobs
            // registers everything again on every start.
            Hangfire.GlobalConfiguration.Configuration
                .UseMemoryStorage()
                .UseAutofacActivator(AgentDIBootstraper.DIContainer);
            _server = new BackgroundJobServer();
            DefineJobs();
        }

        private void DefineJobs()
        {
            // Base delay. The immediate signature retry uses twice this value, i.e. 60 seconds.
            int hangfireJobInitialDelaySeconds = 30;

            // Delay running installed software, just because sometimes (just in debug?) it immediately tries connecting
            BackgroundJob.Schedule<IInstalledSoftwareManager>(
                x => x.CheckForNewInstalledSoftware(false), TimeSpan.FromSeconds(hangfireJobInitialDelaySeconds));

            RecurringJob.AddOrUpdate(() => Agent.InstrumentConfigReporter.Dal.SqLite.DataCleanupManager.CleanupOldSqliteRecords(), Cron.Daily);

            // One-off sync 20 seconds after start, then hourly through the recurring job below.
            BackgroundJob.Schedule(() => StartupHelper.TrySyncHangfireJob(), TimeSpan.FromSeconds(20));
            RecurringJob.AddOrUpdate(() => StartupHelper.TrySyncHangfireJob(), Cron.HourInterval(1));

            // Send any unsent signatures from the past few days (once an hour, as well as once right after startup)
            RecurringJob.AddOrUpdate<ILocalSignatureRetryLogic>(x => x.RetrySendingSignature(), Cron.Hourly);
            var retrySignatureImmediatelyJob = BackgroundJob.Schedule<ILocalSignatureRetryLogic>(x => x.RetrySendingSignature(), TimeSpan.FromSeconds(hangfireJobInitialDelaySeconds * 2));

            // Cleanup old signature records (once a week, as well as once after the first retry batch)
            RecurringJob.AddOrUpdate<ILocalSignatureRetryLogic>(x => x.CleanupOldSignatureRecords(), Cron.Weekly(DayOfWeek.Sunday));
            // Runs cleanup after the one-off retry whatever its final state, including failure, so
            // cleanup does not depend on the retry succeeding.
            BackgroundJob.ContinueWith<ILocalSignatureRetryLogic>(retrySignatureImmediatelyJob, x => x.CleanupOldSignatureRecords(), JobContinuationOptions.OnAnyFinishedState);
        }
    }
}
