// Stand-in for the SignalR 2 server transports (package Microsoft.AspNet.SignalR.Core, not served here): the HTTP
// protocol under the mapped path (negotiate, connect, reconnect, start, send, poll, abort, ping, hubs) with the
// long polling and server-sent events transports, hub method invocations ({H,M,A,I} -> {I,R} or {I,E}), client
// calls ({C, M:[{H,M,A}]}) kept in a buffer per connection, OnConnected/OnReconnected/OnDisconnected, and the
// dropping of connections that abort or stop polling. Clients are told to use no WebSockets (TryWebSockets=false).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.AspNet.SignalR.Hubs
{
    public sealed class HubDispatcher : IDisposable
    {
        private const int KeepAliveSeconds = 10;
        private const int DisconnectTimeoutSeconds = 30;
        /// <summary>
        /// Long polls are held at most 30 seconds here, while SignalR's default connection timeout
        /// for a poll is 110 seconds.
        /// </summary>
        private const int PollSeconds = 30;
        private const int BufferSize = 1000;
        private static readonly Version MinProtocol = new Version(1, 2);
        private static readonly Version MaxProtocol = new Version(2, 1);

        // Payloads are written like the agent's Web API JSON (camelCase names, enums as strings).
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Include,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Converters = { new StringEnumConverter() }
        });

        private readonly IDependencyResolver _resolver;
        private readonly ConcurrentDictionary<string, Connection> _connections = new ConcurrentDictionary<string, Connection>();
        private readonly Lazy<Dictionary<string, Type>> _hubs = new Lazy<Dictionary<string, Type>>(FindHubs);
        private readonly byte[] _tokenKey = new byte[32];
        private readonly Timer _sweeper;
        private bool _detailedErrors;
        private bool _javaScriptProxies = true;

        public HubDispatcher(IDependencyResolver resolver)
        {
            _resolver = resolver;
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(_tokenKey);
            }
            _sweeper = new Timer(_ => DropIdleConnections(), null, 5000, 5000);
        }

        public static string GetHubName(Type hubType)
        {
            return hubType.GetCustomAttribute<HubNameAttribute>()?.HubName ?? hubType.Name;
        }

        public void Configure(HubConfiguration configuration)
        {
            _detailedErrors = configuration.EnableDetailedErrors;
            _javaScriptProxies = configuration.EnableJavaScriptProxies;
        }

        // Queues a client method call for every connection subscribed to the hub (or for one connection).
        public void Send(string hubName, string method, object[] args, string connectionId = null)
        {
            try
            {
                // Arguments and hub results are serialised with camelCase names and enums as
                // strings, whereas SignalR's default serializer keeps the declared property names
                // and writes enums as numbers. A failure here is only traced, so the hub code that
                // made the call never sees it.
                var message = new JObject
                {
                    ["H"] = hubName,
                    ["M"] = method,
                    ["A"] = new JArray((args ?? new object[0]).Select(a => a == null ? JValue.CreateNull() : JToken.FromObject(a, Serializer)))
                }.ToString(Formatting.None);
                foreach (var connection in _connections.Values)
                {
                    if ((connectionId == null || connection.Id == connectionId) && connection.Hubs.Contains(hubName))
                    {
                        connection.Add(message);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("SignalR: could not send {0}.{1}: {2}", hubName, method, ex);
            }
        }

        public async Task ProcessRequest(HttpListenerContext context, string path)
        {
            var request = context.Request;
            var response = context.Response;
            path = path ?? "";
            var action = path.TrimEnd('/').ToLowerInvariant();
            var absolutePath = request.Url.AbsolutePath;
            var pathBase = absolutePath.EndsWith(path, StringComparison.OrdinalIgnoreCase)
                ? absolutePath.Substring(0, absolutePath.Length - path.Length) : absolutePath;
            var form = ReadForm(request);
            Func<string, string> param = name => request.QueryString[name] ?? form[name];

            switch (action)
            {
                case "/hubs":
                case "/js":
                    if (_javaScriptProxies)
                        await Write(response, 200, "application/javascript; charset=UTF-8", ProxyScript(pathBase));
                    else
                        await Write(response, 404, "text/plain", "Not found");
                    return;
                case "/negotiate":
                    await Negotiate(response, pathBase, param("clientProtocol"));
                    return;
                case "/ping":
                    await WriteJson(response, "{\"Response\":\"pong\"}");
                    return;
            }

            var transport = param("transport");
            // Only these two transports are accepted here, whereas SignalR also serves webSockets
            // and foreverFrame.
            if (transport != "longPolling" && transport != "serverSentEvents")
            {
                await Write(response, 400, "text/plain", "Protocol error: Unknown transport.");
                return;
            }
            var connectionId = ValidateToken(param("connectionToken"));
            if (connectionId == null)
            {
                await Write(response, 400, "text/plain", "The connection id is in the incorrect format.");
                return;
            }
            HashSet<string> hubs;
            try
            {
                hubs = ParseHubs(param("connectionData"));
            }
            catch (Exception ex)
            {
                await Write(response, 400, "text/plain", ex.Message);
                return;
            }

            switch (action)
            {
                case "/connect":
                case "/reconnect":
                case "/poll":
                    await Receive(response, connectionId, hubs, transport, action, param("messageId"));
                    return;
                case "/start":
                    await WriteJson(response, "{\"Response\":\"started\"}");
                    return;
                case "/send":
                    await WriteJson(response, await Invoke(connectionId, param("data")));
                    return;
                case "/abort":
                    Connection connection;
                    if (_connections.TryRemove(connectionId, out connection))
                    {
                        connection.Close();
                        await RaiseLifetimeEvent(connection, hub => hub.OnDisconnected(true));
                    }
                    await Write(response, 200, "text/plain", "");
                    return;
                default:
                    await Write(response, 404, "text/plain", "Not found");
                    return;
            }
        }

        public void Dispose()
        {
            _sweeper.Dispose();
            foreach (var connection in _connections.Values)
            {
                connection.Close();
            }
        }

        private Task Negotiate(HttpListenerResponse response, string pathBase, string clientProtocol)
        {
            Version protocol;
            if (!Version.TryParse(clientProtocol ?? "", out protocol) || protocol < MinProtocol)
                protocol = MinProtocol;
            if (protocol > MaxProtocol)
                protocol = MaxProtocol;
            var connectionId = Guid.NewGuid().ToString();
            var negotiation = new JObject
            {
                ["Url"] = pathBase,
                ["ConnectionToken"] = connectionId + ":" + Sign(connectionId),
                ["ConnectionId"] = connectionId,
                ["KeepAliveTimeout"] = KeepAliveSeconds * 2.0,
                ["DisconnectTimeout"] = (double)DisconnectTimeoutSeconds,
                ["ConnectionTimeout"] = (double)PollSeconds,
                ["TryWebSockets"] = false,
                ["ProtocolVersion"] = protocol.ToString(),
                ["TransportConnectTimeout"] = 5.0,
                ["LongPollDelay"] = 0.0
            };
            return WriteJson(response, negotiation.ToString(Formatting.None));
        }

        // connect, reconnect and poll: long polling answers once (at once for connect), server-sent events stream.
        private async Task Receive(HttpListenerResponse response, string connectionId, HashSet<string> hubs, string transport, string action, string messageId)
        {
            Connection connection;
            var isNew = false;
            if (action == "/connect")
            {
                connection = _connections.GetOrAdd(connectionId, id =>
                {
                    isNew = true;
                    return new Connection(id, hubs);
                });
            }
            else if (!_connections.TryGetValue(connectionId, out connection))
            {
                // Dropped (or unknown): tell the client to disconnect.
                await WriteReceived(response, transport, "{\"D\":1}");
                return;
            }

            connection.Enter();
            try
            {
                if (isNew)
                    await RaiseLifetimeEvent(connection, hub => hub.OnConnected());
                else if (action == "/reconnect")
                    await RaiseLifetimeEvent(connection, hub => hub.OnReconnected());

                long after;
                if (action == "/connect" || !long.TryParse(messageId, out after))
                    after = connection.LastId;

                if (transport == "longPolling")
                {
                    await WriteJson(response, action == "/connect"
                        ? connection.Frame(after, true).Json
                        : (await connection.NextFrame(after, TimeSpan.FromSeconds(PollSeconds))).Json);
                    return;
                }

                response.StatusCode = 200;
                response.ContentType = "text/event-stream";
                response.SendChunked = true;
                response.AddHeader("Cache-Control", "no-cache");
                var stream = response.OutputStream;
                await WriteEvent(stream, "initialized");
                if (action == "/connect")
                    await WriteEvent(stream, connection.Frame(after, true).Json);
                while (!connection.IsClosed)
                {
                    var frame = await connection.NextFrame(after, TimeSpan.FromSeconds(KeepAliveSeconds));
                    after = frame.Last;
                    await WriteEvent(stream, frame.Empty ? "{}" : frame.Json);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is HttpListenerException || ex is ObjectDisposedException)
            {
                // The client went away; the connection is dropped if it does not come back.
            }
            finally
            {
                connection.Leave();
            }
        }

        private async Task<string> Invoke(string connectionId, string data)
        {
            var result = new JObject();
            string hubName = null, method = null;
            try
            {
                var call = JObject.Parse(data ?? "");
                // The call's caller state "S" is ignored and never sent back, whereas SignalR
                // returns the caller's changed state with the result.
                result["I"] = call["I"];
                hubName = (string)call["H"];
                method = (string)call["M"];
                var args = call["A"] as JArray ?? new JArray();
                Type hubType;
                if (hubName == null || !_hubs.Value.TryGetValue(hubName, out hubType))
                    throw new HubException($"'{hubName}' Hub could not be resolved.");
                var target = HubMethods(hubType).FirstOrDefault(m =>
                    string.Equals(m.Name, method, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count);
                if (target == null)
                    throw new HubException($"'{method}' method could not be resolved. Potential causes include mismatch in parameter count or method name.");
                var parameters = target.GetParameters();
                var values = args.Select((a, i) => a.ToObject(parameters[i].ParameterType, Serializer)).ToArray();

                using (var hub = CreateHub(hubType, connectionId))
                {
                    object value;
                    try
                    {
                        value = target.Invoke(hub, values);
                    }
                    catch (TargetInvocationException ex)
                    {
                        // A HubException thrown by the hub method is wrapped here too, so without
                        // detailed errors its message is replaced by the generic one. SignalR
                        // sends a HubException's message to the caller in either case.
                        throw new HubInvocationException(ex.InnerException);
                    }
                    var task = value as Task;
                    if (task != null)
                    {
                        try
                        {
                            await task;
                        }
                        catch (Exception ex)
                        {
                            throw new HubInvocationException(ex);
                        }
                        value = target.ReturnType.IsGenericType ? target.ReturnType.GetProperty("Result").GetValue(task) : null;
                    }
                    if (target.ReturnType != typeof(void) && target.ReturnType != typeof(Task))
                        result["R"] = value == null ? JValue.CreateNull() : JToken.FromObject(value, Serializer);
                }
            }
            catch (HubInvocationException ex)
            {
                Trace.TraceError("SignalR: {0}.{1} failed: {2}", hubName, method, ex.InnerException);
                result["E"] = _detailedErrors
                    ? ex.InnerException.Message
                    : $"There was an error invoking Hub method '{hubName}.{method}'.";
            }
            catch (Exception ex)
            {
                result["E"] = ex.Message;
            }
            return result.ToString(Formatting.None);
        }

        private IHub CreateHub(Type hubType, string connectionId)
        {
            var hub = (_resolver.GetService(hubType) ?? Activator.CreateInstance(hubType)) as IHub;
            hub.Context = new HubCallerContext(connectionId);
            hub.Clients = new HubConnectionContext(this, GetHubName(hubType), connectionId);
            return hub;
        }

        private async Task RaiseLifetimeEvent(Connection connection, Func<IHub, Task> raise)
        {
            foreach (var hubName in connection.Hubs)
            {
                try
                {
                    using (var hub = CreateHub(_hubs.Value[hubName], connection.Id))
                    {
                        await raise(hub);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("SignalR: connection event of hub {0} failed: {1}", hubName, ex);
                }
            }
        }

        private void DropIdleConnections()
        {
            foreach (var connection in _connections.Values)
            {
                Connection removed;
                if (connection.IsIdleFor(TimeSpan.FromSeconds(DisconnectTimeoutSeconds))
                    && _connections.TryRemove(connection.Id, out removed))
                {
                    removed.Close();
                    Task.Run(() => RaiseLifetimeEvent(removed, hub => hub.OnDisconnected(false)));
                }
            }
        }

        private HashSet<string> ParseHubs(string connectionData)
        {
            var hubs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(connectionData))
                return hubs;
            foreach (var item in JArray.Parse(connectionData))
            {
                var name = (string)(item["name"] ?? item["Name"]);
                Type hubType;
                if (name == null || !_hubs.Value.TryGetValue(name, out hubType))
                    throw new InvalidOperationException($"'{name}' Hub could not be resolved.");
                hubs.Add(GetHubName(hubType));
            }
            return hubs;
        }

        private string Sign(string connectionId)
        {
            using (var hmac = new HMACSHA256(_tokenKey))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(connectionId)))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        private string ValidateToken(string token)
        {
            var separator = token?.LastIndexOf(':') ?? -1;
            if (separator <= 0)
                return null;
            var connectionId = token.Substring(0, separator);
            return Sign(connectionId) == token.Substring(separator + 1) ? connectionId : null;
        }

        private static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            // Form data (application/x-www-form-urlencoded; the .NET client may send it without a content type).
            if (request.HttpMethod != "POST" || !request.HasEntityBody)
                return new NameValueCollection();
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
            {
                return HttpUtility.ParseQueryString(reader.ReadToEnd());
            }
        }

        private static Task WriteReceived(HttpListenerResponse response, string transport, string json)
        {
            return transport == "longPolling"
                ? WriteJson(response, json)
                : Write(response, 200, "text/event-stream", "data: initialized\n\ndata: " + json + "\n\n");
        }

        private static Task WriteJson(HttpListenerResponse response, string json)
        {
            return Write(response, 200, "application/json; charset=UTF-8", json);
        }

        private static async Task Write(HttpListenerResponse response, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.AddHeader("Cache-Control", "no-cache");
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        }

        private static async Task WriteEvent(Stream stream, string data)
        {
            var bytes = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
            await stream.WriteAsync(bytes, 0, bytes.Length);
            await stream.FlushAsync();
        }

        private static Dictionary<string, Type> FindHubs()
        {
            var hubs = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            var core = typeof(IHub).Assembly;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || (assembly != core && assembly.GetReferencedAssemblies().All(a => a.FullName != core.FullName)))
                    continue;
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (var type in types.Where(t => t.IsClass && t.IsPublic && !t.IsAbstract && typeof(IHub).IsAssignableFrom(t)))
                {
                    hubs[GetHubName(type)] = type;
                }
            }
            return hubs;
        }

        // The public methods a hub declares itself (not those of Hub or object).
        private static IEnumerable<MethodInfo> HubMethods(Type hubType)
        {
            return hubType.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m =>
            {
                var declaring = m.GetBaseDefinition().DeclaringType;
                return !m.IsSpecialName && declaring != typeof(Hub) && declaring != typeof(object);
            });
        }

        // The generated JavaScript proxies ($.connection.<hub>.server.<method>) for the jQuery client.
        private string ProxyScript(string pathBase)
        {
            Func<string, string> camel = s => char.ToLowerInvariant(s[0]) + s.Substring(1);
            var script = new StringBuilder()
                .Append("(function ($, window, undefined) {\n\"use strict\";\n")
                .Append("if (typeof ($.signalR) !== \"function\") { throw new Error(\"SignalR: SignalR is not loaded. Please ensure jquery.signalR-x.js is referenced before ~/signalr/js.\"); }\n")
                .Append("var signalR = $.signalR;\n")
                .Append("function makeProxyCallback(hub, callback) { return function () { callback.apply(hub, $.makeArray(arguments)); }; }\n")
                .Append("function registerHubProxies(instance, shouldSubscribe) {\n")
                .Append(" var key, hub, memberKey, memberValue, subscriptionMethod;\n")
                .Append(" for (key in instance) { if (instance.hasOwnProperty(key)) { hub = instance[key]; if (!(hub.hubName)) { continue; }\n")
                .Append("  subscriptionMethod = shouldSubscribe ? hub.on : hub.off;\n")
                .Append("  for (memberKey in hub.client) { if (hub.client.hasOwnProperty(memberKey)) { memberValue = hub.client[memberKey];\n")
                .Append("   if (!$.isFunction(memberValue)) { continue; } subscriptionMethod.call(hub, memberKey, makeProxyCallback(hub, memberValue)); } } } }\n}\n")
                .Append("$.hubConnection.prototype.createHubProxies = function () {\n var proxies = {};\n")
                .Append(" this.starting(function () { registerHubProxies(proxies, true); this._registerSubscribedHubs(); })")
                .Append(".disconnected(function () { registerHubProxies(proxies, false); });\n");
            foreach (var hub in _hubs.Value)
            {
                var key = JsonConvert.ToString(camel(hub.Key));
                script.Append($" proxies[{key}] = this.createHubProxy({JsonConvert.ToString(hub.Key)});\n proxies[{key}].client = {{ }};\n proxies[{key}].server = {{\n");
                foreach (var name in HubMethods(hub.Value).Select(m => m.Name).Distinct())
                {
                    script.Append($"  {camel(name)}: function () {{ return proxies[{key}].invoke.apply(proxies[{key}], $.merge([{JsonConvert.ToString(name)}], $.makeArray(arguments))); }},\n");
                }
                script.Append(" };\n");
            }
            return script.Append(" return proxies;\n};\n")
                .Append($"signalR.hub = $.hubConnection({JsonConvert.ToString(pathBase)}, {{ useDefaultPath: false }});\n")
                .Append("$.extend(signalR, signalR.hub.createHubProxies());\n}(window.jQuery, window));\n")
                .ToString();
        }

        private sealed class HubInvocationException : Exception
        {
            public HubInvocationException(Exception inner) : base(inner.Message, inner)
            {
            }
        }

        // One client connection: the client calls queued for it (numbered; the number is the message id "C").
        private sealed class Connection
        {
            private readonly List<KeyValuePair<long, string>> _messages = new List<KeyValuePair<long, string>>();
            private TaskCompletionSource<bool> _signal = NewSignal();
            private int _receiving;
            private DateTime _lastSeen = DateTime.UtcNow;

            public Connection(string id, HashSet<string> hubs)
            {
                Id = id;
                Hubs = hubs;
            }

            public string Id { get; }

            public HashSet<string> Hubs { get; }

            public long LastId { get; private set; }

            public bool IsClosed { get; private set; }

            public void Add(string message)
            {
                lock (this)
                {
                    _messages.Add(new KeyValuePair<long, string>(++LastId, message));
                    if (_messages.Count > BufferSize)
                        _messages.RemoveRange(0, _messages.Count - BufferSize);
                    Wake();
                }
            }

            public void Close()
            {
                lock (this)
                {
                    IsClosed = true;
                    Wake();
                }
            }

            public void Enter()
            {
                lock (this)
                {
                    _receiving++;
                    _lastSeen = DateTime.UtcNow;
                }
            }

            public void Leave()
            {
                lock (this)
                {
                    _receiving--;
                    _lastSeen = DateTime.UtcNow;
                }
            }

            public bool IsIdleFor(TimeSpan timeout)
            {
                lock (this)
                {
                    return _receiving == 0 && DateTime.UtcNow - _lastSeen > timeout;
                }
            }

            // The messages after the given id, waiting up to timeout for one; a closed connection answers D (disconnect).
            public async Task<(string Json, long Last, bool Empty)> NextFrame(long after, TimeSpan timeout)
            {
                Task signal;
                lock (this)
                {
                    if (IsClosed || LastId > after)
                        return Frame(after, false);
                    signal = _signal.Task;
                }
                await Task.WhenAny(signal, Task.Delay(timeout));
                return Frame(after, false);
            }

            public (string Json, long Last, bool Empty) Frame(long after, bool initialized)
            {
                lock (this)
                {
                    if (IsClosed)
                        return ("{\"C\":\"" + LastId + "\",\"D\":1,\"M\":[]}", LastId, false);
                    var messages = _messages.Where(m => m.Key > after).Select(m => m.Value).ToList();
                    var json = "{\"C\":\"" + LastId + "\"" + (initialized ? ",\"S\":1" : "") + ",\"M\":[" + string.Join(",", messages) + "]}";
                    return (json, LastId, messages.Count == 0 && !initialized);
                }
            }

            private void Wake()
            {
                var signal = _signal;
                _signal = NewSignal();
                signal.TrySetResult(true);
            }

            private static TaskCompletionSource<bool> NewSignal()
            {
                return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
    }

    /// <summary>
    /// This exception carries only a message, whereas SignalR's HubException can also carry error
    /// data for the client.
    /// </summary>
    public class HubException : Exception
    {
        public HubException(string message) : base(message)
        {
        }
    }
}

namespace Owin
{
    public static class SignalRAppBuilderExtensions
    {
        // Serves the hubs of the configuration's resolver under the branch's path (e.g. Map("/signalr", ...)).
        public static void RunSignalR(this IAppBuilder app, HubConfiguration configuration)
        {
            var dispatcher = configuration.Resolver.Resolve<HubDispatcher>();
            dispatcher.Configure(configuration);
            app.Run(dispatcher.ProcessRequest);
        }
    }
}
