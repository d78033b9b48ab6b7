using System.Text.Json;
using App.Security;
using cw;

namespace App.Records;

/// <summary>
/// The JSON options of the knock request and of frames, and the frames themselves: a 4-byte kind,
/// a 4-byte length and the value's JSON encrypted with the session key.
/// </summary>
public static class JsonOptionSet
{
	public static readonly JsonSerializerOptions Default = new();

	public static byte[] CreateFrame<T, TEnum>(T value, TEnum kind, CipherKey key) where TEnum : struct, Enum
	{
		byte[] payload = key.CreateCipher().Encrypt(JsonSerializer.SerializeToUtf8Bytes(value, Default));
		// Kind and length use the machine's byte order. A 32-byte payload gives a 40-byte frame.
		return [.. BitConverter.GetBytes(Convert.ToInt32(kind)), .. BitConverter.GetBytes(payload.Length), .. payload];
	}

	/// <exception cref="AppException">The frame is of another kind than <paramref name="expected"/>.</exception>
	public static T ReceiveObject<T, TEnum>(Stream stream, TEnum expected, CipherKey key) where TEnum : struct, Enum
	{
		byte[] header = new byte[8];
		stream.ReadExactly(header);
		// The whole frame is read before its kind is checked, so a wrong kind still leaves the
		// stream at the start of the next frame.
		byte[] payload = new byte[BitConverter.ToInt32(header, 4)];
		stream.ReadExactly(payload);
		if (BitConverter.ToInt32(header, 0) != Convert.ToInt32(expected))
			throw new AppException(Messages.ClassUnableToHandle);
		return JsonSerializer.Deserialize<T>(key.CreateCipher().Decrypt(payload), Default)!;
	}

	public static async Task<(int kind, byte[] payload)> ReceiveFrameAsync(Stream stream, CipherKey key)
	{
		byte[] header = new byte[8];
		await stream.ReadExactlyAsync(header);
		byte[] payload = new byte[BitConverter.ToInt32(header, 4)];
		await stream.ReadExactlyAsync(payload);
		// The kind comes back as a raw int and is not checked against any enum.
		return (BitConverter.ToInt32(header, 0), await key.CreateCipher().DecryptAsync(payload));
	}
}
