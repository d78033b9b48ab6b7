using System.Diagnostics;
using App.Security;
using App.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace App.Tests;

/// <summary>
/// Install options on a new temporary folder, as a caller of the library implements them.
/// </summary>
sealed class TempInstall : InstallOptions
{
	/// <summary>
	/// There is one key per install, so a service and a client built on the same install share it.
	/// </summary>
	private readonly CipherKey key = CipherKey.Create();
	public string Folder { get; } = Directory.CreateTempSubdirectory("k").FullName;
	public string ConfigFile => Path.Combine(Folder, "config.json");
	public override string GetInstallPath() => Folder;
	public override CipherKey GetProtector() => key;
}

static class Wait
{
	public static ILogger<FileBackedStore<T>> Log<T>() => NullLogger<FileBackedStore<T>>.Instance;

	/// <summary>
	/// This polls every 20 ms and fails the test after 10 s.
	/// </summary>
	public static void Until(Func<bool> condition)
	{
		var clock = Stopwatch.StartNew();
		while (!condition())
		{
			Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out");
			Thread.Sleep(20);
		}
	}
}

/// <summary>
/// Counts the errors a store logs.
/// </summary>
sealed class ErrorCount<T> : ILogger<FileBackedStore<T>>
{
	public int Errors;
	public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
	public bool IsEnabled(LogLevel level) => true;
	public void Log<TState>(LogLevel level, EventId id, TState state, Exception? error, Func<TState, Exception?, string> format)
	{
		// Only errors are counted. Interlocked keeps concurrent increments from being lost.
		if (level == LogLevel.Error) Interlocked.Increment(ref Errors);
	}
}
