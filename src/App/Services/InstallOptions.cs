using App.Security;

namespace App.Services;

/// <summary>
/// Where a store keeps its file and the key of the encrypted stores. The library's caller implements it.
/// </summary>
public abstract class InstallOptions {
	/// <summary>
	/// The folder of the configuration file.
	/// </summary>
	public abstract string GetInstallPath();
	/// <summary>
	/// The key that the encrypted stores use.
	/// </summary>
	public abstract CipherKey GetProtector();
}
