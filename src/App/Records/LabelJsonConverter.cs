/*
 * Converts HostEntry values to and from JSON strings: Read passes the string to the HostEntry
 * constructor, and Write emits its ToString text.
 */
using App.Security;
using cw;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Records;

public class LabelJsonConverter : JsonConverter<HostEntry>
{
    public override HostEntry Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Saved values reload only if HostEntry's ToString output is accepted by its constructor;
        // any token that isn't a string throws JsonException.
        if (reader.TokenType == JsonTokenType.String)
        {
            string input = reader.GetString();
            return new(input);
        }
        else
            throw new JsonException(Messages.Cg());

    }

    public override void Write(Utf8JsonWriter writer, HostEntry value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
