/*
 * Enforces IP block decisions as inbound Windows Firewall block rules. Until
 * ReconcileActiveBlocksAsync has run, BlockAsync writes one netsh rule per address. After that, a
 * shared in-memory set of active addresses is split by address family into sorted groups of up to
 * 8,000, and each group is written as one numbered rule through the firewall COM policy object. A
 * semaphore serializes reconcile, block and unblock, so the set, the per-family rule counts and
 * the total group count change together. Tor exit addresses live in a separate set of up to 64
 * netsh rules holding 200 addresses each.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Privedor.Guard.Core;

namespace Privedor.Guard.Collectors.Windows;

/// <summary>
/// Block provider that enforces block decisions as Windows Firewall rules on the
/// local computer, either through dense managed address groups or through
/// per-IP compatibility rules until the first reconciliation.
/// </summary>
public sealed class WindowsFirewallBlockProvider : IBlockProvider, IPreemptiveBlockProvider, IBulkBlockProvider, IBlockProviderDiagnostics
{
    private const string TorRulePrefix = "Privedor Guard Tor Exit Nodes ";
    private const string ManagedRulePrefix = "Privedor Guard Blocklist ";
    // Shard-indexed names written by 0.7.4--0.7.5. They are deliberately not
    // inherited by the dense managed-rule range; an explicit idempotent cleanup
    // removes them on a bounded reconcile after upgrade.
    private const string PreviousManagedRulePrefix = "Privedor Guard Managed ";
    private const string LegacyRulePrefix = "Privedor Guard Block ";
    /// <summary>
    /// 8,000 addresses per rule times 512 rules gives a ceiling of 4,096,000 addresses per family
    /// before RebuildFamilyAsync throws.
    /// </summary>
    private const int AddressesPerRule = 8_000;
    private const int MaxManagedRulesPerFamily = 512;
    private readonly SemaphoreSlim _sync = new(1, 1);
    /// <summary>
    /// Keys are the strings produced by IPAddress.ToString and are compared without regard to case.
    /// </summary>
    private readonly HashSet<string> _active = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the rule count last written for each family. A missing key makes RebuildFamilyAsync
    /// clear every rule number up to 512, not just the ones it knows about.
    /// </summary>
    private readonly Dictionary<AddressFamily, int> _ruleCounts = new();
    private bool _initialized;
    /// <summary>
    /// Kept equal to the sum of _ruleCounts by subtracting a family's old count and adding its new
    /// one; only GetDiagnostics reads it.
    /// </summary>
    private int _managedRuleCount;
    /// <summary>
    /// Defaults to true and nothing here resets it, so every reconcile runs the shard-name cleanup
    /// and the per-IP deletes while it stays set.
    /// </summary>
    public bool CleanupLegacyRulesOnNextReconcile { get; set; } = true;

    public static IReadOnlyCollection<string> DiscoverLegacyBlockAddresses()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules");
            if (key is null) return [];
            foreach (string valueName in key.GetValueNames())
            {
                if (key.GetValue(valueName) is not string raw || string.IsNullOrWhiteSpace(raw)) continue;
                if (!raw.Contains("Action=Block", StringComparison.OrdinalIgnoreCase)) continue;
                string? name = raw.Split('|', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(x => x.StartsWith("Name=", StringComparison.OrdinalIgnoreCase));
                if (name is null) continue;
                // Strips the five characters of "Name=".
                string value = name[5..];
                if (value.StartsWith(LegacyRulePrefix, StringComparison.OrdinalIgnoreCase)
                    && IPAddress.TryParse(value[LegacyRulePrefix.Length..].Trim(), out IPAddress? ip))
                    found.Add(ip.ToString());
            }
        }
        catch
        {
            // The caller supplied an explicit migration source; silence here must
            // not mask the authoritative import/list diagnostics.
        }
        // If the registry read throws partway, the addresses collected before the exception are
        // still returned, sorted.
        return found.OrderBy(static x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Rebuild enforcement from persisted decisions. Each managed firewall
    /// entry contains up to 8,000 valid remote addresses; no-op repetitions do
    /// not alter the rule grouping; live block/unblock changes rewrite only
    /// affected family groups inside the same serialized state critical
    /// section. Renames are not used: Update replaces only the dense group.
    /// </summary>
    public async Task ReconcileActiveBlocksAsync(IReadOnlyCollection<string> addresses, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Parse throws ArgumentException on the first invalid entry before the lock is taken, so
        // one bad address rejects the whole call and leaves state untouched.
        string[] valid = addresses.Select(Parse).Select(x => x.ToString()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        await _sync.WaitAsync(cancellationToken);
        try
        {
            _active.Clear();
            foreach (string ip in valid) _active.Add(ip);
            // Clearing the counts makes both rebuilds below treat their family as uncounted, so
            // every numbered rule above the new group count, up to 512, is removed, including
            // rules left by an earlier process.
            _ruleCounts.Clear();
            _managedRuleCount = 0;
            await RebuildFamilyAsync(AddressFamily.InterNetwork, cancellationToken, deleteExisting: true);
            await RebuildFamilyAsync(AddressFamily.InterNetworkV6, cancellationToken, deleteExisting: true);
            if (CleanupLegacyRulesOnNextReconcile)
            {
                await DeletePreviousManagedRulesAsync(cancellationToken);
                // Remove 0.7.3-or-earlier one-rule-per-IP entries on the first
                // reconciliation after a grouped-rule upgrade.
                foreach (string ip in valid) await RunNetshAsync($"advfirewall firewall delete rule name=\"{LegacyRuleName(ip)}\"", cancellationToken, ignoreFailure: true);
            }
            // Only reached when every step above completed; if one throws, this flag keeps its old
            // value while _active and the counts already hold the new state.
            _initialized = true;
        }
        finally { _sync.Release(); }
    }

    public async Task BlockAsync(string ipAddress, string reason, CancellationToken cancellationToken)
    {
        // Parse runs before the lock, so an invalid address throws without waiting.
        IPAddress ip = Parse(ipAddress);
        await _sync.WaitAsync(cancellationToken);
        try
        {
            // On this path the address goes straight to a per-IP netsh rule and is not added to
            // _active.
            if (!_initialized)
            {
                // Compatibility path for older test/platform contexts. The daemon reconciles before opening for service work.
                await AddLegacyRuleAsync(ip.ToString(), reason, cancellationToken);
                return;
            }
            // Add returns false when the address is already tracked, which makes a repeated block
            // a no-op with no firewall calls.
            if (!_active.Add(ip.ToString())) return;
            await RebuildFamilyAsync(ip.AddressFamily, cancellationToken, deleteExisting: true);
            // Once the address is inside a group rule, any per-IP rule for it is deleted, with
            // failures ignored.
            await RunNetshAsync($"advfirewall firewall delete rule name=\"{LegacyRuleName(ip.ToString())}\"", cancellationToken, ignoreFailure: true);
        }
        finally { _sync.Release(); }
    }

    public async Task UnblockAsync(string ipAddress, CancellationToken cancellationToken)
    {
        IPAddress ip = Parse(ipAddress);
        await _sync.WaitAsync(cancellationToken);
        try
        {
            // The group rebuild happens only for a tracked address after reconcile. The per-IP
            // delete below runs in every case.
            if (_initialized && _active.Remove(ip.ToString()))
                await RebuildFamilyAsync(ip.AddressFamily, cancellationToken, deleteExisting: true);
            // Also remove a one-per-IP rule left by test-only compatibility or an interrupted upgrade path.
            await RunNetshAsync($"advfirewall firewall delete rule name=\"{LegacyRuleName(ip.ToString())}\"", cancellationToken, ignoreFailure: true);
        }
        finally { _sync.Release(); }
    }

    /// <summary>
    /// enforcement shows which path BlockAsync takes; managedGroups is the total across both
    /// families.
    /// </summary>
    public object GetDiagnostics() => new
    {
        provider = "Windows Firewall",
        enforcement = _initialized ? "dense-address-groups" : "compatibility-per-ip-until-reconcile",
        trackedBlocks = _active.Count,
        managedGroups = _managedRuleCount,
        maxAddressesPerGroup = AddressesPerRule,
        capacity = "modern-windows",
        naming = ManagedRulePrefix + "IPv4/IPv6 NNN"
    };

    /// <summary>
    /// Replaces only the bounded Tor rule group. Other firewall policy is left
    /// intact. A 64-rule × 200-address Tor snapshot fits exactly; if the remote
    /// operator ever serves more, fail before creating an incomplete policy
    /// rather than silently truncating the threat intelligence.
    /// </summary>
    public async Task ReconcileTorExitNodesAsync(IReadOnlyCollection<string> addresses, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // All 64 names, from 01 to 64, are deleted first with failures ignored, so a shorter list
        // leaves no stale numbered rules.
        for (int i = 1; i <= 64; i++) await RunNetshAsync($"advfirewall firewall delete rule name=\"{TorRulePrefix}{i:D2}\"", cancellationToken, ignoreFailure: true);
        // Unparseable entries are dropped silently here, unlike Parse, which throws.
        string[] valid = addresses.Select(x => IPAddress.TryParse(x, out IPAddress? parsed) ? parsed.ToString() : null)
                                   .Where(x => x is not null).Cast<string>()
                                   .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        string[][] chunks = valid.Chunk(200).ToArray();
        // For example, 12,800 addresses make exactly 64 chunks, while 12,801 make 65 and throw
        // after the deletes above have already run.
        if (chunks.Length > 64) throw new InvalidOperationException("Tor exit list exceeds the supported firewall rule capacity.");
        for (int i = 0; i < chunks.Length; i++)
        {
            string addressArg = string.Join(',', chunks[i]);
            // Failures are not ignored here, so a netsh error throws and the rules added before it
            // stay in place.
            await RunNetshAsync($"advfirewall firewall add rule name=\"{TorRulePrefix}{i + 1:D2}\" dir=in action=block remoteip={addressArg} profile=any enable=yes description=\"Privedor Guard: preemptive Tor exit-node policy; unblock managed by Tor list refresh, no fixed expiry\"", cancellationToken);
        }
    }

    private async Task RebuildFamilyAsync(AddressFamily family, CancellationToken ct, bool deleteExisting)
    {
        // Re-parses every tracked string to keep only this family, then sorts and chunks it. Group
        // contents therefore depend only on the set, not on the order of blocks.
        string[][] groups = _active.Select(Parse).Where(ip => ip.AddressFamily == family)
                                   .Select(static ip => ip.ToString()).OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
                                   .Chunk(AddressesPerRule).ToArray();
        if (groups.Length > MaxManagedRulesPerFamily)
            throw new InvalidOperationException("Guard blocklist exceeds the supported Windows Firewall grouped-rule capacity.");
        bool counted = _ruleCounts.TryGetValue(family, out int previousCount);
        // Before this run has counted the family's rules (a reconcile after a restart), any managed
        // rule number may be left from the previous run, so all of them are cleared.
        int retainCount = deleteExisting && !counted ? MaxManagedRulesPerFamily : Math.Max(previousCount, groups.Length);
        // The ct parameter is not passed to the COM calls, so they run to completion once started.
        for (int i = 0; i < groups.Length; i++)
            ReplaceManagedRule(ManagedRuleName(family, i + 1), string.Join(',', groups[i]));
        for (int i = groups.Length + 1; i <= retainCount; i++)
            RemoveFirewallRule(ManagedRuleName(family, i));
        // Subtracting the previous count, which is 0 when uncounted, keeps the total in step with
        // _ruleCounts.
        _managedRuleCount -= previousCount;
        _managedRuleCount += groups.Length;
        _ruleCounts[family] = groups.Length;
    }

    private static void ReplaceManagedRule(string name, string remoteAddresses)
    {
        // Both ProgIDs are resolved before anything is removed, so if the COM API is missing the
        // call throws and the existing rule stays.
        Type policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2")
            ?? throw new InvalidOperationException("Windows Firewall policy COM API is unavailable.");
        Type ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule")
            ?? throw new InvalidOperationException("Windows Firewall rule COM API is unavailable.");

        object? policy = null;
        object? rule = null;
        try
        {
            policy = Activator.CreateInstance(policyType)
                ?? throw new InvalidOperationException("Unable to create Windows Firewall policy object.");
            // Removing by name and then adding replaces the rule's address list in two steps. A
            // COMException from Remove is swallowed, but errors from Add propagate.
            try { dynamic active = policy; active.Rules.Remove(name); }
            catch (COMException) { /* absent is converged state */ }

            rule = Activator.CreateInstance(ruleType)
                ?? throw new InvalidOperationException("Unable to create Windows Firewall rule object.");
            // NET_FW_RULE_DIR_IN=1, NET_FW_ACTION_BLOCK=0, NET_FW_IP_PROTOCOL_ANY=256.
            dynamic newRule = rule;
            newRule.Name = name;
            newRule.Description = "Privedor Guard managed blocklist; per-IP reason/provenance is retained in Guard state";
            newRule.Protocol = 256;
            newRule.Direction = 1;
            newRule.Action = 0;
            newRule.Enabled = true;
            // int.MaxValue sets every profile bit, so the rule applies under all firewall
            // profiles.
            newRule.Profiles = int.MaxValue;
            newRule.RemoteAddresses = remoteAddresses;
            ((dynamic)policy).Rules.Add(newRule);
        }
        finally
        {
            // Both COM objects are released in finally, so they are freed even when Add throws.
            if (rule is not null && Marshal.IsComObject(rule)) Marshal.FinalReleaseComObject(rule);
            if (policy is not null && Marshal.IsComObject(policy)) Marshal.FinalReleaseComObject(policy);
        }
    }

    private static void RemoveFirewallRule(string name)
    {
        // Returns silently when the COM API or the policy object is unavailable, so callers always
        // treat removal as done.
        Type? policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
        if (policyType is null) return;
        object? policy = null;
        try
        {
            policy = Activator.CreateInstance(policyType);
            if (policy is null) return;
            try { dynamic active = policy; active.Rules.Remove(name); }
            catch (COMException) { /* idempotent cleanup */ }
        }
        finally { if (policy is not null && Marshal.IsComObject(policy)) Marshal.FinalReleaseComObject(policy); }
    }

    private static string ManagedRuleName(AddressFamily family, int number)
        => $"{ManagedRulePrefix}{(family == AddressFamily.InterNetwork ? "IPv4" : "IPv6")} {number:D3}";

    private static string PreviousManagedRuleName(AddressFamily family, int shard, int chunk)
        => $"{PreviousManagedRulePrefix}{(family == AddressFamily.InterNetwork ? "IPv4" : "IPv6")} S{shard:D3} C{chunk:D2}";

    private static string LegacyRuleName(string ip) => LegacyRulePrefix + ip;

    private static IPAddress Parse(string value) =>
        IPAddress.TryParse(value, out IPAddress? ip) ? ip : throw new ArgumentException("Invalid IP address.");

    private static async Task DeletePreviousManagedRulesAsync(CancellationToken ct)
    {
        // Clean the entire old 128 shards × 8 chunks × 2 families namespace with
        // a single netsh script. Missing rules are ignored; malformed generated
        // names cannot be emitted.
        string script = Path.Combine(Path.GetTempPath(), "privedor-firewall-old-shard-cleanup-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            using (var writer = new StreamWriter(script, false, new System.Text.UTF8Encoding(false)))
            {
                foreach (AddressFamily family in new[] { AddressFamily.InterNetwork, AddressFamily.InterNetworkV6 })
                    for (int shard = 0; shard < 128; shard++)
                        for (int chunk = 1; chunk <= 8; chunk++)
                            writer.WriteLine("advfirewall firewall delete rule name=\"" + PreviousManagedRuleName(family, shard, chunk) + "\"");
            }
            // netsh -f runs the script file. Its exit code is ignored because most of the named
            // rules normally do not exist.
            await RunNetshAsync($"-f \"{script}\"", ct, ignoreFailure: true);
        }
        finally
        {
            try { File.Delete(script); } catch { /* temporary batch cleanup is best effort */ }
        }
    }

    private static async Task AddLegacyRuleAsync(string ip, string reason, CancellationToken ct)
    {
        string name = LegacyRuleName(ip);
        // Deleting first keeps a repeated block from leaving two rules with the same name.
        await RunNetshAsync($"advfirewall firewall delete rule name=\"{name}\"", ct, ignoreFailure: true);
        // The reason is passed through FirewallDescription.Safe with 950 before it is placed
        // inside the quoted description.
        await RunNetshAsync($"advfirewall firewall add rule name=\"{name}\" dir=in action=block remoteip={ip} profile=any enable=yes description=\"{Privedor.Guard.Transport.FirewallDescription.Safe(reason, 950)}\"", ct);
    }
    private static async Task RunNetshAsync(string arguments, CancellationToken ct, bool ignoreFailure = false)
    {
        // Both output streams are redirected so they can be read while netsh runs and included in
        // the failure message.
        var start = new System.Diagnostics.ProcessStartInfo("netsh.exe", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("Unable to start netsh.exe.");
        // Both streams are read at the same time as the wait, so netsh cannot block on a full pipe
        // before it exits.
        Task<string> stdout = process.StandardOutput.ReadToEndAsync(ct); Task<string> stderr = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        // With ignoreFailure, a nonzero exit is ignored; a failure to start netsh still throws
        // above.
        if (process.ExitCode != 0 && !ignoreFailure) throw new InvalidOperationException(("Windows Firewall command failed: " + await stderr + " " + await stdout).Trim());
    }
}
