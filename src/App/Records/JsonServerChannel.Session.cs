using System.Net.Sockets;
using System.Text.Json;
using cw;
using Microsoft.Extensions.Logging;

namespace App.Records;

public partial class JsonServerChannel<T>
{
	/// <summary>
	/// Serves one client: sends the current settings as the first frame, then reads the client's
	/// frames until the connection ends. A Transport frame carries the settings that the client
	/// has already saved to the file, so they become Settings with no push back.
	/// </summary>
	private async Task RunSession()
	{
		using TcpClient client = Client;
		NetworkStream stream = client.GetStream();
		try
		{
			// The current settings go out before any frame is read, so they are the client's first
			// frame.
			stream.Write(JsonOptionSet.CreateFrame<T, Layer>(Settings, Layer.Application, Key));
			while (client.Connected)
			{
				(int action, byte[] data) = await JsonOptionSet.ReceiveFrameAsync(stream, Key);
				if ((Layer)action == Layer.Transport)
					Settings = JsonSerializer.Deserialize<T>(data, JsonOptionSet.Default);
				else
					HandleMessage((Layer)action, data);
			}
		}
		catch (Exception error)
		{
			// Any failure ends the session here with a debug entry, including the client closing
			// mid-frame.
			logger.LogDebug(error, Messages.CantReadBytes, filePath);
		}
	}
}
