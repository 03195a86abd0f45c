// Stand-in for the native-app authentication SDK (Tfc.Naa.Sdk.Model, Tfc.Naa.Sdk.Client; not available here):
// an OAuth authorization-code client (with PKCE) of the sign-in service, which is itself a stand-in
// (NaaSignInService.cs) that signs in the accounts of the stand-in cloud.
using System;
using Brimerel.Agent.Service.NaaSignInStandIn;
using Tfc.Naa.Sdk.Model;

namespace Tfc.Naa.Sdk.Model
{
    public class TokenResponse
    {
        public string AccessToken { get; set; }

        public string TokenType { get; set; } = "Bearer";

        public int ExpiresIn { get; set; }
    }

    public class NaaUserInfo
    {
        public string Email { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string PrincipalId { get; set; }

        public string ContactNumber { get; set; }
    }
}

namespace Tfc.Naa.Sdk.Client
{
    public interface INAAClientBase
    {
        /// <summary>Sets the sign-in service and the client id this app is registered with.</summary>
        void Initialize(string signInUrl, string clientId);

        /// <summary>The page where the user signs in; it then redirects to redirectUri with a code and the state.</summary>
        string GetAuthorizationUrl(string redirectUri, string state, string codeChallenge);

        /// <summary>Exchanges the code of the redirect for a token (throws when the code is not valid).</summary>
        TokenResponse ExchangeCode(string code, string redirectUri, string codeVerifier);

        /// <summary>The signed-in user of a token, or null for an unknown or expired token.</summary>
        NaaUserInfo GetUserInfo(string accessToken);
    }

    public class NAAClientBase : INAAClientBase
    {
        private NaaSignInService _service;
        private string _clientId;

        public void Initialize(string signInUrl, string clientId)
        {
            _clientId = clientId;
            _service = NaaSignInService.Start(signInUrl);
        }

        public string GetAuthorizationUrl(string redirectUri, string state, string codeChallenge)
        {
            return Service.Url + "authorize?response_type=code&client_id=" + Uri.EscapeDataString(_clientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri) + "&state=" + Uri.EscapeDataString(state)
                + "&code_challenge=" + Uri.EscapeDataString(codeChallenge) + "&code_challenge_method=S256";
        }

        public TokenResponse ExchangeCode(string code, string redirectUri, string codeVerifier)
        {
            return Service.RedeemCode(code, _clientId, redirectUri, codeVerifier);
        }

        public NaaUserInfo GetUserInfo(string accessToken)
        {
            return Service.FindUser(accessToken);
        }

        private NaaSignInService Service => _service ?? throw new InvalidOperationException("The NAA client is not initialised.");
    }
}
