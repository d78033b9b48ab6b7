using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Security;

/// <summary>
/// A random AES-256 key with an IV: 48 bytes, the key first. Goes to JSON as Base64.
/// </summary>
[JsonConverter(typeof(CipherKeyJsonConverter))]
public class CipherKey
{
    private readonly byte[] key;
    private readonly byte[] iv;

    private CipherKey(byte[] key, byte[] iv) {
        this.key = key;
        this.iv = iv;
    }

    public static CipherKey Create() => new(RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// The first 32 bytes become the key and the rest become the IV. Fewer than 32 bytes throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static CipherKey FromBytes(byte[] data) => new(data[..32], data[32..]);

    public byte[] ToBytes() => [.. key, .. iv];

    public AesCipher CreateCipher() => new(key);

    public override bool Equals(object? obj) => obj is CipherKey other && ToBytes().AsSpan().SequenceEqual(other.ToBytes());

    /// <summary>
    /// This hashes the first four key bytes, which equal keys share, so it agrees with Equals.
    /// </summary>
    public override int GetHashCode() => BitConverter.ToInt32(key, 0);

    /// <summary>
    /// Two nulls are equal, and null and a key are not.
    /// </summary>
    public static bool operator ==(CipherKey? left, CipherKey? right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(CipherKey? left, CipherKey? right) => !(left == right);
}

public class CipherKeyJsonConverter : JsonConverter<CipherKey>
{
    public override CipherKey Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        // Only a Base64 string token is read.
        if (reader.TokenType == JsonTokenType.String) {
            return CipherKey.FromBytes(reader.GetBytesFromBase64());
        }

        throw new JsonException();
    }

    public override void Write(Utf8JsonWriter writer, CipherKey value, JsonSerializerOptions options) {
        writer.WriteBase64StringValue(value.ToBytes());
    }
}
