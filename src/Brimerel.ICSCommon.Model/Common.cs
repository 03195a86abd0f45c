using System;
using System.Collections.Generic;
using Brimerel.Adapt.Signature.Contracts.Signature;

namespace Brimerel.ICSCommon.Model.Security
{
    /// <summary>Instrument credentials (and acting user) sent with every gateway call.</summary>
    public class AdaptUserNameInstrumentToken
    {
        public string MasterToken { get; set; }

        public string DeviceId { get; set; }

        public string Username { get; set; }

        public string UserPrincipalId { get; set; }
    }

    public class InstrumentUserSM
    {
        public string UserName { get; set; }

        public string PrincipalId { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Role { get; set; }
    }

    /// <summary>Users linked to the instrument (legacy listing).</summary>
    public class InstSecurityIconSM
    {
        public string DeviceId { get; set; }

        public List<InstrumentUserSM> Users { get; set; } = new List<InstrumentUserSM>();
    }

    /// <summary>Users linked to the instrument as held by the cloud.</summary>
    public class InstSecurityAdapt
    {
        public string DeviceId { get; set; }

        public string InstrumentName { get; set; }

        public List<InstrumentUserSM> Users { get; set; } = new List<InstrumentUserSM>();
    }
}

namespace Brimerel.ICSCommon.Model.Signatures
{
    /// <summary>A signature packet with the secret that came with it.</summary>
    public class SignaturePacketWrapper
    {
        public SignaturePacket SignaturePacket { get; set; }

        public string Secret { get; set; }
    }
}

namespace Brimerel.ICSCommon.Model.UserDetails
{
    public class UserRegistrationRequestSM
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }

    public class UserDetailsSM
    {
        public string UserName { get; set; }

        public string EmailId { get; set; }

        public string PrincipalId { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string ContactNumber { get; set; }
    }

    public class SimpleUserDetails
    {
        public string UserName { get; set; }

        public string PrincipalId { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }
    }
}

namespace Brimerel.ICSCommon.Model.SymptomCode
{
    /// <summary>The symptom codes the service organisation accepts for one material (instrument model).</summary>
    public class SymptomCode
    {
        public string MaterialId { get; set; }

        public List<SymptomCodeItem> SymptomCodes { get; set; } = new List<SymptomCodeItem>();
    }

    public class SymptomCodeItem
    {
        public string Code { get; set; }

        public string Description { get; set; }
    }
}

namespace Brimerel.ICSCommon.Model.ServiceRequest
{
    /// <summary>A support ticket opened for an instrument.</summary>
    public class ServiceRequest
    {
        public string TicketId { get; set; }

        public DateTime RequestTime { get; set; }

        public bool IsOpen { get; set; }

        public string DeviceId { get; set; }

        public string InstrumentSerialNumber { get; set; }

        public string MaterialId { get; set; }

        public DateTime IncidentDate { get; set; }

        public string ContactEmail { get; set; }

        public string ContactPhone { get; set; }

        public string RequestedBy { get; set; }
    }
}

namespace Brimerel.ICSCommon.Model.Constants
{
    // Only using lines name this namespace (StartupHelper.cs); its constants live in Brimerel.Agent.Service.Constants.
    internal static class NamespaceAnchor
    {
    }
}
