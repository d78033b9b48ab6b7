namespace App.Records;

/// <summary>
/// The kind of a frame between a service and its client.
/// </summary>
public enum Layer
{
	// The first frame: the service's current settings
	Application,
	// A saved settings object that either side pushes
	Transport
}
