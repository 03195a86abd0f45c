/*
 * Sets up the process-wide Serilog logger, which writes JSON to rolling files in the agent log
 * folder. One shared instance forwards messages to the static Log methods. The static constructor
 * runs before the first use of Instance, so logging works from the first call. It also records the
 * base file name that CurrentLogFile uses to find the newest file.
 */
using System;
using Brimerel.ICSCommon.ApiClient;
using Serilog;
using Serilog.Exceptions;
using System.Configuration;
using System.IO;
using Serilog.Sinks.RollingFile;
using Serilog.Formatting.Json;
using System.Linq;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Util
{
    /// <summary>
    /// Logger implementation used by AgentService api classes
    /// Implemented using the singleton design pattern
    /// </summary>
    public class ICAgentLogger : ISimpleAgentLogger 
    {
        private string _logfileName;

        /// <summary>
        /// Create the Logger instance once
        /// </summary>
        static ICAgentLogger()
        {
            // The file name embeds the TfcEnvironment setting; for example, a setting A gives
            // icagent_A.log.
            string tfcEnvironment = ConfigurationManager.AppSettings["TfcEnvironment"];
            string appLogFileName = "icagent_" + tfcEnvironment + ".log";
            var logFilePath = System.IO.Path.Combine(ICAgentPaths.CloudAgentLogPath(), appLogFileName);
            // Replaces the global Log.Logger, so every Log call in the process goes to this sink.
            // Files roll at 10485760 bytes (10 MiB) and at most 10 are kept.
            Log.Logger = new LoggerConfiguration()
            .Enrich.WithExceptionDetails()
            .WriteTo.Sink(new  RollingFileSink(logFilePath,
            new JsonFormatter(), 10485760, 10))
            .CreateLogger();
            Instance = new ICAgentLogger();
            Instance._logfileName=appLogFileName;
        }

        /// <summary>
        /// Singleton instance HTTP users log to
        /// </summary>
        public static ICAgentLogger Instance { get; }


        public void Info(string msg)
        {
            Log.Information(msg);
        }

        /// <summary>
        /// Writes to the console only, not to the Serilog file.
        /// </summary>
        public void Hangfire(string msg){
            System.Console.WriteLine("HANGFIRE" + msg);
        }

        public void Error(string msg, Exception ex = null)
        {
            Log.Error(ex, msg);
        }
        
        public void Warn(string msg, Exception ex)
        {
            Log.Warning(ex, msg);
        }

        public void Shutdown()
        {
            Log.CloseAndFlush();
        }

        /// <summary>
        /// Error and Warning colours map to the matching level together with the item's exception.
        /// Any other colour logs at Information and drops the exception.
        /// </summary>
        public static void HandleProgressNotification(NotifyItem notifyItem, ProgressNotifyColor notifyColor)
        {
            var message = $"[{notifyItem.EventSource}]/{notifyColor}/ {notifyItem.Message}";
            if (notifyColor == ProgressNotifyColor.Error)
            {
                ICAgentLogger.Instance.Error(message, notifyItem.Exception);
            }
            else if (notifyColor == ProgressNotifyColor.Warning)
            {
                ICAgentLogger.Instance.Warn(message, notifyItem.Exception);
            }
            else
            {
                ICAgentLogger.Instance.Info(message);
            }
        }

        public string CurrentLogFile()
        {
            // Strips .log and appends a wildcard so the pattern matches the sink's date-stamped
            // files; for example, icagent_A.log becomes icagent_A*.log. The paths are sorted
            // descending as strings and the first is returned, or null when none match.
            var  searchPattern = _logfileName.Replace(".log", "")+"*.log";
            return (from m in (System.IO.Directory.GetFiles(ICAgentPaths.CloudAgentLogPath(), searchPattern)) orderby m descending select m).FirstOrDefault();
        }
    }
}
