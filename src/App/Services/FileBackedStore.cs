using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Records;
using cw;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace App.Services;

/// <summary>
/// Base for a store that keeps one settings object of type T in a JSON file under the install path.
/// Saving writes the whole object, and loading replaces it.
/// </summary>
public abstract class FileBackedStore<T> : INotifyRuleChanged{
	/// <summary>
	/// Raised when the configuration has been loaded into memory.
	/// </summary>
	public event EventHandler? Loaded;
	/// <summary>
	/// Raised when the configuration has been written to the file.
	/// </summary>
	public event EventHandler? Saved;
	
	/// <summary>
	/// The options that are used when saving the object
	/// </summary>
	protected readonly JsonSerializerOptions serializerOptions = new(){WriteIndented = true};
	/// <summary>
	/// <para>
	/// The logger that logs any activities associated with this instance.
	/// </para>
	/// <para>
	/// This value was made an internal protected field so it can be switched to the DI (Dependency Injection logger).
	/// </para>
	/// </summary>
	protected internal ILogger<FileBackedStore<T>> logger;
	/// <summary>
	///  The full path to the configuration file
	/// </summary>
	protected readonly string filePath;
	/// <summary>
	/// The name of the configuration file
	/// </summary>
	protected string fileName;
	/// <summary>
	///  Determines whether events should be fired to notify subscribers that the data has changed.
	/// </summary>
	protected bool raiseEvents = true;
	
	/// <summary>
	/// The mutex that controls the "multi-instance" functionality when setted to a singleton
	/// </summary>
	protected Mutex? instanceMutex;
	
	/// <summary>
	/// Determines if <see cref="instanceMutex"/> has locked the control to the calling thread.
	/// </summary>
	protected bool ownsMutex;
	
	/// <summary>
	/// A normalized string that is the value of <see cref="filePath"/> without weird symbols. Used for locks and mutexes.
	/// </summary>
	protected string mutexName;
	
	/// <summary>
	/// The <see cref="InstallOptions"/> passed by the constructor, used to resolve the location of the configuration file.
	/// </summary>
	protected InstallOptions locator;

	/// <summary>
	/// Determines if <typeparamref name="T"/> implements <see cref="INotifyPropertyChanged"/> in order to handle on configuration file changes.
	/// </summary>
	protected bool watchPropertyChanges;
	/// <summary>
	/// Determines if <typeparamref name="T"/> implements <see cref="IBindingList"/> in order to handle on configuration file changes.
	/// </summary>
	protected bool watchListChanges;
	/// <summary>
	/// Determines if the configuration should save automatically then the data is changed
	/// </summary>
	protected bool autoSave;
	
	/// <summary>
	/// Raised when the loaded configuration object reports a change.
	/// </summary>
	public event EventHandler<PropertyChangedEventArgs>? DataChanged;
	
	private T? settings;
	
	/// <summary>
	/// The loaded configuration object.
	/// </summary>
	public T? Settings {
		get => settings;
		protected set {
			// Handlers move from the old object to the new one. A replaced object then no longer
			// raises DataChanged or triggers saves, and a reloaded object is not subscribed twice.
			// The casts hold because the watch flags are derived from T itself.
			if (settings != null && watchPropertyChanges) ((INotifyPropertyChanged)settings).PropertyChanged -= OnPropertyChanged;
			if (settings != null && watchListChanges) ((IBindingList)settings).ListChanged -= OnListChanged;
			if (value != null) {
				if(watchPropertyChanges)((INotifyPropertyChanged)value).PropertyChanged += OnPropertyChanged;
				if(watchListChanges)((IBindingList)value).ListChanged += OnListChanged;
			}
			settings = value;
		}
	}

	/// <summary>
	/// Constructs a new <see cref="FileBackedStore{T}"/> class.
	/// </summary>
	/// <param name="abstraction">The <see cref="InstallOptions"/> implementation to use when dealing with paths.</param>
	/// <param name="configurationName">The name for the configuration file.</param>
	/// <param name="loadIfPresent">Determines if any existing file should be loaded into memory at the constructor -OR- if a new file should be created.</param>
	/// <param name="saveOnConfigurationChanges">Determines if <see cref="autoSave"/> is setted to true or false when the class is being constructed.</param>
	public FileBackedStore(InstallOptions abstraction, string configurationName = "config.json", bool loadIfPresent = true, bool saveOnConfigurationChanges = true) : this(NullLogger<FileBackedStore<T>>.Instance, abstraction, configurationName, loadIfPresent, saveOnConfigurationChanges) {
	}

	/// <summary>
	/// Sets the logger for this class.
	/// </summary>
	/// <param name="logger">The logger to assign.</param>
	public void SetLogger(ILogger<FileBackedStore<T>> logger) => this.logger = logger;
	
	/// <summary>
	/// Constructs a new <see cref="FileBackedStore{T}"/> class.
	/// </summary>
	/// <param name="logger">The logger to use when dealing with messages and instance loggings.</param>
	/// <param name="abstraction">The <see cref="InstallOptions"/> implementation to use when dealing with paths.</param>
	/// <param name="configurationName">The name for the configuration file.</param>
	/// <param name="initialLoad">Determines if any existing file should be loaded into memory at the constructor -OR- if a new file should be created.</param>
	/// <param name="saveOnConfigurationChanges">Determines if <see cref="autoSave"/> is setted to true or false when the class is being constructed.</param>
	/// <param name="jsonOptions">The json serializer options, the default must be stored in the <see cref="serializerOptions"/> field.</param>
	public FileBackedStore(ILogger<FileBackedStore<T>> logger, InstallOptions abstraction, string configurationName = "config.json", bool initialLoad = true, bool saveOnConfigurationChanges = true,JsonSerializerOptions? jsonOptions = null) {
		// These flags must be set before any Settings assignment, because the constructor may call
		// Load or Save below and the setter reads them.
		watchPropertyChanges = typeof(INotifyPropertyChanged).IsAssignableFrom(typeof(T));
		watchListChanges = typeof(IBindingList).IsAssignableFrom(typeof(T));
		this.logger = logger;
		fileName = configurationName;
		autoSave = saveOnConfigurationChanges;
		locator = abstraction;
		filePath = Path.Combine(abstraction.GetInstallPath(), configurationName);
		// Makes a name used for the mutex and, in ClientBase, for the pipe. For example, "My
		// App\config.json" becomes "My_App;config.json". Backslash is reserved in mutex names for
		// the namespace prefix, and a slash would make the name a path.
		mutexName = filePath.Replace(' ', '_').Replace('\\', ';').Replace('/', ';');
		instanceMutex = new Mutex(true, $"Global\\{mutexName}", out ownsMutex);
		// Custom options replace the defaults before the first Load or Save reads them.
		if (jsonOptions != null) {
			serializerOptions = jsonOptions;
		}
		// The out value tells whether the mutex was newly created, and initial ownership is
		// granted only then. It is released at once, so only ownsMutex keeps that fact.
		if(ownsMutex) instanceMutex.ReleaseMutex();

		// A missing file with initialLoad gets a default T written at once, so later loads find a
		// file. Without initialLoad nothing is created and Settings stays null.
		if (!File.Exists(filePath)) {
			if (initialLoad) {
				// CreateDirectory does nothing when the folder exists. File.Open with
				// FileMode.Create needs the folder to exist.
				Directory.CreateDirectory(Path.GetDirectoryName(filePath));
				// CreateInstance throws when T has no public parameterless constructor. Assigning
				// through the property subscribes the change handlers before the first save.
				Settings = Activator.CreateInstance<T>();
				Save();
			}
			else {
				logger.LogWarning(Messages.CantLoadAsItDoesntExist,configurationName);
			}
		}
		else if(initialLoad) {
			Load();
		}
	}

	/// <summary>
	/// The behavior of subscribed events when <see cref="Settings"/> raised a changed event. Saves only when <see cref="autoSave"/> is set to true.
	/// </summary>
	/// <param name="sender">The sender object</param>
	/// <param name="e">The <see cref="ListChangedEventArgs"/> object that caused</param>
	protected virtual void OnListChanged(object? sender, ListChangedEventArgs e) {
		// List changes are reported as property changes named after the ListChangedType, e.g.
		// "ItemAdded".
		DataChanged?.Invoke(sender, new PropertyChangedEventArgs(e.ListChangedType.ToString()));
		if (autoSave) {
			Save();
		}
	}
	
	/// <summary>
	/// The behavior of subscribed events when <see cref="Settings"/> raised a changed event. Saves only when <see cref="autoSave"/> is set to true.
	/// </summary>
	/// <param name="sender">The sender object</param>
	/// <param name="e">The <see cref="PropertyChangedEventArgs"/> object that caused</param>
	protected virtual void OnPropertyChanged(object? sender, PropertyChangedEventArgs e) {
		DataChanged?.Invoke(sender, e);
		// With autoSave, every single change rewrites the whole file.
		if (autoSave) {
			Save();
		}
	}
	

	/// <summary>
	/// Writes <see cref="Settings"/> to the configuration file.
	/// </summary>
	protected internal virtual void Save() {
		// FileMode.Create truncates the file when it is opened. IOException is logged and rethrown,
		// and serializer errors propagate as they are.
		try {
			using FileStream jsonOutput = File.Open(filePath,FileMode.Create,FileAccess.Write);
			JsonSerializer.Serialize(jsonOutput,Settings,serializerOptions);
		}
		catch (IOException ioException) {
			logger.LogWarning(ioException,Messages.CantWriteFile,filePath);
			throw;
		}
		// Saved is raised and success is logged only once the write went through, so subscribers
		// such as the ClientBase push never send what the file doesn't hold.
		OnSaved();
		logger.LogInformation(Messages.SavedFile,filePath);
	}
	
	/// <summary>
	/// Reads the configuration file into <see cref="Settings"/>.
	/// </summary>
	protected internal virtual void Load() {
		// Loading over existing settings is allowed. A warning is logged and the object is
		// replaced.
		if (Settings != null) {
			logger.LogWarning(Messages.FileInMemory);
		}
		
		try {
			using FileStream jsonInput = File.Open(filePath,FileMode.Open,FileAccess.Read);
			T? data = JsonSerializer.Deserialize<T>(jsonInput,serializerOptions);
			// A file holding JSON null counts as corrupted, so Settings is never set to null here.
			if (data == null) throw new AppException(Messages.CorruptedConfigFile);
			Settings = data;
		}
		catch (IOException ioException) {
			// IOException is logged and rethrown wrapped in AppException. A JsonException from
			// malformed content is not caught.
			logger.LogError(ioException, Messages.CantDeserialize,filePath);
			throw new AppException(Messages.CantDeserializeMessage, ioException);
		}
		finally {
			// Loaded is raised even when loading failed.
			OnLoaded();
			logger.LogInformation(Messages.LoadedFile,filePath,DateTime.Now);
		}
	}
	
	/// <summary>
	/// Asynchronously reads the configuration file into <see cref="Settings"/>.
	/// </summary>
	protected internal virtual async Task LoadAsync() {
		// Same steps as Load. A null document throws, and IOException is wrapped in AppException.
		if (Settings != null) {
			logger.LogWarning(Messages.FileInMemory);
		}

		try {
			await using FileStream jsonInput = File.Open(filePath, FileMode.Open, FileAccess.Read);
			T? data = await JsonSerializer.DeserializeAsync<T>(jsonInput,serializerOptions);
			if (data == null) throw new AppException(Messages.CorruptedConfigFile);
			Settings = data;
		} catch (IOException ioException) {
			logger.LogError(ioException, Messages.CantDeserialize, filePath);
			throw new AppException(Messages.CantDeserializeMessage, ioException);
		}
		finally {
			OnLoaded();
			logger.LogInformation(Messages.LoadedFile, filePath,DateTime.Now);	
		}
	}
	
	/// <summary>
	/// Asynchronously writes <see cref="Settings"/> to the configuration file.
	/// </summary>
	protected internal virtual async Task SaveAsync() {
		// Same steps as Save. The file is truncated on open, and IOException is logged and rethrown.
		try {
			await using FileStream jsonOutput = File.Open(filePath,FileMode.Create,FileAccess.Write);
			await JsonSerializer.SerializeAsync(jsonOutput,Settings,serializerOptions);
		}
		catch (IOException ioException) {
			logger.LogWarning(ioException,Messages.CantWriteFile,filePath);
			throw;
		}
		OnSaved();
		logger.LogInformation(Messages.SavedFile,filePath);
	}
	/// <summary>
	/// Notifies subscribers that this class is currently loaded in memory.
	/// </summary>
	protected virtual void OnLoaded() { if(raiseEvents)Loaded?.Invoke(this, EventArgs.Empty); }
	/// <summary>
	/// Notifies subscribers that it used the loaded config and saved it to the file.
	/// </summary>
	protected virtual void OnSaved() { if (raiseEvents)Saved?.Invoke(this, EventArgs.Empty); }
}
