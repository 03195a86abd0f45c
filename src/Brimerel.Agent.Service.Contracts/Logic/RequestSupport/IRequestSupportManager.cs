using Brimerel.Agent.Service.Model.General;
using Brimerel.ICSCommon.Model.UserDetails;

namespace Brimerel.Agent.Service.Contracts.Logic.RequestSupport
{
    // Support tickets ("request support") opened for this instrument.
    public interface IRequestSupportManager
    {
        // The open ticket for the instrument, or null when there is none.
        global::Brimerel.ICSCommon.Model.ServiceRequest.ServiceRequest VerifyServiceRequestTicket(string instrumentSerialNumber, string materialId);
        bool GenerateRequestSupport(RequestSupportParams args);
        // null on error
        UserDetailsSM GetUserdetails(string contactEmail);
    }
}
