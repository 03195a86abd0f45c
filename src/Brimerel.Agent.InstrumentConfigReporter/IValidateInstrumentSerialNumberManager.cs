using System.Collections.Generic;
using Brimerel.Agent.Service.Logic.RequestSupport;
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.InstrumentConfigReporter
{
    /// <summary>
    /// The serial-number validation of the service inventory under the name start-up uses: the same service as
    /// IServiceInventoryManager (one implementation, ServiceInventoryManager).
    /// </summary>
    public interface IValidateInstrumentSerialNumberManager : IServiceInventoryManager
    {
    }

    /// <summary>Hands IValidateInstrumentSerialNumberManager calls to the registered IServiceInventoryManager.</summary>
    public class ValidateInstrumentSerialNumberManager : IValidateInstrumentSerialNumberManager
    {
        private readonly IServiceInventoryManager _serviceInventoryManager;

        public ValidateInstrumentSerialNumberManager(IServiceInventoryManager serviceInventoryManager)
        {
            _serviceInventoryManager = serviceInventoryManager;
        }

        public (List<LocalInstrumentConfiguration> instConfigs, string validationMessage) ValidateSerialNumber(List<LocalInstrumentConfiguration> instConfigs, bool isTriggeredFromUi)
        {
            return _serviceInventoryManager.ValidateSerialNumber(instConfigs, isTriggeredFromUi);
        }
    }
}
