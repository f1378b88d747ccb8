/*
 * Runs the Windows firewall block provider against a netsh program taken from the stubs folder,
 * which the constructor places first on PATH. That program keeps its rules as a JSON array in the
 * file named by NETSH_STUB_RULES, which points into a fresh folder for each test. Rules reads that
 * file back as tuples, so each test can compare the exact rules left behind by block, unblock and
 * failure cases, including how the provider behaves off Windows.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Privedor.Guard.Collectors.Windows;

namespace Privedor.Guard.Tests.Collectors;

/// <summary>Runs the provider against the netsh.exe stand-in in stubs/, whose rules land in a file per test.</summary>
public sealed class WindowsFirewallBlockProviderTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("netsh-").FullName;
    readonly WindowsFirewallBlockProvider _firewall = new();
    static readonly CancellationToken None = CancellationToken.None;

    public WindowsFirewallBlockProviderTests()
    {
        var stubs = Stubs();
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH is process-wide, so the stubs folder is prepended only if an earlier instance has
        // not already done so.
        if (!path.Split(Path.PathSeparator).Contains(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("NETSH_STUB_RULES", Path.Combine(_folder, "rules.json"));
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// CallerFilePath gives this file's path at build time. From
    /// tests/Privedor.Guard.Tests/Collectors, the three parent steps reach the folder holding
    /// tests, where stubs lives.
    /// </summary>
    static string Stubs([CallerFilePath] string source = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "..", "stubs"));

    (string Name, string Dir, string Action, string RemoteIp, string Description)[] Rules()
    {
        var file = Path.Combine(_folder, "rules.json");
        // A missing file means no rule has been written yet.
        if (!File.Exists(file)) return [];
        return [.. JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateArray().Select(r => (r.GetProperty("name").GetString()!,
            r.GetProperty("dir").GetString()!, r.GetProperty("action").GetString()!, r.GetProperty("remoteip").GetString()!, r.GetProperty("description").GetString()!))];
    }

    [Fact]
    public async Task Block_then_unblock_adds_and_removes_one_inbound_rule_per_address()
    {
        await _firewall.BlockAsync("203.0.113.50", "Brute force | \"RDP\"", None);
        await _firewall.BlockAsync("203.0.113.50", "again", None); // the old rule is replaced, not duplicated
        await _firewall.BlockAsync("2001:DB8:0:0::7", "probe", None);
        // Rules are named after the address. The repeat block replaced the rule along with its
        // description, and the IPv6 form was reduced to 2001:db8::7.
        Assert.Equal([("Privedor Guard Block 203.0.113.50", "in", "block", "203.0.113.50", "again"), ("Privedor Guard Block 2001:db8::7", "in", "block", "2001:db8::7", "probe")], Rules());

        await _firewall.UnblockAsync("203.0.113.50", None);
        await _firewall.UnblockAsync("203.0.113.50", None); // nothing left to delete is not an error
        Assert.Equal(["Privedor Guard Block 2001:db8::7"], Rules().Select(r => r.Name));
    }

    [Fact]
    public async Task Block_reason_is_made_safe_for_the_rule_description()
    {
        await _firewall.BlockAsync("203.0.113.51", "Brute force | \"RDP\" \\ ünï", None);
        // The pipe, quotes, backslash and non-ASCII letters each become one space, so the length
        // is kept: the text ' | "' turns into four spaces.
        Assert.Equal("Brute force    RDP     n ", Assert.Single(Rules()).Description);
    }

    [Fact]
    public async Task Refusals_surface_on_block_but_not_on_unblock()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => _firewall.BlockAsync("203.0.113.999", "x", None));
        // The rules path now lies under a regular file, so the netsh program cannot write it and
        // exits with a failure.
        Environment.SetEnvironmentVariable("NETSH_STUB_RULES", Path.Combine(_folder, "file", "rules.json"));
        File.WriteAllText(Path.Combine(_folder, "file"), ""); // the rule store cannot be written: netsh fails
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => _firewall.BlockAsync("203.0.113.52", "x", None));
        Assert.StartsWith("Windows Firewall command failed: ", failure.Message);
        // The same failure on unblock is swallowed.
        await _firewall.UnblockAsync("203.0.113.52", None);
    }

    [Fact]
    public async Task Off_Windows_the_provider_stays_on_the_per_address_path()
    {
        // Off Windows both reconcile methods throw, while per-address blocking still writes a
        // rule.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => _firewall.ReconcileActiveBlocksAsync(["203.0.113.60"], None));
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => _firewall.ReconcileTorExitNodesAsync(["203.0.113.61"], None));
        await _firewall.BlockAsync("203.0.113.62", "x", None);
        // The no-op provider writes nothing, so only .62 appears.
        await new NoOpBlockProvider().BlockAsync("203.0.113.63", "x", None);
        Assert.Equal(["203.0.113.62"], Rules().Select(r => r.RemoteIp));

        var diagnostics = Kit.Json(_firewall.GetDiagnostics());
        Assert.Equal(("compatibility-per-ip-until-reconcile", 0, 0), (diagnostics.GetProperty("enforcement").GetString(),
            diagnostics.GetProperty("trackedBlocks").GetInt32(), diagnostics.GetProperty("managedGroups").GetInt32()));
        Assert.Empty(WindowsFirewallBlockProvider.DiscoverLegacyBlockAddresses());
    }
}
