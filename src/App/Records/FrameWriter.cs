namespace App.Records;

/// <summary>
/// Writes data to a stream in the background and flushes it.
/// </summary>
public static class FrameWriter
{
	public static void WriteFrame(Mutex mutex, Stream stream, byte[] data)
	{
		_ = Task.Run(async () =>
		{
			await stream.WriteAsync(data);
			await stream.FlushAsync();
		});
	}
}
