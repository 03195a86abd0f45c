using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Logic.RequestSupport
{
    /// <summary>
    /// The validated configurations and a validation message come back together as one named tuple
    /// from a single call.
    /// </summary>
    public interface IServiceInventoryManager
    {
        /// <summary>
        /// Performs all request-support inventory gathering operations.
        /// </summary>
        /// <param name="instConfigs"></param>
        /// <param name="isTriggeredFromUi"></param>
        (List<LocalInstrumentConfiguration> instConfigs,string validationMessage) ValidateSerialNumber(List<LocalInstrumentConfiguration> instConfigs, bool isTriggeredFromUi);
    }
}
