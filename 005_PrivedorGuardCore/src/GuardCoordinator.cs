/*
 * Decides, for each piece of security evidence, whether to learn from its source address, observe
 * it, exempt it or block it at the firewall, and runs the maintenance passes that release or
 * reconcile blocks. HandleAsync applies its checks in a fixed order. Successful logins feed the
 * learned safe list, and an existing block cuts processing short. Verified crawlers are exempted.
 * The correlation verdict then meets the allow and safe lists, the geographic and Tor rules, the
 * blocking switch and the license before the block provider and store are touched. Outcomes go
 * through Record, and the store holds the blocks, offender history and learned safe entries shared
 * with the other public methods.
 */
using System.Net;
using System.Text.Json;
using Privedor.Guard.Transport;

namespace Privedor.Guard.Core;

public sealed class GuardCoordinator
{
    private readonly GuardOptions _options;
    private readonly CorrelationEngine _correlation;
    private readonly IGuardStore _store;
    private readonly IBlockProvider _blockProvider;
    private readonly IPostDecisionProcessor _postProcessor;
    private readonly IIpIntelligenceProvider _intelligence;
    private readonly ILicenseService _license;

    public GuardCoordinator(GuardOptions options, CorrelationEngine correlation, IGuardStore store, IBlockProvider blockProvider, IPostDecisionProcessor postProcessor, IIpIntelligenceProvider intelligence, ILicenseService license)
    {
        _options = options;
        _correlation = correlation;
        _store = store;
        _blockProvider = blockProvider;
        _postProcessor = postProcessor;
        _intelligence = intelligence;
        _license = license;
    }

    /// <summary>
    /// Each branch ends with a Record call and a return, so every later check only sees evidence
    /// that all earlier checks let through.
    /// </summary>
    public async Task HandleAsync(SecurityEvidence evidence, CancellationToken cancellationToken = default)
    {
        // Successful authentications never reach correlation or blocking. They only update the
        // learned safe list and are logged as Observe with score 0.
        if (string.Equals(evidence.Category, "authentication_success", StringComparison.OrdinalIgnoreCase))
        {
            LearnSuccessfulLogin(evidence);
            Record(new GuardEvent(evidence, GuardDecision.Observe, 0, "Successful authentication learned as safe-list evidence.", "None"));
            return;
        }
        // The address is normalized before any store lookup, and stored addresses are compared
        // ordinally ignoring case.
        var ip = IpPolicy.Normalize(evidence.SourceIp);
        var activeBlock = _store.GetBlocks(true).FirstOrDefault(x => string.Equals(x.IpAddress, ip, StringComparison.OrdinalIgnoreCase));
        if (activeBlock is not null)
        {
            // A crawler may lift an existing block only for web evidence with crawler trust on (a
            // null TrustedCrawlers section counts as on). Manual and Datacenter shared-blacklist
            // blocks are never lifted here.
            if (IsWebEvidence(evidence) && (_options.TrustedCrawlers?.Enabled ?? true) &&
                !string.Equals(activeBlock.Collector, "Manual", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(activeBlock.Collector, "DatacenterSharedBlacklist", StringComparison.OrdinalIgnoreCase))
            {
                var crawler = await _intelligence.ResolveAsync(evidence.SourceIp, cancellationToken);
                if (IsVerifiedCrawler(crawler))
                {
                    try
                    {
                        // The firewall rule is removed before the store is changed. If
                        // UnblockAsync throws, the stored block stays active and control falls
                        // through to the post-block report below.
                        await _blockProvider.UnblockAsync(ip, cancellationToken);
                        _store.UpsertBlock(activeBlock with { Active = false, ExpiresAt = DateTimeOffset.UtcNow });
                        Record(new GuardEvent(evidence, GuardDecision.Observe, 0,
                            "Verified search crawler: " + crawler.ReverseDns +
                            ". Reverse and forward DNS matched the source address. The earlier automatic web block was released.",
                            "Verified crawler — automatic block released", crawler));
                        return;
                    }
                    catch
                    {
                        // Release failed; the still active block is reported below.
                    }
                }
            }
            // A sighting while a block exists is logged as Block with score 0 and flagged as a
            // post-block observation, so it adds no score and no second rule.
            Record(new GuardEvent(evidence, GuardDecision.Block, 0,
                $"The firewall block has been active since {activeBlock.CreatedAt:O}. This later observation may be an existing connection, a protocol retry, or a delayed log entry. New connections are expected to be dropped or time out according to firewall and application behavior.",
                "Firewall rule active — later attempt observed; no additional action required",
                null, PostBlockObservation: true, ActiveBlockSince: activeBlock.CreatedAt));
            return;
        }

        // Intelligence is resolved here only for web evidence. A verified crawler is logged and
        // returned before correlation runs, so its traffic never yields a block verdict.
        if (IsWebEvidence(evidence) && (_options.TrustedCrawlers?.Enabled ?? true))
        {
            var crawler = await _intelligence.ResolveAsync(evidence.SourceIp, cancellationToken);
            if (IsVerifiedCrawler(crawler))
            {
                Record(new GuardEvent(evidence, GuardDecision.Observe, 0,
                    "Verified search crawler: " + crawler.ReverseDns +
                    ". Reverse and forward DNS matched the source address; crawler traffic is exempt from automatic blocking.",
                    "Verified crawler — not blocked", crawler));
                return;
            }
        }

        // Correlation runs before the allow and safe-list check so that exempt sources still get a
        // verdict, which feeds the early-warning text below.
        var result = _correlation.Evaluate(evidence, true);
        if (IpPolicy.IsAllowed(evidence.SourceIp, _options.AllowList) || IsSafeListed(evidence.SourceIp))
        {
            // The allow-list reason names every configured entry that matches the source when
            // tested on its own. Otherwise the exemption is attributed to the safe list.
            var safeReason = IpPolicy.IsAllowed(evidence.SourceIp, _options.AllowList)
                ? "Local allow list: " + string.Join(", ", _options.AllowList.Where(entry => IpPolicy.IsAllowed(evidence.SourceIp, new[] { entry })))
                : "Learned/shared safe list";
            // A Block verdict for an exempt source keeps the Block decision but gets an
            // enforcement note saying that no rule was applied; nothing is sent to the block
            // provider.
            bool wouldBlock = result.Decision == GuardDecision.Block;
            Record(result with
            {
                Decision = wouldBlock ? GuardDecision.Block : GuardDecision.Observe,
                Reason = wouldBlock ? "Early warning: blocking threshold reached; " + safeReason + ". No firewall block applied. Trigger: " + result.Reason : "Source exempted by " + safeReason,
                Enforcement = wouldBlock ? "Safe-listed — threshold reached; not blocked" : "Safe-listed"
            });
            return;
        }

        var geo = _options.GeoBlocking ?? new GeoBlockOptions();
        // Geographic and Tor checks need a valid, non-private address outside the allow list.
        // Safe-listed sources have already returned above.
        if ((geo.Enabled || geo.BlockTorExitNodes) &&
            IpPolicy.IsValid(evidence.SourceIp) && !IpPolicy.IsPrivate(evidence.SourceIp) &&
            !IpPolicy.IsAllowed(evidence.SourceIp, _options.AllowList))
        {
            var aggressorDetails = await _intelligence.ResolveAsync(evidence.SourceIp, cancellationToken);
            var country = aggressorDetails.CountryCode?.Trim().ToUpperInvariant();
            // Configured codes are trimmed and upper-cased, and anything not two characters long
            // is dropped. For example, " de " becomes "DE" and "DEU" is ignored.
            var configuredCountries = (geo.CountryCodes ?? new List<string>())
                .Select(x => x.Trim().ToUpperInvariant())
                .Where(x => x.Length == 2)
                .ToHashSet(StringComparer.Ordinal);
            var countryListed = country is not null && configuredCountries.Contains(country);
            var allowListMode = string.Equals(geo.Mode, "AllowListOnly", StringComparison.OrdinalIgnoreCase);
            // In AllowListOnly mode any unlisted country violates; in any other mode only listed
            // countries do. An unknown (null) country never violates. Example: mode AllowListOnly
            // with list {"DE"} flags "FR" but not a null country.
            var geographicViolation = geo.Enabled && country is not null &&
                (allowListMode ? !countryListed : countryListed);
            // Only an explicit IsTor of true counts; null is treated as not Tor.
            var torViolation = geo.BlockTorExitNodes && aggressorDetails.IsTor == true;

            if (geographicViolation || torViolation)
            {
                // When both rules fire, the Tor reason is reported.
                var geographicReason = torViolation
                    ? $"Source {evidence.SourceIp} is identified as a Tor exit node."
                    : allowListMode
                        ? $"Country {country} is outside the configured country allow-list."
                        : $"Country {country} is on the configured country deny-list.";
                // The score is raised to at least 90 while keeping a higher correlation score: 40
                // becomes 90, and 95 stays 95.
                result = result with
                {
                    Decision = GuardDecision.Block,
                    Score = Math.Max(result.Score, 90),
                    Reason = geographicReason,
                    Aggressor = aggressorDetails
                };
            }
            else
            {
                // The resolved details are attached even without a violation, so the recorded
                // event carries them.
                result = result with { Aggressor = aggressorDetails };
            }
        }

        // With EnableBlocking false, a Block verdict is still recorded as Block but nothing is
        // enforced.
        if (result.Decision != GuardDecision.Block || !_options.EnableBlocking)
        {
            Record(result);
            return;
        }

        if (!_license.CanBlock)
        {
            Record(result with { Enforcement = "NOT BLOCKED — " + _license.BlockingDenialReason });
            return;
        }
        // The store is checked again for this address. If a block is found, the verdict becomes a
        // score-0 post-block observation instead of a second rule.
        var existing = _store.GetBlocks(true).FirstOrDefault(x => string.Equals(x.IpAddress, ip, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            Record(result with
            {
                Score = 0,
                Reason = $"The firewall block has been active since {existing.CreatedAt:O}. This later observation may be an existing connection, a protocol retry, or a delayed log entry. New connections are expected to be dropped or time out according to firewall and application behavior.",
                Enforcement = "Firewall rule active — later attempt observed; no additional action required",
                PostBlockObservation = true,
                ActiveBlockSince = existing.CreatedAt
            });
            return;
        }
        try
        {
            var now = DateTimeOffset.UtcNow;
            var repeat = _options.RepeatOffender ?? new RepeatOffenderOptions();
            var previous = _store.GetOffender(ip);
            // The lookback is at least one day. Example with LookbackDays 30: a last block 10 days
            // ago continues the count, while one 40 days ago restarts at occurrence 1 with
            // FirstBlockedAt set to now.
            var insideLookback = previous is not null && previous.LastBlockedAt >= now.AddDays(-Math.Max(1, repeat.LookbackDays));
            var occurrence = insideLookback ? previous!.BlockOccurrences + 1 : 1;
            // Instant username blocks are recognised only by this prefix on the correlation reason
            // text.
            var instantUsernameBlock = result.Reason.StartsWith("Immediate username block:", StringComparison.OrdinalIgnoreCase);
            var trustedInstantUsernameBlock = instantUsernameBlock && CorrelationEngine.IsTrustedAuthenticationEvidence(evidence);
            // Trusted instant username blocks become permanent at once when fleet propagation is
            // enabled, whatever the occurrence count.
            var autoPermanentInFleet = trustedInstantUsernameBlock && _options.PropagateInstantUsernameBlocksToDatacenter;
            // The repeat threshold is at least 2, so a first block is never made permanent by this
            // policy. Example with a threshold of 3: occurrences 1 and 2 expire, and occurrence 3
            // is permanent.
            var permanent = autoPermanentInFleet || (repeat.Enabled &&
                occurrence >= Math.Max(2, repeat.BlockOccurrencesBeforePermanent));
            var enforcementReason = autoPermanentInFleet
                ? result.Reason + " Fleet protection enabled: publish as a permanent Datacenter shared-blacklist block."
                : permanent
                ? $"{result.Reason} Repeat-offender policy escalated occurrence {occurrence} to a permanent block."
                : result.Reason;
            // Permanent blocks get no expiry. Timed ones expire BlockMinutes after now, e.g. 60
            // minutes by default.
            var expiresAt = permanent ? (DateTimeOffset?)null : now.AddMinutes(_options.BlockMinutes);
            var description = FirewallDescription.Build(enforcementReason, evidence.Collector, evidence.Protocol, evidence.Username, evidence.Summary, expiresAt);
            // The firewall call comes first, and offender history and the block are stored only
            // after it succeeds. Any exception lands in the catch, which records the failure and
            // stores nothing.
            await _blockProvider.BlockAsync(ip, description, cancellationToken);
            _store.UpsertOffender(new GuardOffender(ip, occurrence, insideLookback ? previous!.FirstBlockedAt : now, now));
            _store.UpsertBlock(new GuardBlock(ip, now, expiresAt, enforcementReason, evidence.Collector, true, permanent, occurrence, description));
            Record(result with { Enforcement = permanent ? $"Permanent block (occurrence {occurrence})" : "Enforced" });
        }
        catch (Exception ex)
        {
            Record(result with { Enforcement = "Failed: " + ex.Message });
        }
    }

    /// <summary>
    /// A crawler counts as verified only if its reverse DNS name was forward-confirmed and ends on
    /// a label boundary of a configured suffix. For suffix "example.com", "crawl.example.com."
    /// matches and "badexample.com" does not. A missing suffix list verifies nothing.
    /// </summary>
    private bool IsVerifiedCrawler(AggressorDetails details)
    {
        if (!details.ForwardConfirmed || string.IsNullOrWhiteSpace(details.ReverseDns))
        {
            return false;
        }
        var host = details.ReverseDns.Trim().TrimEnd('.');
        return (_options.TrustedCrawlers?.VerifiedDnsSuffixes ?? new List<string>())
            .Select(x => (x ?? "").Trim().TrimStart('.').TrimEnd('.'))
            .Where(x => x.Length > 0)
            .Any(suffix => host.Equals(suffix, StringComparison.OrdinalIgnoreCase) ||
                           host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Evidence counts as web traffic if any one of these tests holds.
    /// </summary>
    private static bool IsWebEvidence(SecurityEvidence evidence) =>
        string.Equals(evidence.Protocol, "HTTP", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(evidence.Protocol, "HTTPS", StringComparison.OrdinalIgnoreCase) ||
        evidence.Category.Contains("web", StringComparison.OrdinalIgnoreCase) ||
        evidence.Collector.Contains("iis", StringComparison.OrdinalIgnoreCase) ||
        evidence.Collector.Contains("web", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each outcome is first appended to the store and then queued for post-decision processing.
    /// </summary>
    private void Record(GuardEvent item)
    {
        _store.AppendEvent(item);
        _postProcessor.Queue(item);
    }

    /// <summary>
    /// A block with a null ExpiresAt never satisfies the comparison below, so permanent blocks are
    /// never released here. A failed unblock leaves the block active, so a later call tries it
    /// again.
    /// </summary>
    public async Task ReleaseExpiredAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var block in _store.GetBlocks(true).Where(x => x.ExpiresAt <= now))
        {
            try
            {
                await _blockProvider.UnblockAsync(block.IpAddress, cancellationToken);
                _store.UpsertBlock(block with { Active = false });
            }
            catch
            {
                /* The next maintenance cycle will retry; no event-path action. */
            }
        }
    }

    /// <summary>
    /// The license is checked before the address is validated. The block is permanent with
    /// collector "Manual" and occurrence 1, and offender history is left unchanged.
    /// </summary>
    public async Task ManualBlockAsync(string ip, string reason, CancellationToken cancellationToken = default)
    {
        if (!_license.CanBlock)
        {
            throw new InvalidOperationException("Block not applied: " + _license.BlockingDenialReason);
        }
        ip = IpPolicy.Normalize(ip);
        if (!IpPolicy.IsValid(ip)) throw new ArgumentException("Invalid IP address.");
        if (IpPolicy.IsAllowed(ip, _options.AllowList) || IsSafeListed(ip)) throw new InvalidOperationException("The address is allow-listed or trusted by the learned safe list.");
        await _blockProvider.BlockAsync(ip, FirewallDescription.Build(reason, "Manual", "", "", "", null), cancellationToken);
        _store.UpsertBlock(new GuardBlock(ip, DateTimeOffset.UtcNow, null, reason, "Manual", true, true, 1));
    }
    /// <summary>
    /// The firewall rule is removed before the stored block is marked inactive. An explicit
    /// clearOffenderHistory wins; when it is null, the repeat-offender option decides.
    /// </summary>
    public async Task ManualUnblockAsync(string ip, bool? clearOffenderHistory = null, CancellationToken cancellationToken = default)
    {
        ip = IpPolicy.Normalize(ip);
        if (!IpPolicy.IsValid(ip)) throw new ArgumentException("Invalid IP address.");
        await _blockProvider.UnblockAsync(ip, cancellationToken);
        if (_store.GetBlocks(false).FirstOrDefault(x => string.Equals(x.IpAddress, ip, StringComparison.OrdinalIgnoreCase)) is { } stored) _store.UpsertBlock(stored with { Active = false });
        if (clearOffenderHistory ?? (_options.RepeatOffender ?? new RepeatOffenderOptions()).ClearHistoryOnManualUnblock)
            _store.ClearOffender(ip);
    }

    /// <summary>
    /// Datacenter-controlled permanent blacklist intake.  The Datacenter response
    /// is the complete desired set for this standalone: permanent rules managed by
    /// Guard but no longer listed there are released.  Local bans remain local.
    /// </summary>
    public async Task ReconcileSharedPermanentBlocksAsync(IEnumerable<string> desiredAddresses, CancellationToken cancellationToken = default)
    {
        // Addresses that are invalid, private, allow-listed or safe-listed are dropped from the
        // desired set, so any shared block they already have is released by the loop below.
        var desired = (desiredAddresses ?? Array.Empty<string>())
            .Select(IpPolicy.Normalize)
            .Where(IpPolicy.IsValid)
            .Where(ip => !IpPolicy.IsPrivate(ip))
            .Where(ip => !IpPolicy.IsAllowed(ip, _options.AllowList))
            .Where(ip => !IsSafeListed(ip))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Stale shared blocks are released before the enable and license checks, so this happens
        // even when applying from the Datacenter is off. Only blocks with the
        // DatacenterSharedBlacklist collector are touched.
        foreach (var block in _store.GetBlocks(true)
            .Where(x => string.Equals(x.Collector, "DatacenterSharedBlacklist", StringComparison.OrdinalIgnoreCase) &&
                        !desired.Contains(x.IpAddress)))
        {
            try
            {
                await _blockProvider.UnblockAsync(block.IpAddress, cancellationToken);
                _store.UpsertBlock(block with { Active = false });
            }
            catch
            {
                // A later reconciliation pass can retry the exact address.
            }
        }

        // New shared blocks need ApplyFromDatacenter (on when the section is null), EnableBlocking
        // and the propagation license.
        if (!(_options.SharedBlacklist?.ApplyFromDatacenter ?? true) || !_options.EnableBlocking || !_license.CanPropagateBlocks)
        {
            return;
        }

        foreach (var ip in desired)
        {
            // An address that already has a block from any collector is skipped, so an existing
            // local block is neither replaced nor duplicated.
            if (_store.GetBlocks(true).Any(x => string.Equals(x.IpAddress, ip, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            try
            {
                var desc = FirewallDescription.Build("Datacenter shared permanent blacklist", "Datacenter", "", "", "", null);
                await _blockProvider.BlockAsync(ip, desc, cancellationToken);
                _store.UpsertBlock(new GuardBlock(ip, DateTimeOffset.UtcNow, null,
                    "Datacenter shared permanent blacklist", "DatacenterSharedBlacklist", true, true, 1));
            }
            catch
            {
                // A later reconciliation pass can retry the address.
            }
        }
    }

    /// <summary>
    /// Blocks for allow-listed or safe-listed addresses are released with offender history kept
    /// (false). Each failure is contained, so the remaining addresses are still processed.
    /// </summary>
    public async Task ReleaseAllowListedBlocksAsync(CancellationToken cancellationToken = default)
    {
        foreach (var block in _store.GetBlocks(true).Where(x => IpPolicy.IsAllowed(x.IpAddress, _options.AllowList) || IsSafeListed(x.IpAddress)))
        {
            try
            {
                await ManualUnblockAsync(block.IpAddress, false, cancellationToken);
            }
            catch
            {
                // A later maintenance pass can retry the address; the other addresses are still released.
            }
        }
    }

    /// <summary>
    /// Conservative protection policy. Shared Datacenter trust qualifies a
    /// source immediately; local trust is earned only after the configured number
    /// of successful authentications over the configured number of distinct days.
    /// </summary>
    public bool IsSafeListed(string? ip)
    {
        // Protection is off when the safe list is disabled, ProtectTrustedFromBlocking is false or
        // the address is invalid. Shared addresses match at once, and learned entries count only
        // if last seen within MaxAgeDays (at least one day).
        ip = IpPolicy.Normalize(ip);
        var safeList = _options.SafeList ?? new SafeListOptions();
        if (!safeList.Enabled || !safeList.ProtectTrustedFromBlocking || !IpPolicy.IsValid(ip)) return false;
        if ((safeList.SharedTrustedAddresses ?? new()).Any(x => string.Equals(IpPolicy.Normalize(x), ip, StringComparison.OrdinalIgnoreCase))) return true;
        var cutoff = DateTimeOffset.UtcNow.AddDays(-Math.Max(1, safeList.MaxAgeDays));
        return _store.GetLearnedSafe(true).Any(x => x.LastSeenAt >= cutoff && string.Equals(x.IpAddress, ip, StringComparison.OrdinalIgnoreCase));
    }

    public void LearnSuccessfulLogin(SecurityEvidence evidence)
    {
        var safeList = _options.SafeList ?? new SafeListOptions();
        if (!safeList.Enabled || !safeList.LearnSuccessfulLogins) return;
        var ip = IpPolicy.Normalize(evidence.SourceIp);
        // Invalid and loopback addresses are never learned.
        if (!IpPolicy.IsValid(ip) || IPAddress.IsLoopback(IPAddress.Parse(ip))) return;
        var current = _store.GetLearnedSafe(false).FirstOrDefault(x => string.Equals(x.IpAddress, ip, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Source, "LocalLearned", StringComparison.OrdinalIgnoreCase));
        var observed = evidence.Timestamp;
        // Usernames and protocols from the existing LocalLearned entry are merged
        // case-insensitively with the new evidence. Usernames are stored sorted and capped at 20.
        var usernames = (current?.Usernames ?? Array.Empty<string>()).Where(x=>!string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(evidence.Username)) usernames.Add(evidence.Username);
        var protocols = (current?.Protocols ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(evidence.Protocol)) protocols.Add(evidence.Protocol);
        var successes = (current?.SuccessfulLogins ?? 0) + 1;
        var first = current?.FirstSeenAt ?? observed;
        // A distinct day is added only when the evidence's UTC date differs from the entry's
        // last-seen UTC date.
        var days = current is null ? 1 : current.DistinctDays + (current.LastSeenAt.UtcDateTime.Date == observed.UtcDateTime.Date ? 0 : 1);
        // Both minimums are at least 1. With the defaults (3 logins, 1 day), the third success
        // makes the entry eligible.
        var eligible = successes >= Math.Max(1, safeList.MinSuccessfulLogins) && days >= Math.Max(1, safeList.MinDistinctDays);
        _store.UpsertLearnedSafe(new LearnedSafeEntry(ip, first, observed, successes, days, eligible, "LocalLearned", protocols.OrderBy(x=>x).ToArray(), usernames.OrderBy(x=>x).Take(20).ToArray()));
    }

    public async Task ReconcileSharedSafeListAsync(IEnumerable<string> desiredAddresses, CancellationToken cancellationToken = default)
    {
        var safeList = _options.SafeList ?? new SafeListOptions();
        // This replaces the shared trusted list in the options object that IsSafeListed reads.
        // With ApplyFromDatacenter off, the list is emptied instead.
        safeList.SharedTrustedAddresses = safeList.ApplyFromDatacenter
            ? (desiredAddresses ?? Array.Empty<string>()).Select(IpPolicy.Normalize).Where(IpPolicy.IsValid).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
        // Blocks on newly trusted addresses are released right after the list changes.
        await ReleaseAllowListedBlocksAsync(cancellationToken);
    }
}
