/*
 * Adapts the update checker's logging interface onto the progress notifier, sending every message
 * under the "Updater" source. Info uses a bold or default colour, Diagnostic and Warn use their
 * own colours, and Error goes through RaiseNotifyError with the exception.
 */
using System;
using Brimerel.Agent.CheckForUpdates.Logic;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.AgentUpdater
{
    public class CheckForUpdatesLogger : ICheckForUpdatesLogger
    {
        private readonly IProgressNotifier _progressNotifier;

        public CheckForUpdatesLogger(IProgressNotifier progressNotifier)
        {
            _progressNotifier = progressNotifier;
        }

        public void Info(string message, bool isBold = false)
        {
            _progressNotifier.RaiseNotify("Updater", message, isBold ? ProgressNotifyColor.Bold : ProgressNotifyColor.Default);
        }

        public void Diagnostic(string message)
        {
            _progressNotifier.RaiseNotify("Updater", message, ProgressNotifyColor.Diagnostic);
        }

        public void Error(Exception ex, string message = null)
        {
            // The optional message may be null and is passed through as is.
            _progressNotifier.RaiseNotifyError("Updater", ex, message, "Error");
        }

        public void Warn(string message)
        {
            _progressNotifier.RaiseNotify("Updater", message, ProgressNotifyColor.Warning);
        }
    }
}
