/*
 * Static checks for Web API request inputs. Each returns null when the input passes and otherwise
 * the message for the first failed check, so callers treat a non-null result as the error to
 * report.
 */
using System;

#pragma warning disable SA1649 // File name must match first type name
#pragma warning disable SA1402 // File may only contain a single type

namespace Brimerel.Agent.Service.AgentApi.Filters
{
    using Brimerel.Agent.Service.Model.General;
    using Brimerel.Agent.Service.Model.Util;
    using Brimerel.ICSCommon.Model.Gw;

    /// <summary>
    /// Validator object
    /// </summary>
    public class Validator
    {
        /// <summary>
        /// ValidateFolderId
        /// </summary>
        /// <param name="folderId">The folderId</param>
        /// <param name="userName">The userName</param>
        /// <returns>The <see cref="string"/></returns>
        public static string ValidateFolderId(string folderId, string userName)
        {
            // IsNullOrWhiteSpace also rejects strings such as "   ", not only null and empty.
            if (String.IsNullOrWhiteSpace(folderId))
            {
               return "folderId is required";
            }

            // userName is checked only after folderId passes, so when both are missing the
            // folderId message is returned.
            if (String.IsNullOrWhiteSpace(userName))
            {
                return "userName is required";
            }

            return null;
        }

        /// <summary>
        /// ValidateNewFolderInfo
        /// </summary>
        /// <param name="data">The data<see cref="NewDMFolderInfoSM"/></param>
        /// <returns>The <see cref="string"/></returns>
        public static string ValidateNewFolderInfo(NewDMFolderInfoSM data)
        {
            if (data == null)
            {
                return "NewDMFolderInfoSM is null";
            }

            // Only folderName is checked; other members of NewDMFolderInfoSM are not validated
            // here.
            if (String.IsNullOrWhiteSpace(data.folderName))
            {
                return "Folder name not specified";
            }

            return null;
        }

        /// <summary>
        /// ValidateAgentUserSettings
        /// </summary>
        /// <param name="data">The data<see cref="ICAgentUserSettings"/></param>
        /// <returns>The <see cref="string"/></returns>
        public static string ValidateAgentUserSettings(ICAgentUserSettings data)
        {
            // Only null is rejected; the settings' contents are not inspected.
            if (data == null)
            {
                return "AgentUserSettings is null";
            }

            return null;
        }

        /// <summary>
        /// ValidateAgentInstSettings
        /// </summary>
        /// <param name="data">The data<see cref="ICAgentInstSettings"/></param>
        /// <returns>The <see cref="string"/></returns>
        public static string ValidateAgentInstSettings(ICAgentInstSettings data)
        {
            // Same null-only rule as ValidateAgentUserSettings.
            if (data == null)
            {
                return "AgentInstSettings is null";
            }

            return null;
        }

        public static string ValidateRenameInstrument(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                return "Instrument name is required";
            }
            // The limit is inclusive: 70 characters pass and 71 fail. Whitespace around a name
            // counts toward the length because the name is not trimmed.
            if (data.Length > 70)
            {
                return "Instrument name is longer than 70 characters";
            }
            return null;
        }

        /// <summary>
        /// ValidateRegisterInstrument
        /// </summary>
        /// <param name="data">The data<see cref="RegisterInstrumentRequestParams"/></param>
        /// <returns>The <see cref="string"/></returns>
        public static string ValidateRegisterInstrument(RegisterInstrumentRequestParams data)
        {
            if (data == null)
            {
                return "RegisterInstrumentRequest is null";
            }

            // Order decides the message: for a non-null request missing both names, only the
            // cloudUserName message comes back.
            if (String.IsNullOrWhiteSpace(data.cloudUserName))
            {
                return "cloudUserName is required";
            }

            if (String.IsNullOrWhiteSpace(data.cloudInstName))
            {
                return "cloudInstName is required";
            }

            return null;
        }

        /// <summary>
        /// ValidateLinkUser
        /// </summary>
        /// <param name="data">The data ILinkedUser</param>
        /// <returns>The <see cref="string"/></returns>
        public static string ValidateLinkUser(LocalLinkUser data)
        {
            if (data == null)
            {
                return "LinkedUser LocalLinkUser is null";
            }

            if (String.IsNullOrWhiteSpace(data.UserName))
            {
                return "username is required";
            }

            // Password is checked only for presence; whitespace-only values are rejected and any
            // other content passes.
            if (String.IsNullOrWhiteSpace(data.Password))
            {
                return "password is required";
            }

            return null;
        }

        public static string ValidateLoginUser(string data)
        {
            // Only null fails here, so an empty or whitespace email string passes, unlike in the
            // other checks.
            if (data == null)
            {
                return "UserEmail-id value is null";
            }

            return null;
        }

        public static string VaidatelinkedUserName(string data)
        {
            // A whitespace-only name fails too, though the message mentions only null.
            if (String.IsNullOrWhiteSpace(data))
            {
                return "linkedUserName cannot be null";
            }

            return null;
        }
    }
}
