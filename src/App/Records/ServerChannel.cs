using App.Security;
using App.Services;
using cw;
using Microsoft.Extensions.Logging;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;

namespace App.Records;

/// <summary>
/// A multithreaded model to host a TCP connection and send serialized objects to the clients.
/// </summary>
/// <typeparam name="T">The type of object to send to the respective clients.</typeparam>
public partial class ServerChannel<T> : EncryptedConfigStore<T>
{
	// Allow the host to send objects to the clients?
	protected bool RelayEnabled = false;
	// The listener for sending objects to the clients
	protected NamedPipeServerStream PipeServer;
	// The TCP listener for client applications
	protected TcpListener Listener;
	// Connection between the two processes
	protected TcpClient Client;
	// Encryption key to pass onto incoming clients
	protected CipherKey Key;

	/// <summary>
	/// Multithreaded implementation to start host server.
	/// </summary>
	/// <param name="logger">The logger.</param>
	/// <param name="info">The installation options.</param>
	/// <param name="configFile">The configuration file to load.</param>
	public ServerChannel(
	  ILogger<FileBackedStore<T>> logger, InstallOptions info, string configFile = "config.json", bool loadIfPresent = true, 
	  bool saveOnConfigurationChanges = true)
		: base(logger, info, configFile, loadIfPresent, saveOnConfigurationChanges)
	{
		RelayEnabled = true;
		// The pipe is named by mutexName, which the client must also use to find this host.
		PipeServer = new(mutexName, PipeDirection.InOut);
		Key = CipherKey.Create(); // Generate unique encryption key

		_ = Task.Run(AcceptLoop); // The function should return, but run in background
	}

	/// <summary>
	/// Continually search for incoming client connections.
	/// </summary>
	private async Task AcceptLoop()
	{
		while (true)
		{
			// Handles one client at a time: each pass sends a new port and the shared key, then
			// waits for that client's TCP connection.
			if (PipeServer.IsConnected)
				continue;

			await PipeServer.WaitForConnectionAsync();
			logger.LogDebug(Messages.ce(), fileName);

			// Create TCP connection from TCP server to client application
			Listener = TcpListener.Create(0);
			// With port 0 the OS picks the port, so it is read back from LocalEndpoint after Start
			// and sent as 4 bytes before the key.
			Listener.Start();

			// Write information in a format serialized by the two parties
			byte[] portData = BitConverter.GetBytes(((IPEndPoint)Listener.LocalEndpoint).Port);
			PipeServer.Write(portData);
			byte[] keyData = Key.ToBytes();
			PipeServer.Write(keyData);

			PipeServer.Flush();
			// Disconnecting lets the next client's pipe connection be accepted.
			PipeServer.Disconnect();

			// Wait for client applications to connect
			Client = await Listener.AcceptTcpClientAsync();
			// The listener accepts one connection only, so a port sent over the pipe cannot be
			// reused.
			Listener.Stop();

			logger.LogDebug(Messages.cF(), fileName);

			// Authenticate as a server
			// A wrong first byte drops that connection only, and the loop waits for the next one.
			if (Client.GetStream().ReadByte() != 42)
			{
				logger.LogWarning(Messages.cf());
				Client.Dispose();
				continue;
			}

			// Replying 42 finishes the handshake. The client disposes its socket on any other
			// byte.
			Client.GetStream().WriteByte(42);

			_ = Task.Run(RunSession);
		}
	}

	protected virtual void HandleMessage(Layer action, byte[] data) => throw new AppException(Messages.ClassUnableToHandle);

	protected override void OnLoaded()
	{
		base.OnLoaded();
	}

	protected override void OnSaved()
	{
		// Send object to module (only latest ran thread)
		if (RelayEnabled && Client != null && Client.Connected)
		{
			// Sent under instanceMutex, so overlapping saves write whole frames in turn.
			FrameWriter.WriteFrame(instanceMutex, Client.GetStream(), JsonOptionSet.CreateFrame<T, Layer>(Settings, Layer.Transport, Key));
		}
		base.OnSaved();
	}
}
