using System.Text.Json.Serialization;
using App.Security;

using CommunityToolkit.Mvvm.ComponentModel;

namespace ng.knock.server.lib;

public partial class Client : ObservableObject, IEquatable<Client>
{
    [ObservableProperty]
    private DateTime added;
    [ObservableProperty]
    private DateTime updated;
    [ObservableProperty]
    private bool enabled;
    [ObservableProperty]
    private string? hostName;
    [ObservableProperty]
    private List<ushort> securedPorts;
    [ObservableProperty]
    private CipherKey encryptionKey;
    [ObservableProperty]
    private HostEntry? fingerprint;
    [ObservableProperty]
    private string? deployGroup;
    [ObservableProperty]
    private string? customName = null;

    /// <summary>
    /// customName is not set by this overload and keeps its null default.
    /// </summary>
    public Client(string hostName, HostEntry fingerprint, DateTime added, List<ushort> securedPorts, CipherKey encryptionKey, bool enabled = true)
    {
        this.hostName = hostName;
        this.fingerprint = fingerprint;
        this.added = added;
        this.securedPorts = securedPorts;
        this.encryptionKey = encryptionKey;
        this.enabled = enabled;
    }

    /// <summary>
    /// Deserialization goes through this overload, which has no parameter for Updated or
    /// DeployGroup.
    /// </summary>
    [JsonConstructor]
    public Client(string hostName, string? customName, HostEntry? fingerprint, DateTime added, List<ushort> securedPorts, CipherKey encryptionKey, bool enabled)
    {
        this.hostName = hostName;
        this.customName = customName;
        this.fingerprint = fingerprint;
        this.added = added;
        this.securedPorts = securedPorts;
        this.encryptionKey = encryptionKey;
        this.enabled = enabled;
    }

    public void Register(string name, HostEntry fingerprint)
    {
        HostName = name;
        Fingerprint = fingerprint;
    }

    /// <summary>
    /// Updated is compared but Added is not. Port lists must match in the same order.
    /// </summary>
    public bool Equals(Client? other)
    {
        if (other is null)
            return false;

        if (ReferenceEquals(this, other))
            return true;

        return HostName == other.HostName && 
            CustomName == other.CustomName &&
            Fingerprint == other.Fingerprint &&
            Updated == other.Updated &&
            EncryptionKey == other.EncryptionKey &&
            Enabled == other.Enabled &&
            SecuredPorts.SequenceEqual(other.SecuredPorts);
    }

    public override bool Equals(object? obj) => Equals(obj as Client);
    /// <summary>
    /// Only Fingerprint feeds the hash. Equal clients share a fingerprint, so this agrees with
    /// Equals. Register changes Fingerprint and so the hash, so a client must be taken out of a
    /// hash set or dictionary key before it is re-registered.
    /// </summary>
    public override int GetHashCode() => Fingerprint?.GetHashCode() ?? 0;
}
