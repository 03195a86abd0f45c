// Stand-in for the TNG instrument's REST API (at App.config TNGUrl), where the agent registers and removes
// its event webhooks. No TNG instrument can be had here: the registrations are kept in a JSON file
// (App.config TngInstrumentFolder, default "TngInstrument" beside the program, file webhooks.json) and every
// change is appended to webhooks.log there, so what the agent registered and removed can be read back.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Brimerel.Agent.Stubs.TngInstrument
{
    public class TngWebhook
    {
        public string InstrumentUrl { get; set; }
        public string EventName { get; set; }
        public string CallbackUrl { get; set; }
        public DateTime RegisteredUtc { get; set; }
    }

    public class TngInstrumentClient
    {
        private static readonly object FileLock = new object();
        private readonly string _baseUrl;

        public TngInstrumentClient(string baseUrl)
        {
            _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.Trim().TrimEnd('/') + "/";
        }

        private void EnsureConfigured()
        {
            if (_baseUrl == null)
            {
                throw new InvalidOperationException("TNGUrl is not set in App.config");
            }
        }

        public static string Folder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            ConfigurationManager.AppSettings["TngInstrumentFolder"] ?? "TngInstrument");

        public static string WebhookFile => Path.Combine(Folder, "webhooks.json");

        public List<TngWebhook> ListWebhooks()
        {
            lock (FileLock)
            {
                return Load().Where(w => w.InstrumentUrl == _baseUrl).ToList();
            }
        }

        public void RegisterWebhook(string eventName, string callbackUrl)
        {
            EnsureConfigured();
            lock (FileLock)
            {
                var all = Load();
                all.RemoveAll(w => w.InstrumentUrl == _baseUrl && w.EventName == eventName && w.CallbackUrl == callbackUrl);
                all.Add(new TngWebhook { InstrumentUrl = _baseUrl, EventName = eventName, CallbackUrl = callbackUrl, RegisteredUtc = DateTime.UtcNow });
                Save(all, $"registered {eventName} -> {callbackUrl}");
            }
        }

        /// <summary>Returns false when no such webhook was registered.</summary>
        public bool RemoveWebhook(string eventName, string callbackUrl)
        {
            EnsureConfigured();
            lock (FileLock)
            {
                var all = Load();
                var removed = all.RemoveAll(w => w.InstrumentUrl == _baseUrl && w.EventName == eventName && w.CallbackUrl == callbackUrl);
                Save(all, removed > 0 ? $"removed {eventName} -> {callbackUrl}" : $"remove {eventName}: not registered");
                return removed > 0;
            }
        }

        private static List<TngWebhook> Load()
        {
            return File.Exists(WebhookFile)
                ? JsonConvert.DeserializeObject<List<TngWebhook>>(File.ReadAllText(WebhookFile)) ?? new List<TngWebhook>()
                : new List<TngWebhook>();
        }

        private void Save(List<TngWebhook> all, string change)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(WebhookFile, JsonConvert.SerializeObject(all, Formatting.Indented));
            File.AppendAllText(Path.Combine(Folder, "webhooks.log"), $"{DateTime.UtcNow:o} {_baseUrl} {change}{Environment.NewLine}");
        }
    }
}
