/*
 * Serializes System.Version as a JSON string such as "1.2.3" and parses it back with the Version
 * string constructor.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Records;

public class VersionJsonConverter : JsonConverter<Version>
{
    public override Version Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Any token that isn't a string throws a JsonException with no message, and a one-part
        // string such as "1" makes the Version constructor throw.
        if (reader.TokenType == JsonTokenType.String)
        {
            string input = reader.GetString();
            return new(input);
        }
        else
            throw new JsonException();

    }

    public override void Write(Utf8JsonWriter writer, Version value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
