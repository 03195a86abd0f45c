/*
 * Serves symptom codes for a material id under agent/symptomcode by handing the lookup to the
 * injected symptom code manager. A null result and a thrown exception both become 400 responses,
 * each with its own message.
 */
using System;
using System.Web.Http;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.ICSCommon.Model.SymptomCode;

namespace Brimerel.Agent.Service.AgentApi.Controllers
{
    [RoutePrefix("agent/symptomcode")]
    public class LocalSymptomCodeController : LocalApiControllerBase
    {
        private readonly ISymptomCodeManager _symptomCodeManager;
        public LocalSymptomCodeController(ISymptomCodeManager symptomCodeManager)
        {
            _symptomCodeManager = symptomCodeManager;
        }

        [HttpGet]
        [Route("getsymptomcodesbymaterialid/{materialid}")]
        public IHttpActionResult GetSymptomCodesByMaterialId(string materialId)
        {
            try
            {
                // The route token {materialid} binds to the materialId parameter because Web API
                // matches route values to parameter names case-insensitively.
                SymptomCode result = _symptomCodeManager.GetSymptomCodesByMaterialId(materialId);
                // A null result is treated as a failure and echoes the requested id in the 400
                // message.
                if (result == null)
                {
                    return BadRequest("AgentService error while getting symptom codes by materialId : " + materialId);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest("GetSymptomCodesByMaterialId - exception " + ex.Message);
            }
        }
    }
}
