/*
 * Applies CustomExceptionFilter in one place to every local API controller that derives from this
 * base.
 */
using System.Web.Http;
using Brimerel.Agent.Service.AgentApi.Filters;

namespace Brimerel.Agent.Service.AgentApi.Controllers
{
  [CustomExceptionFilter]
  public class LocalApiControllerBase: ApiController
  {
  }
}
