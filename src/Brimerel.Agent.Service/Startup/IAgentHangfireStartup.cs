namespace Brimerel.Agent.Service.Startup
{
    /// <summary>
    /// All functions to be performed by HangFire are encapsulated in this interface
    /// </summary>
    public interface IAgentHangfireStartup
    {
        /// <summary>
        /// Takes and returns nothing, so all settings must come from the implementing instance.
        /// </summary>
        void ConfigureHangfire();
    }
}
