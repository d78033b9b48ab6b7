using System.ComponentModel;
using ng.lib.Configuration;

using CommunityToolkit.Mvvm.ComponentModel;

namespace ng.knock.server.lib;

public partial class ClientConfig : BaseConfig
{
    [ObservableProperty]
    private int heartbeatPeriod = 10_000;
    [ObservableProperty]
    private bool verboseLogging = false;
    [ObservableProperty]
    private bool exitOnClose = true;
    /// <summary>
    /// Hidden from property grids only. It is still observable and still serialized.
    /// </summary>
    [ObservableProperty]
    [property: Browsable(false)]
    private string? deployChecksum;
    [ObservableProperty]
    private bool restartServiceOnConfigChange = false;

    /// <summary>
    /// A plain auto-property with no change notification, unlike the generated properties above.
    /// </summary>
    public bool Ignore { get; set; } = false;
}
