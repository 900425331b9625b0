/*
 * Reads and writes byte arrays as Base64 JSON strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed class Base64JsonConverter : JsonConverter<byte[]>
{
    public override byte[]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null reads as an empty string, which decodes to an empty array.
        string value = reader.GetString() ?? "";
        try
        {
            byte[] raw = Convert.FromBase64String(value);
            return raw;
        }
        catch (FormatException)
        {
            // Malformed Base64 yields null instead of throwing.
            return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
    {
        string encoded = Convert.ToBase64String(value);
        writer.WriteStringValue(encoded);
    }
}
