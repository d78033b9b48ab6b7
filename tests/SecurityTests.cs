using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Records;
using App.Security;
using cw;
using Stubs;

namespace App.Tests;

public class SecurityTests
{
	private const string HostText = "0123:4567:89AB:CDEF:0123:4567:89AB:CDEF";

	[Fact]
	public async Task UpdateCheckAgainstTheDownloadStandIn()
	{
		string folder = Directory.CreateTempSubdirectory().FullName;
		File.WriteAllText(Path.Combine(folder, "knock" + Messages.Co()), "2.1");
		string installer = Directory.CreateDirectory(Path.Combine(folder, "knock" + Messages.CP())).FullName;
		File.WriteAllBytes(Path.Combine(installer, "knock setup.exe"), [1, 2, 3]);
		using var server = new DownloadServer(folder);
		// This is a static setting, so it stays changed for the rest of the run.
		UpdateChecker.DownloadBaseUrl = server.BaseUrl;

		var update = await UpdateChecker.CheckForUpdateAsync("knock", new Version(2, 0));
		Assert.Equal("knock setup.exe", update!.Value.FileName);
		Assert.Equal([1, 2, 3], update.Value.FileBytes);
		// The same version gives null unless forceUpdate is set. An unknown product gets a 404 and
		// throws.
		Assert.Null(await UpdateChecker.CheckForUpdateAsync("knock", new Version(2, 1)));
		Assert.NotNull(await UpdateChecker.CheckForUpdateAsync("knock", new Version(2, 1), forceUpdate: true));
		await Assert.ThrowsAsync<HttpRequestException>(() => UpdateChecker.CheckForUpdateAsync("other", new Version(1, 0)));
	}

	[Fact]
	public void MachineIdentityFileHashAndLocalAddresses()
	{
		// This needs the Linux file. 16 MD5 bytes give 32 hex digits: eight groups of four joined
		// by seven dashes, 39 characters in all.
		string machineId = Convert.ToHexString(MD5.HashData(File.ReadAllBytes("/var/lib/dbus/machine-id")));
		var expected = new HostEntry(string.Join('-', machineId.Chunk(4).Select(part => new string(part))));
		Assert.Equal(expected, Fingerprint.GetMachineIdentity());
		Assert.Equal(expected, Fingerprint.GetMachineIdentity());

		string file = Path.GetTempFileName();
		File.WriteAllText(file, "knock");
		// Convert.ToHexString gives uppercase, so the file hash is expected in uppercase.
		Assert.Equal(Convert.ToHexString(MD5.HashData(File.ReadAllBytes(file))), Fingerprint.ComputeFileHash(file));

		// A given address resolves to itself, and Any resolves to the host's IPv4 addresses.
		Assert.Equal([IPAddress.Loopback], Fingerprint.ResolveLocalAddresses(IPAddress.Loopback));
		var own = Dns.GetHostEntry(Dns.GetHostName()).AddressList.Where(a => a.AddressFamily == AddressFamily.InterNetwork);
		Assert.Equal(own, Fingerprint.ResolveLocalAddresses(IPAddress.Any));
	}

	[Fact]
	public void PackageVersionParsesAndRoundTrips()
	{
		// The revision comes after the last dot: "ng.knock.3" gives base "ng.knock" and revision
		// 3. With no revision, ".0" is added.
		var numbered = new PackageVersion("ng.knock.3");
		Assert.Equal(("ng.knock", 3, false), (numbered.GetBaseName(), numbered.GetRevision(), numbered.IsWildcard()));
		var wildcard = new PackageVersion("ng.knock.*");
		Assert.Equal(("ng.knock", PackageVersion.WildcardRevision, true), (wildcard.GetBaseName(), wildcard.GetRevision(), wildcard.IsWildcard()));
		Assert.Equal("knock.0", new PackageVersion("knock").ToString());

		Assert.Equal("ng.knock.3", PackageVersion.FromBytes(numbered.ToBytes()).ToString());
		Assert.Equal("\"ng.knock.*\"", JsonSerializer.Serialize(wildcard));
		Assert.True(JsonSerializer.Deserialize<PackageVersion>("\"ng.knock.*\"")!.IsWildcard());
	}

	[Fact]
	public async Task AesCipherRoundTripsOnTheSameKeyOnly()
	{
		var key = CipherKey.Create();
		byte[] secret = Encoding.UTF8.GetBytes("knock knock");
		byte[] boxed = key.CreateCipher().Encrypt(secret);
		Assert.Equal(secret, CipherKey.FromBytes(key.ToBytes()).CreateCipher().Decrypt(boxed));
		Assert.Equal(secret, await key.CreateCipher().DecryptAsync(await key.CreateCipher().EncryptAsync(secret)));
		Assert.Equal("open", key.CreateCipher().DecryptText(key.CreateCipher().EncryptText("open")));
		Assert.Equal("open", await key.CreateCipher().DecryptTextAsync(key.CreateCipher().EncryptText("open")));

		byte[]? wrong = null;
		// A wrong key may throw or yield other bytes. Either passes, as long as the secret does
		// not come back.
		try { wrong = CipherKey.Create().CreateCipher().Decrypt(boxed); } catch (CryptographicException) { }
		Assert.NotEqual(secret, wrong);
	}

	[Fact]
	public void HostEntryHoldsExactly39Characters()
	{
		var entry = new HostEntry(HostText);
		Assert.Equal(entry, HostEntry.FromBytes(entry.ToBytes()));
		Assert.Equal($"\"{HostText}\"", JsonSerializer.Serialize(entry));
		Assert.Equal(entry, JsonSerializer.Deserialize<HostEntry>($"\"{HostText}\""));
		Assert.Equal(HostEntry.Default, HostEntry.Any);
		Assert.Equal("0000:0000:0000:0000:0000:0000:0000:0000", HostEntry.Any.Value);

		// It takes exactly 39 characters: 38 fail, and so do 40 bytes and a JSON number.
		Assert.Throws<FormatException>(() => new HostEntry(HostText[1..]));
		Assert.Throws<ArgumentNullException>(() => new HostEntry(null!));
		Assert.Throws<FormatException>(() => HostEntry.FromBytes(new byte[40]));
		Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<HostEntry>("39"));
	}

	[Fact]
	public void UpdateIdAttributeTakesOnlyARealGuid()
	{
		var id = Guid.NewGuid();
		Assert.Equal(id, new UpdateIdAttribute(id.ToString()).GetId());
		// The empty Guid is rejected, just like text that is not a Guid.
		Assert.Throws<ArgumentException>(() => new UpdateIdAttribute(Guid.Empty.ToString()));
		Assert.Throws<ArgumentException>(() => new UpdateIdAttribute("knock"));
	}

	[Fact]
	public void JsonConvertersReadStringsOnly()
	{
		var options = new JsonSerializerOptions { Converters = { new IpAddressJsonConverter(), new VersionJsonConverter() } };
		Assert.Equal("\"10.0.0.1\"", JsonSerializer.Serialize(IPAddress.Parse("10.0.0.1"), options));
		Assert.Equal(IPAddress.Parse("10.0.0.1"), JsonSerializer.Deserialize<IPAddress>("\"10.0.0.1\"", options));
		Assert.Equal("\"1.2.3\"", JsonSerializer.Serialize(new Version(1, 2, 3), options));
		Assert.Equal(new Version(1, 2, 3), JsonSerializer.Deserialize<Version>("\"1.2.3\"", options));
		Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<IPAddress>("1", options));
		Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Version>("1", options));
	}

	[Fact]
	public void ZipHelperPacksAndUnpacks()
	{
		string root = Directory.CreateTempSubdirectory().FullName;
		string source = Directory.CreateDirectory(Path.Combine(root, "in")).FullName;
		File.WriteAllText(Path.Combine(source, "a.txt"), "knock");

		ZipHelper.CreateZip(source, Path.Combine(root, "all.zip"));
		ZipHelper.ExtractZip(Path.Combine(root, "all.zip"), Path.Combine(root, "out"));
		Assert.Equal("knock", File.ReadAllText(Path.Combine(root, "out", "a.txt")));

		// The entry gets its own name, b.txt, rather than the source file's name.
		ZipHelper.CreateZipWithEntry(Path.Combine(source, "a.txt"), "b.txt", Path.Combine(root, "one.zip"));
		using var archive = ZipFile.OpenRead(Path.Combine(root, "one.zip"));
		Assert.Equal("b.txt", Assert.Single(archive.Entries).FullName);
	}
}
