using Newtonsoft.Json;

namespace Brimerel.Agent.Service.Model.General
{
    /// <summary>
    /// JSON (de)serialization of the data the agent stores as text (e.g. an upload request's UploadData,
    /// written by the <c>.Serialize()</c> extension of Brimerel.Adapt.BaseModel).
    /// </summary>
    public static class JsonSerializeHelper
    {
        /// <summary>JSON of <paramref name="value"/>, or null for null.</summary>
        public static string Serialize(object value)
        {
            return value == null ? null : JsonConvert.SerializeObject(value);
        }

        /// <summary>The object in <paramref name="json"/>, or default for null, empty or "null".</summary>
        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null")
            {
                return default(T);
            }

            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
