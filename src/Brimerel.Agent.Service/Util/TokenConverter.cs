/*
 * Maps instrument registration and token data between stored settings, server results and local
 * registration models. InstrumentTokenToUnt builds a user-name token from the static
 * ICAgentSettingsInstance. ToLocalInstReg and ToLocalInstRegFromDC produce
 * LocalInstrumentRegistration objects, and ToLocalInstInitializeFromDC merges request parameters
 * with initialization data. TokenUtilityWrapper exposes InstrumentTokenToUnt through the
 * ITokenUtilityWrapper interface.
 */
using System;
using System.Net.Http;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Models;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Security;

namespace Brimerel.Agent.Service.Util
{
    public static class TokenConverter
    {
        /// <summary>
        /// Returns null when no token is stored; otherwise the user name and principal id are the
        /// active values read from settings at call time.
        /// </summary>
        public static AdaptUserNameInstrumentToken InstrumentTokenToUnt()
        {
            if (!ICAgentSettingsInstance.HasToken())
            {
                return null;
            }

            var token = ICAgentSettingsInstance.Token;
            return new AdaptUserNameInstrumentToken()
            {
                MasterToken = token.MasterTokenUnencrypted,
                DeviceId = token.DeviceId,
                Username = ICAgentSettingsInstance.ActiveTfcUsername,
                UserPrincipalId = ICAgentSettingsInstance.ActiveTfcPrincipalId
            };
        }

        /// <summary>
        /// Extension method; a null result maps to null. Only the identity and token fields are
        /// copied, so Cert and the key fields keep their default values.
        /// </summary>
        public static LocalInstrumentRegistration ToLocalInstReg(this RegisterInstrumentInfoResultSM data)
        {
            if (data == null)
            {
                return null;
            }

            return new LocalInstrumentRegistration()
            {
                DeviceId = data.DeviceId,
                MasterTokenUnencrypted = data.MasterToken,
                RegisteredByUserName = data.UserName,
                InstrumentName = data.InstrumentName,
                RegisteredByPrincipalId = data.UserPrincipalId,
            };
        }

        /// <summary>
        /// There are no null checks, so both arguments must be non-null or member access throws
        /// NullReferenceException. Request fields come from the first argument, and device identity
        /// and key material come from the second.
        /// </summary>
        public static InitializeInstrumentDetail ToLocalInstInitializeFromDC(RegisterInstrumentRequestParams registerInstrumentRequestParams, InitializeInstrumentData initializeInstrumentData)
        {
            return new InitializeInstrumentDetail()
            {
                cloudUserName = registerInstrumentRequestParams.cloudUserName,
                cloudInstName = registerInstrumentRequestParams.cloudInstName,
                msSerialNumber = registerInstrumentRequestParams.msSerialNumber,
                AutoUpgradeEnabled = registerInstrumentRequestParams.AutoUpgradeEnabled,
                ContactNumber = registerInstrumentRequestParams.ContactNumber,
                DeviceId = initializeInstrumentData.DeviceId,
                Certificate = initializeInstrumentData.Certificate,
                PrivateKey = initializeInstrumentData.PrivateKey,
                PublicKey = initializeInstrumentData.PublicKey,
                EndpointAddress = initializeInstrumentData.EndpointAddress
            };
        }

        public static LocalInstrumentRegistration ToLocalInstRegFromDC(string deviceId, string certificate, string privateKey, string publicKey, string principalId, string userName, string instrumentName)
        {
            // Valid only on the DEVICECONNECT platform; any other FeatureToggle.TfcPlatform value
            // throws before anything is built.
            if (FeatureToggle.TfcPlatform != TfcInstrumentPlatform.DEVICECONNECT)
            {
                throw new Exception("FeatureToggle.TfcDevicePlatform != TfcInstrumentPlatform.DEVICECONNECT");
            }

            return new LocalInstrumentRegistration()
            {
                DeviceId = deviceId,
                MasterTokenUnencrypted = MasterTokenFromDeviceId(deviceId),
                Cert = certificate,
                PrivKeyUnencrypted = privateKey,
                PubKey = publicKey,
                RegisteredByUserName = userName,
                InstrumentName = instrumentName,
                RegisteredByPrincipalId = principalId,
            };
        }

        public static string MasterTokenFromDeviceId(string deviceId)
        {
            // For example, device id "ABC123" gives "ABC123tfc", and a null id gives "tfc".
            return deviceId + "tfc";//spec=> {DeviceId}tfc	
        }
    }

    /// <summary>
    /// Instance wrapper over the static TokenConverter.InstrumentTokenToUnt that returns the same
    /// value, including null when no token is stored.
    /// </summary>
    internal class TokenUtilityWrapper : ITokenUtilityWrapper
    {
        public AdaptUserNameInstrumentToken InstrumentTokenToUnt()
        {
            return TokenConverter.InstrumentTokenToUnt();
        }
    }
}
