// Keeps the knock server's settings in a folder: the service side (JsonServerChannel) and the
// client side (ClientBase) share them. The client sets the listener port, and once the service
// holds it, both sides print what they hold.
// Usage: Example <folder> <port>
using App.Records;
using App.Security;
using App.Services;
using Microsoft.Extensions.Logging.Abstractions;
using ng.knock.server.lib;

// A port that is not a number throws FormatException.
var install = new FolderInstall(Path.GetFullPath(args[0]));
int port = int.Parse(args[1]);

var service = new JsonServerChannel<ServerConfig>(NullLogger<FileBackedStore<ServerConfig>>.Instance, install);
var client = new ClientBase<ServerConfig>(NullLogger<FileBackedStore<ServerConfig>>.Instance, install);

client.Settings!.ListenerPort = port;
// The port reaches the service over the connection rather than at once, so this polls every 20 ms
// until the service holds it.
while (service.Settings!.ListenerPort != port)
	Thread.Sleep(20);

Console.WriteLine($"service: ListenerPort = {service.Settings.ListenerPort}");
Console.WriteLine($"client:  ListenerPort = {client.Settings.ListenerPort}");

sealed class FolderInstall(string folder) : InstallOptions
{
	/// <summary>
	/// The key is created once, so every GetProtector call on this install returns the same key.
	/// </summary>
	private readonly CipherKey key = CipherKey.Create();
	public override string GetInstallPath() => folder;
	public override CipherKey GetProtector() => key;
}
