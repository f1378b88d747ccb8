/*
 * Exercises the custom log monitor collector in two ways. It starts the collector on temporary
 * logs and captures evidence from EvidenceObserved into a queue, and it calls the static helpers
 * Test, Suggest, GetFiles and ReadSample directly. Each test gets its own temporary root, and
 * DisposeAsync disposes the collector before deleting that root recursively. The live test relies
 * on a second monitor that reads a marker file from its start. Monitors are visited in order, so
 * marker evidence shows that a pass over the app log has finished.
 */
using System.Collections.Concurrent;
using Privedor.Guard.Collectors.Linux;
using Privedor.Guard.Core;

namespace Privedor.Guard.Tests.Collectors;

public sealed class CustomLogMonitorCollectorTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates one class instance per test, so every test gets a fresh temporary root.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("custommon-").FullName;
    CustomLogMonitorCollector? _collector;

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync()
    {
        if (_collector is not null) await _collector.DisposeAsync();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task Monitor_tails_new_lines_and_reads_files_that_appear_later_from_their_start()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
        var log = Path.Combine(folder, "app.log");
        File.WriteAllText(log, "authentication failed user=old from 198.51.100.1\n"); // before start: skipped (StartAtEnd)
        var marker = Path.Combine(_root, "marker.txt");
        File.WriteAllText(marker, "authentication failed from 192.0.2.1\n");
        var options = new GuardOptions
        {
            CustomMonitors =
            [
                new() { Id = "app", Name = "App login", LogDirectory = folder, MatchRegex = "authentication failed", UsernameRegex = @"user=(?<user>\S+)", Protocol = "AppHttp", Severity = "Critical" },
                // Read from its start; the loop visits monitors in order, so its evidence means the first pass is done.
                new() { Id = "marker", Name = "Marker", LogFilePath = marker, MatchRegex = "authentication failed", StartAtEnd = false, Severity = "bogus" }
            ]
        };
        var seen = new ConcurrentQueue<SecurityEvidence>();
        _collector = new CustomLogMonitorCollector(options);
        _collector.EvidenceObserved += e => { seen.Enqueue(e); return Task.CompletedTask; };
        await _collector.StartAsync(CancellationToken.None);

        // Exactly one piece of evidence arrives here. The app line written before start is
        // skipped, while the marker file is read from its beginning.
        var first = Assert.Single(await Kit.Seen(seen, 1));
        // Marker evidence carries the monitor Name as its collector. It has no username because
        // that monitor has no username pattern. Its severity is High even though its configured
        // Severity "bogus" is not a recognized level.
        Assert.Equal(("Marker", "192.0.2.1", null, EvidenceSeverity.High), (first.Collector, first.SourceIp, first.Username, first.Severity));

        // Of these three lines only the first yields evidence: the second matches but has no
        // address, and the third does not match.
        File.AppendAllLines(log, ["authentication failed user=alice from 203.0.113.20", "authentication failed without an address", "all good for 203.0.113.21"]);
        // A file created after start is read from its first line, and the match ignores case.
        File.WriteAllText(Path.Combine(folder, "later.log"), "Authentication FAILED user=bob from 203.0.113.22\n");
        var all = await Kit.Seen(seen, 3);
        // The addresses are sorted because evidence from different files arrives in no fixed
        // order.
        Assert.Equal(["192.0.2.1", "203.0.113.20", "203.0.113.22"], all.Select(e => e.SourceIp).Order());
        var alice = Assert.Single(all, e => e.Username == "alice");
        Assert.Equal(("App login", "authentication_failure", "AppHttp", EvidenceSeverity.Critical), (alice.Collector, alice.Category, alice.Protocol, alice.Severity));
        Assert.Equal(("app", "LogFile", log, "authentication failed"), (alice.Attributes["CustomMonitorId"], alice.Attributes["SourceType"],
            alice.Attributes["LogFile"], alice.Attributes["MatchedText"]));
        // The summary takes the form "Name: category from address (user)".
        Assert.Equal("App login: authentication_failure from 203.0.113.20 (alice)", alice.Summary);

        // A line written in two parts is read once it is whole. Each marker line is read after the app log in
        // its pass, so the second one means a whole pass has seen the unfinished line.
        File.AppendAllText(log, "authentication failed user=carol from 203.0.113.");
        File.AppendAllText(marker, "authentication failed from 192.0.2.2\n");
        await Kit.Seen(seen, 4);
        File.AppendAllText(marker, "authentication failed from 192.0.2.3\n");
        await Kit.Seen(seen, 5);
        // Completing the line lets the next pass read carol's full address, 203.0.113.23.
        File.AppendAllText(log, "23\n");
        var carol = Assert.Single(await Kit.Seen(seen, 6), e => e.Username == "carol");
        Assert.Equal("203.0.113.23", carol.SourceIp);
    }

    /// <summary>
    /// Rows cover a match with the default address and a named user group, a case-insensitive match
    /// with no address, no match, an empty match pattern, and an invalid pattern. The invalid
    /// pattern's message continues with the parser's error text, which is why the check is
    /// StartsWith.
    /// </summary>
    [Theory]
    [InlineData("fail", @"user=(?<user>\w+)", "login fail user=bob from 203.0.113.5", true, "203.0.113.5", "bob", "Matched and source IP extracted.")]
    [InlineData("fail", "", "login FAIL from nowhere", true, null, null, "Matched, but no source IP was extracted.")]
    [InlineData("success", "", "login fail from 203.0.113.5", false, null, null, "Sample does not match the monitor expression.")]
    [InlineData("", "", "anything", false, null, null, "Text-log monitors require a match regex.")]
    [InlineData("(", "", "anything", false, null, null, "Invalid pattern")]
    public void Test_reports_the_match_and_what_it_extracts(string match, string user, string sample, bool matched, string? ip, string? username, string message)
    {
        var result = CustomLogMonitorCollector.Test(new() { MatchRegex = match, UsernameRegex = user }, sample);
        Assert.Equal((matched, ip, username), (result.Matched, result.SourceIp, result.Username));
        Assert.StartsWith(message, result.Message);
    }

    /// <summary>
    /// The suggested match is the phrase escaped as a regex, so its space becomes backslash-space.
    /// The second row shows the success phrase being chosen even though a failure phrase comes
    /// first in the sample. With no phrase the match is empty, yet a username pattern is still
    /// offered for the AccountName= form.
    /// </summary>
    [Theory]
    [InlineData("2025-01-01 Login failed for Username: bob from 203.0.113.5", "login\\ failed", "authentication_failure", "bob")]
    [InlineData("authentication failed earlier; now successful login User=carol 203.0.113.6", "successful\\ login", "authentication_success", "carol")]
    [InlineData("service started AccountName=svc", "", "authentication_failure", null)]
    public void Suggest_picks_the_phrase_category_and_username_form_that_Test_then_applies(string sample, string match, string category, string? user)
    {
        var s = CustomLogMonitorCollector.Suggest(sample);
        Assert.Equal((match, category), (s.MatchRegex, s.Category));
        Assert.Equal(match.Length == 0, s.Message.StartsWith("No common authentication phrase"));
        if (match.Length == 0) { Assert.Matches(s.UsernameRegex!, sample); return; }
        // Feeds the suggestion back into Test to show that the suggested match, address and
        // username patterns agree on the same sample.
        var applied = CustomLogMonitorCollector.Test(new() { MatchRegex = s.MatchRegex!, SourceIpRegex = s.SourceIpRegex!, UsernameRegex = s.UsernameRegex! }, sample);
        Assert.Equal((true, user), (applied.Matched, applied.Username));
        Assert.NotNull(applied.SourceIp);
    }

    [Fact]
    public void GetFiles_lists_newest_first_and_ReadSample_reads_the_tail_from_a_line_start()
    {
        var older = Path.Combine(_root, "old.log");
        var newer = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "sub")).FullName, "new.log");
        File.WriteAllText(older, "x");
        File.WriteAllText(Path.Combine(_root, "notes.txt"), "x");
        File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));
        // Each line is "line NNNN ........" plus a newline, which is 19 bytes, so the file is
        // 19000 bytes.
        File.WriteAllLines(newer, Enumerable.Range(0, 1000).Select(i => $"line {i:D4} ........"));
        string[] Paths(IReadOnlyList<object> files) => [.. files.Select(f => Kit.Json(f).GetProperty("Path").GetString()!)];

        // A blank pattern with recursion finds both .log files, newest first, and leaves notes.txt
        // out. The non-recursive *.log call misses the subfolder.
        Assert.Equal([newer, older], Paths(CustomLogMonitorCollector.GetFiles(_root, " ", true)));
        Assert.Equal([older], Paths(CustomLogMonitorCollector.GetFiles(_root, "*.log", false)));
        Assert.Throws<DirectoryNotFoundException>(() => CustomLogMonitorCollector.GetFiles(Path.Combine(_root, "missing"), "*.log", false));

        var tail = Kit.Json(CustomLogMonitorCollector.ReadSample(newer, 10)); // clamped up to 4096 bytes, cut to whole lines
        var content = tail.GetProperty("Content").GetString()!;
        Assert.StartsWith("line ", content);
        Assert.EndsWith("line 0999 ........\n", content);
        Assert.Equal((215 * 19, 19000L), (tail.GetProperty("Bytes").GetInt32(), tail.GetProperty("FileSize").GetInt64()));
        // A file smaller than the limit comes back whole, even without a trailing newline.
        Assert.Equal("x", Kit.Json(CustomLogMonitorCollector.ReadSample(older)).GetProperty("Content").GetString());
        Assert.Throws<FileNotFoundException>(() => CustomLogMonitorCollector.ReadSample(Path.Combine(_root, "missing.log")));
    }
}
