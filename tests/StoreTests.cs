using System.ComponentModel;
using System.Text;
using System.Text.Json;
using App.Records;
using App.Security;
using App.Services;
using ng.knock.server.lib;
using static App.Tests.Wait;

namespace App.Tests;

public class StoreTests
{
	[Fact]
	public void JsonStoreWritesDefaultsSavesChangesAndLoadsTheFile()
	{
		var install = new TempInstall();
		var store = new JsonServerChannel<ClientConfig>(Log<ClientConfig>(), install);
		Assert.Equal(10_000, JsonDocument.Parse(File.ReadAllText(install.ConfigFile)).RootElement.GetProperty("HeartbeatPeriod").GetInt32());
		var changed = new List<string?>();
		int saved = 0;
		store.DataChanged += (_, e) => changed.Add(e.PropertyName);
		store.Saved += (_, _) => saved++;

		store.Settings!.VerboseLogging = true;

		Assert.Equal(["VerboseLogging"], changed);
		Assert.Equal(1, saved);
		var reader = new ClientBase<ClientConfig>(Log<ClientConfig>(), install, establishImmediately: false, loadIfPresent: true);
		Assert.True(reader.Settings!.VerboseLogging);
	}

	[Fact]
	public void JsonStoreWritesListChangesAtOnce()
	{
		var install = new TempInstall();
		var store = new JsonServerChannel<BindingList<int>>(Log<BindingList<int>>(), install);
		var changed = new List<string?>();
		store.DataChanged += (_, e) => changed.Add(e.PropertyName);

		store.Settings!.Add(7);

		Assert.Equal(["ItemAdded"], changed);
		Assert.Equal("[7]", File.ReadAllText(install.ConfigFile).Replace(" ", "").Replace("\n", ""));
	}

	[Fact]
	public void JsonStoreErrorPaths()
	{
		var install = new TempInstall();
		Assert.Null(new ClientBase<ClientConfig>(Log<ClientConfig>(), install, establishImmediately: false).Settings);
		Assert.False(File.Exists(install.ConfigFile));

		File.WriteAllText(install.ConfigFile, "null");
		Assert.Throws<AppException>(() => new ClientBase<ClientConfig>(Log<ClientConfig>(), install, establishImmediately: false, loadIfPresent: true));
	}

	[Fact]
	public void EncryptedStoreHidesTheJsonAndAnotherStoreReadsItBack()
	{
		var install = new TempInstall();
		var service = new ServerChannel<ServerConfig>(Log<ServerConfig>(), install);
		Assert.Equal(25_565, service.Settings!.ListenerPort);

		service.Settings.BlockPeriod = 1234;

		Assert.DoesNotContain("BlockPeriod", Encoding.UTF8.GetString(File.ReadAllBytes(install.ConfigFile)));
		var other = new ClientChannel<ServerConfig>(Log<ServerConfig>(), install, establishImmediately: false, loadIfPresent: true);
		Assert.Equal(1234, other.Settings!.BlockPeriod);
		Assert.Equal([3389], other.Settings.SecurePorts);
	}

	private static async Task AssertAsyncSaveAndLoad(FileBackedStore<ServerConfig> store, Func<FileBackedStore<ServerConfig>> reopen)
	{
		store.Settings!.ListenerPort = 7;
		await store.SaveAsync();
		var other = reopen();
		Assert.Equal(7, other.Settings!.ListenerPort);

		other.Settings.ListenerPort = 8;
		await store.LoadAsync();
		Assert.Equal(8, store.Settings!.ListenerPort);
	}

	[Fact]
	public async Task AsyncSaveWritesTheFileAndAsyncLoadReadsIt()
	{
		var plain = new TempInstall();
		await AssertAsyncSaveAndLoad(new ClientBase<ServerConfig>(Log<ServerConfig>(), plain, establishImmediately: false, loadIfPresent: true, saveOnConfigurationChanges: false),
			() => new ClientBase<ServerConfig>(Log<ServerConfig>(), plain, establishImmediately: false, loadIfPresent: true));
		var encrypted = new TempInstall();
		await AssertAsyncSaveAndLoad(new ClientChannel<ServerConfig>(Log<ServerConfig>(), encrypted, establishImmediately: false, loadIfPresent: true, saveOnConfigurationChanges: false),
			() => new ClientChannel<ServerConfig>(Log<ServerConfig>(), encrypted, establishImmediately: false, loadIfPresent: true));
	}

	private static void AssertFailedSaveIsNotSaved(FileBackedStore<ServerConfig> store, string file)
	{
		int saved = 0;
		store.Saved += (_, _) => saved++;
		using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None))
			Assert.ThrowsAny<IOException>(() => { store.Settings!.ListenerPort = 9; });
		Assert.Equal(0, saved);
	}

	[Fact]
	public void SaveThatCannotWriteThrowsAndRaisesNoSaved()
	{
		var plain = new TempInstall();
		AssertFailedSaveIsNotSaved(new ClientBase<ServerConfig>(Log<ServerConfig>(), plain, establishImmediately: false, loadIfPresent: true), plain.ConfigFile);
		var encrypted = new TempInstall();
		AssertFailedSaveIsNotSaved(new ClientChannel<ServerConfig>(Log<ServerConfig>(), encrypted, establishImmediately: false, loadIfPresent: true), encrypted.ConfigFile);
	}
}
