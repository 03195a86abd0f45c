namespace Brimerel.Agent.Service.Logic.NAA
{
    /// <summary>
    /// Initializes native app authentication for an environment
    /// </summary>
    public interface INativeAppAuthenticationBootstrap
    {
        /// <summary>
        /// The environment is passed as a plain string; this interface imposes no format on it.
        /// </summary>
        void Initialize(string tfcEnvironment);
    }
}
