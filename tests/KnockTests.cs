using System.Net;
using System.Text;
using System.Text.Json;
using App.Security;
using App.Services;
using Microsoft.Extensions.Logging;
using ng.knock.server.lib;

namespace App.Tests;

public class KnockTests
{
	[Fact]
	public async Task RequestRoundTripsForEitherAddress()
	{
		// This address is from the documentation range and differs from loopback, so each
		// AddressType choice can be told apart.
		var external = IPAddress.Parse("203.0.113.5");
		byte[] request = Server.CreateRequest(external, IPAddress.Loopback, "knock-host", 4000, out CipherKey key);

		Server fromBytes = await Server.ParseRequestAsync(request, Server.AddressType.External);
		Assert.Equal((external, 4000, "knock-host", true), (fromBytes.IP, fromBytes.Port, fromBytes.HostName, fromBytes.Enabled));
		// == compares key bytes, so the parsed copy equals the original.
		Assert.True(key == fromBytes.EncryptionKey);
		// The same request also parses from Base64 text, and Internal picks the second address.
		Server fromText = await Server.ParseRequestAsync(Convert.ToBase64String(request), Server.AddressType.Internal);
		Assert.Equal(IPAddress.Loopback, fromText.IP);

		// JSON null and non-Base64 text both give FormatException.
		await Assert.ThrowsAsync<FormatException>(() => Server.ParseRequestAsync("null"u8.ToArray(), Server.AddressType.External));
		await Assert.ThrowsAsync<FormatException>(() => Server.ParseRequestAsync("not base64!", Server.AddressType.External));
	}

	[Fact]
	public async Task HostNamesAreLookedUp()
	{
		// The expected name comes from the machine's own reverse lookup.
		string localName = (await Dns.GetHostEntryAsync(IPAddress.Loopback)).HostName;
		byte[] request = Server.CreateRequest(IPAddress.Loopback, IPAddress.Loopback, "knock-host", 4000, out _);
		Assert.Equal(localName, (await Server.ParseRequestAsync(request, Server.AddressType.Internal, hostLookup: true)).HostName);

		var server = new Server(IPAddress.Loopback, 4000, null, DateTime.Now, false, CipherKey.Create());
		await server.LookupHostNameAsync();
		Assert.Equal(localName, server.HostName);
	}

	[Fact]
	public void ServerEnabledNotifiesRealChangesOnly()
	{
		var server = new Server(IPAddress.Loopback, 4000, null, DateTime.Now, true, CipherKey.Create());
		var changed = new List<string?>();
		server.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
		// Setting the value it already holds raises nothing.
		server.Enabled = true;
		server.Enabled = false;
		Assert.Equal(["Enabled"], changed);
	}

	[Fact]
	public void ClientRecordRegistersComparesAndRoundTrips()
	{
		var key = CipherKey.Create();
		var fingerprint = new HostEntry("0123:4567:89AB:CDEF:0123:4567:89AB:CDEF");
		var client = new Client("pc", HostEntry.Default, DateTime.Now, [22, 3389], key);
		var changed = new List<string?>();
		client.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

		client.Register("laptop", fingerprint);

		Assert.Equal(["HostName", "Fingerprint"], changed);
		// The Added date and the key instance differ, yet the records are equal. Port order does
		// count.
		var twin = new Client("laptop", fingerprint, DateTime.Now.AddDays(-1), [22, 3389], CipherKey.FromBytes(key.ToBytes()));
		Assert.Equal(client, twin);
		Assert.Equal(client.GetHashCode(), twin.GetHashCode());
		Assert.NotEqual(client, new Client("laptop", fingerprint, DateTime.Now, [3389, 22], key));
		Assert.NotEqual(client, new Client("laptop", fingerprint, DateTime.Now, [22, 3389], CipherKey.Create()));

		var copy = JsonSerializer.Deserialize<Client>(JsonSerializer.Serialize(client))!;
		Assert.Equal(client, copy);
		Assert.Equal(client.Added, copy.Added);
	}

	[Fact]
	public void FirewallManagerLogsAndRethrowsOffWindows()
	{
		var log = new ListLogger();
#pragma warning disable CA1416
		// The firewall types are Windows-only. Off Windows, the constructor logs one Critical
		// entry and rethrows that same exception.
		var thrown = Assert.Throws<PlatformNotSupportedException>(() => new PortMappingManager(log, "knock"));
#pragma warning restore CA1416
		Assert.Equal((LogLevel.Critical, thrown), Assert.Single(log.Entries));
	}

	private sealed class ListLogger : ILogger<IRuleStore>
	{
		public List<(LogLevel, Exception?)> Entries { get; } = [];
		public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
		public bool IsEnabled(LogLevel logLevel) => true;
		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) => Entries.Add((logLevel, exception));
	}
}
