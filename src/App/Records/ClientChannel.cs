using App.Security;
using App.Services;
using cw;
using Microsoft.Extensions.Logging;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;

namespace App.Records;

/// <summary>
/// Represents a TCP client that connects to a named pipe to receive serialized objects and handle their incoming host
/// server connection.
/// </summary>
/// <typeparam name="T">The type of object to be serialized over the TCP connection.</typeparam>
public class ClientChannel<T> : EncryptedConfigStore<T>
{
	// Connection between the two processes
	protected TcpClient? Client;
	// Encryption key to connect with host
	protected CipherKey? Key;
	// Connect to the host when saving?
	protected bool AutoConnect;
	// Send objects to the host?
	protected bool RelayEnabled;

	/// <param name="logger">The logger.</param>
	/// <param name="info">The installation options.</param>
	/// <param name="configFile">The configuration file to use if not default.</param>
	/// <param name="establishImmediately">Connect to the host right away and whenever saving without a connection.</param>
	public ClientChannel(ILogger<FileBackedStore<T>> logger, InstallOptions info, string configFile = "config.json", bool establishImmediately = true, bool loadIfPresent = false, bool saveOnConfigurationChanges = true)
		: base(logger, info, configFile, loadIfPresent, saveOnConfigurationChanges)
	{
		RelayEnabled = true;
		AutoConnect = establishImmediately;
		if (establishImmediately)
		{
			try
			{
				Connect(true);
			}
			catch (AppFaultException)
			{
				// Falls back to the local file only when nothing is loaded yet, so construction
				// still completes when the host pipe is not reachable.
				if (Settings == null)
					Load();
			}
		}
	}

	/// <summary>
	/// Implementation when manually connecting to host server.
	/// </summary>
	/// <param name="load">If true, stores the received object as the current settings. Otherwise, it is discarded.</param>
	public void Connect(bool load = true)
	{
		using NamedPipeClientStream pipeClient =
			new(Messages.ConfigurationInitPipe, mutexName);

		// Up to 7 attempts of 100 ms each, so the host gets about 700 ms to answer before a fault
		// is thrown.
		int attemptsToConnect = 0;

		while (!pipeClient.IsConnected && attemptsToConnect < 7)
		{
			try
			{
				pipeClient.Connect(100); // Wait 100 ms for a connection to be made.
			}
			catch (TimeoutException)
			{
				logger.LogDebug(Messages.WaitForConnection, filePath);
			}

			attemptsToConnect++;
		}

		if (!pipeClient.IsConnected)
		{
			throw new AppFaultException(Messages.ServiceIsntRunning);
		}

		logger.LogInformation(Messages.Cf());

		// The host writes the 4-byte port and then the key, so this read order and these sizes
		// must match the host's writes.
		byte[] portBytes = new byte[4];
		byte[] keyBytes = new byte[48];
		pipeClient.ReadExactly(portBytes);
		pipeClient.ReadExactly(keyBytes);

		// Both processes use the same machine byte order, since the host is always reached on
		// loopback.
		int port = BitConverter.ToInt32(portBytes, 0);
		Key = CipherKey.FromBytes(keyBytes);

		Client = new();
		Client.Connect(new IPEndPoint(IPAddress.Loopback, port));

		// Authenticate as a client
		Client.GetStream().WriteByte(42);
		// Each side sends the byte 42 and expects it back. Any other reply, including -1 at end of
		// stream, drops the socket.
		if (Client.GetStream().ReadByte() != 42)
		{
			Client.Dispose();
			throw new AppException();
		}

		logger.LogDebug(Messages.CG());

		// Port and key are already read, so the pipe is freed before the first object arrives.
		pipeClient.Close();

		// Receive items
		T value = JsonOptionSet.ReceiveObject<T, Layer>(Client.GetStream(), Layer.Application, Key);
		// The first frame is always the full settings object. With load false, it is read only to
		// consume it from the stream.
		if (load) Settings = value;

		// Receiving runs in the background, so Connect returns once the first object is in.
		_ = Task.Run(RunSession);
	}

	/// <summary>
	/// Continuously loop, waiting for incoming objects and handling appropriately.
	/// </summary>
	/// <exception cref="AppException">The host sent a message that only the client may send.</exception>
	protected virtual async Task StartReceiving()
	{
		while (Client.Connected)
		{
			(int action, byte[] value) = await JsonOptionSet.ReceiveFrameAsync(Client.GetStream(), Key);
			await Task.Run(() =>
			{
				// Application frames may only come from the client, so receiving one ends the loop
				// with an exception. Transport frames make the store reload from its file.
				switch ((Layer)action)
				{
					case Layer.Application: throw new AppException(Messages.CommunicationHalted + filePath);
					case Layer.Transport:
						Load();
						break;
					default: HandleMessage((Layer)action, value); break;
				}
			});
		}
	}

	protected virtual void HandleMessage(Layer action, byte[] data) => throw new AppException(Messages.ClassUnableToHandle);

	protected override void OnLoaded()
	{
		base.OnLoaded();
	}

	protected override void OnSaved()
	{
		// Connect(false) keeps the settings just saved instead of replacing them with the host's
		// copy.
		if (AutoConnect && Client == null)
		{
			try { Connect(false); } catch (AppFaultException ex) { logger.LogWarning(ex, Messages.CantConnectWithService, fileName); }
		}

		if (RelayEnabled && Client != null && Client.Connected)
		{
			FrameWriter.WriteFrame(instanceMutex, Client.GetStream(), JsonOptionSet.CreateFrame<T, Layer>(Settings, Layer.Transport, Key));
		}
		base.OnSaved();
	}

	~ClientChannel()
	{
		Client?.Close();
		Client?.Dispose();
	}

	private async Task RunSession()
	{
		await StartReceiving();
	}
}
