using System;
using System.Text;

namespace Brimerel.Agent.Service.Util
{
    /// <summary>
    /// Provides helper methods for string operations.
    /// </summary>
    public static class StringOperations
    {
        /// <summary>
        /// Converts the from base64 string.
        /// </summary>
        /// <param name="paramString">The parameter string.</param>
        /// <returns></returns>
        public static string ConvertFromBase64(this string paramString)
        {
            try
            {
                // Null, empty or whitespace-only input returns an empty string.
                if (String.IsNullOrWhiteSpace(paramString))
                {
                    return String.Empty;
                }
                byte[] rawBytes = Convert.FromBase64String(paramString);
                // ASCII decoding turns every byte above 0x7F into '?'.
                return Encoding.ASCII.GetString(rawBytes);
            }
            catch (Exception)
            {
                // Invalid Base64 also returns an empty string, so callers cannot tell bad input
                // from empty input.
                return String.Empty;
            }
        }
    }
}
