/*
 * Implements that contract on System.Text.Json, reusing one options object per serializer
 * instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanvoTec.Data.Common.Json
{
    public class JsonSerializer : IJsonSerializer
    {
        /// <summary>
        /// Case-insensitive matching lets a JSON key "serviceName" fill a ServiceName property.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public JsonSerializer()
        {
            // Added in the constructor, so every Deserialize call uses this converter.
            _jsonSerializerOptions.Converters.Add(new EmptyStringToNullConverter());
        }

        public TValue Deserialize<TValue>(string json)
        {
            return System.Text.Json.JsonSerializer.Deserialize<TValue>(json, _jsonSerializerOptions);
        }

        public string Serialize<TValue>(TValue value)
        {
            return System.Text.Json.JsonSerializer.Serialize(value);
        }
    }
}
