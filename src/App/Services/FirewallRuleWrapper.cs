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
		CreatedAt = DateTime.Now;
		ModifiedAt = DateTime.Now;
		Revision = 0;
		RuleId = new HostEntry(rule.Description);
	}

	internal IFirewallRule GetNativeRule() => rule ?? throw new ObjectDisposedException(Messages.cG());

	public string Name { get => GetNativeRule().Name; set => GetNativeRule().Name = value; }
	public string Description { get => GetNativeRule().Description; set => GetNativeRule().Description = value; }
	public string ApplicationName { get => GetNativeRule().ApplicationPath; set => GetNativeRule().ApplicationPath = value; }
	public string serviceName { get => GetNativeRule().ServiceName; set => GetNativeRule().ServiceName = value; }

	public int Protocol { get => GetNativeRule().ProtocolNumber; set => GetNativeRule().ProtocolNumber = value; }
	public string LocalPorts { get => GetNativeRule().LocalAddresses; set => GetNativeRule().LocalAddresses = value; }
	public string RemotePorts { get => GetNativeRule().RemoteAddresses; set => GetNativeRule().RemoteAddresses = value; }
	public string LocalAddresses { get => GetNativeRule().LocalPorts; set => GetNativeRule().LocalPorts = value; }
	public string RemoteAddresses { get => GetNativeRule().RemotePorts; set => GetNativeRule().RemotePorts = value; }
	public string IcmpTypesAndCodes { get => GetNativeRule().Grouping; set => GetNativeRule().Grouping = value; }
	public TrafficDirection Direction { get => GetNativeRule().Direction; set => GetNativeRule().Direction = value; }
	public object Interfaces { get => GetNativeRule().f; set => GetNativeRule().f = value; }
	public string InterfaceTypes { get => GetNativeRule().Interfaces; set => GetNativeRule().Interfaces = value; }
	public bool Enabled { get => GetNativeRule().Enabled; set => GetNativeRule().Enabled = value; }
	public string Grouping { get => GetNativeRule().Notes; set => GetNativeRule().Notes = value; }
	public int Profiles { get => GetNativeRule().Profiles; set => GetNativeRule().Profiles = value; }
	public bool EdgeTraversal { get => GetNativeRule().LogDropped; set => GetNativeRule().LogDropped = value; }
	public RuleAction Action { get => GetNativeRule().Action; set => GetNativeRule().Action = value; }

	public HostEntry RuleId;
	public DateTime CreatedAt;
	public DateTime ModifiedAt;
	public int Revision;

	protected virtual void ReleaseResources(bool disposing)
	{
		if (!disposed)
		{
			GC.KeepAlive(this);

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
		GC.SuppressFinalize(this);
	}
}
