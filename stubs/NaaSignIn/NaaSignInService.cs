// Stand-in for the Brimerel native-app sign-in service (OAuth authorization server, not available here). It listens
// on a loopback URL (app setting NaaSignInUrl) and signs in the accounts of the stand-in cloud
// (<StandInCloudFolder>/accounts.json: UserName, Password, PrincipalId, FirstName, LastName, ContactNumber).
// GET <url>authorize?...  shows a sign-in form; with username and password (form POST or query string) it redirects
// to the app's loopback redirect_uri with a one-time code, or refuses a wrong password (401). Codes (2 minutes) and
// tokens (1 hour) are kept in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Brimerel.AgentApiClient;
using Newtonsoft.Json;
using Tfc.Naa.Sdk.Model;

namespace Brimerel.Agent.Service.NaaSignInStandIn
{
    internal sealed class NaaSignInService
    {
        private static readonly object Gate = new object();
        private static NaaSignInService _running;
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, Grant> _codes = new ConcurrentDictionary<string, Grant>();
        private readonly ConcurrentDictionary<string, Grant> _tokens = new ConcurrentDictionary<string, Grant>();

        private NaaSignInService(string url)
        {
            Url = url;
        }

        public string Url { get; }

        public static NaaSignInService Start(string url)
        {
            lock (Gate)
            {
                if (_running == null || _running.Url != url)
                {
                    var service = new NaaSignInService(url);
                    service._listener.Prefixes.Add(url);
                    service._listener.Start();
                    Task.Run(service.Listen);
                    if (_running != null)
                    {
                        _running._listener.Close();
                    }
                    _running = service;
                }
                return _running;
            }
        }

        public TokenResponse RedeemCode(string code, string clientId, string redirectUri, string codeVerifier)
        {
            Grant grant;
            if (code == null || !_codes.TryRemove(code, out grant) || grant.Expires < DateTime.UtcNow
                || grant.ClientId != clientId || grant.RedirectUri != redirectUri || grant.CodeChallenge != Challenge(codeVerifier ?? ""))
            {
                throw new InvalidOperationException("invalid_grant: the sign-in code is not valid.");
            }
            var token = RandomString();
            _tokens[token] = new Grant { Account = grant.Account, Expires = DateTime.UtcNow.AddHours(1) };
            return new TokenResponse { AccessToken = token, ExpiresIn = 3600 };
        }

        public NaaUserInfo FindUser(string accessToken)
        {
            Grant grant;
            if (accessToken == null || !_tokens.TryGetValue(accessToken, out grant) || grant.Expires < DateTime.UtcNow)
            {
                return null;
            }
            var a = grant.Account;
            return new NaaUserInfo { Email = a.UserName, FirstName = a.FirstName, LastName = a.LastName, PrincipalId = a.PrincipalId, ContactNumber = a.ContactNumber };
        }

        public static string Challenge(string codeVerifier)
        {
            using (var sha = SHA256.Create())
            {
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier)));
            }
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Write(context.Response, 500, ex.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            if (!request.Url.AbsolutePath.TrimEnd('/').EndsWith("/authorize", StringComparison.OrdinalIgnoreCase))
            {
                Write(context.Response, 404, "Not found");
                return;
            }
            var p = new System.Collections.Specialized.NameValueCollection(request.QueryString);
            if (request.HttpMethod == "POST")
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    p.Add(HttpUtility.ParseQueryString(reader.ReadToEnd()));
                }
            }
            Uri redirect;
            if (p["response_type"] != "code" || string.IsNullOrEmpty(p["client_id"]) || string.IsNullOrEmpty(p["code_challenge"])
                || !Uri.TryCreate(p["redirect_uri"], UriKind.Absolute, out redirect) || redirect.Scheme != "http" || !redirect.IsLoopback)
            {
                Write(context.Response, 400, "invalid_request: response_type=code, client_id, code_challenge and a loopback redirect_uri are required.");
                return;
            }
            var userName = p["username"];
            if (string.IsNullOrEmpty(userName))
            {
                Write(context.Response, 200, Form(p, null), "text/html");
                return;
            }
            var account = StandInCloud.GetAccounts().FirstOrDefault(a => string.Equals(a.UserName, userName, StringComparison.OrdinalIgnoreCase));
            if (account == null || account.Password != p["password"])
            {
                Write(context.Response, 401, Form(p, "Wrong user name or password."), "text/html");
                return;
            }
            var code = RandomString();
            _codes[code] = new Grant
            {
                Account = account, ClientId = p["client_id"], RedirectUri = p["redirect_uri"],
                CodeChallenge = p["code_challenge"], Expires = DateTime.UtcNow.AddMinutes(2)
            };
            var location = p["redirect_uri"] + (p["redirect_uri"].Contains("?") ? "&" : "?") + "code=" + Uri.EscapeDataString(code)
                + "&state=" + Uri.EscapeDataString(p["state"] ?? "");
            context.Response.Redirect(location);
            if (request.HttpMethod == "POST")
            {
                context.Response.StatusCode = 303;
            }
        }

        private static string Form(System.Collections.Specialized.NameValueCollection p, string error)
        {
            Func<string, string> enc = HttpUtility.HtmlAttributeEncode;
            var hidden = string.Concat(new[] { "response_type", "client_id", "redirect_uri", "state", "code_challenge", "code_challenge_method" }
                .Select(k => $"<input type=\"hidden\" name=\"{k}\" value=\"{enc(p[k] ?? "")}\">"));
            return "<!DOCTYPE html><html><head><title>Brimerel sign-in</title></head><body><h1>Sign in</h1>"
                + (error == null ? "" : $"<p style=\"color:red\">{HttpUtility.HtmlEncode(error)}</p>")
                + "<form method=\"post\">" + hidden
                + $"<p><label>User name <input name=\"username\" value=\"{enc(p["username"] ?? "")}\"></label></p>"
                + "<p><label>Password <input type=\"password\" name=\"password\"></label></p>"
                + "<p><button type=\"submit\">Sign in</button></p></form></body></html>";
        }

        private static void Write(HttpListenerResponse response, int status, string text, string contentType = "text/plain")
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType + "; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static string RandomString()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return Base64Url(bytes);
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private class Grant
        {
            public StandInAccount Account;
            public string ClientId;
            public string RedirectUri;
            public string CodeChallenge;
            public DateTime Expires;
        }
    }
}
