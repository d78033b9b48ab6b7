/*
 * Keeps the Windows firewall rules for one instance string. Rules are built from COM ProgIDs,
 * added to a host rule collection and tracked in two concurrent maps. CreateNamedRule puts each
 * new rule in only one map, picked by its TCP flag, and then sends it to the host. Lookup, enable,
 * disable and remove work on either map by key. Removal takes the entry out of its map, deletes
 * the host rule by name and disposes the wrapper. Clear deletes every tracked rule, then sweeps
 * the host for any rule whose Grouping equals the instance string, including the untracked rules
 * RemoveAddressPort adds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Versioning;
using App.Records;
using App.Security;
using cw;
using Microsoft.Extensions.Logging;

namespace App.Services {
    /// <summary>
    /// Every rule this class creates has Grouping set to the instance string, which is how Clear
    /// finds rules it never tracked.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class PortMappingManager : IRuleStore {
        /// <summary>
        /// The host object is created before the maps. A failure is logged as critical and
        /// rethrown, so no manager exists without a firewall host.
        /// </summary>
        public PortMappingManager(ILogger<IRuleStore> logger, string instance) {
            _instance = instance;
            _logger = logger;
            try {
                // With throwOnError true, an unknown ProgID throws here. The ?? only covers a null
                // return.
                var firewallType = Type.GetTypeFromProgID(Messages.HNET_FIREWALL_RULE_CONTROLLER, true) ?? throw new Exception();
                var firewallObject = Activator.CreateInstance(firewallType) as IRuleHost ?? throw new Exception();
                _firewall = firewallObject;
            } catch (Exception x) {
                _logger.LogCritical(x, Messages.MSG_FATAL_NET_FW_FAIL);
                throw;
            }
            MappingsByKind = new ConcurrentDictionary<HostEntry, FirewallRuleWrapper>();
            MappingsByAddress = new ConcurrentDictionary<IPAddress, FirewallRuleWrapper>();
        }
        /// <summary>
        /// Formats the port as a decimal string, for example 8080 becomes "8080", and delegates.
        /// </summary>
        public FirewallRuleWrapper CreateRule(IPAddress addr, int port, bool isTCP, ProfileType protocol, string gateway, HostEntry ruleId) {
            return CreateNamedRule(addr, port.ToString(), isTCP, protocol, gateway, ruleId);
        }
        /// <summary>
        /// The port string goes into LocalPorts and the name unchanged. The isTCP flag decides
        /// Action (Allow when true, Block when false), Enabled, the role label and which map holds
        /// the wrapper. Any failure is logged as critical and rethrown.
        /// </summary>
        public FirewallRuleWrapper CreateNamedRule(IPAddress addr, string port, bool isTCP, ProfileType protocol, string gateway, HostEntry ruleId) {
            try {
                var type = Type.GetTypeFromProgID(Messages.NET_FW_RULE_PROGID, true) ?? throw new Exception();
                var rule = Activator.CreateInstance(type) as IFirewallRule ?? throw new Exception();
                rule.Action = isTCP ? RuleAction.Allow : RuleAction.Block;
                rule.Description = ruleId.ToString();
                // Protocol takes the enum's numeric value, while the name below uses the member's
                // name via Enum.GetName.
                rule.Protocol = (int) protocol;
                rule.LocalPorts = port;
                rule.Grouping = _instance;
                rule.RemoteAddresses = addr.ToString();
                var role = isTCP ? Messages.TCP_SERVER : Messages.UDP_SERVER;
                var target = ruleId == HostEntry.Any ? addr.ToString() : gateway;
                // The name joins instance, role, protocol, port and target with the separator, and
                // removal later matches on this name.
                rule.Name = $"{_instance}{Messages.RULE_SEPARATOR}{role}{Messages.RULE_SEPARATOR}{Enum.GetName(protocol)}{Messages.RULE_SEPARATOR}{port}{Messages.RULE_SEPARATOR}{target}"; // https://docs.microsoft.com/en-us/windows/win32/api/netfw/nf-netfw-inetfwservice-get_rules#remarks
                // Rules with isTCP false go to the address map disabled and stay off until
                // EnableAddressRules is called.
                rule.Enabled = isTCP;
                rule.InterfaceTypes = Messages.COMPANY;
                var knockingRule = new FirewallRuleWrapper(rule);
                // Only one map gets the entry: the TCP flag picks keying by host entry or by
                // address. TryAdd ignores a duplicate key, so a second rule for the same key still
                // goes to the firewall but is not tracked; the Grouping sweep in Clear removes it.
                if (isTCP) MappingsByKind.TryAdd(ruleId, knockingRule); else MappingsByAddress.TryAdd(addr, knockingRule);
                _firewall.Rules.Add(knockingRule.GetNativeRule());
                _logger.LogDebug(Messages.MSG_ADD_RULE_SUCCESS, role, addr.ToString(), port);
                return knockingRule;
            } catch (Exception x) {
                _logger.LogCritical(x, Messages.MSG_FATAL_ADD_RULE);
                throw;
            }
        }
        /// <summary>
        /// Adds a new enabled rule rather than deleting one: UDP, Allow, any remote address, on the
        /// given local address and port. It is put in neither map, so only Clear's Grouping sweep
        /// removes it. Errors are logged and not rethrown.
        /// </summary>
        public void RemoveAddressPort(IPAddress addr, int port) {
            try {
                var type = Type.GetTypeFromProgID(Messages.NET_FW_RULE_PROGID, true) ?? throw new Exception();
                var rule = Activator.CreateInstance(type) as IFirewallRule ?? throw new Exception();
                rule.Action = RuleAction.Allow;
                rule.Protocol = (int) ProfileType.UDP;
                rule.LocalPorts = port.ToString();
                rule.Grouping = _instance;
                rule.RemoteAddresses = Messages.ANY_ADDRESS;
                // IPAddress.Any maps to the any-address constant. Any other address uses its
                // string form.
                rule.LocalAddresses = addr.Equals(IPAddress.Any) ? Messages.ANY_ADDRESS : addr.ToString();
                // The name is built as prefix, instance, separator, port and suffix, a different
                // shape from CreateNamedRule names.
                rule.Name = $"{Messages.RULE_PREFIX}{_instance}{Messages.RULE_SEPARATOR}{port}{Messages.STEALTH_SUFFIX}";
                rule.Enabled = true;
                rule.InterfaceTypes = Messages.COMPANY;
                _firewall.Rules.Add(rule);
                _logger.LogDebug(Messages.MSG_ADD_BLOCKING_RULE_SUCCESS);
            } catch (Exception x) {
                _logger.LogError(x, Messages.MSG_FATAL_ADD_RULE);
            }
        }
        /// <summary>
        /// Tracked rules go first, each removed from the host by name and disposed, then the maps
        /// are emptied. On an exception the error is logged and rethrown, and rules already removed
        /// stay removed.
        /// </summary>
        public void Clear() {
            try {
                foreach (var rule in MappingsByKind.Values) {
                    _firewall.Rules.Remove(rule.Name);
                    rule.Dispose();
                }
                MappingsByKind.Clear();
                foreach (var rule in MappingsByAddress.Values) {
                    _firewall.Rules.Remove(rule.Name);
                    rule.Dispose();
                }
                MappingsByAddress.Clear();

                // Matching rules are gathered into a list first and removed afterwards, so the
                // host collection isn't changed while it is being enumerated.
                var bannedRules = new List<IFirewallRule>();
                // This sweep catches every rule whose Grouping carries this instance but which neither
                // map holds, such as rules from RemoveAddressPort or untracked duplicates.
                foreach (IFirewallRule rule in _firewall.Rules) {
                    if (rule.Grouping == _instance) {
                         bannedRules.Add(rule);
                    }
                }
                foreach(var rule in bannedRules)
                    _firewall.Rules.Remove(rule.Name);

                _logger.LogDebug(Messages.MSG_REMOVE_INSTANCE_RULES_SUCCESS, _instance);
            } catch (Exception x) {
                _logger.LogError(x, Messages.MSG_FATAL_REMOVE_RULE);
                throw;
            }
        }
        /// <summary>
        /// Returns the live map typed as read-only, not a snapshot, so later adds and removals show
        /// through it.
        /// </summary>
        public IReadOnlyDictionary<HostEntry, FirewallRuleWrapper> GetRules() {
            return MappingsByKind;
        }
        /// <summary>
        /// Searches only the host-entry map, which holds the rules created with isTCP true.
        /// </summary>
        public bool TryGetRule(HostEntry ruleId, out FirewallRuleWrapper knockingRule) {
            return MappingsByKind.TryGetValue(ruleId, out knockingRule);
        }
        public IReadOnlyDictionary<IPAddress, FirewallRuleWrapper> GetRulesByAddress() {
            return MappingsByAddress;
        }
        public bool TryGetRuleByAddress(IPAddress ip4, out FirewallRuleWrapper knockingRule) {
            return MappingsByAddress.TryGetValue(ip4, out knockingRule);
        }
        /// <summary>
        /// The map entry is removed before the host rule, and the wrapper is disposed last. An
        /// unknown key throws KeyNotFoundException, which is logged and rethrown.
        /// </summary>
        public void RemoveRule(HostEntry ruleId) {
            try {
                if (!MappingsByKind.TryRemove(ruleId, out var knockingRule)) 
                    throw new KeyNotFoundException(Messages.MSG_RULE_NOT_FOUND_STASH + $"{ruleId}" + Messages.OR_SUFFIX);
                _firewall.Rules.Remove(knockingRule.Name);
                _logger.LogInformation(Messages.MSG_REMOVE_RULE_SUCCESS, knockingRule.Name);
                knockingRule.Dispose();
            } catch (Exception x) {
                _logger.LogError(x, Messages.MSG_REMOVE_RULE_FAIL, ruleId);
                throw;
            }
        }
        /// <summary>
        /// Sets Enabled on the tracked wrapper and leaves the map untouched. An unknown key throws,
        /// is logged and is rethrown.
        /// </summary>
        public void EnableRule(HostEntry ruleId) {
            try {
                if (!MappingsByKind.TryGetValue(ruleId, out var knockingRule)) {
                    throw new KeyNotFoundException(Messages.MSG_ENABLE_RULE_NOT_FOUND + $"{ruleId}" + Messages.OR_SUFFIX);
                }
                knockingRule.Enabled = true;
            } catch (Exception x) {
                _logger.LogError(x, Messages.MSG_ENABLE_RULE_FAIL, ruleId);
                throw;
            }
        }
        /// <summary>
        /// Mirrors EnableRule with Enabled set to false.
        /// </summary>
        public void DisableRule(HostEntry ruleId) {
            try {
                if (!MappingsByKind.TryGetValue(ruleId, out var knockingRule)) {
                    throw new KeyNotFoundException(Messages.MSG_DISABLE_RULE_NOT_FOUND + $"{ruleId}" + Messages.OR_SUFFIX);
                }
                knockingRule.Enabled = false;
            } catch (Exception x) {
                _logger.LogError(x, Messages.MSG_DISABLE_RULE_FAIL, ruleId);
                throw;
            }
        }
        /// <summary>
        /// Address-map counterpart of RemoveRule: take from the map, remove from the host by name,
        /// then dispose.
        /// </summary>
        public void RemoveAddressRules(IPAddress ip4) {
            try {
                if (!MappingsByAddress.TryRemove(ip4, out var knockingRule)) {
                    throw new KeyNotFoundException(Messages.MSG_RULE_NOT_FOUND_STASH + $"{ip4}" + Messages.OR_SUFFIX);
                }
                _firewall.Rules.Remove(knockingRule.Name);
                _logger.LogInformation(Messages.MSG_REMOVE_RULE_SUCCESS, knockingRule.Name);
                knockingRule.Dispose();
            } catch (Exception x) {
                _logger.LogError(x, Messages.MSG_REMOVE_RULE_FAIL, ip4);
                throw;
            }
        }
        /// <summary>
        /// Address-map counterpart of EnableRule.
        /// </summary>
        public void EnableAddressRules(IPAddress ip4) {
            try {
                if (!MappingsByAddress.TryGetValue(ip4, out var knockingRule)) {
                    throw new KeyNotFoundException(Messages.MSG_ENABLE_RULE_NOT_FOUND + $"{ip4}" + Messages.OR_SUFFIX);
                }
                knockingRule.Enabled = true;
            } catch (Exception x) {
                _logger.LogError(x, Messages.MSG_ENABLE_RULE_FAIL, ip4);
                throw;
            }
        }
        /// <summary>
        /// Address-map counterpart of DisableRule.
        /// </summary>
        public void DisableAddressRules(IPAddress ip4) {
            try {
                if (!MappingsByAddress.TryGetValue(ip4, out var knockingRule)) {
                    throw new KeyNotFoundException(Messages.MSG_DISABLE_RULE_NOT_FOUND + $"{ip4}" + Messages.OR_SUFFIX);
                }
                knockingRule.Enabled = false;
            } catch (Exception x) {
                _logger.LogError(x, Messages.MSG_DISABLE_RULE_FAIL, ip4);
                throw;
            }
        }
        /// <summary>
        /// Serves as Grouping for every rule and as a part of each rule name.
        /// </summary>
        private readonly string _instance;
        private readonly IRuleHost _firewall;
        private readonly ILogger<IRuleStore> _logger;
        /// <summary>
        /// These maps are public fields, so other code can change them directly; rules created with
        /// isTCP true are keyed by host entry here, the rest by address in MappingsByAddress.
        /// </summary>
        public ConcurrentDictionary<HostEntry, FirewallRuleWrapper> MappingsByKind;
        public ConcurrentDictionary<IPAddress, FirewallRuleWrapper> MappingsByAddress;
    }
}
