/*
 * Certificate validator whose Validate returns without throwing, so every certificate passes it.
 */
using System.IdentityModel.Selectors;
using System.Security.Cryptography.X509Certificates;

namespace Brimerel.Agent.Service.AgentApi
{
    public class NoOpValidator : X509CertificateValidator
    {
        public override void Validate(X509Certificate2 certificate)
        {
            return;
        }

    }
}
