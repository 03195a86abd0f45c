using Tfc.Naa.Sdk.Model;
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.Service.Logic
{
    /// <summary>
    /// Encapsulates all operations related to NAA.
    /// </summary>
    public interface INativeAppAuthenticationManager
    {
        /// <summary>
        /// Performs the NAA login.
        /// </summary>
        TokenResponse GetTokenResponse();

        /// <summary>
        /// Gets user details.
        /// </summary>
        LocalSimpleResult GetUserDetails(string tokenValue);

        /// <summary>
        /// Sets the NAAManager.
        /// </summary>
        void SetNAAClient(string environment);

        /// <summary>
        /// Set foreground windows
        /// </summary>
        bool GetXcalVersionFromRegistryAndSetForegroundWindow();

        /// <summary>
        /// Takes no arguments, so it acts on listener state held by the implementing instance.
        /// </summary>
        void StopHttpListener();
    }
}
