/*
 * Turns an unhandled exception from a Web API action into a 500 response whose plain-text body
 * carries the exception message and a short troubleshooting code. The same text is logged with the
 * exception, so the code in a client's error can be matched to its log entry.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;
using Brimerel.Agent.Service.Util;

namespace Brimerel.Agent.Service.AgentApi.Filters
{
    public class CustomExceptionFilterAttribute : ExceptionFilterAttribute
    {
        private const string AgentTcode = "AgentTcode: ";

        private string GenerateAgentTroubleshootingCode()
        {
            // Guid's default string starts with eight hex digits, so the result looks like
            // "AgentTcode: 3f2a9c".
            return AgentTcode + Guid.NewGuid().ToString().Substring(0, 6);
        }

        public override void OnException(HttpActionExecutedContext context)
        {
            try
            {
                var agentTroubleshootingCode = GenerateAgentTroubleshootingCode();
                var internalError = "InternalError in AgentApi:'" + context.Exception.Message + "', " + agentTroubleshootingCode;
                ICAgentLogger.Instance.Error(internalError, context.Exception);
                context.Response = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(internalError),
                    RequestMessage = context.Request
                };
            }
            catch (Exception e)
            {
                // If building the response fails, the failure is only logged, no response is set,
                // and the original exception goes on to normal Web API handling.
                ICAgentLogger.Instance.Error("Error in Controller Exception Handler!", e);
            }
        }
    }
}
