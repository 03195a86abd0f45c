using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.Agent.Service.Tests
{
    /// <summary>
    /// Runs the agent as the README starts it (mono Brimerel.Agent.Service.exe), from a copy of the program in a folder
    /// of its own, so its data, stand-in cloud and Mono registry start empty and survive a restart.
    /// </summary>
    public sealed class AgentProcess : IDisposable
    {
        /// <summary>
        /// Every agent listens on this one port, so tests run one at a time (parallelization is off
        /// for the assembly), and each agent must stop or be killed before the next one starts.
        /// </summary>
        public const string BaseUrl = "http://127.0.0.1:42830/";
        private readonly StringBuilder _output = new StringBuilder();
        private Process _process;

        public AgentProcess()
        {
            // Each instance gets a folder of its own, named from eight hex digits of a new Guid,
            // so no data from another test is seen.
            Folder = Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Folder);
            // Only .dll, .exe and .config files are copied. The agent then runs from the copy, and
            // whatever it writes beside itself stays in this folder.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory)
                         .Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".config")))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            Http = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(100) };
        }

        public string Folder { get; }

        public HttpClient Http { get; }

        public string CloudFolder => Path.Combine(Folder, "StandInCloud");

        public string Output
        {
            get { lock (_output) { return _output.ToString(); } }
        }

        /// <summary>
        /// This is valid only once the process has ended. Process throws before that.
        /// </summary>
        public int ExitCode => _process.ExitCode;

        public void Start()
        {
            // Output is cleared so that a wait after a restart cannot match text logged by the
            // previous run.
            lock (_output) { _output.Clear(); }
            var info = new ProcessStartInfo("mono", "--debug Brimerel.Agent.Service.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            // This points Mono's registry into the test folder, so values written by
            // SetRegistryValue are the ones the agent reads, and they persist across restarts.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            // These are applied after MONO_REGISTRY_PATH, so an entry of the same name overrides
            // it.
            foreach (var variable in Environment)
            {
                info.EnvironmentVariables[variable.Key] = variable.Value;
            }
            _process = new Process { StartInfo = info };
            // Both handlers run on threads other than the test's, so they share the lock used by
            // Output. At end of stream Data is null and only a line break is appended.
            _process.OutputDataReceived += (s, e) => { lock (_output) { _output.AppendLine(e.Data); } };
            _process.ErrorDataReceived += (s, e) => { lock (_output) { _output.AppendLine(e.Data); } };
            _process.Start();
            // Both streams are read asynchronously, and only after Start, so that a full pipe
            // never blocks the agent.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Start returns only once start-up is logged. It fails after 90 s, or earlier if the
            // process exits.
            WaitForOutput("Start-up complete", TimeSpan.FromSeconds(90));
        }

        public void WaitForOutput(string text, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            // The search covers everything logged since the last Start, so text seen earlier in
            // the same run matches at once.
            while (!Output.Contains(text))
            {
                Assert.True(DateTime.UtcNow < end && !_process.HasExited, $"'{text}' not seen. Output:\n{Output}");
                Thread.Sleep(200);
            }
        }

        /// <summary>Stops the agent through its own shutdown route and waits for the process to end.</summary>
        public void Stop()
        {
            // Nothing is done if the agent was never started or has already ended, for example
            // after Kill.
            if (_process == null || _process.HasExited)
            {
                return;
            }
            // The response status is not checked. Only the process exit within 90 s is asserted.
            Post("agent/general/shutdown");
            Assert.True(_process.WaitForExit(90000), "The agent did not stop. Output:\n" + Output);
        }

        public HttpResponseMessage Send(HttpMethod method, string path, object body = null)
        {
            // A body is always sent, an empty string when none is given, with a JSON content type
            // even for GET.
            var request = new HttpRequestMessage(method, path)
            {
                Content = new StringContent(body == null ? "" : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            // Blocking on Result wraps any failure in an AggregateException.
            return Http.SendAsync(request).Result;
        }

        public HttpResponseMessage Post(string path, object body = null) => Send(HttpMethod.Post, path, body);

        public JToken GetJson(string path) => Json(Send(HttpMethod.Get, path));

        public JToken PostJson(string path, object body = null) => Json(Post(path, body));

        public static JToken Json(HttpResponseMessage response)
        {
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, $"{response.StatusCode}: {text}");
            // An empty body gives null, so callers that index the result fail on such a response.
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        /// <summary>
        /// Registers the instrument as a user would: a mass spectrometer in the saved configuration, the account's
        /// credentials checked, then registration; the stand-in cloud makes that account the admin.
        /// </summary>
        public void Register(string userName = "admin@example.com", string password = "admin-pass", string instrumentName = "Orbitrap Lab 1")
        {
            // The serial number here must match msSerialNumber in the registration below.
            PostJson("agent/general/saveInstrumentConfig", new[] { new { InstrumentName = "Orbitrap Exploris 480", InstrumentType = "MS", SerialNumber = "SN12345", IsEditable = true } });
            Assert.True((bool)PostJson("agent/register/validateusercredential", new { userName = Base64(userName), password = Base64(password) })["isSuccess"]);
            var result = PostJson("agent/register/registerInstrument", new
            {
                cloudUserName = Base64(userName), cloudInstName = instrumentName, msSerialNumber = "SN12345",
                agentEnv = "Not_Set", AutoUpgradeEnabled = true, ContactNumber = "+1 555 0100"
            });
            Assert.True((bool)result["isSuccess"], result.ToString());
            // Registration returns only after the agent logs its Almanac setting update.
            WaitForOutput("Updated IsAlmanacEnabled", TimeSpan.FromSeconds(60));
        }

        /// <summary>
        /// Names and passwords travel as Base64 of UTF-8, for example "admin" gives "YWRtaW4=".
        /// </summary>
        public static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>Ends the agent at once (as a power cut would), leaving its data as they are.</summary>
        public void Kill()
        {
            // WaitForExit makes sure the port and data files are released before the next Start.
            _process.Kill();
            _process.WaitForExit();
        }

        public void Dispose()
        {
            // A running agent is killed rather than shut down, so its own shutdown steps do not
            // run here.
            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
            Http.Dispose();
        }

        /// <summary>
        /// The stand-in cloud's events of a kind (events.json), read again every 200 ms for up to 10 s until
        /// <paramref name="done"/> holds; the stand-in cloud replaces the file by a delete and a move.
        /// </summary>
        public JToken[] CloudEvents(string kind, Func<JToken[], bool> done)
        {
            JToken[] events = { };
            // There are at most 50 reads 200 ms apart, which makes 10 s. The sleep also follows a
            // read skipped by continue.
            for (var i = 0; i < 50; i++, Thread.Sleep(200))
            {
                // An IOException, including a missing file while it is being replaced, just skips
                // this try.
                try { events = JArray.Parse(File.ReadAllText(Path.Combine(CloudFolder, "events.json"))).Where(e => (string)e["Kind"] == kind).ToArray(); } catch (IOException) { continue; }
                if (done(events)) break;
            }
            // If done never held, the last events read are returned without any assertion.
            return events;
        }

        /// <summary>More environment variables of the agent process (from the next Start on).</summary>
        public System.Collections.Generic.Dictionary<string, string> Environment { get; } = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Sets a value of HKLM\<paramref name="key"/> in the agent's Mono registry (a folder per key, lower case, with
        /// values.xml); <paramref name="type"/> "string", "int" or "string-array" (items separated by '|').
        /// </summary>
        public void SetRegistryValue(string key, string name, string value, string type = "string")
        {
            // The key is lower-cased and split on backslashes, so SOFTWARE\Wow6432Node\X becomes
            // registry/LocalMachine/software/wow6432node/x. The value name keeps its case.
            var folder = Path.Combine(new[] { Folder, "registry", "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).ToArray());
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "values.xml");
            var values = File.Exists(file) ? System.Xml.Linq.XElement.Load(file) : new System.Xml.Linq.XElement("values");
            // A value of the same name is removed first, so a second call replaces it instead of
            // adding a duplicate.
            System.Xml.Linq.Extensions.Remove(values.Elements("value").Where(v => (string)v.Attribute("name") == name));
            // For string-array, "a|b" becomes two string elements.
            values.Add(new System.Xml.Linq.XElement("value", new System.Xml.Linq.XAttribute("name", name), new System.Xml.Linq.XAttribute("type", type),
                type == "string-array" ? (object)value.Split('|').Select(item => new System.Xml.Linq.XElement("string", item)) : value));
            values.Save(file);
        }
    }
}
