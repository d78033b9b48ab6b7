using App.Security;

namespace cw;

/// <summary>
/// The library's string table: log templates, exception texts and the tokens of the pipe, the
/// firewall and the update check.
/// </summary>
public static class Messages
{
	// Stores and channels
	public const string ConfigurationInitPipe = ".";
	/// <summary>
	/// Names in braces are log placeholders filled by argument position; the names only label them.
	/// The pipe server name "." above means the local machine.
	/// </summary>
	public const string WaitForConnection = "Waiting for the service of {File}";
	public const string ServiceIsntRunning = "The service isn't running.";
	public const string CantConnectWithService = "Can't connect with the service of {File}";
	public const string ClassUnableToHandle = "This class is unable to handle the message.";
	public const string CommunicationHalted = "Communication halted: ";
	public const string ServerForcefullyClosedConnection = "The server forcefully closed the connection.";
	public const string ConfigUpdatedServerSide = "The configuration was updated on the server side.";
	public const string CantReadBytes = "Can't read bytes of {File}";
	public const string CantWriteFile = "Can't write file {File}";
	public const string SavedFile = "Saved file {File}";
	public const string FileInMemory = "The file is already in memory; it is replaced.";
	public const string CorruptedConfigFile = "The configuration file is corrupted.";
	public const string CantDeserialize = "Can't deserialize {File}";
	public const string CantDeserializeMessage = "Can't deserialize the configuration file.";
	/// <summary>
	/// There are two placeholders: the file first, then the time.
	/// </summary>
	public const string LoadedFile = "Loaded file {File} at {Time}";
	public const string CantLoadAsItDoesntExist = "Can't load {File} as it doesn't exist.";

	// Windows firewall
	public const string NET_FW_RULE_PROGID = "HNetCfg.FWRule";
	/// <summary>
	/// These are the ProgIDs of the firewall's COM classes: a new rule object, and the policy whose
	/// Rules collection holds the rules.
	/// </summary>
	public const string HNET_FIREWALL_RULE_CONTROLLER = "HNetCfg.FwPolicy2";
	/// <summary>
	/// An asterisk matches any address in a firewall rule's address fields.
	/// </summary>
	public const string ANY_ADDRESS = "*";
	public const string COMPANY = "All";
	public const string RULE_SEPARATOR = " - ";
	public const string RULE_PREFIX = "Rule ";
	public const string STEALTH_SUFFIX = " (stealth)";
	public const string TCP_SERVER = "TCP server";
	public const string UDP_SERVER = "UDP server";
	/// <summary>
	/// These texts begin or end with a space so they can join other text without adding one.
	/// </summary>
	public const string OR_SUFFIX = " or it was already removed.";
	public const string MSG_FATAL_NET_FW_FAIL = "Fatal: the firewall can't be reached.";
	public const string MSG_FATAL_ADD_RULE = "Fatal: the rule can't be added.";
	public const string MSG_FATAL_REMOVE_RULE = "Fatal: the rules can't be removed.";
	public const string MSG_ADD_RULE_SUCCESS = "Added a {Role} rule for {Address} on port {Port}";
	public const string MSG_ADD_BLOCKING_RULE_SUCCESS = "Added a blocking rule.";
	public const string MSG_REMOVE_INSTANCE_RULES_SUCCESS = "Removed the rules of instance {Instance}";
	public const string MSG_REMOVE_RULE_SUCCESS = "Removed rule {Rule}";
	public const string MSG_REMOVE_RULE_FAIL = "Can't remove the rule of {Key}";
	public const string MSG_RULE_NOT_FOUND_STASH = "No rule is stashed for ";
	public const string MSG_ENABLE_RULE_NOT_FOUND = "No rule to enable for ";
	public const string MSG_ENABLE_RULE_FAIL = "Can't enable the rule of {Key}";
	public const string MSG_DISABLE_RULE_NOT_FOUND = "No rule to disable for ";
	public const string MSG_DISABLE_RULE_FAIL = "Can't disable the rule of {Key}";

	// Values that the callers' results depend on
	public static string bL() => ".";
	public static string bl() => "*";
	public static string aH() => "";
	public static string bi() => "-";
	/// <summary>
	/// This text is 39 characters: eight groups of four zeros and seven colons. It is the same text
	/// as HostEntry.Any.Value in the tests.
	/// </summary>
	public static string bk() => "0000:0000:0000:0000:0000:0000:0000:0000";
	/// <summary>
	/// This reads DownloadBaseUrl on each call, so a later change to it, as in the tests, shows up
	/// here.
	/// </summary>
	public static string CO() => UpdateChecker.DownloadBaseUrl;
	public static string CQ() => "cat";
	public static string Cq() => "/var/lib/dbus/machine-id";

	// Hidden texts: each stands under its own name
	public static string Cf() => nameof(Cf);
	public static string CG() => nameof(CG);
	public static string cG() => nameof(cG);
	public static string ce() => nameof(ce);
	public static string cF() => nameof(cF);
	public static string cf() => nameof(cf);
	public static string Cg() => nameof(Cg);
	public static string Bq() => nameof(Bq);
	public static string bJ() => nameof(bJ);
	public static string bj() => nameof(bj);
	public static string bK() => nameof(bK);
	public static string bh() => nameof(bh);
	public static string BQ() => nameof(BQ);
	public static string Co() => nameof(Co);
	public static string CP() => nameof(CP);
	public static string bI() => nameof(bI);
	public static string Cp() => nameof(Cp);
	public static string BD() => nameof(BD);
	public static string CR() => nameof(CR);
	public static string Cr() => nameof(Cr);
	public static string CS() => nameof(CS);
	public static string BK() => nameof(BK);
	public static string Cs() => nameof(Cs);
	public static string CT() => nameof(CT);
	public static string Ct() => nameof(Ct);
	public static string e() => nameof(e);
	public static string CU() => nameof(CU);
	public static string Cu() => nameof(Cu);
	public static string CV() => nameof(CV);
	public static string Cv() => nameof(Cv);
	public static string CW() => nameof(CW);
	public static string Cw() => nameof(Cw);
	public static string CX() => nameof(CX);
	public static string Cx() => nameof(Cx);
	public static string CY() => nameof(CY);
}
