using System;
using System.Configuration;

namespace Brimerel.ICSCommon.ApiClient
{
    /// <summary>
    /// Client registration of the agent at the native-app authentication (NAA) sign-in service for one
    /// environment: the client id and the sign-in service's address (app setting NaaSignInUrl).
    /// </summary>
    public static class NAAApiCredentials
    {
        public const string DefaultSignInUrl = "http://127.0.0.1:42834/";

        public static string EnvironmentName { get; private set; }

        public static string ClientId { get; private set; }

        public static string SignInUrl { get; private set; }

        public static void Initialize(string environmentName)
        {
            if (string.IsNullOrWhiteSpace(environmentName))
            {
                throw new ArgumentException("An environment name is required", nameof(environmentName));
            }
            EnvironmentName = environmentName;
            ClientId = "brimerel-almanac-agent-" + environmentName.ToLowerInvariant();
            var url = ConfigurationManager.AppSettings["NaaSignInUrl"];
            SignInUrl = string.IsNullOrWhiteSpace(url) ? DefaultSignInUrl : url.TrimEnd('/') + "/";
        }
    }
}
