/*
 * Wraps a native firewall rule and forwards every rule property straight to it, while RuleId, the
 * timestamps and Revision live only on the wrapper. On Windows, disposal releases the COM object
 * and clears the reference, after which every forwarded property throws ObjectDisposedException.
 */
using App.Records;
using App.Security;
using cw;

namespace App.Services;

public class FirewallRuleWrapper : IDisposable
{
	private IFirewallRule? rule;

	private bool disposed = false;

	public FirewallRuleWrapper(IFirewallRule rule)
	{
		this.rule = rule;
		// Both timestamps take local time at construction, and RuleId is built once from the
		// rule's Description, so a later Description change leaves it stale.
		CreatedAt = DateTime.Now;
		ModifiedAt = DateTime.Now;
		Revision = 0;
		RuleId = new HostEntry(rule.Description);
	}

	/// <summary>
	/// All forwarded properties go through this gate, which returns the live rule or throws once
	/// ReleaseResources has cleared it.
	/// </summary>
	internal IFirewallRule GetNativeRule() => rule ?? throw new ObjectDisposedException(Messages.cG());

	public string Name { get => GetNativeRule().Name; set => GetNativeRule().Name = value; }
	public string Description { get => GetNativeRule().Description; set => GetNativeRule().Description = value; }
	public string ApplicationName { get => GetNativeRule().ApplicationName; set => GetNativeRule().ApplicationName = value; }
	public string serviceName { get => GetNativeRule().serviceName; set => GetNativeRule().serviceName = value; }

	public int Protocol { get => GetNativeRule().Protocol; set => GetNativeRule().Protocol = value; }
	public string LocalPorts { get => GetNativeRule().LocalPorts; set => GetNativeRule().LocalPorts = value; }
	public string RemotePorts { get => GetNativeRule().RemotePorts; set => GetNativeRule().RemotePorts = value; }
	public string LocalAddresses { get => GetNativeRule().LocalAddresses; set => GetNativeRule().LocalAddresses = value; }
	public string RemoteAddresses { get => GetNativeRule().RemoteAddresses; set => GetNativeRule().RemoteAddresses = value; }
	public string IcmpTypesAndCodes { get => GetNativeRule().IcmpTypesAndCodes; set => GetNativeRule().IcmpTypesAndCodes = value; }
	public TrafficDirection Direction { get => GetNativeRule().Direction; set => GetNativeRule().Direction = value; }
	public object Interfaces { get => GetNativeRule().Interfaces; set => GetNativeRule().Interfaces = value; }
	public string InterfaceTypes { get => GetNativeRule().InterfaceTypes; set => GetNativeRule().InterfaceTypes = value; }
	public bool Enabled { get => GetNativeRule().Enabled; set => GetNativeRule().Enabled = value; }
	public string Grouping { get => GetNativeRule().Grouping; set => GetNativeRule().Grouping = value; }
	public int Profiles { get => GetNativeRule().Profiles; set => GetNativeRule().Profiles = value; }
	public bool EdgeTraversal { get => GetNativeRule().EdgeTraversal; set => GetNativeRule().EdgeTraversal = value; }
	public RuleAction Action { get => GetNativeRule().Action; set => GetNativeRule().Action = value; }

	/// <summary>
	/// These fields are not stored on the native rule, and this class sets them only in the
	/// constructor.
	/// </summary>
	public HostEntry RuleId;
	public DateTime CreatedAt;
	public DateTime ModifiedAt;
	public int Revision;

	protected virtual void ReleaseResources(bool disposing)
	{
		if (!disposed)
		{
			GC.KeepAlive(this);

			// ReleaseComObject is Windows-only, so on other systems the reference is kept while
			// disposed is still set; the disposing flag doesn't change the path.
			if (rule != null && OperatingSystem.IsWindows())
			{
				System.Runtime.InteropServices.Marshal.ReleaseComObject(rule);
				rule = null;
			}

			disposed = true;
		}
	}


	~FirewallRuleWrapper()
	{
		ReleaseResources(false);
	}

	public void Dispose()
	{
		ReleaseResources(true);
		// Skips the finalizer, which would otherwise call ReleaseResources again and find disposed
		// already set.
		GC.SuppressFinalize(this);
	}
}
