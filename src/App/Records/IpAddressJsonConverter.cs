/*
 * Converts IPAddress values to and from JSON strings for System.Text.Json: Read parses with
 * IPAddress.Parse, and Write emits the address's text form.
 */
using cw;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Records;

public class IpAddressJsonConverter : JsonConverter<IPAddress>
{
    public override IPAddress Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Any token that isn't a string throws JsonException, and text that isn't an address makes
        // IPAddress.Parse throw FormatException.
        if (reader.TokenType == JsonTokenType.String)
        {
            string input = reader.GetString();
            return IPAddress.Parse(input);
        }
        else
            throw new JsonException(Messages.Cg());

    }

    public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
