using System;
using System.Net;
using Newtonsoft.Json;

namespace Brimerel.Adapt.BaseModel
{
    /// <summary>
    /// Result of a call to the Brimerel cloud gateway: the value, or an error with the HTTP status.
    /// </summary>
    public class BaseResult<T>
    {
        public T Result { get; set; }

        public string Error { get; set; }

        public string ErrorDetail { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        /// <summary>True when no error is set and the status is 2xx.</summary>
        [JsonIgnore]
        public bool IsSuccess => string.IsNullOrEmpty(Error) && (int)StatusCode >= 200 && (int)StatusCode < 300;

        public static BaseResult<T> Success(T result)
        {
            return new BaseResult<T> { Result = result, StatusCode = HttpStatusCode.OK };
        }

        public static BaseResult<T> Failure(HttpStatusCode statusCode, string error, string errorDetail = null)
        {
            return new BaseResult<T> { StatusCode = statusCode, Error = error, ErrorDetail = errorDetail ?? error };
        }

        public override string ToString()
        {
            return IsSuccess ? $"OK {Result}" : $"{(int)StatusCode} {Error}";
        }
    }

    /// <summary>Empty result of gateway calls that return nothing.</summary>
    public class NullResult
    {
    }

    /// <summary>
    /// JSON helpers used for values kept as text (upload metadata, upload data).
    /// </summary>
    public static class JsonSerializeHelper
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Include,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        /// <summary>Serializes to JSON; null stays null.</summary>
        public static string Serialize(this object value)
        {
            return value == null ? null : JsonConvert.SerializeObject(value, Settings);
        }

        /// <summary>Reads JSON; null, empty or "null" give default(T).</summary>
        public static T Deserialize<T>(this string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null")
            {
                return default(T);
            }

            return JsonConvert.DeserializeObject<T>(json, Settings);
        }
    }
}
