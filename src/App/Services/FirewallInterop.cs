using System.Collections;
using System.Runtime.InteropServices;

namespace App.Services;

// The Windows firewall's COM types (netfw.h), as PortMappingManager and FirewallRuleWrapper call them.

/// <summary>
/// INetFwRule, its members in slot order.
/// </summary>
[ComImport, Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IFirewallRule
{
	/// <summary>
	/// A dual interface is also called through its slots, so these members must keep this order as
	/// well as their DispIds.
	/// </summary>
	[DispId(1)] string Name { get; set; }
	[DispId(2)] string Description { get; set; }
	[DispId(3)] string ApplicationName { get; set; }
	[DispId(4)] string serviceName { get; set; }
	/// <summary>
	/// This is an IP protocol number, as in ProfileType: 6 for TCP and 17 for UDP.
	/// </summary>
	[DispId(5)] int Protocol { get; set; }
	[DispId(6)] string LocalPorts { get; set; }
	[DispId(7)] string RemotePorts { get; set; }
	[DispId(8)] string LocalAddresses { get; set; }
	[DispId(9)] string RemoteAddresses { get; set; }
	[DispId(10)] string IcmpTypesAndCodes { get; set; }
	[DispId(11)] TrafficDirection Direction { get; set; }
	[DispId(12)] object Interfaces { get; set; }
	[DispId(13)] string InterfaceTypes { get; set; }
	[DispId(14)] bool Enabled { get; set; }
	[DispId(15)] string Grouping { get; set; }
	[DispId(16)] int Profiles { get; set; }
	[DispId(17)] bool EdgeTraversal { get; set; }
	[DispId(18)] RuleAction Action { get; set; }
}

/// <summary>
/// INetFwRules: the firewall's rule collection.
/// </summary>
[ComImport, Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IFirewallRules : IEnumerable
{
	/// <summary>
	/// This interface is dispatch-only, so calls go by DispId and member order does not matter
	/// here.
	/// </summary>
	[DispId(2)] void Add(IFirewallRule rule);
	[DispId(3)] void Remove(string name);
	/// <summary>
	/// -4 is the standard DispId of a COM enumerator, and it lets foreach walk the rules.
	/// </summary>
	[DispId(-4)] new IEnumerator GetEnumerator();
}

/// <summary>
/// INetFwPolicy2, of which only the rule collection is called.
/// </summary>
[ComImport, Guid("98325047-C671-4174-8D81-DEFCD3F03186"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IRuleHost
{
	[DispId(7)] IFirewallRules Rules { get; }
}

// NET_FW_ACTION
public enum RuleAction { Block = 0, Allow = 1 }

// NET_FW_RULE_DIRECTION
public enum TrafficDirection { In = 1, Out = 2 }

// The IP protocol number of a rule
public enum ProfileType { TCP = 6, UDP = 17 }
