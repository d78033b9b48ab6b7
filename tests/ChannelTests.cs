using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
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
		// A connection that opens with a wrong byte is dropped, and the service goes on accepting.
		using (var pipe = new NamedPipeClientStream(cw.Messages.ConfigurationInitPipe, (string)typeof(FileBackedStore<ServerConfig>).GetField("mutexName", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!))
		{
			// The pipe's name is the store's private mutexName field, read by reflection, so
			// renaming that field breaks this test.
			pipe.Connect(5000);
			byte[] port = new byte[4];
			// The pipe first gives the knock port as a 4-byte int.
			pipe.ReadExactly(port);
			using var knock = new TcpClient { ReceiveTimeout = 5000 };
			knock.Connect(IPAddress.Loopback, BitConverter.ToInt32(port));
			knock.GetStream().WriteByte(0);
			// -1 means the service closed the connection. The 5 s receive timeout makes the test
			// fail instead of hang.
			Assert.Equal(-1, knock.GetStream().ReadByte());
		}
		// This is set before the client exists, so the client must pick it up when it connects.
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
	public void ClientStopsReadingWhenTheServiceCloses()
	{
		var install = new TempInstall();
		var service = new JsonServerChannel<ServerConfig>(Log<ServerConfig>(), install);
		var log = new ErrorCount<ServerConfig>();
		new ClientBase<ServerConfig>(log, install);

		((TcpClient)typeof(JsonServerChannel<ServerConfig>).GetField("Client", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!).Dispose();

		Until(() => log.Errors > 0);
		// After the first error, the test waits a little to show that no second error follows.
		Thread.Sleep(200);
		Assert.Equal(1, log.Errors);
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
		// The field name is absent from the frame, which shows the value went out encrypted.
		Assert.DoesNotContain("ListenerPort", Encoding.UTF8.GetString(frame));

		(int kind, byte[] payload) = await JsonOptionSet.ReceiveFrameAsync(new MemoryStream(frame), key);
		Assert.Equal((int)Layer.Transport, kind);
		Assert.Equal(7, JsonSerializer.Deserialize<ServerConfig>(payload)!.ListenerPort);
		Assert.Equal(7, JsonOptionSet.ReceiveObject<ServerConfig, Layer>(new MemoryStream(frame), Layer.Transport, key).ListenerPort);
		Assert.Throws<AppException>(() => JsonOptionSet.ReceiveObject<ServerConfig, Layer>(new MemoryStream(frame), Layer.Application, key));
	}

	/// <summary>
	/// This stream splits each write with a pause, so two unguarded frames would mix.
	/// </summary>
	private sealed class SlowStream : MemoryStream
	{
		public override void Write(ReadOnlySpan<byte> buffer)
		{
			base.Write(buffer[..2]);
			Thread.Sleep(100);
			base.Write(buffer[2..]);
		}

		public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default)
		{
			base.Write(buffer.Span[..2]);
			await Task.Delay(100, token);
			base.Write(buffer.Span[2..]);
		}
	}

	[Fact]
	public void FramesWrittenTogetherDoNotInterleave()
	{
		var stream = new SlowStream();
		using var mutex = new Mutex();
		FrameWriter.WriteFrame(mutex, stream, [1, 1, 1, 1]);
		FrameWriter.WriteFrame(mutex, stream, [2, 2, 2, 2]);
		Until(() => stream.Length == 8);
		// Either order passes; bytes of one frame landing between those of the other fail.
		Assert.Contains(Convert.ToHexString(stream.ToArray()), new[] { "0101010102020202", "0202020201010101" });
	}
}
