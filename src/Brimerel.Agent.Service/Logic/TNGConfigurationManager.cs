using System;
using System.Configuration;
using Brimerel.Agent.Service.AgentApi.Controllers;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Stubs.TngInstrument;

namespace Brimerel.Agent.Service.Logic
{
    /// <summary>
    /// Registers the agent's webhooks on the TNG instrument's REST API (TNGUrl): session/service-bundle events
    /// and electronic signatures go to the agent's TNG event routes; removes them on shutdown.
    /// </summary>
    public class TNGConfigurationManager : ITNGConfigurationManager
    {
        private const string EventSource = "TNG";
        public const string AgentBaseUrl = "http://127.0.0.1:42830/";
        /// <summary>
        /// Order here is the order of registration at startup. These events are removed separately
        /// from SignatureEvent on shutdown.
        /// </summary>
        public static readonly string[] CommunicationEvents = { "SessionComplete", "ServiceBundleCompleted" };
        public const string SignatureEvent = "Signature";

        private readonly IProgressNotifier _progressNotifier;
        private readonly TngInstrumentClient _client;

        public TNGConfigurationManager(IProgressNotifier progressNotifier)
        {
            _progressNotifier = progressNotifier;
            // Base address of the instrument API comes from the TNGUrl app setting.
            _client = new TngInstrumentClient(ConfigurationManager.AppSettings["TNGUrl"]);
        }

        public static string CallbackUrl(string eventName) => AgentBaseUrl + TNGApiController.TNGServiceEventPath + "/" + eventName;

        public void RegisterTngCommunicationManagerOnStartup()
        {
            foreach (var eventName in CommunicationEvents)
            {
                Register(eventName);
            }
            Register(SignatureEvent);
        }

        public void DeRegisterTngCommunicationManagerOnShutDown()
        {
            foreach (var eventName in CommunicationEvents)
            {
                Remove(eventName);
            }
        }

        public void DeRegisterTngSignatureEventOnShutDown()
        {
            Remove(SignatureEvent);
        }

        private void Register(string eventName)
        {
            try
            {
                _client.RegisterWebhook(eventName, CallbackUrl(eventName));
                _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Registered TNG webhook {eventName} -> {CallbackUrl(eventName)}");
            }
            catch (Exception ex)
            {
                // Failures are caught per event so the remaining webhooks are still registered.
                // The failure is shown in yellow rather than only logged.
                _progressNotifier.RaiseNotify(EventSource, $"Unable to register TNG webhook {eventName}: {ex.Message}", ProgressNotifyColor.Yellow);
            }
        }

        private void Remove(string eventName)
        {
            try
            {
                _client.RemoveWebhook(eventName, CallbackUrl(eventName));
                _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Removed TNG webhook {eventName}");
            }
            catch (Exception ex)
            {
                // On shutdown a failed removal is only logged.
                _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Unable to remove TNG webhook {eventName}: {ex.Message}");
            }
        }
    }
}
