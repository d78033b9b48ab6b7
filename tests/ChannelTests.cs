using System.Text;
using System.Text.Json;
using App.Records;
using App.Security;
using App.Services;
using ng.knock.server.lib;
using static App.Tests.Wait;

namespace App.Tests;

public class ChannelTests
{
	private static void AssertShared(FileBackedStore<ServerConfig> service, Func<FileBackedStore<ServerConfig>> connect)
	{
		service.Settings!.BlockAfterAttempts = 7;
		var client = connect();
		Assert.Equal(7, client.Settings!.BlockAfterAttempts);

		client.Settings.ListenerPort = 4242;
		Until(() => service.Settings!.ListenerPort == 4242);

		int loaded = 0;
		client.Loaded += (_, _) => loaded++;
		service.Settings!.BlockPeriod = 99;
		Until(() => loaded == 1);
		Assert.Equal(99, client.Settings!.BlockPeriod);
	}

	[Fact]
	public void PlainServiceAndClientShareSettings()
	{
		var install = new TempInstall();
		AssertShared(new JsonServerChannel<ServerConfig>(Log<ServerConfig>(), install),
			() => new ClientBase<ServerConfig>(Log<ServerConfig>(), install));
	}

	[Fact]
	public void EncryptedServiceAndClientShareSettings()
	{
		var install = new TempInstall();
		AssertShared(new ServerChannel<ServerConfig>(Log<ServerConfig>(), install),
			() => new ClientChannel<ServerConfig>(Log<ServerConfig>(), install));
	}

	[Fact]
	public void ClientWithoutServiceFallsBackToTheFile()
	{
		var install = new TempInstall();
		Assert.Throws<AppException>(() => new ClientBase<ServerConfig>(Log<ServerConfig>(), install));

		File.WriteAllText(install.ConfigFile, "{\"ListenerPort\": 5}");
		Assert.Equal(5, new ClientBase<ServerConfig>(Log<ServerConfig>(), install).Settings!.ListenerPort);
	}

	[Fact]
	public async Task FrameCarriesItsKindAndTheEncryptedValue()
	{
		var key = CipherKey.Create();
		byte[] frame = JsonOptionSet.CreateFrame(new ServerConfig { ListenerPort = 7 }, Layer.Transport, key);
		Assert.DoesNotContain("ListenerPort", Encoding.UTF8.GetString(frame));

		(int kind, byte[] payload) = await JsonOptionSet.ReceiveFrameAsync(new MemoryStream(frame), key);
		Assert.Equal((int)Layer.Transport, kind);
		Assert.Equal(7, JsonSerializer.Deserialize<ServerConfig>(payload)!.ListenerPort);
		Assert.Equal(7, JsonOptionSet.ReceiveObject<ServerConfig, Layer>(new MemoryStream(frame), Layer.Transport, key).ListenerPort);
		Assert.Throws<AppException>(() => JsonOptionSet.ReceiveObject<ServerConfig, Layer>(new MemoryStream(frame), Layer.Application, key));
	}
}
