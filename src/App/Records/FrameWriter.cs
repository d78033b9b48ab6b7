namespace App.Records;

/// <summary>
/// Writes data to a stream in the background and flushes it, one frame at a time under the mutex.
/// </summary>
public static class FrameWriter
{
	public static void WriteFrame(Mutex mutex, Stream stream, byte[] data)
	{
		// Returns at once. The mutex keeps whole frames from interleaving when several saves
		// overlap.
		_ = Task.Run(() =>
		{
			mutex.WaitOne();
			try
			{
				stream.Write(data);
				stream.Flush();
			}
			finally
			{
				mutex.ReleaseMutex();
			}
		});
	}
}
