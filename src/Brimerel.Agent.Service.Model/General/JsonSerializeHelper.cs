namespace Brimerel.Agent.Service.Model.General
{
    /// <summary>
    /// Reads the data the agent stores as JSON text (e.g. an upload request's UploadData, written by the
    /// <c>.Serialize()</c> extension of Brimerel.Adapt.BaseModel), through that same helper.
    /// </summary>
    public static class JsonSerializeHelper
    {
        /// <summary>The object in <paramref name="json"/>, or default for null, empty or "null".</summary>
        public static T Deserialize<T>(string json)
        {
            return Brimerel.Adapt.BaseModel.JsonSerializeHelper.Deserialize<T>(json);
        }
    }
}
