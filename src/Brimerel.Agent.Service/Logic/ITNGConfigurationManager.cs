/*
 * Registers TNG communication at startup and deregisters communication and signature events at
 * shutdown.
 */
namespace Brimerel.Agent.Service.Logic
{
	public interface ITNGConfigurationManager
    {
        void RegisterTngCommunicationManagerOnStartup();
        void DeRegisterTngCommunicationManagerOnShutDown();
        void DeRegisterTngSignatureEventOnShutDown();
    }
}
