/*
 * Drives the web access log collector against temporary log files. Start turns off the Apache,
 * Nginx, Tomcat, WildFly and HAProxy switches so only the given roots are read. It then routes
 * evidence into a shared queue and waits until the log appears in ActiveFiles, which marks the end
 * of the first pass. Each test then appends lines and reads the resulting evidence through
 * Kit.Seen. The cases cover probe detection on new lines and after rotation, 4xx enumeration
 * counted in log time, and HAProxy lines whose forwarded client is used only from trusted
 * upstreams.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Privedor.Guard.Collectors.Linux;
using Privedor.Guard.Core;

namespace Privedor.Guard.Tests.Collectors;

public sealed class WebAccessLogCollectorTests : IAsyncLifetime
{
    readonly string _root = Directory.CreateTempSubdirectory("webaccess-").FullName;
    readonly ConcurrentQueue<SecurityEvidence> _seen = new();
    WebAccessLogCollector? _collector;

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync()
    {
        if (_collector is not null) await _collector.DisposeAsync();
        Directory.Delete(_root, true);
    }

    /// <summary>Starts on the given roots only (no server discovery) and waits until the first pass has taken the log's length.</summary>
    async Task<WebAccessLogCollector> Start(string log, Action<IisProtectionOptions>? configure, params string[] roots)
    {
        var options = new GuardOptions();
        var web = options.IisProtection;
        // With every server-specific source off, only AdditionalLogRoots are read.
        web.EnableApache = web.EnableNginx = web.EnableTomcat = web.EnableWildFly = web.EnableHaProxy = false;
        web.AdditionalLogRoots = [.. roots];
        configure?.Invoke(web);
        // Creates the file if it is missing without changing its content, so the first pass finds
        // it and takes its current length as the starting point.
        File.AppendAllText(log, "");
        _collector = new WebAccessLogCollector(options);
        _collector.EvidenceObserved += e => { _seen.Enqueue(e); return Task.CompletedTask; };
        await _collector.StartAsync(CancellationToken.None);
        Assert.True(await Kit.Until(() => _collector.ActiveFiles.Contains(log)));
        return _collector;
    }

    /// <summary>
    /// Formats a common-log line with the timestamp in UTC, an invariant-culture month name and a
    /// literal +0000 offset. The time defaults to now, which keeps the line inside any time window.
    /// </summary>
    static string Common(string ip, string target, int status, DateTimeOffset? at = null) =>
        $"{ip} - - [{(at ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("dd/MMM/yyyy:HH:mm:ss '+0000'", CultureInfo.InvariantCulture)}] \"GET {target} HTTP/1.1\" {status} 512 \"-\" \"curl/8\"";

    [Fact]
    public async Task Common_log_probe_is_raised_from_new_lines_only_and_again_after_rotation()
    {
        var log = Path.Combine(_root, "access.log");
        File.WriteAllText(log, Common("198.51.100.1", "/.env", 404) + "\n"); // history before start is never replayed
        await Start(log, null, _root);

        File.AppendAllText(log, Common("203.0.113.10", "/.git/config", 404) + "\n");
        var probe = Assert.Single(await Kit.Seen(_seen, 1));
        Assert.Equal(("web-access-protection", "dangerous_probe", "203.0.113.10", EvidenceSeverity.Critical),
            (probe.Collector, probe.Category, probe.SourceIp, probe.Severity));
        // A .git path is a sensitive-file probe, so it is Critical and flagged for an immediate
        // block.
        Assert.Equal(("WebAccess", "True", "SensitiveFile", log, "404"), (probe.Attributes["WebSource"], probe.Attributes["ImmediateBlock"],
            probe.Attributes["RuleClass"], probe.Attributes["LogFile"], probe.Attributes["Status"]));

        // A file shorter than the saved offset was rotated: it is read again from its start.
        File.WriteAllText(log, Common("203.0.113.11", "/wp-login.php", 200) + "\n");
        // The rewritten file is shorter than the saved offset, so its single line is read. A
        // wp-login hit with status 200 is reported at Medium without an immediate block.
        var seen = await Kit.Seen(_seen, 2);
        Assert.Equal(2, seen.Length);
        Assert.Equal(("203.0.113.11", "False", EvidenceSeverity.Medium), (seen[1].SourceIp, seen[1].Attributes["ImmediateBlock"], seen[1].Severity));
    }

    [Fact]
    public async Task Http_4xx_enumeration_needs_requests_and_distinct_paths_inside_the_log_time_window()
    {
        var log = Path.Combine(_root, "site.log");
        // Enumeration here needs at least three 4xx requests over at least three distinct paths
        // from one address, all within 60 seconds of log time.
        await Start(log, o => { o.FourXxWindowSeconds = 60; o.FourXxMinRequests = 3; o.FourXxMinDistinctPaths = 3; }, _root);
        var now = DateTimeOffset.UtcNow;
        var old = now.AddMinutes(-10);
        File.AppendAllLines(log, [
            Common("203.0.113.1", "/a1", 404, now), Common("203.0.113.1", "/a2", 403, now), Common("203.0.113.1", "/a3", 404, now),
            // A probe is reported as a probe and is not counted toward enumeration.
            Common("203.0.113.2", "/b1", 404, now), Common("203.0.113.2", "/b2", 404, now), Common("203.0.113.2", "/.env", 404, now),
            // Two of three fall out of the window measured in log time.
            Common("203.0.113.3", "/c1", 404, old), Common("203.0.113.3", "/c2", 404, old), Common("203.0.113.3", "/c3", 404, now),
            // Too few distinct paths; and non-4xx statuses are not counted.
            Common("203.0.113.4", "/d", 404, now), Common("203.0.113.4", "/d", 404, now), Common("203.0.113.4", "/d", 404, now),
            Common("203.0.113.5", "/e1", 200, now), Common("203.0.113.5", "/e2", 500, now), Common("203.0.113.5", "/e3", 302, now)]);

        var seen = await Kit.Seen(_seen, 2);
        Assert.Equal(2, seen.Length);
        var burst = Assert.Single(seen, e => e.Category == "http_4xx_enumeration");
        // StatusCounts lists each status with its count, here one 403 followed by two 404s.
        Assert.Equal(("203.0.113.1", EvidenceSeverity.Suspicious, "3", "3", "1x403, 2x404"), (burst.SourceIp, burst.Severity,
            burst.Attributes["Requests"], burst.Attributes["DistinctPaths"], burst.Attributes["StatusCounts"]));
        Assert.Equal("203.0.113.2", Assert.Single(seen, e => e.Category == "dangerous_probe").SourceIp);
    }

    [Fact]
    public async Task Haproxy_lines_take_the_forwarded_client_only_from_trusted_upstreams_and_show_in_diagnostics()
    {
        var log = Path.Combine(_root, "haproxy.log"); // an explicit file, not a folder
        var collector = await Start(log, o => o.HaProxyTrustedUpstreams = ["10.0.0.0/8"], log);
        // Builds an HAProxy HTTP log line after a syslog prefix. It holds the peer address and
        // port, accept time, frontend, backend/server, timers, status 404, a captured header block
        // carrying xff, and the request line.
        string Line(string peer, string client) =>
            $"Mar 16 10:00:01 proxy haproxy[123]: {peer}:41321 [{DateTime.Now.ToString("dd/MMM/yyyy:HH:mm:ss.fff", CultureInfo.InvariantCulture)}] fe_https be_app/srv1 0/0/1/1/2 404 212 - - ---- 1/1/0/0/0 0/0 {{xff={client}}} \"GET /old/.env HTTP/1.1\"";
        var trusted = Line("10.0.0.5", "203.0.113.9");
        File.AppendAllLines(log, [trusted, trusted, Line("192.0.2.50", "203.0.113.99")]); // the repeated line is one request

        var seen = await Kit.Seen(_seen, 2);
        Assert.Equal(2, seen.Length);
        // From a trusted peer, the xff value becomes the source and the peer is kept as
        // DirectPeer, along with the frontend, backend and server names.
        Assert.Equal(("203.0.113.9", "10.0.0.5", "HAProxy", "fe_https", "be_app", "srv1"), (seen[0].SourceIp, seen[0].Attributes["DirectPeer"],
            seen[0].Attributes["WebSource"], seen[0].Attributes["HaProxyFrontend"], seen[0].Attributes["HaProxyBackend"], seen[0].Attributes["HaProxyServer"]));
        // From an untrusted peer, the xff value is ignored and the peer itself is the source.
        Assert.Equal("192.0.2.50", seen[1].SourceIp);
        Assert.False(seen[1].Attributes.ContainsKey("DirectPeer"));

        var diagnostics = Kit.Json(collector.GetDiagnostics());
        var haProxy = diagnostics.GetProperty("HaProxy");
        Assert.True(haProxy.GetProperty("Detected").GetBoolean());
        Assert.Equal("10.0.0.0/8", haProxy.GetProperty("TrustedUpstreams")[0].GetString());
        // Diagnostics describe the most recent line, which is the untrusted one. LastParsedRequest
        // names only the file, not its full path.
        Assert.Equal("192.0.2.50 GET /old/.env 404 fe_https -> be_app/srv1", haProxy.GetProperty("LastRequest").GetString());
        Assert.Equal("192.0.2.50 GET /old/.env 404 (haproxy.log)", diagnostics.GetProperty("LastParsedRequest").GetString());
        Assert.Equal(log, diagnostics.GetProperty("ActiveFiles")[0].GetString());
        Assert.Equal(JsonValueKind.Null, diagnostics.GetProperty("LastError").ValueKind);
    }
}
