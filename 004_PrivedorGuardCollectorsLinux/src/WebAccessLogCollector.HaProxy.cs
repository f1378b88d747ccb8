/*
 * Turns access-log lines into `WebEntry` records, handling both HAProxy's HTTP log format and the
 * common/combined web-server format. It also pulls HAProxy lines from journald with deduplication.
 * For each entry it raises either a probe event, when the path matches a protection pattern, or a
 * per-client 4xx enumeration event, counted over a sliding time window. Both kinds of event share
 * the metadata built by `BaseMetadata` and are delivered through `EvidenceObserved`.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Privedor.Guard.Core;

namespace Privedor.Guard.Collectors.Linux;

public sealed partial class WebAccessLogCollector
{
    /// <summary>
    /// The same list feeds discovery, where only existing files are added, and the diagnostics
    /// output.
    /// </summary>
    private static IEnumerable<string> HaProxyLogCandidates()
    {
        yield return "/var/log/haproxy.log";
        yield return "/var/log/syslog";
        yield return "/var/log/messages";
    }
    /// <summary>
    /// Each call asks journalctl for haproxy unit messages logged since the previous call. The
    /// query window is widened by two seconds, and lines already seen in an earlier pass are
    /// dropped, so the overlap produces no duplicates.
    /// </summary>
    private async Task ReadHaProxyJournalAsync(CancellationToken ct)
    {
        var journal = File.Exists("/usr/bin/journalctl") ? "/usr/bin/journalctl" :
            File.Exists("/bin/journalctl") ? "/bin/journalctl" : null;
        if (journal is null) return;

        var since = _journalSince.AddSeconds(-2);
        // The start mark advances before the process runs, so a failed or empty pass still moves
        // the window forward.
        _journalSince = DateTimeOffset.UtcNow;
        var psi = new ProcessStartInfo(journal)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-u");
        psi.ArgumentList.Add("haproxy");
        psi.ArgumentList.Add("--since");
        // journalctl reads `--since` as local wall-clock time, so the UTC mark is converted and
        // formatted with the invariant culture.
        psi.ArgumentList.Add(since.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        psi.ArgumentList.Add("--no-pager");
        psi.ArgumentList.Add("-o");
        // The `cat` output mode prints only the message text, which is what the HAProxy regex
        // expects.
        psi.ArgumentList.Add("cat");
        using var process = Process.Start(psi);
        if (process is null) return;
        // Both pipes are drained while the process runs, so a full output buffer cannot stall the
        // wait for exit.
        var outputTask = process.StandardOutput.ReadToEndAsync(ct);
        var errorTask = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        var output = await outputTask;
        await errorTask;
        if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output)) return;

        foreach (var raw in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            // Text lines already seen are skipped. The memory is capped at 2048 lines by evicting
            // the oldest first, in queue order.
            if (line.Length == 0 || !_journalSeen.Add(line)) continue;
            _journalSeenOrder.Enqueue(line);
            while (_journalSeenOrder.Count > 2048) _journalSeen.Remove(_journalSeenOrder.Dequeue());
            await ProcessLineAsync(line, "journald:haproxy");
        }
    }

    private static WebEntry? ParseHaProxy(string line)
    {
        // HAProxy HTTP log excerpt:
        // Mar 16 10:00:01 proxy haproxy[123]: 10.0.0.5:41321 [16/Mar/2026:10:00:01.123]
        // fe_https be_app/srv1 0/0/1/1/2 404 212 - - ---- 1/1/0/0/0 0/0 "POST /old/.env HTTP/1.1"
        var match = Regex.Match(line, @"(?<ip>(?:\d{1,3}\.){3}\d{1,3}|[0-9A-Fa-f:]+):(?<port>\d+)\s+\[(?<time>[^\]]+)\]\s+(?<frontend>\S+)\s+(?<backend>[^/\s]+)/(?<server>\S+)\s+(?<timers>\S+)\s+(?<status>\d{3})\s+\S+.*?""(?<method>[A-Z]+)\s+(?<path>\S+)(?:\s+HTTP/[^""]+)?""", RegexOptions.CultureInvariant);
        // For IPv6 peers, the greedy address group backs off to the last colon before the port
        // digits. For example, `::1:5000` splits into address `::1` and port `5000`.
        if (!match.Success || !IPAddress.TryParse(match.Groups["ip"].Value, out var ip)) return null;
        _ = int.TryParse(match.Groups["status"].Value, out var status);
        // If no time format matches, the current time is used instead of rejecting the line.
        // `DirectPeer` starts null and is set only when a forwarded client is accepted.
        return new WebEntry(ParseHaProxyTime(match.Groups["time"].Value) ?? DateTimeOffset.UtcNow,
            ip.ToString(), match.Groups["method"].Value, match.Groups["path"].Value, status, true,
            match.Groups["frontend"].Value, match.Groups["backend"].Value, match.Groups["server"].Value,
            match.Groups["timers"].Value, null);
    }

    private static DateTimeOffset? ParseHaProxyTime(string value)
    {
        // Formats are tried in order. A value without an offset is read as local time because of
        // `AssumeLocal`.
        string[] formats = { "dd/MMM/yyyy:HH:mm:ss.fff", "dd/MMM/yyyy:HH:mm:ss", "dd/MMM/yyyy:HH:mm:ss zzz", "dd/MMM/yyyy:HH:mm:ss.fff zzz" };
        foreach (var format in formats)
            if (DateTimeOffset.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
                return parsed;
        return null;
    }
    /// <summary>
    /// Unlike the HAProxy parser, a time that lacks an offset or fails to parse rejects the whole
    /// line. The entry carries no HAProxy fields.
    /// </summary>
    private static WebEntry? ParseCommon(string line)
    {
        var match = Regex.Match(line, @"^(?<ip>\S+) \S+ \S+ \[(?<time>[^\]]+)\] ""(?<method>[A-Z]+) (?<path>\S+)(?: HTTP/[^""]+)?"" (?<status>\d{3})");
        if (!match.Success || !IPAddress.TryParse(match.Groups["ip"].Value, out var ip)) return null;
        if (!DateTimeOffset.TryParseExact(match.Groups["time"].Value, "dd/MMM/yyyy:HH:mm:ss zzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) return null;
        _ = int.TryParse(match.Groups["status"].Value, out var status);
        return new WebEntry(time, ip.ToString(), match.Groups["method"].Value, match.Groups["path"].Value, status, false, null, null, null, null, null);
    }

    private static string StripQuery(string raw) { var q = raw.IndexOf('?'); return q >= 0 ? raw[..q] : raw; }

    private static string? ExtractForwardedClient(string line)
    {
        foreach (var pattern in new[] { @"(?:xff|x-forwarded-for)\s*[=:]\s*[""']?(?<ip>(?:\d{1,3}\.){3}\d{1,3}|[0-9A-Fa-f:]+)", @"X-Forwarded-For:\s*(?<ip>(?:\d{1,3}\.){3}\d{1,3}|[0-9A-Fa-f:]+)" })
        {
            var m = Regex.Match(line, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (m.Success && IPAddress.TryParse(m.Groups["ip"].Value, out var ip)) return ip.ToString();
        }
        return null;
    }

    /// <summary>
    /// A true result tells the caller the entry was reported as a probe, so that entry is never
    /// added to the 4xx window.
    /// </summary>
    private async Task<bool> EmitProbeAsync(WebEntry e, string file)
    {
        var match = HttpProtectionMatcher.Match(_options.IisProtection, e.Path);
        if (match is null) return false;
        var metadata = BaseMetadata(e, file);
        metadata["Pattern"] = match.Pattern; metadata["ImmediateBlock"] = match.ImmediateBlock.ToString(); metadata["RuleClass"] = match.RuleClass;
        metadata["WebProfile"] = _options.IisProtection.WebProtectionProfile;
        var evidence = new SecurityEvidence(Guid.NewGuid(), e.Time, Id, "dangerous_probe", "HTTP", e.Ip, null,
            Environment.MachineName, null, match.Severity,
            $"Web attack pattern matched '{match.Pattern}': {e.Method} {match.NormalizedPath}", metadata);
        LastEventAt = evidence.Timestamp;
        if (EvidenceObserved is { } handler) await handler(evidence);
        return true;
    }

    private Dictionary<string, string> BaseMetadata(WebEntry e, string file)
    {
        var metadata = new Dictionary<string, string>
        {
            ["Method"] = e.Method, ["Uri"] = e.Path, ["Status"] = e.Status.ToString(CultureInfo.InvariantCulture),
            ["LogFile"] = file, ["WebSource"] = e.IsHaProxy ? "HAProxy" : "WebAccess"
        };
        if (!string.IsNullOrWhiteSpace(e.DirectPeer)) metadata["DirectPeer"] = e.DirectPeer;
        if (!string.IsNullOrWhiteSpace(e.Frontend)) metadata["HaProxyFrontend"] = e.Frontend;
        if (!string.IsNullOrWhiteSpace(e.Backend)) metadata["HaProxyBackend"] = e.Backend;
        if (!string.IsNullOrWhiteSpace(e.Server)) metadata["HaProxyServer"] = e.Server;
        if (!string.IsNullOrWhiteSpace(e.Timers)) metadata["HaProxyTimers"] = e.Timers;
        return metadata;
    }
    /// <summary>
    /// Only 4xx responses are counted, and the settings are clamped first. For example, a window of
    /// 60 seconds, 10 minimum requests and 5 minimum paths means a client with 12 errors over 6
    /// distinct paths in 60 seconds is reported. The minimum path count can never exceed the
    /// minimum request count. Every further 4xx that keeps the window above both thresholds raises
    /// another event.
    /// </summary>
    private async Task Emit4xxAnomalyAsync(WebEntry e, string file)
    {
        var options = _options.IisProtection;
        if (!options.Enable4xxAnomalyDetection || e.Status is < 400 or > 499) return;
        var windowSeconds = Math.Clamp(options.FourXxWindowSeconds, 10, 3600);
        var minRequests = Math.Clamp(options.FourXxMinRequests, 2, 10000);
        var minPaths = Math.Clamp(options.FourXxMinDistinctPaths, 2, minRequests);
        // The window is measured from the entry's own log time, not the wall clock.
        var cutoff = e.Time.AddSeconds(-windowSeconds);
        int requests, distinctPaths;
        Dictionary<int, int> statusCounts;
        lock (_fourXxSync)
        {
            if (!_fourXxWindows.TryGetValue(e.Ip, out var queue)) _fourXxWindows[e.Ip] = queue = new Queue<WebEntry>();
            while (queue.Count > 0 && queue.Peek().Time < cutoff) queue.Dequeue();
            queue.Enqueue(e);
            requests = queue.Count;
            // Paths are compared case-insensitively, so `/A` and `/a` count as one path.
            distinctPaths = queue.Select(x => x.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            statusCounts = queue.GroupBy(x => x.Status).ToDictionary(g => g.Key, g => g.Count());
            // Once more than 4096 clients are tracked, up to 1024 clients whose queues are empty
            // or older than this entry's cutoff are removed.
            if (_fourXxWindows.Count > 4096)
                foreach (var key in _fourXxWindows.Where(kv => kv.Value.Count == 0 || kv.Value.Last().Time < cutoff)
                    .Select(kv => kv.Key).Take(1024).ToArray()) _fourXxWindows.Remove(key);
        }
        if (requests < minRequests || distinctPaths < minPaths) return;
        // Statuses are listed in ascending order. For example, seven 404s and three 403s give
        // `3x403, 7x404`.
        var statuses = string.Join(", ", statusCounts.OrderBy(x => x.Key).Select(x => $"{x.Value}x{x.Key}"));
        var metadata = BaseMetadata(e, file);
        metadata["WindowSeconds"] = windowSeconds.ToString(CultureInfo.InvariantCulture);
        metadata["Requests"] = requests.ToString(CultureInfo.InvariantCulture);
        metadata["DistinctPaths"] = distinctPaths.ToString(CultureInfo.InvariantCulture);
        metadata["StatusCounts"] = statuses;
        var evidence = new SecurityEvidence(Guid.NewGuid(), e.Time, Id, "http_4xx_enumeration", "HTTP", e.Ip, null,
            Environment.MachineName, null, EvidenceSeverity.Suspicious,
            $"Excessive HTTP 4xx activity: {requests} responses across {distinctPaths} distinct paths in {windowSeconds}s ({statuses}); latest {e.Status} {e.Method} {e.Path}", metadata);
        LastEventAt = evidence.Timestamp;
        if (EvidenceObserved is { } handler) await handler(evidence);
    }

    /// <summary>
    /// `Ip` is the client used for detection and may be replaced by a trusted forwarded address. In
    /// that case `DirectPeer` keeps the proxy address that actually connected.
    /// </summary>
    private sealed record WebEntry(
        DateTimeOffset Time,
        string Ip,
        string Method,
        string Path,
        int Status,
        bool IsHaProxy,
        string? Frontend,
        string? Backend,
        string? Server,
        string? Timers,
        string? DirectPeer);
}
