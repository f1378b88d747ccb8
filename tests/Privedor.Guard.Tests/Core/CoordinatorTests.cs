/*
 * Tests the decisions of GuardCoordinator using small fakes. TestLicence turns blocking on or off,
 * and TestIntel returns whatever reverse DNS, confirmation, country and Tor answer a test sets.
 * RecordingProvider acts as both firewall and post-decision processor, recording each block,
 * unblock and queued GuardEvent. Rig wires them together with a JSON store in a temporary folder
 * and BlockThreshold 3. Send pushes evidence through HandleAsync and returns the latest queued
 * event, and Block reads the stored block for an address.
 */
using Privedor.Guard.Core;

namespace Privedor.Guard.Tests.Core;

// Test-only implementations of the interfaces the coordinator's caller hands in.
sealed class TestLicence(bool canBlock) : ILicenseService
{
    /// <summary>
    /// When blocking is allowed the state is Licensed; otherwise it is Unreachable with the denial
    /// reason.
    /// </summary>
    public LicenseSnapshot Current => new(canBlock ? LicenseState.Licensed : LicenseState.Unreachable, BlockingDenialReason, DateTimeOffset.UtcNow);
    public bool CanBlock => canBlock;
    public bool CanExportBlocks => canBlock;
    public bool CanPropagateBlocks => canBlock;
    public string BlockingDenialReason => canBlock ? "" : "licence server unreachable";
    public Task<LicenseSnapshot> EnsureSeatAsync(CancellationToken cancellationToken) => Task.FromResult(Current);
}

/// <summary>
/// Each test sets the public fields before sending, and ResolveAsync echoes them for any address.
/// </summary>
sealed class TestIntel : IIpIntelligenceProvider
{
    public string? ReverseDns; public bool Confirmed; public string? Country; public bool? Tor;
    public Task<AggressorDetails> ResolveAsync(string ipAddress, CancellationToken cancellationToken) =>
        Task.FromResult(new AggressorDetails(ipAddress, ReverseDns, Confirmed, DateTimeOffset.UtcNow, CountryCode: Country, IsTor: Tor));
}

sealed class RecordingProvider : IBlockProvider, IPostDecisionProcessor
{
    /// <summary>
    /// Blocked and Descriptions grow together, with one entry per successful BlockAsync.
    /// </summary>
    public readonly List<string> Blocked = [], Unblocked = [], Descriptions = [];
    public readonly List<GuardEvent> Queued = [];
    public bool Fail;
    public Task BlockAsync(string ipAddress, string reason, CancellationToken cancellationToken)
    {
        // Throws before recording anything, so a failed block leaves both lists unchanged.
        if (Fail) throw new IOException("firewall unavailable");
        Blocked.Add(ipAddress); Descriptions.Add(reason); return Task.CompletedTask;
    }
    public Task UnblockAsync(string ipAddress, CancellationToken cancellationToken) { Unblocked.Add(ipAddress); return Task.CompletedTask; }
    public void Queue(GuardEvent item) => Queued.Add(item);
}

sealed class Rig : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("guard-core-").FullName;
    /// <summary>
    /// Three events from one source reach the block threshold.
    /// </summary>
    public readonly GuardOptions Options = new() { BlockThreshold = 3 };
    public readonly RecordingProvider Provider = new();
    public readonly TestIntel Intel = new();
    public JsonGuardStore Store;
    public GuardCoordinator Coordinator;

    public Rig(bool canBlock = true)
    {
        Store = new JsonGuardStore(Path.Combine(Dir, "state.json"));
        // Provider is passed twice: once as the block provider and once as the post-decision
        // processor that collects each GuardEvent.
        Coordinator = new GuardCoordinator(Options, new CorrelationEngine(Options), Store, Provider, Provider, Intel, new TestLicence(canBlock));
    }

    public static SecurityEvidence Ev(string ip, string category = "authentication_failure", string protocol = "RDP", string collector = "test-logon",
        string? user = "bob", IReadOnlyDictionary<string, string>? attrs = null, DateTimeOffset? at = null) =>
        new(Guid.NewGuid(), at ?? DateTimeOffset.UtcNow, collector, category, protocol, ip, user, "host", null, EvidenceSeverity.Medium, "test evidence", attrs ?? new Dictionary<string, string>());

    /// <summary>
    /// Builds a web probe with no username. ImmediateBlock must be exactly "True" to block on
    /// sight, and Pattern is expected to appear in the reason.
    /// </summary>
    public static SecurityEvidence Probe(string ip, string immediate = "True") =>
        Ev(ip, "dangerous_web_probe", "HTTPS", "web-access-log", null, new Dictionary<string, string> { ["ImmediateBlock"] = immediate, ["Pattern"] = "*/.env" });

    public async Task<GuardEvent> Send(SecurityEvidence e, int times = 1)
    {
        // Each copy gets a new Id, so repeated sends are distinct pieces of evidence.
        for (var i = 0; i < times; i++) await Coordinator.HandleAsync(e with { Id = Guid.NewGuid() });
        // Returns the latest queued decision, which in these tests belongs to the final send.
        return Provider.Queued[^1];
    }

    public GuardBlock? Block(string ip) => Store.GetBlocks().FirstOrDefault(b => b.IpAddress == ip);
    public void Dispose() { Store.Dispose(); Directory.Delete(Dir, true); }
}

public class CoordinatorTests
{
    [Fact]
    public async Task Threshold_blocks_the_source_with_an_expiring_firewall_rule()
    {
        using var rig = new Rig();
        // Three sends reach BlockThreshold 3, and the third decision blocks.
        var last = await rig.Send(Rig.Ev("203.0.113.5"), 3);

        Assert.Equal((GuardDecision.Block, "Enforced"), (last.Decision, last.Enforcement));
        Assert.Equal(["203.0.113.5"], rig.Provider.Blocked);
        Assert.StartsWith("Privedor Guard | Scheduled unblock UTC: ", rig.Provider.Descriptions[0]);
        var block = rig.Block("203.0.113.5")!;
        // The automatic block lasts about one hour.
        Assert.InRange(block.ExpiresAt!.Value - block.CreatedAt, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(61));
        Assert.Equal(3, rig.Provider.Queued.Count);

        // A later attempt is a post-block observation of the same incident.
        var later = await rig.Send(Rig.Ev("203.0.113.5"));
        // A fourth attempt while blocked scores 0, points at the block's creation time and
        // triggers no second firewall call. The incident counts four attempts, one of them after
        // the block.
        Assert.Equal((true, block.CreatedAt, 0), (later.PostBlockObservation, later.ActiveBlockSince, later.Score));
        Assert.Single(rig.Provider.Blocked);
        var incident = Assert.Single(rig.Store.GetIncidents());
        Assert.Equal((4, 1, block.CreatedAt, "Enforced"), (incident.Attempts, incident.PostBlockAttempts, incident.ActiveBlockSince, incident.Enforcement));
    }

    [Theory]
    [InlineData(null, true, 1, false)]   // first offence
    [InlineData(2, true, 3, true)]       // third block within the lookback escalates
    [InlineData(1, true, 2, false)]      // below BlockOccurrencesBeforePermanent (3)
    [InlineData(2, false, 3, false)]     // policy off: counted but never permanent
    [InlineData(-40, true, 1, false)]    // last block outside the 30-day lookback starts over
    public async Task Repeat_offender_escalates_to_permanent(int? previous, bool enabled, int occurrence, bool permanent)
    {
        using var rig = new Rig();
        rig.Options.RepeatOffender.Enabled = enabled;
        var now = DateTimeOffset.UtcNow;
        // A positive value stores an offender with that many past blocks, the last one a day ago.
        // The value -40 stores two past blocks, the last one 40 days ago; that is outside the
        // lookback, so counting restarts at 1.
        if (previous is int p)
            rig.Store.UpsertOffender(p < 0 ? new GuardOffender("203.0.113.6", 2, now.AddDays(p), now.AddDays(p)) : new GuardOffender("203.0.113.6", p, now.AddDays(-5), now.AddDays(-1)));

        var last = await rig.Send(Rig.Ev("203.0.113.6"), 3);

        var block = rig.Block("203.0.113.6")!;
        // For example, two earlier blocks plus this one make occurrence 3. With the policy on,
        // that becomes permanent with no expiry.
        Assert.Equal((permanent, permanent, occurrence), (block.Permanent, block.ExpiresAt is null, block.OccurrenceNumber));
        Assert.Equal(occurrence, rig.Store.GetOffender("203.0.113.6")!.BlockOccurrences);
        Assert.Equal(permanent ? $"Permanent block (occurrence {occurrence})" : "Enforced", last.Enforcement);
    }

    [Theory]
    [InlineData("authentication_failure", "test-logon", false, true, false)]
    [InlineData("authentication_failure", "test-logon", true, true, true)]
    [InlineData("connection", "kerberos-preauth", false, true, false)]
    [InlineData("connection", "plain-app", false, false, false)] // untrusted source of the username
    public async Task Instant_username_blocks_only_from_trusted_authentication(string category, string collector, bool fleet, bool blocked, bool permanent)
    {
        using var rig = new Rig();
        rig.Options.InstantBlockUsernames = ["Administrator"];
        rig.Options.PropagateInstantUsernameBlocksToDatacenter = fleet;

        // The configured name matches despite the surrounding spaces and different case. One event
        // is enough, even though it is below the usual threshold.
        var ev = await rig.Send(Rig.Ev("203.0.113.7", category, "RDP", collector, " administrator "));

        Assert.Equal(blocked, rig.Provider.Blocked.Contains("203.0.113.7"));
        if (!blocked) return;
        Assert.StartsWith("Immediate username block:", ev.Reason);
        // Propagating instant username blocks to the datacenter makes the block permanent.
        Assert.Equal(permanent, rig.Block("203.0.113.7")!.Permanent);
    }

    [Theory]
    [InlineData("True", true)]
    [InlineData("yes", false)]
    public async Task Immediate_web_probe_blocks_on_first_sighting(string attribute, bool blocked)
    {
        using var rig = new Rig();
        var ev = await rig.Send(Rig.Probe("203.0.113.8", attribute));
        // Only the exact text "True" blocks on the first sighting; "yes" does not.
        Assert.Equal(blocked, ev.Decision == GuardDecision.Block);
        Assert.Equal(blocked, rig.Provider.Blocked.Count == 1);
        if (blocked) Assert.Contains("*/.env", ev.Reason);
    }

    [Theory]
    [InlineData("allow", 3, "Safe-listed — threshold reached; not blocked")]
    [InlineData("allow", 1, "Safe-listed")]
    [InlineData("learned", 3, "Safe-listed — threshold reached; not blocked")]
    [InlineData("shared", 3, "Safe-listed — threshold reached; not blocked")]
    [InlineData("shared-unprotected", 3, "Enforced")]
    public async Task Allow_and_safe_lists_give_early_warning_without_block(string kind, int events, string enforcement)
    {
        using var rig = new Rig();
        const string ip = "198.51.100.20";
        // The /24 range covers the test address.
        if (kind == "allow") rig.Options.AllowList.Add("198.51.100.0/24");
        if (kind.StartsWith("shared")) rig.Options.SafeList.SharedTrustedAddresses.Add(ip);
        // Protection of trusted addresses is off only for the shared-unprotected row, which is
        // then blocked like any other source.
        rig.Options.SafeList.ProtectTrustedFromBlocking = kind != "shared-unprotected";
        if (kind == "learned")
            rig.Store.UpsertLearnedSafe(new LearnedSafeEntry(ip, DateTimeOffset.UtcNow.AddDays(-3), DateTimeOffset.UtcNow, 5, 3, true, "LocalLearned", ["RDP"], ["bob"]));

        var last = await rig.Send(Rig.Ev(ip), events);

        Assert.Equal(enforcement, last.Enforcement);
        Assert.Equal(enforcement == "Enforced", rig.Provider.Blocked.Count == 1);
        // At the threshold, the reason starts with an early-warning note naming either the
        // allow-list range or the learned/shared source.
        if (events == 3 && enforcement != "Enforced")
            Assert.StartsWith("Early warning: blocking threshold reached; " + (kind == "allow" ? "Local allow list: 198.51.100.0/24" : "Learned/shared"), last.Reason);
    }

    /// <summary>
    /// Both crawler names are exempt when the forward lookup confirms them, and a trailing dot is
    /// allowed. Unconfirmed names and look-alikes such as evilgooglebot.com are not exempt, and a
    /// Manual block stays in place. With no prior block, the crawler is simply not blocked.
    /// </summary>
    [Theory]
    [InlineData("crawl-66-249-66-1.googlebot.com.", true, "web-access-log", "Verified crawler — automatic block released")]
    [InlineData("msnbot-1.search.msn.com", true, "web-access-log", "Verified crawler — automatic block released")]
    [InlineData("crawl.googlebot.com", false, "web-access-log", Active)]  // forward lookup did not confirm
    [InlineData("evilgooglebot.com", true, "web-access-log", Active)]     // suffix must be a whole label
    [InlineData("crawl.googlebot.com", true, "Manual", Active)]           // manual blocks are never released
    [InlineData("crawl.googlebot.com", true, null, "Verified crawler — not blocked")]
    public async Task Verified_crawler_is_exempt_and_releases_an_automatic_web_block(string rdns, bool confirmed, string? blockCollector, string enforcement)
    {
        using var rig = new Rig();
        if (blockCollector is not null)
            rig.Store.UpsertBlock(new GuardBlock("66.249.66.1", DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddHours(1), "probe", blockCollector, true));
        rig.Intel.ReverseDns = rdns; rig.Intel.Confirmed = confirmed;

        var ev = await rig.Send(Rig.Probe("66.249.66.1"));

        Assert.Equal(enforcement, ev.Enforcement);
        Assert.Equal(enforcement == Active, ev.PostBlockObservation);
        Assert.Equal(enforcement == Active, rig.Store.GetBlocks(true).Any());
        // No row reaches the firewall: the probe is either exempt or observed against the block
        // that is still active.
        Assert.Empty(rig.Provider.Blocked);
    }
    /// <summary>
    /// Shared by the rows where the existing block stays in force.
    /// </summary>
    const string Active = "Firewall rule active — later attempt observed; no additional action required";

    [Theory]
    [InlineData("DenyList", "RU", "ru", null, "Country RU is on the configured country deny-list.")]
    [InlineData("DenyList", "RU", "DE", null, null)]
    [InlineData("AllowListOnly", "DE", "RU", null, "Country RU is outside the configured country allow-list.")]
    [InlineData("AllowListOnly", "DE", "DE", null, null)]
    [InlineData("DenyList", "", "DE", true, "Source 203.0.113.9 is identified as a Tor exit node.")]
    [InlineData("DenyList", "", "DE", false, null)]
    [InlineData("DenyList", "RU", "RU", true, null, "10.1.2.3")] // private sources are not looked up
    public async Task Geo_and_tor_rules_block_on_the_first_event(string mode, string codes, string country, bool? tor, string? reason, string ip = "203.0.113.9")
    {
        using var rig = new Rig();
        // An empty code list turns country rules off, and a null Tor answer turns Tor blocking
        // off, so each row exercises one rule at a time.
        rig.Options.GeoBlocking = new GeoBlockOptions { Enabled = codes != "", Mode = mode, CountryCodes = codes == "" ? [] : [codes], BlockTorExitNodes = tor is not null };
        rig.Intel.Country = country; rig.Intel.Tor = tor;

        var ev = await rig.Send(Rig.Ev(ip));

        Assert.Equal(ip == "10.1.2.3" ? null : country, ev.Aggressor?.CountryCode);
        Assert.Equal(reason is not null, rig.Provider.Blocked.Contains(ip));
        if (reason is null) return;
        Assert.Equal(reason, ev.Reason);
        // Geo and Tor blocks carry a score of at least 90.
        Assert.True(ev.Score >= 90);
    }

    [Fact]
    public async Task Licence_denial_records_the_decision_but_applies_no_block()
    {
        using var rig = new Rig(canBlock: false);
        var last = await rig.Send(Rig.Ev("203.0.113.10"), 3);

        // The decision is still Block, but the enforcement text names the licence reason and the
        // firewall is untouched.
        Assert.Equal((GuardDecision.Block, "NOT BLOCKED — licence server unreachable"), (last.Decision, last.Enforcement));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Coordinator.ManualBlockAsync("203.0.113.10", "manual"));
        Assert.Equal("Block not applied: licence server unreachable", ex.Message);
        // Shared reconciliation also adds nothing while blocking is denied.
        await rig.Coordinator.ReconcileSharedPermanentBlocksAsync(["203.0.113.31"]);
        Assert.Empty(rig.Provider.Blocked);
        Assert.Empty(rig.Store.GetBlocks());
    }

    [Fact]
    public async Task Firewall_failure_is_recorded_without_a_stored_block()
    {
        using var rig = new Rig();
        rig.Provider.Fail = true;
        var ev = await rig.Send(Rig.Probe("203.0.113.12"));
        // The provider's exception message is recorded after the prefix "Failed: ".
        Assert.Equal("Failed: firewall unavailable", ev.Enforcement);
        Assert.Empty(rig.Store.GetBlocks());
    }

    [Fact]
    public async Task Manual_block_and_unblock()
    {
        using var rig = new Rig();
        rig.Store.UpsertOffender(new GuardOffender("203.0.113.13", 2, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow));

        // Surrounding spaces and the IPv4-mapped prefix are removed before blocking.
        await rig.Coordinator.ManualBlockAsync(" ::ffff:203.0.113.13 ", "abuse report");
        var block = rig.Block("203.0.113.13")!;
        Assert.Equal(("Manual", true, true, (DateTimeOffset?)null), (block.Collector, block.Active, block.Permanent, block.ExpiresAt));
        Assert.Equal(["203.0.113.13"], rig.Provider.Blocked);

        // Unblocking keeps the block record but marks it inactive and calls the firewall. With
        // clearOffenderHistory set, it also drops the offender record.
        await rig.Coordinator.ManualUnblockAsync("203.0.113.13", clearOffenderHistory: true);
        Assert.False(rig.Block("203.0.113.13")!.Active);
        Assert.Equal(["203.0.113.13"], rig.Provider.Unblocked);
        Assert.Null(rig.Store.GetOffender("203.0.113.13"));
        // A malformed address throws ArgumentException and loopback is refused with
        // InvalidOperationException. Neither reaches the firewall.
        await Assert.ThrowsAsync<ArgumentException>(() => rig.Coordinator.ManualBlockAsync("10.1", "x"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Coordinator.ManualBlockAsync("127.0.0.1", "x"));
        Assert.Single(rig.Provider.Blocked);
    }

    [Fact]
    public async Task Expired_blocks_are_released_and_others_kept()
    {
        using var rig = new Rig();
        var now = DateTimeOffset.UtcNow;
        rig.Store.UpsertBlock(new GuardBlock("203.0.113.14", now.AddHours(-2), now.AddMinutes(-1), "r", "c", true));
        rig.Store.UpsertBlock(new GuardBlock("203.0.113.15", now, now.AddHours(1), "r", "c", true));
        // Three cases: one expired a minute ago, one expiring in an hour, and one permanent with
        // no expiry.
        rig.Store.UpsertBlock(new GuardBlock("203.0.113.16", now, null, "r", "c", true, true));

        await rig.Coordinator.ReleaseExpiredAsync();

        Assert.Equal(["203.0.113.14"], rig.Provider.Unblocked);
        // Only the expired block is released. The results are sorted descending to fix their
        // order.
        Assert.Equal(["203.0.113.16", "203.0.113.15"], rig.Store.GetBlocks(true).Select(b => b.IpAddress).OrderByDescending(x => x));
    }

    [Fact]
    public async Task Shared_blacklist_is_reconciled_to_the_desired_set()
    {
        using var rig = new Rig();
        await rig.Coordinator.ManualBlockAsync("203.0.113.40", "local ban");
        rig.Options.SafeList.SharedTrustedAddresses.Add("203.0.113.41");

        await rig.Coordinator.ReconcileSharedPermanentBlocksAsync(["203.0.113.30", " 203.0.113.30", "10.0.0.5", "127.0.0.1", "203.0.113.41", "bogus"]);
        var shared = Assert.Single(rig.Store.GetBlocks(true), b => b.Collector == "DatacenterSharedBlacklist");
        Assert.Equal(("203.0.113.30", true, (DateTimeOffset?)null), (shared.IpAddress, shared.Permanent, shared.ExpiresAt));

        // An empty desired set removes the shared block from the firewall, while the manual block
        // on .40 survives.
        await rig.Coordinator.ReconcileSharedPermanentBlocksAsync([]);
        Assert.Equal(["203.0.113.30"], rig.Provider.Unblocked);
        Assert.Equal(["203.0.113.40"], rig.Store.GetBlocks(true).Select(b => b.IpAddress));
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public async Task Shared_safe_list_releases_blocks_of_trusted_addresses(bool apply, bool released)
    {
        using var rig = new Rig();
        rig.Options.SafeList.ApplyFromDatacenter = apply;
        await rig.Send(Rig.Probe("203.0.113.32"));

        // The mapped form is normalized and the junk entry is dropped before the list is applied.
        await rig.Coordinator.ReconcileSharedSafeListAsync(["::ffff:203.0.113.32", "junk"]);

        Assert.Equal(apply ? ["203.0.113.32"] : new List<string>(), rig.Options.SafeList.SharedTrustedAddresses);
        // With ApplyFromDatacenter on, the address joins the shared trusted list and its probe
        // block is released. With it off, nothing changes.
        Assert.Equal(released, !rig.Block("203.0.113.32")!.Active);
        Assert.Equal(released, rig.Coordinator.IsSafeListed("203.0.113.32"));
    }

    [Fact]
    public async Task Successful_logins_are_learned_until_the_address_is_trusted()
    {
        using var rig = new Rig();
        rig.Options.SafeList.MinSuccessfulLogins = 3;
        rig.Options.SafeList.MinDistinctDays = 2;
        // The first logins fall at 10:00 UTC yesterday; the third falls a day later, on a second
        // distinct day.
        var day1 = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-1).AddHours(10), TimeSpan.Zero);
        await rig.Coordinator.HandleAsync(Rig.Ev("198.51.100.50", "authentication_success", at: day1));
        await rig.Coordinator.HandleAsync(Rig.Ev("198.51.100.50", "authentication_success", "SSH", user: "alice", at: day1.AddMinutes(5)));
        // Two logins on one day meet neither minimum.
        Assert.False(rig.Coordinator.IsSafeListed("198.51.100.50"));  // two logins on one day

        await rig.Coordinator.HandleAsync(Rig.Ev("198.51.100.50", "authentication_success", at: day1.AddDays(1)));
        // A loopback login is not learned, so the store holds a single entry.
        await rig.Coordinator.HandleAsync(Rig.Ev("127.0.0.1", "authentication_success"));

        var entry = Assert.Single(rig.Store.GetLearnedSafe(false));
        Assert.Equal((true, 3, 2, "LocalLearned"), (entry.Trusted, entry.SuccessfulLogins, entry.DistinctDays, entry.Source));
        // Protocols and usernames are listed in sorted order.
        Assert.Equal(["RDP", "SSH"], entry.Protocols);
        Assert.Equal(["alice", "bob"], entry.Usernames);
        // Once the address is trusted, three failures reach the threshold without a block.
        var last = await rig.Send(Rig.Ev("198.51.100.50"), 3);
        Assert.Equal("Safe-listed — threshold reached; not blocked", last.Enforcement);
    }
}
