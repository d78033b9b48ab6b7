using ng.lib.Configuration;
using App.Records;

using CommunityToolkit.Mvvm.ComponentModel;

namespace ng.knock.server.lib;

public partial class ServerConfig : BaseConfig
{
    private const string PortsPermission = "ng.knock.server.ports";

    [ObservableProperty]
    private int blockAfterAttempts = 3;
    [ObservableProperty]
    private int blockPeriod = 60_000;
    [ObservableProperty]
    private int rulesExpirationPeriod = 60_000;
    [ObservableProperty]
    private int checkRulesInterval = 30_000;
    [ObservableProperty]
    private int listenerPort = 25_565;
    /// <summary>
    /// Defaults to the single port 3389. Binding ties the array to the ports permission named
    /// above.
    /// </summary>
    [ObservableProperty]
    [property: Binding(PortsPermission)]
    private ushort[] securePorts = { 3389 };
    [ObservableProperty]
    private int validTicketPeriod = 5_000;

    /// <summary>
    /// A plain auto-property with no change notification.
    /// </summary>
    public bool ClearExistingRulesonStart { get; set; } = true;
}
