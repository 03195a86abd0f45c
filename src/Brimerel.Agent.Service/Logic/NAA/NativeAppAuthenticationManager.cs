/*
 * Runs a native-app OAuth sign-in with PKCE through a loopback redirect. SetNAAClient must run
 * first. It builds and initializes the client that GetTokenResponse and GetUserDetails use; if it
 * fails, whatever client was set before is kept, none at first. GetTokenResponse opens an
 * HttpListener on a free local port and announces the authorization URL. It then waits up to five
 * minutes for a matching redirect, exchanges the code and returns the token. The listener is
 * shared state under _gate: a new sign-in or StopHttpListener closes it, and the waiting sign-in
 * then ends with OperationCanceledException.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Util;
using Brimerel.Agent.Service.WindowsDesktop;
using Brimerel.ICSCommon.ApiClient;
using Microsoft.Win32;
using Tfc.Naa.Sdk.Client;
using Tfc.Naa.Sdk.Model;

namespace Brimerel.Agent.Service.Logic.NAA
{
    /// <summary>
    /// Native-app sign-in (OAuth authorization code with PKCE and a loopback redirect): the authorization URL is
    /// announced to the clients, the user signs in in a browser, and the sign-in service redirects to a local
    /// listener that takes the code and exchanges it for a token.
    /// </summary>
    public class NativeAppAuthenticationManager : INativeAppAuthenticationManager
    {
        private const string EventSource = "NativeAppAuthentication";
        private const string XcaliburVersionKey = @"SOFTWARE\Wow6432Node\Brimerel Scientific\Installed Version Info\Xcalibur";
        /// <summary>
        /// Counted from just before the first wait. The timeout bounds the whole loop, including
        /// the time spent on redirects that are rejected.
        /// </summary>
        private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);
        private readonly Func<INAAClientBase> _clientFactory;
        /// <summary>
        /// Guards _listener, which GetTokenResponse, StopHttpListener and IsStopped read and
        /// replace from different threads.
        /// </summary>
        private readonly object _gate = new object();
        private INAAClientBase _naaClient;
        /// <summary>
        /// The listener of the sign-in in progress, or null. A sign-in whose listener is no longer
        /// stored here has been stopped.
        /// </summary>
        private HttpListener _listener;

        public NativeAppAuthenticationManager(Func<INAAClientBase> clientFactory)
        {
            _clientFactory = clientFactory;
        }

        public void SetNAAClient(string environment)
        {
            try
            {
                var client = _clientFactory();
                // _naaClient is assigned only after Initialize returns, so a failed setup never
                // leaves a half-initialized client in place.
                client.Initialize(NAAApiCredentials.SignInUrl, NAAApiCredentials.ClientId);
                _naaClient = client;
                ProgressNotifier.Instance.RaiseNotifyLogOnly(EventSource, $"NAA client set for {environment}: {NAAApiCredentials.SignInUrl}");
            }
            catch (Exception ex)
            {
                // Sign-in is then unavailable; the service still starts.
                ProgressNotifier.Instance.RaiseNotifyError(EventSource, ex, $"Could not set up the NAA client for {environment}");
            }
        }

        public TokenResponse GetTokenResponse()
        {
            var client = _naaClient ?? throw new InvalidOperationException("Native app sign-in is not set up for this environment.");
            // One redirect URI serves as the listener prefix, in the authorization URL and in the
            // code exchange. OAuth requires the exchange to repeat the redirect URI of the
            // authorization request.
            var redirectUri = $"http://127.0.0.1:{FreeLoopbackPort()}/naa/callback/";
            var listener = new HttpListener();
            listener.Prefixes.Add(redirectUri);
            // Closing the old listener and publishing the new one under one lock makes a second
            // call end the first sign-in. The first call's NextRequest then fails, IsStopped sees
            // a different listener, and that call throws OperationCanceledException.
            lock (_gate)
            {
                StopListener();
                listener.Start();
                _listener = listener;
            }

            try
            {
                // state ties the redirect to this sign-in. The verifier never leaves this method;
                // only its SHA-256 hash, base64url-encoded, goes out as the PKCE challenge.
                var state = RandomString();
                var codeVerifier = RandomString();
                string codeChallenge;
                using (var sha = SHA256.Create())
                {
                    codeChallenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier)));
                }
                var authorizationUrl = client.GetAuthorizationUrl(redirectUri, state, codeChallenge);
                ProgressNotifier.Instance.RaiseNotifyLogOnly(EventSource, "Waiting for the user to sign in at " + authorizationUrl);
                // The service opens no browser itself; the URL reaches the user only through this
                // event.
                ProgressNotifier.Instance.RaiseNotifyNaaAuthorizationEvent(authorizationUrl);

                var deadline = DateTime.UtcNow + SignInTimeout;
                while (true)
                {
                    var context = NextRequest(listener, deadline);
                    var query = context.Request.QueryString;
                    // A request with a different state, or with neither code nor error, gets a
                    // 400. The loop then waits again against the same deadline, so a stray request
                    // to the redirect URL does not end the sign-in.
                    if (query["state"] != state || (query["code"] == null && query["error"] == null))
                    {
                        Respond(context, 400, "This is not the answer to the pending sign-in.");
                        continue;
                    }
                    // An error with the right state ends the sign-in, and the browser is answered
                    // before the exception leaves.
                    if (query["error"] != null)
                    {
                        Respond(context, 400, "Sign-in failed: " + query["error"]);
                        throw new InvalidOperationException("Sign-in failed: " + query["error"]);
                    }

                    // Exchange and user lookup share one handler. The browser gets a 200 page with
                    // the user's e-mail, or a 400 page with the exception message before it is
                    // rethrown.
                    try
                    {
                        var token = client.ExchangeCode(query["code"], redirectUri, codeVerifier);
                        var user = client.GetUserInfo(token.AccessToken);
                        Respond(context, 200, $"Signed in as {user?.Email}. You can close this window.");
                        ProgressNotifier.Instance.RaiseNotifyNaaAuthorizedEvent(user?.Email, user?.FirstName, user?.LastName);
                        // The token is returned even when user is null; the page and the event
                        // then carry empty names.
                        return token;
                    }
                    catch (Exception ex)
                    {
                        Respond(context, 400, "Sign-in failed: " + ex.Message);
                        throw;
                    }
                }
            }
            finally
            {
                // Only the listener this call started is stopped. If a newer sign-in has already
                // replaced it, that sign-in's listener keeps running.
                lock (_gate)
                {
                    if (_listener == listener)
                    {
                        StopListener();
                    }
                }
            }
        }

        /// <summary>
        /// When no client is set, _naaClient?. gives null and the same invalid-token error is
        /// returned.
        /// </summary>
        public LocalSimpleResult GetUserDetails(string tokenValue)
        {
            var user = _naaClient?.GetUserInfo(tokenValue);
            if (user == null)
            {
                return new NaaUserDetailsResult { Error = "The token is not valid or has expired." };
            }
            return new NaaUserDetailsResult
            {
                UserName = user.Email,
                FirstName = user.FirstName,
                LastName = user.LastName,
                PrincipalId = user.PrincipalId,
                ContactNumber = user.ContactNumber
            };
        }

        /// <summary>
        /// Returns true whenever a version is found; whether the window came to the front only goes
        /// to the log.
        /// </summary>
        public bool GetXcalVersionFromRegistryAndSetForegroundWindow()
        {
            string version = null;
            using (var key = Registry.LocalMachine.OpenSubKey(XcaliburVersionKey))
            {
                if (key != null)
                {
                    // Either a "Version" value, or one subkey per installed version holding it.
                    version = key.GetValue("Version")?.ToString();
                    // Subkeys are read in descending string order, and the first value found is
                    // kept, e.g. "3.1" is read before "2.9". A Version value on the key itself
                    // wins over every subkey.
                    foreach (var name in key.GetSubKeyNames().OrderByDescending(n => n))
                    {
                        using (var sub = key.OpenSubKey(name))
                        {
                            // A subkey without a Version value supplies its own name as the
                            // version.
                            version = version ?? sub?.GetValue("Version")?.ToString() ?? name;
                        }
                    }
                }
            }
            if (version == null)
            {
                ProgressNotifier.Instance.RaiseNotifyLogOnly(EventSource, "Xcalibur is not installed");
                return false;
            }

            var broughtToFront = DesktopWindow.BringToFront("Xcalibur");
            ProgressNotifier.Instance.RaiseNotifyLogOnly(EventSource, $"Xcalibur {version} is installed (window brought to front: {broughtToFront})");
            return true;
        }

        public void StopHttpListener()
        {
            lock (_gate)
            {
                StopListener();
            }
        }

        /// <summary>
        /// Callers hold _gate. Setting _listener to null is what IsStopped then reports as a stop.
        /// </summary>
        private void StopListener()
        {
            if (_listener != null)
            {
                ProgressNotifier.Instance.RaiseNotifyLogOnly(EventSource, "Stopping the sign-in redirect listener");
                try
                {
                    // Closing also ends a pending GetContextAsync with a fault, which NextRequest
                    // turns into a cancellation.
                    _listener.Close();
                }
                catch (ObjectDisposedException)
                {
                }
                _listener = null;
            }
        }

        /// <summary>
        /// Waits for one request until the deadline. A timeout throws TimeoutException. A failure
        /// after the listener was stopped or replaced becomes OperationCanceledException, and a
        /// failure on the current listener propagates unchanged.
        /// </summary>
        private HttpListenerContext NextRequest(HttpListener listener, DateTime deadline)
        {
            try
            {
                var next = listener.GetContextAsync();
                var remaining = deadline - DateTime.UtcNow;
                // Once the deadline has passed, Wait is not called and the timeout is reported.
                // The pending GetContextAsync ends when the finally block in GetTokenResponse
                // closes the listener.
                if (remaining > TimeSpan.Zero && next.Wait(remaining))
                {
                    return next.Result;
                }
            }
            catch (Exception) when (IsStopped(listener))
            {
                throw new OperationCanceledException("The sign-in was stopped.");
            }
            // With SignInTimeout at 5 minutes the message reads "No sign-in within 5 minutes."
            throw new TimeoutException($"No sign-in within {SignInTimeout.TotalMinutes} minutes.");
        }

        /// <summary>
        /// True once _listener no longer refers to this listener, either after StopHttpListener or
        /// after a newer sign-in replaced it.
        /// </summary>
        private bool IsStopped(HttpListener listener)
        {
            lock (_gate)
            {
                return _listener != listener;
            }
        }

        // Answers the browser; a browser that went away does not end the sign-in.
        private static void Respond(HttpListenerContext context, int status, string message)
        {
            try
            {
                // The message is HTML-encoded because it can carry the error text from the
                // redirect query.
                var bytes = Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><body><p>{WebUtility.HtmlEncode(message)}</p></body></html>");
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex is HttpListenerException || ex is System.IO.IOException)
            {
            }
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port, which is released at once for the
        /// HttpListener to bind.
        /// </summary>
        private static int FreeLoopbackPort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// 32 bytes from the cryptographic generator. Base64 gives 44 characters ending in one "=",
        /// so 43 remain after Base64Url trims the padding.
        /// </summary>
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
            // Base64url without padding: "+" becomes "-", "/" becomes "_", and trailing "=" is
            // dropped, so the value fits in a URL query unescaped.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    /// <summary>The signed-in NAA user's details (Error set for an unknown or expired token).</summary>
    public class NaaUserDetailsResult : LocalSimpleResult
    {
        public string UserName { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string PrincipalId { get; set; }

        public string ContactNumber { get; set; }
    }
}
