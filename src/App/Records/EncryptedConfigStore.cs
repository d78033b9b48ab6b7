using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using App.Security;
using App.Services;
using cw;
using Microsoft.Extensions.Logging;

namespace App.Records;

/// <summary>
/// A configuration class that will <b>automatically</b> use cryptography to encrypt and decrypt data
/// based on the type specified in <paramref name="info"/> parameter in the constructor.
/// </summary>
public abstract class EncryptedConfigStore<T>  : FileBackedStore<T> {
	/// <summary>
	/// Created once, on first use, from the protector that the install options supply. Every read
	/// and write of the file goes through it, the base constructor's first Save or Load included.
	/// </summary>
	private AesCipher cipher => field ??= Protector.CreateCipher();
	/// <summary>
	/// A configuration class that will <b>automatically</b> use cryptography to encrypt and decrypt data
	/// based on the type specified in <paramref name="info"/> parameter in the constructor.
	/// </summary>
	/// <param name="logger">The logger used to log operations inside this instance.</param>
	/// <param name="info">The service info to use for encryption and decryption of data</param>
	/// <param name="configurationName">The name of the configuration file</param>
	/// <param name="loadIfExists">Determines if any existing configuration file is loaded -OR- a new one is created, will call <see cref="Load"/> if it exists, and <see cref="Save"/> if doesn't.</param>
	/// <param name="saveOnConfigurationChanges">Determines if <see cref="FileBackedStore{T}.autoSave"/> will be set to true or false, default is true.</param>
	protected EncryptedConfigStore(ILogger<FileBackedStore<T>> logger, InstallOptions info, string configurationName = "config.json", 
		bool loadIfExists = true, bool saveOnConfigurationChanges = true) :
		base(logger, info, configurationName,loadIfExists,saveOnConfigurationChanges) {
	}
	
	private CipherKey Protector => locator.GetProtector();
	
	/// <inheritdoc/>
	protected internal override void Save() {
		try {
			// The file holds only ciphertext of the UTF-8 JSON, so the base Load cannot parse it.
			using var fileData = File.Open(filePath, FileMode.Create, FileAccess.Write);
			// The file is already truncated when opened, before serialization and encryption run.
			byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(Settings,serializerOptions);
			byte[] encrypted = cipher.Encrypt(bytes);
			fileData.Write(encrypted);
		}
		catch (IOException ioException) {
			logger.LogWarning(ioException, Messages.CantWriteFile, filePath);
			throw;
		}
		OnSaved();
		logger.LogInformation(Messages.SavedFile, filePath);
	}
	
	/// <inheritdoc/>
	protected internal override void Load() {
		if (Settings != null) {
			logger.LogWarning(Messages.FileInMemory);
		}

		try {
			// The whole file is decrypted in one piece. Only IOException is caught; decryption and
			// JSON errors propagate, and Loaded is still raised.
			byte[] data = File.ReadAllBytes(filePath);
			byte[] decrypted = cipher.Decrypt(data);
			T? result = JsonSerializer.Deserialize<T>(decrypted, serializerOptions);
			// JSON null after decryption counts as corrupted.
			if (result == null) throw new AppException(Messages.CorruptedConfigFile);
			Settings = result;
		} catch (IOException ioException) {
			logger.LogError(ioException, Messages.CantDeserialize, filePath);
			throw new AppException(Messages.CantDeserializeMessage, ioException);
		}
		finally {
			OnLoaded();
			logger.LogInformation(Messages.LoadedFile, filePath,DateTime.Now);
		}
	}
	
	/// <inheritdoc/>
	protected internal override async Task LoadAsync() {
		// Same steps as Load with an asynchronous read. Decryption and parsing stay synchronous.
		if (Settings != null) {
			logger.LogWarning(Messages.FileInMemory);
		}

		try {
			byte[] data = await File.ReadAllBytesAsync(filePath);
			byte[] decrypted = cipher.Decrypt(data);
			T? result = JsonSerializer.Deserialize<T>(decrypted, serializerOptions);
			if (result == null) throw new AppException(Messages.CorruptedConfigFile);
			Settings = result;
		} catch (IOException ioException) {
			logger.LogError(ioException, Messages.CantDeserialize, filePath);
			throw new AppException(Messages.CantDeserializeMessage, ioException);
		}
		finally {
			OnLoaded();
			logger.LogInformation(Messages.LoadedFile, filePath,DateTime.Now);	
		}
	}
	
	/// <inheritdoc/>
	protected internal override async Task SaveAsync() {
		// Same steps as Save, with asynchronous encryption and writing.
		try {
			await using var fileData = File.Open(filePath, FileMode.Create, FileAccess.Write);
			byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(Settings,serializerOptions);
			byte[] encrypted = await cipher.EncryptAsync(bytes);
			await fileData.WriteAsync(encrypted);
		}
		catch (IOException ioException) {
			logger.LogWarning(ioException, Messages.CantWriteFile, filePath);
			throw;
		}
		OnSaved();
		logger.LogInformation(Messages.SavedFile, filePath);
	}
}
