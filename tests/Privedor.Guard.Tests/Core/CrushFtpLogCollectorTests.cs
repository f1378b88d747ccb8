/*
 * Runs the CrushFTP session-log collector against real files written under a temporary directory.
 * Each test points GuardOptions at a root and queues every EvidenceObserved item. It then starts
 * the collector, writes or appends session lines, and checks what arrives. The first test turns on
 * replay of lines that already exist. The other two start through StartPastBaseline, so only
 * appended lines should count. Together the tests cover failed logins, web probes, continued
 * tailing, skipping existing content, and a file deleted between discoveries.
 */
using System.Collections.Concurrent;
using Privedor.Guard.Core;
using Privedor.Guard.Tests.Collectors;

namespace Privedor.Guard.Tests.Core;

public sealed class CrushFtpLogCollectorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty root; Dispose
    /// deletes it recursively along with every log written into it.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("crushftp-").FullName;
    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Session_logs_raise_auth_failure_and_web_probe_evidence()
    {
        // The session logs go into a dated subfolder rather than the root itself, so the collector
        // is expected to search below the root.
        var day = Directory.CreateDirectory(Path.Combine(_root, "20250101")).FullName;
        // The number in this file name is what the test later expects as the SessionId attribute
        // ("17").
        var ftp = Path.Combine(day, "session_FTP_17.log");
        // Each 530 reply is expected to become one failure, paired with the USER name read just
        // before it and the IP from the Accepting line.
        File.WriteAllLines(ftp, [
            "SESSION|01/01/2025 10:00:00.000|Accepting connection from: 203.0.113.86:60712",
            "READ: *USER admin*",
            "WROTE: *530 Login incorrect.*",
            "READ: *USER root*",
            "WROTE: *530 Login incorrect.*"]);
        // Each HTTPS line carries a bracketed context ending in the client IP. Only five items are
        // expected at first: two FTP failures, alice's failure and two probes. The test therefore
        // counts on the repeated .env request, the index.html request and the anonymous "Login
        // failed" line adding nothing.
        const string ctx = "[HTTPS:HTTPS-1:lookup:198.51.100.7] ";
        File.WriteAllLines(Path.Combine(day, "session_HTTPS_18.log"), [
            ctx + "Accepting connection from: 198.51.100.7:443",
            ctx + "READ: *GET /.env HTTP/1.1*",
            ctx + "READ: *GET /.env HTTP/1.1*",
            ctx + "READ: *GET /vendor/phpunit/src/Util/PHP/eval-stdin.php HTTP/1.1*",
            ctx + "READ: *GET /index.html HTTP/1.1*",
            ctx + "PASS : USER _ Password attempt. Username :alice",
            ctx + "Login failed",
            "[HTTPS:HTTPS-1:anonymous:198.51.100.7] Login failed"]);
        // Replay is switched on so that lines written before StartAsync produce evidence.
        var options = new GuardOptions { ProcessExistingEventsOnStartup = true };
        options.Collectors.CrushFtpLogRoots = [_root];
        var seen = new ConcurrentQueue<SecurityEvidence>();
        await using var collector = new CrushFtpLogCollector(options);
        collector.EvidenceObserved += e => { seen.Enqueue(e); return Task.CompletedTask; };

        await collector.StartAsync(CancellationToken.None);
        var first = await Kit.Seen(seen, 5);

        Assert.Equal(5, first.Length);
        Assert.All(first, e => Assert.Equal("crushftp-failed-auth", e.Collector));
        var auth = first.Where(e => e.Category == "authentication_failure").Select(e => $"{e.Protocol} {e.SourceIp} {e.Username}");
        Assert.Equal(["FTP 203.0.113.86 admin", "FTP 203.0.113.86 root", "HTTPS 198.51.100.7 alice"], auth.Order());
        // The .env request should match the immediate-block sensitive-file pattern at Critical.
        // The phpunit path should fall to a built-in CrushFTP probe rule at High, without
        // immediate blocking.
        var probes = first.Where(e => e.Category == "dangerous_web_probe").OrderBy(e => e.Attributes["Pattern"]).ToArray();
        Assert.Equal(("*/.env", "True", "SensitiveFile", EvidenceSeverity.Critical, "/.env"),
            (probes[0].Attributes["Pattern"], probes[0].Attributes["ImmediateBlock"], probes[0].Attributes["RuleClass"], probes[0].Severity, probes[0].Attributes["RequestPath"]));
        Assert.Equal(("built-in-crushftp-probe", "False", EvidenceSeverity.High, "198.51.100.7"),
            (probes[1].Attributes["Pattern"], probes[1].Attributes["ImmediateBlock"], probes[1].Severity, probes[1].SourceIp));

        // The collector keeps tailing: an appended failure in the same session is picked up.
        File.AppendAllLines(ftp, ["READ: *USER backup*", "WROTE: *530 Access denied*", "WROTE: *530 Login incorrect.*"]);
        var all = await Kit.Seen(seen, 7);
        Assert.Equal(7, all.Length);
        // all[5..] holds just the two items produced by the appended lines.
        Assert.All(all[5..], e => Assert.Equal(("backup", "203.0.113.86", "17"), (e.Username, e.SourceIp, e.Attributes["SessionId"])));
        Assert.True(collector.IsRunning);
        Assert.Null(collector.LastError);
    }

    [Fact]
    public async Task A_session_log_deleted_after_discovery_does_not_hold_up_the_logs_after_it()
    {
        var day = Directory.CreateDirectory(Path.Combine(_root, "20250102")).FullName;
        var gone = Path.Combine(day, "session_FTP_1.log");
        var kept = Path.Combine(day, "session_FTP_2.log");
        // Both files start empty, so the first pass only records them and sets their baselines.
        File.WriteAllText(gone, "");
        File.WriteAllText(kept, "");
        var (collector, seen) = await StartPastBaseline(_root, 2);
        await using var running = collector;

        // Only the deleted file is removed. Reading must still move on to the other file's new
        // lines rather than stall on the missing one.
        File.Delete(gone);
        File.AppendAllLines(kept, ["Accepting connection from: 203.0.113.92:1000", "READ: *USER c*", "WROTE: *530 Login incorrect.*"]);

        // Well before the next discovery (20 s), which would drop the deleted file.
        Assert.True(await Kit.Until(() => !seen.IsEmpty, 8));
        // Exactly one item is expected, from the single 530 reply appended to the surviving file.
        Assert.Equal("203.0.113.92", Assert.Single(seen).SourceIp);
    }

    [Fact]
    public async Task Existing_lines_are_skipped_without_replay()
    {
        // This file sits directly in the root and is itself passed as the root, so a single file
        // path is accepted as a log root.
        var file = Path.Combine(_root, "session_FTP_5.log");
        // These lines exist before start, and the replay switch is not set, so they should produce
        // nothing.
        File.WriteAllLines(file, ["Accepting connection from: 203.0.113.90:1000", "READ: *USER a*", "WROTE: *530 Login incorrect.*"]);
        var (collector, seen) = await StartPastBaseline(file, 1);
        await using var running = collector;

        File.AppendAllLines(file, ["Accepting connection from: 203.0.113.91:1001", "READ: *USER b*", "WROTE: *530 Login incorrect.*"]);
        var tail = await Kit.Seen(seen, 1);

        Assert.Equal([file], collector.ActiveFiles);
        // Only the appended connection and its user "b" appear; the earlier user "a" is never
        // reported.
        Assert.Equal(("203.0.113.91", "b"), (Assert.Single(tail).SourceIp, tail[0].Username));
    }

    /// <summary>Starts a collector on one root without replay and waits until its first pass has set the baselines.</summary>
    static async Task<(CrushFtpLogCollector, ConcurrentQueue<SecurityEvidence>)> StartPastBaseline(string root, int files)
    {
        var options = new GuardOptions();
        options.Collectors.CrushFtpLogRoots = [root];
        var seen = new ConcurrentQueue<SecurityEvidence>();
        var collector = new CrushFtpLogCollector(options);
        collector.EvidenceObserved += e => { seen.Enqueue(e); return Task.CompletedTask; };
        await collector.StartAsync(CancellationToken.None);
        // Waiting for the active-file count only shows that discovery happened. The fixed delay
        // then gives the first pass time to record end positions, so appends made straight after
        // return count as new lines.
        await Kit.Until(() => collector.ActiveFiles.Count == files, 5);
        await Task.Delay(500);
        return (collector, seen);
    }
}
