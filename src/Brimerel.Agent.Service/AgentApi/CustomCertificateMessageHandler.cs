/*
 * Message handler that checks the request's client certificate hash against the ClientCertHash app
 * setting. On a match it sets the thread principal to that certificate's subject in the
 * Administrators role; the request is passed on either way.
 */
using System.Configuration;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.Agent.Service.Util;

namespace Brimerel.Agent.Service.AgentApi
{
    public class CustomCertificateMessageHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            X509Certificate cert = request.GetClientCertificate();

            // Equals is ordinal and case-sensitive, and only the certificate side is trimmed. The
            // configured hash must therefore match GetCertHashString's uppercase hex exactly, and
            // a missing setting never matches.
            if (cert != null  && cert.GetCertHashString().Trim().Equals(ConfigurationManager.AppSettings["ClientCertHash"]))
            {
                // setting certificate validation result to Thread Principal 
                Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(cert.Subject),new string[] {"Administrators"});
            }

            return base.SendAsync(request, cancellationToken);
        }
    }


}
