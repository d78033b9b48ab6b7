using System;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using App.Security;
using App.Services;
using cw;
using Microsoft.Extensions.Logging;

namespace App.Records;

/// <summary>
/// A simple configuration system that uses IPC for communication with a service.
/// </summary>
public class ClientBase<T> : FileBackedStore<T> {
	/// <summary>
	/// The IPC client.
	/// </summary>
	protected TcpClient? client;
	/// <summary>
	/// The encryption provider used to communicate with the service.
	/// </summary>
	protected CipherKey? cipherKey;
	/// <summary>
	/// Determines if it should connect to the service when it is constructed -or- when the data is saved while not connected.
	/// </summary>
	protected bool autoConnect;
	/// <summary>
	/// Determines if saved data should be sent to the service.
	/// </summary>
	protected bool pushEnabled;

	/// <param name="logger">The logger used to log class activities.</param>
	/// <param name="info">The service information.</param>
	/// <param name="configurationName">The configuration file name.</param>
	/// <param name="establishImmediately">Determines if this instance should connect to the service when it is constructed -or- when the data is saved.</param>
	/// <param name="loadIfPresent">Determines if any existing file should be loaded into memory at the constructor -OR- if a new file should be created.</param>
	/// <param name="saveOnConfigurationChanges">Determines if it should write to the file when property values are changed (<see cref="FileBackedStore{T}.autoSave" /> field)</param>
	/// <param name="jsonOptions">Specifies the <see cref="JsonSerializerOptions"/></param>
	public ClientBase(ILogger<FileBackedStore<T>> logger, InstallOptions info, string configurationName = "config.json", bool establishImmediately = true,
		bool loadIfPresent = false, bool saveOnConfigurationChanges = true,JsonSerializerOptions? jsonOptions = null) :
		base(logger, info, configurationName,loadIfPresent,saveOnConfigurationChanges,jsonOptions) {
		// Pushing to the service is always on. autoConnect also makes OnSaved try to connect while
		// no client exists.
		pushEnabled = true;
		autoConnect = establishImmediately;
		if (establishImmediately) {
			try {
				Connect();
			}
			catch (AppFaultException) {
				// When the service is unreachable, fall back to the file unless the base
				// constructor already loaded it. Load throws AppException if the file is missing.
				if(Settings == null) {
					Load();
				}
			}
		}
	}

	/// <summary>
	/// Connects to the service and loads the underlying data.
	/// </summary>
	/// <param name="load">Determines if the data received from the service replaces <see cref="FileBackedStore{T}.Settings"/>.</param>
	/// <exception cref="AppFaultException"></exception>
	/// <exception cref="AppException"></exception>
	public void Connect(bool load = true) {
		// The first argument is the server name. The pipe name is the normalized file path, so the
		// service serves one pipe per configuration file.
		using NamedPipeClientStream pipeClient = new NamedPipeClientStream(Messages.ConfigurationInitPipe,mutexName);
		int times = 0;
		// Up to seven attempts of 100 ms each, about 700 ms in total, before the service counts as
		// not running.
		while (!pipeClient.IsConnected && times < 7) {
			try {
				pipeClient.Connect(100);
			}
			catch (TimeoutException) {
				logger.LogDebug(Messages.WaitForConnection,filePath);
			}
			times++;
		}

		if (!pipeClient.IsConnected) {
			throw new AppFaultException(Messages.ServiceIsntRunning);
		}

		// The service sends a 4-byte port and then a 48-byte key, in that order. BitConverter
		// reads the port in this machine's byte order.
		byte[] tcpConnectionPortData = new byte[4];
		byte[] privateKeyData = new byte[48];
		pipeClient.ReadExactly(tcpConnectionPortData);
		pipeClient.ReadExactly(privateKeyData);
		int port = BitConverter.ToInt32(tcpConnectionPortData,0);
		cipherKey = CipherKey.FromBytes(privateKeyData);
		client = new TcpClient();
		client.Connect(new IPEndPoint(IPAddress.Loopback, port));
		// One-byte handshake: the service must echo 0x2A before any framed message is read.
		client.GetStream().WriteByte(0x2A);
		if(client.GetStream().ReadByte() != 0x2A) {
			client.Dispose();
			throw new AppException();
		}
		pipeClient.Close();
		// The first frame always carries the current settings. With load false it is still read,
		// which keeps the frame order intact, and then discarded.
		T storage = JsonOptionSet.ReceiveObject<T,Layer>(client.GetStream(), Layer.Application,cipherKey);
		if (load) Settings = storage;
		
		// Not awaited, so failures inside the loop are only logged there.
		Task.Run(RunReceiveLoopAsync);
	}

	/// <summary>
	/// Receives messages from the service while connected and dispatches them.
	/// </summary>
	protected virtual async Task ReceiveLoopAsync() {
		// Every error is logged and the loop goes on while the socket reports connected. This
		// includes the AppException thrown for an Application frame. The loop ends when the
		// service closes the connection, as the socket still reports connected then.
		while (client.Connected) {
			try {
				(int id, byte[] data) = await JsonOptionSet.ReceiveFrameAsync(client.GetStream(),cipherKey);
				await Task.Run(() => {
					switch ((Layer)id) {
						case Layer.Application:
							logger.LogWarning(Messages.ServerForcefullyClosedConnection);
							throw new AppException(Messages.CommunicationHalted+filePath);
						// A Transport frame means the service changed the settings, so the file is
						// reread from disk. The payload is not used.
						case Layer.Transport:
							logger.LogWarning(Messages.ConfigUpdatedServerSide);
							Load();
							break;
						default:
							HandleMessage((Layer)id, data);
							break;
					}
				});

			}
			catch (Exception error) {
				logger.LogError(error,Messages.CantReadBytes,filePath);
				if (error is EndOfStreamException) break;
			}
		}
	}

	/// <summary>
	/// Handles a message from the service that is not handled by this class.
	/// </summary>
	/// <param name="kind">The kind of the received message.</param>
	/// <param name="payload">The received data.</param>
	protected virtual void HandleMessage(Layer kind, byte[] payload) {
		throw new AppException(Messages.ClassUnableToHandle);
	}
	
	/// <inheritdoc/>
	protected override void OnLoaded() {
		base.OnLoaded();
	}

	/// <inheritdoc/>
	protected override void OnSaved() {
		// Connects without taking the service's settings, so the values just saved are not
		// replaced.
		if (autoConnect && client == null) {
			try {
				Connect(false);
			} catch (AppFaultException s) {
				logger.LogWarning(s, Messages.CantConnectWithService,fileName);
			}
		}

		if (pushEnabled && client != null && client.Connected) {
			// Sends the whole settings object as a Transport frame after each save.
			FrameWriter.WriteFrame(instanceMutex,client.GetStream(),JsonOptionSet.CreateFrame<T,Layer>(Settings,Layer.Transport,cipherKey));
		}
		base.OnSaved();
	}
	
	~ClientBase() {
		client?.Close();
		client?.Dispose();
	}

	private async Task RunReceiveLoopAsync() {
		await ReceiveLoopAsync();
	}
}
