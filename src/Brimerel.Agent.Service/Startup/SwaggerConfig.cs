/*
 * Registers Swashbuckle on the Web API configuration, so the service publishes one "v1" Swagger
 * document titled "Agent API" and a Swagger UI that opens with operations listed but not expanded.
 */
using System.Web.Http;
using Swashbuckle.Application;
using Brimerel.Agent.Service.Constants;
using Brimerel.Agent.Service.Logic.FileUpload;

namespace Brimerel.Agent.Service.Startup
{
    public static class SwaggerConfig
    {
        private static string _docName = "Agent API";
        public static void Register(HttpConfiguration config)
        {
            config
                .EnableSwagger(c =>
                {
                    c.SingleApiVersion("v1", _docName);
                })
                .EnableSwaggerUi(c =>
                {
                    c.DocExpansion(DocExpansion.List);
                });
        }
    }
}
