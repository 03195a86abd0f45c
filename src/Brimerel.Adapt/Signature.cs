/*
 * Lets signature packets be read from JSON whether they arrive as a nested object or as a string
 * that itself contains JSON, while keeping every property of the packet. JsonHelper carries
 * settings with SignatureJsonConverter registered. That converter and SignatureDataConverter both
 * delegate to one shared reading routine, and neither of them writes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brimerel.Adapt.Signature.Contracts.Signature;

namespace Brimerel.Adapt.Signature.Contracts.Signature
{
    /// <summary>
    /// Signature packet sent by the instrument (TNG "SignatureComplete" webhook, field "Data").
    /// Its fields are kept as they came, so the packet reaches the cloud unchanged.
    /// </summary>
    public class SignaturePacket
    {
        /// <summary>
        /// With no other members declared, every property of the incoming object is collected here
        /// by name. On serialization the entries are written back as top-level properties rather
        /// than under a Fields key.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();
    }
}

namespace Brimerel.Adapt.Signature.Contracts.SerializationHelper
{
    /// <summary>JSON helper of the signature contracts.</summary>
    public class JsonHelper
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Converters = { new Health.Contracts.SerializationHelper.SignatureJsonConverter() }
        };

        /// <summary>
        /// Writing takes Json.NET's default path, because the registered converter declines to
        /// write.
        /// </summary>
        public string SearializeJson(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }
    }
}

namespace Brimerel.Adapt.Health.Contracts.SerializationHelper
{
    /// <summary>
    /// Reads a <see cref="SignaturePacket"/> given either as a JSON object or as a string holding one.
    /// </summary>
    public class SignatureJsonConverter : JsonConverter
    {
        /// <summary>
        /// False makes Json.NET serialize the type itself and never call WriteJson, so the throwing
        /// WriteJson is not reached through the serializer.
        /// </summary>
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(SignaturePacket);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return ReadObjectOrString(reader, objectType, serializer);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        internal static object ReadObjectOrString(JsonReader reader, Type objectType, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            {
                return null;
            }

            // A string token is unwrapped one level: a string whose text is {"A":1} is parsed into
            // an object with A equal to 1. Text that is not JSON makes JToken.Parse throw.
            if (token.Type == JTokenType.String)
            {
                var text = (string)token;
                if (string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }

                token = JToken.Parse(text);
            }

            // The new instance is populated rather than deserialized, because
            // serializer.Deserialize for this same type would select this converter again and
            // recurse. The target type needs a public parameterless constructor.
            var target = Activator.CreateInstance(objectType);
            using (var objectReader = token.CreateReader())
            {
                serializer.Populate(objectReader, target);
            }

            return target;
        }
    }

    /// <summary>
    /// Reads a <see cref="Brimerel.ICSCommon.Model.Signatures.SignaturePacketWrapper"/> given either as a JSON object or as a string holding one.
    /// </summary>
    public class SignatureDataConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Brimerel.ICSCommon.Model.Signatures.SignaturePacketWrapper);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Shares the routine above, so a wrapper also accepts either an object or a JSON
            // string, while null and blank text give null.
            return SignatureJsonConverter.ReadObjectOrString(reader, objectType, serializer);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
