using CommunityToolkit.Mvvm.ComponentModel;

namespace ng.lib.Configuration;

/// <summary>
/// The base of the knock settings: their observable properties notify through it.
/// </summary>
public class BaseConfig : ObservableObject
{
}
