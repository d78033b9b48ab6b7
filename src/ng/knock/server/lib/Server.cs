using System.Net;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using App.Records;
using App.Security;

namespace ng.knock.server.lib;

public class Server : INotifyPropertyChanged
{
    private bool _enabled = true;

    public enum AddressType { Internal, External }

    [JsonConverter(typeof(IpAddressJsonConverter))]
    public IPAddress IP { get; init; }
    public int Port { get; init; }
    public string? HostName { get; private set; }
    public bool Enabled 
    {
        get => _enabled;
        // The notification is raised only on a real change. The constructors write _enabled
        // directly, so building a Server raises no event.
        set
        {
            if (_enabled == value)
                return;

            _enabled = value;
            NotifyPropertyChanged();
        }
    }

    [Browsable(false)]
    public DateTime Added { get; init; }
    [Browsable(false)]
    public CipherKey EncryptionKey { get; init; }

    public Server(IPAddress ip, int port, string? hostName, DateTime added, bool enabled, CipherKey encryptionKey)
    {
        IP = ip;
        Port = port;
        HostName = hostName;
        Added = added;
        _enabled = enabled;
        EncryptionKey = encryptionKey;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Only HostNotFound is absorbed, and it clears HostName to null. Other socket errors reach the
    /// caller.
    /// </summary>
    public async Task LookupHostNameAsync()
    {
        try
        {
            HostName = (await Dns.GetHostEntryAsync(IP)).HostName;
        }
        catch (SocketException e)
        {
            if (e.SocketErrorCode != SocketError.HostNotFound)
                throw;

            HostName = null;
        }
    }

    private Server(ServerRequest request, AddressType type)
    {
        if (type == AddressType.Internal)
            IP = request.InternalAddress;
        else
            IP = request.ExternalAddress;

        HostName = request.Hostname;
        Port = request.Port;
        _enabled = true;
        // Local time, not UTC.
        Added = DateTime.Now;
        EncryptionKey = request.EncryptionKey;
    }

    /// <summary>
    /// A fresh key is generated here. The caller must keep it, because it travels in the request
    /// and becomes the parsed server's EncryptionKey.
    /// </summary>
    public static byte[] CreateRequest(IPAddress externalAddress, IPAddress internalAddress, string hostname, int port, out CipherKey key)
    {
        key = CipherKey.Create();
        return CreateRequest(externalAddress, internalAddress, hostname, port, key);
    }

    /// <summary>
    /// Returns raw UTF-8 JSON. The string overload of ParseRequestAsync expects these bytes as
    /// Base64.
    /// </summary>
    public static byte[] CreateRequest(IPAddress externalAddress, IPAddress internalAddress, string hostname, int port, CipherKey key)
    {
        return JsonSerializer.SerializeToUtf8Bytes<ServerRequest>(new ServerRequest(externalAddress, internalAddress, hostname, port, key), JsonOptionSet.Default);
    }

    public static async Task<Server> ParseRequestAsync(byte[] request, AddressType type, bool hostLookup = false)
    {
        // A payload of JSON null deserializes to null and is reported as FormatException.
        ServerRequest body = JsonSerializer.Deserialize<ServerRequest>(request, JsonOptionSet.Default) ?? throw new FormatException();

        Server server = new Server(body, type);

        if (hostLookup)
        {
            try
            {
                // The lookup always uses the external address, even when type is Internal. On
                // HostNotFound the hostname from the request is kept.
                server.HostName = (await Dns.GetHostEntryAsync(body.ExternalAddress)).HostName;
            }
            catch (SocketException e)
            {
                if (e.SocketErrorCode != SocketError.HostNotFound)
                    throw;
            }
        }

        return server;
    }

    public static async Task<Server> ParseRequestAsync(string request, AddressType type, bool hostLookup = false)
    {
        // Invalid Base64 throws FormatException before any parsing.
        return await ParseRequestAsync(Convert.FromBase64String(request), type, hostLookup);
    }

    public class ServerRequest
    {
        [JsonConverter(typeof(IpAddressJsonConverter))]
        public IPAddress ExternalAddress { get; init; }
        [JsonConverter(typeof(IpAddressJsonConverter))]
        public IPAddress InternalAddress { get; init; }
        public string Hostname { get; init; }
        public int Port { get; init; }
        public CipherKey EncryptionKey { get; init; }

        public ServerRequest(IPAddress externalAddress, IPAddress internalAddress, string hostname, int port, CipherKey encryptionKey)
        {
            ExternalAddress = externalAddress;
            InternalAddress = internalAddress;
            Hostname = hostname;
            Port = port;
            EncryptionKey = encryptionKey;
        }
    }
}
