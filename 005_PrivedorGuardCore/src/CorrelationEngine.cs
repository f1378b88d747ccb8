/*
 * Scores security evidence per source IP address and decides whether to observe, warn about or
 * block it. Evaluate runs a fixed order of short-circuit checks before it counts recent
 * observations in a per-address sliding window: successful logons, invalid addresses, allow-listed
 * and private sources, configured usernames, then immediate-block attributes. The window queues
 * are keyed case-insensitively and shared under one lock. Prune drops addresses whose newest entry
 * has aged out, which keeps the map from growing without limit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Privedor.Guard.Core;

public sealed class CorrelationEngine
{
    readonly GuardOptions _options;
    /// <summary>
    /// Holds one queue of observation timestamps per normalized address, in arrival order; Evaluate
    /// caps each queue at the block threshold.
    /// </summary>
    readonly ConcurrentDictionary<string,Queue<DateTimeOffset>> _sourceWindows=new(StringComparer.OrdinalIgnoreCase);
    readonly object _sync=new();
    public CorrelationEngine(GuardOptions options) { _options=options; }
    public int TrackedAddresses=>_sourceWindows.Count;
    public void Prune(DateTimeOffset now)
    {
        var oldest=now.AddMinutes(-Math.Max(1,_options.WindowMinutes));
        // An address is removed when its queue is empty or its latest timestamp falls before the
        // window start; ToArray takes a snapshot, so entries can be removed during the loop.
        lock(_sync)foreach(var pair in _sourceWindows.ToArray())
            if(pair.Value.Count==0 || pair.Value.Max()<oldest) _sourceWindows.TryRemove(pair.Key,out _);
    }
    public GuardEvent Evaluate(SecurityEvidence evidence,bool evaluateExemptSources=false)
    {
        var source=IpPolicy.Normalize(evidence.SourceIp);
        // Successful logons are checked before the address, so they are observed with score 0 even
        // when no valid IP is present.
        if(string.Equals(evidence.Category, "authentication_success", StringComparison.OrdinalIgnoreCase))
            return new GuardEvent(evidence,GuardDecision.Observe,0,"Successful authentication observed for safe-list learning.","None");
        if(!IpPolicy.IsValid(source))return new GuardEvent(evidence,GuardDecision.Observe,0,"No valid remote IP address was present.","None");
        if(!evaluateExemptSources&&IpPolicy.IsAllowed(source,_options.AllowList))return new GuardEvent(evidence,GuardDecision.Observe,0,"Source is allow-listed.","None");
        if(!_options.ProtectPrivateAddresses&&IpPolicy.IsPrivate(source))return new GuardEvent(evidence,GuardDecision.Observe,5,"Private source is configured for observation only.","None");

        // A configured username blocks at once, compared trimmed and case-insensitively, but only
        // for evidence from a trusted authentication collector; a null username list counts as
        // empty.
        if(!string.IsNullOrWhiteSpace(evidence.Username)
            && IsTrustedAuthenticationEvidence(evidence)
            && (_options.InstantBlockUsernames??Array.Empty<string>()).Any(name=>
                string.Equals(name.Trim(),evidence.Username.Trim(),StringComparison.OrdinalIgnoreCase)))
            return new GuardEvent(evidence,GuardDecision.Block,100,
                $"Immediate username block: configured username '{evidence.Username.Trim()}' was observed by trusted authentication collector '{evidence.Collector}'.","None");

        if(evidence.Attributes.TryGetValue("ImmediateBlock",out var immediate) && bool.TryParse(immediate,out var immediateBlock) && immediateBlock)
            return new GuardEvent(evidence,GuardDecision.Block,100,evidence.Attributes.TryGetValue("Pattern",out var p)?"Immediate HTTP block: high-confidence web attack pattern matched '"+p+"'.":"Immediate HTTP block: high-confidence web attack pattern matched.","None");
        var baseScore=evidence.Severity switch { EvidenceSeverity.Critical=>80,EvidenceSeverity.High=>60,EvidenceSeverity.Medium=>40,EvidenceSeverity.Low=>20,_=>10 };
        // The window is measured back from the evidence's own timestamp, not from the current
        // time, and is clamped to at least one minute.
        var observedAt=evidence.Timestamp; var oldest=observedAt.AddMinutes(-Math.Max(1,_options.WindowMinutes));
        Queue<DateTimeOffset> queue; int count;
        lock(_sync)
        {
            queue=_sourceWindows.GetOrAdd(source,_=>new Queue<DateTimeOffset>());
            while(queue.Count>0&&queue.Peek()<oldest)queue.Dequeue();
            queue.Enqueue(observedAt); count=queue.Count;
            while(queue.Count>Math.Max(1,_options.BlockThreshold))queue.Dequeue();
        }
        // Each observation beyond the first adds 10 to the severity base, capped at 100: High (60)
        // with count 3 gives 60 + 20 = 80.
        var score=Math.Min(100,baseScore+Math.Max(0,count-1)*10);
        if(count>=_options.BlockThreshold) return new GuardEvent(evidence,GuardDecision.Block,score,$"{count} related observations from {source} within {_options.WindowMinutes} minutes.","None");
        // Warning starts two below the threshold but never below 2: with BlockThreshold 5, counts
        // 3 and 4 warn and 5 blocks.
        if(count>=Math.Max(2,_options.BlockThreshold-2)) return new GuardEvent(evidence,GuardDecision.Warn,score,$"Repeated activity: {count} observations in the active window.","None");
        return new GuardEvent(evidence,GuardDecision.Observe,score,"Evidence recorded; threshold not reached.","None");
    }
    public static bool IsTrustedAuthenticationEvidence(SecurityEvidence evidence)
    {
        // Successful logons never count as trusted. After that, the checks run in order: any
        // authentication_failure category is trusted, SSH needs both the protocol and the
        // collector to match, then the listed collector substrings, and last an explicit
        // TrustedAuthenticationSource attribute that parses to true.
        if(string.Equals(evidence.Category,"authentication_success",StringComparison.OrdinalIgnoreCase))return false;
        var collector=(evidence.Collector??"").Trim().ToLowerInvariant();
        var protocol=(evidence.Protocol??"").Trim().ToLowerInvariant();
        if((evidence.Category??"").Trim().ToLowerInvariant()=="authentication_failure") return true;
        if(protocol=="ssh" && collector.Contains("ssh")) return true;
        if(collector.Contains("windows-failed-logon")||collector.Contains("kerberos")
            ||collector.Contains("sql")||collector.Contains("exchange")
            ||collector.Contains("rdweb")||collector.Contains("crushftp")||collector.Contains("filezilla")) return true;
        return evidence.Attributes!=null && evidence.Attributes.TryGetValue("TrustedAuthenticationSource",out var trusted)
            && bool.TryParse(trusted,out var isTrusted) && isTrusted;
    }
}
