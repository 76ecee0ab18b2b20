/*
 * Reads an empty JSON string as a null string and writes strings back unchanged. HandleNull is
 * true, so JSON null tokens also reach Read, where GetString returns null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanvoTec.Data.Common.Json
{
    public class EmptyStringToNullConverter : JsonConverter<string>
    {
        public override bool HandleNull => true;

        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var value = reader.GetString();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }
    }
}
