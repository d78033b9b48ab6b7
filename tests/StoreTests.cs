using System.ComponentModel;
using System.Text;
using System.Text.Json;
using App.Records;
using App.Security;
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
		var reader = new ClientBase<ClientConfig>(Log<ClientConfig>(), install, passive: false, loadIfPresent: true);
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
		Assert.Null(new ClientBase<ClientConfig>(Log<ClientConfig>(), install, passive: false).Settings);
		Assert.False(File.Exists(install.ConfigFile));

		File.WriteAllText(install.ConfigFile, "null");
		Assert.Throws<AppException>(() => new ClientBase<ClientConfig>(Log<ClientConfig>(), install, passive: false, loadIfPresent: true));
	}

	[Fact]
	public void EncryptedStoreHidesTheJsonAndAnotherStoreReadsItBack()
	{
		var install = new TempInstall();
		var service = new ServerChannel<ServerConfig>(Log<ServerConfig>(), install);
		Assert.Equal(25_565, service.Settings!.ListenerPort);

		service.Settings.BlockPeriod = 1234;

		Assert.DoesNotContain("BlockPeriod", Encoding.UTF8.GetString(File.ReadAllBytes(install.ConfigFile)));
		var other = new ClientChannel<ServerConfig>(Log<ServerConfig>(), install, establishImmediately: false, enableVerboseLogging: true);
		Assert.Equal(1234, other.Settings!.BlockPeriod);
		Assert.Equal([3389], other.Settings.SecurePorts);
	}
}
