/*
 * Runs the agent's upgrade check on one single-shot System.Threading.Timer that is re-armed for
 * each run instead of firing on a fixed period. InitializeCheckForWixUpdate arms it for the first
 * check. Each tick re-arms it for the regular interval and then runs the check.
 * ChangeUpgradeTriggerTimer replaces whatever due time is pending with the busy-retry delay.
 * Schedule and Dispose share the one timer field under a lock on the instance.
 */
using System;
using System.Configuration;
using System.Threading;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Logic;

namespace Brimerel.Agent.Service.AgentUpdater
{
    /// <summary>
    /// Runs the automatic upgrade check (IAgentServiceUpgradeManager.CheckForUpgrade) periodically: first after
    /// AgentUpdateFirstCheckMinutes, then every AgentUpdateCheckIntervalMinutes; while the agent is busy the next
    /// check is moved to AgentUpdateBusyRetryMinutes from now (app settings, minutes).
    /// </summary>
    public class CheckForWixUpdatesTimer : ICheckForWixUpdatesTimer, IDisposable
    {
        private const string EventSource = "CheckForWixUpdatesTimer";
        private readonly Lazy<IAgentServiceUpgradeManager> _upgradeManager;
        private readonly IProgressNotifier _progressNotifier;
        private readonly TimeSpan _firstCheck = Minutes("AgentUpdateFirstCheckMinutes", 5);
        private readonly TimeSpan _checkInterval = Minutes("AgentUpdateCheckIntervalMinutes", 240);
        private readonly TimeSpan _busyRetry = Minutes("AgentUpdateBusyRetryMinutes", 15);
        private Timer _timer;

        public CheckForWixUpdatesTimer(Lazy<IAgentServiceUpgradeManager> upgradeManager, IProgressNotifier progressNotifier)
        {
            _upgradeManager = upgradeManager;
            _progressNotifier = progressNotifier;
        }

        public void InitializeCheckForWixUpdate()
        {
            Schedule(_firstCheck);
            _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Agent upgrade check every {_checkInterval.TotalMinutes} min, first in {_firstCheck.TotalMinutes} min");
        }

        /// <summary>
        /// Any exception from the upgrade manager is logged and reported as "no upgrade required",
        /// so callers never see it.
        /// </summary>
        public bool IsAgentUpgradeRequired()
        {
            try
            {
                return _upgradeManager.Value.GetIsUpgradeRequired();
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError(EventSource, ex, "Could not find out whether an agent upgrade is required", nameof(IsAgentUpgradeRequired));
                return false;
            }
        }

        public void ChangeUpgradeTriggerTimer()
        {
            // Overwrites the pending due time, so the next check runs busy-retry minutes from now
            // whether it was due sooner or later. The regular interval resumes after that run.
            Schedule(_busyRetry);
            _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Agent is busy: next upgrade check in {_busyRetry.TotalMinutes} min");
        }

        public void Dispose()
        {
            // Shares the lock with Schedule so that a tick re-arming the timer cannot interleave
            // with the timer being disposed and cleared.
            lock (this)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void OnTimer()
        {
            // The timer is re-armed before the check runs, so the next check is scheduled even
            // when this one throws or takes long. With the defaults the first check is at 5
            // minutes and later ones every 240.
            Schedule(_checkInterval);
            try
            {
                // The check is skipped while an update is already being applied or a debugger is
                // attached, but the timer still fires again after the interval.
                if (ConstructUpdaterArgs.ShouldRun())
                {
                    _upgradeManager.Value.CheckForUpgrade();
                }
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError(EventSource, ex, "Automatic agent upgrade check failed", nameof(OnTimer));
            }
        }

        private void Schedule(TimeSpan dueTime)
        {
            lock (this)
            {
                if (_timer == null)
                {
                    // An infinite period makes the timer fire once per due time; every further run
                    // comes from a later Schedule call.
                    _timer = new Timer(_ => OnTimer(), null, dueTime, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    _timer.Change(dueTime, Timeout.InfiniteTimeSpan);
                }
            }
        }

        /// <summary>
        /// Parses with the invariant culture, so "2.5" is two and a half minutes on any machine
        /// locale. An absent value, "abc", "0" or "-5" all give the fallback; e.g. an empty
        /// AgentUpdateBusyRetryMinutes yields 15 minutes.
        /// </summary>
        private static TimeSpan Minutes(string setting, double fallback)
        {
            double minutes;
            return TimeSpan.FromMinutes(double.TryParse(ConfigurationManager.AppSettings[setting], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out minutes) && minutes > 0 ? minutes : fallback);
        }
    }
}
