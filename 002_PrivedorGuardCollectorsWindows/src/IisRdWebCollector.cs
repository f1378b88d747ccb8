/*
 * Watches web server log files and two Windows event log channels, and turns what it finds into
 * security evidence raised through EvidenceObserved. StartAsync starts a background loop that runs
 * every three seconds. Each pass prunes stale per-client 4xx state and deleted files, drains
 * Security 4625 and Application 1309 records, and tails each discovered log from a stored byte
 * offset. It then pairs logon failures with nearby RDWeb login requests. Each parsed log line is
 * first checked against probe patterns, and only unmatched lines feed a per-client 4xx sliding
 * window. Offsets persist in a JSON cursor file, so a restart resumes from the last saved
 * position.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Privedor.Guard.Core;

namespace Privedor.Guard.Collectors.Windows;

public sealed class IisRdWebCollector : ISecurityCollector, IAsyncDisposable
{
    private readonly GuardOptions _options;
    private readonly string _cursorPath;
    /// <summary>
    /// Next byte to read for each log file path, compared case-insensitively. It is filled from the
    /// cursor file in the constructor and written back after any pass that changed it.
    /// </summary>
    private readonly Dictionary<string, long> _offsets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// False only until the first ReadIisAsync pass ends. It decides whether a newly seen file
    /// starts at its end or backfill point, or at zero.
    /// </summary>
    private bool _initialDiscoveryCompleted;
    /// <summary>
    /// MinValue means no log line has been read yet, which GetDiagnostics reports as null.
    /// </summary>
    private DateTimeOffset _lastIisReadAt = DateTimeOffset.MinValue;
    private string? _lastIisFile;
    private int _filesSeen;

    /// <summary>
    /// Cursors are loaded here so that files already tracked resume from their saved offsets on the
    /// very first pass.
    /// </summary>
    public IisRdWebCollector(GuardOptions options)
    {
        _options = options;
        Enabled = options.IisProtection.Enabled;
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privedor", "Guard");
        Directory.CreateDirectory(dir);
        _cursorPath = Path.Combine(dir, "iis-log-cursors.json");
        LoadCursors();
    }
    public string Id => "iis-rdweb-protection";
    public string DisplayName => "Web / IIS / RDWeb Protection";
    public bool Enabled { get; set; }
    /// <summary>
    /// True while a loop task exists and has not finished, so StartAsync will not launch a second
    /// loop.
    /// </summary>
    public bool IsRunning => _loop is { IsCompleted: false };
    public DateTimeOffset? LastEventAt { get; private set; }
    public string? LastError { get; private set; }
    public event Func<SecurityEvidence, Task>? EvidenceObserved;
    /// <summary>
    /// Field names from each file's latest "#Fields:" header. When a file has no entry here, Parse
    /// falls back to the bracketed-timestamp regex.
    /// </summary>
    private readonly Dictionary<string, string[]> _fields = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Existing log directories from the last discovery, refreshed at most every 15 seconds.
    /// </summary>
    private readonly HashSet<string> _resolvedRoots = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset _nextDiscovery = DateTimeOffset.MinValue;
    /// <summary>
    /// Parsed log lines and qualifying 1309 records, kept for three minutes so CorrelateAsync can
    /// pair them with logon failures.
    /// </summary>
    private readonly List<IisEntry> _web = [];
    /// <summary>
    /// Filtered 4625 records still waiting for a matching web request.
    /// </summary>
    private readonly List<WindowsEventRecord> _failures = [];
    /// <summary>
    /// Per-client queues of 4xx entries in arrival order. Every access to them takes _fourXxSync.
    /// </summary>
    private readonly Dictionary<string, Queue<IisEntry>> _fourXxWindows = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _fourXxSync = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private WindowsEventSubscription? _securityEvents;
    private WindowsEventSubscription? _aspNetEvents;

    /// <summary>
    /// The linked source lets either the caller's token or StopAsync cancel the loop. Calls made
    /// while disabled or already running do nothing.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!Enabled || IsRunning) return Task.CompletedTask;
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _loop = Task.Run(() => LoopAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }
    /// <summary>
    /// The caller's token only bounds the wait. A cancelled loop or a timed-out wait surfaces as
    /// OperationCanceledException, which is swallowed.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_cts is null) return;
        _cts.Cancel();
        if (_loop is not null) try { await _loop.WaitAsync(cancellationToken); } catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Gives the loop two seconds to stop, then disposes any subscriptions the loop's finally block
    /// has not already released.
    /// </summary>
    public async ValueTask DisposeAsync() { using CancellationTokenSource cleanup = new(TimeSpan.FromSeconds(2)); await StopAsync(cleanup.Token); if (_securityEvents is not null) await _securityEvents.DisposeAsync(); if (_aspNetEvents is not null) await _aspNetEvents.DisposeAsync(); _cts?.Dispose(); }

    /// <summary>
    /// Returns at once off Windows. The subscriptions are created fresh on each start, with XPath
    /// filters for event 4625 in Security and event 1309 in Application.
    /// </summary>
    private async Task LoopAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return;
        _securityEvents = new("Security", "*[System[(EventID=4625)]]");
        _aspNetEvents = new("Application", "*[System[(EventID=1309)]]");
        _securityEvents.Start();
        _aspNetEvents.Start();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Uses the same clamp as Emit4xxAnomalyAsync. For example, a configured 5
                    // becomes 10 seconds and 7200 becomes 3600.
                    DateTimeOffset evidenceRetentionCutoff = DateTimeOffset.UtcNow.AddSeconds(-Math.Clamp(_options.IisProtection.FourXxWindowSeconds, 10, 3600));
                    lock (_fourXxSync)
                    {
                        // Drops queues whose newest entry is older than the window, measured
                        // against wall-clock time. Emit4xxAnomalyAsync measures its cutoff from
                        // entry time instead.
                        foreach (string clientIp in _fourXxWindows
                            .Where(kv => kv.Value.Count == 0 || kv.Value.Max(x => x.Time) < evidenceRetentionCutoff)
                            .Select(kv => kv.Key)
                            .ToArray())
                            _fourXxWindows.Remove(clientIp);
                    }
                    // Forgets offsets and headers for files that no longer exist, so they drop out
                    // of the next saved cursor file.
                    foreach (string expired in _offsets.Keys.Where(f => !File.Exists(f)).ToArray())
                    {
                        _offsets.Remove(expired);
                        _fields.Remove(expired);
                    }
                    // Both event queues are drained before the logs are read, and correlation runs
                    // last. This way failures and requests gathered in the same pass can pair.
                    DrainSecurityEvents();
                    DrainAspNet1309Events();
                    await ReadIisAsync(ct);
                    await CorrelateAsync();
                    // Cleared only after a full pass succeeds. Any other exception stores its
                    // message, and the loop carries on after the delay.
                    LastError = null;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex) { LastError = ex.Message; }
                // The delay sits outside the inner try. Cancellation here leaves the while loop
                // and runs the finally block.
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
            }
        }
        finally
        {
            // Nulling the fields turns the drain methods into no-ops and stops DisposeAsync from
            // disposing these subscriptions again.
            await _securityEvents.DisposeAsync();
            await _aspNetEvents.DisposeAsync();
            _securityEvents = null; _aspNetEvents = null;
        }
    }
    /// <summary>
    /// Keeps a 4625 record only if its ProcessName ends in the IIS worker path or its
    /// SubjectUserName is RDWebAccess. All other records are read and discarded.
    /// </summary>
    private void DrainSecurityEvents()
    {
        if (_securityEvents is null) return;
        while (_securityEvents.TryRead(out WindowsEventRecord e))
        {
            e.Data.TryGetValue("ProcessName", out var proc);
            e.Data.TryGetValue("SubjectUserName", out var caller);
            if (proc?.EndsWith(@"\inetsrv\w3wp.exe", StringComparison.OrdinalIgnoreCase) == true ||
                string.Equals(caller, "RDWebAccess", StringComparison.OrdinalIgnoreCase))
                _failures.Add(e);
        }
    }
    /// <summary>
    /// Needs at least 22 ordered data items and checks several fixed positions, including that item
    /// 21 parses as an IP address. A matching record becomes an entry with method "ASP.NET-1309",
    /// item 20 as path, empty referrer, status 0 and no source file.
    /// </summary>
    private void DrainAspNet1309Events()
    {
        if (_aspNetEvents is null) return;
        while (_aspNetEvents.TryRead(out WindowsEventRecord e))
        {
            IReadOnlyList<string> d = e.OrderedData;
            if (d is { Count: >= 22 } && d[0] == "3005" && d[8].Contains("/RDWeb/Pages", StringComparison.OrdinalIgnoreCase) && d[15].Equals("w3wp.exe", StringComparison.OrdinalIgnoreCase) && d[16].Contains("RDWebAccess", StringComparison.OrdinalIgnoreCase) && d[18].Contains("TSFormAuthTicketInfo", StringComparison.OrdinalIgnoreCase) && IPAddress.TryParse(d[21], out _))
                _web.Add(new(e.Timestamp, "ASP.NET-1309", d[20], d[21], "", 0, null));
        }
    }
    /// <summary>
    /// Scans recursively only for .log files written within the last two days. A root that fails to
    /// enumerate is skipped for this pass.
    /// </summary>
    private async Task ReadIisAsync(CancellationToken ct)
    {
        if (DateTimeOffset.UtcNow >= _nextDiscovery)
        {
            _resolvedRoots.Clear();
            foreach (string root in WebLogSourceDiscovery.Discover(_options.IisProtection))
                if (Directory.Exists(root)) _resolvedRoots.Add(root);
            _nextDiscovery = DateTimeOffset.UtcNow.AddSeconds(15);
        }
        bool changed = false;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Clamped to 1..720 hours, so 0 becomes 1 and 1000 becomes 720.
        int historyHours = Math.Clamp(_options.StartupHistoryHours, 1, 720);
        DateTimeOffset historyCutoff = now.AddHours(-historyHours);
        // Startup backfill reads at most the final 16 MiB of a file.
        const long maxBackfillBytes = 16L * 1024 * 1024;
        HashSet<string> files = new(StringComparer.OrdinalIgnoreCase);
        foreach (string root in _resolvedRoots.ToArray())
        {
            string[] recentLogs;
            try { recentLogs = Directory.EnumerateFiles(root, "*.log", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).Where(x => File.GetLastWriteTimeUtc(x) > DateTime.UtcNow.AddDays(-2)).ToArray(); } catch { continue; }
            foreach (string file in recentLogs)
            {
                files.Add(file);
                FileInfo info = new(file);
                if (!_fields.ContainsKey(file)) ReadHeader(file);
                bool startupBackfill = false;
                // For a file first seen in the first pass, recent with backfill enabled, reading
                // starts 16 MiB before the end: a 20 MiB file starts at 4 MiB and a 3 MiB file at
                // 0. Other first-pass files start at their end. Files first seen in later passes
                // are read from the beginning.
                if (!_offsets.TryGetValue(file, out long offset))
                {
                    ReadHeader(file);
                    if (!_initialDiscoveryCompleted)
                    {
                        if (_options.ProcessExistingEventsOnStartup && info.LastWriteTimeUtc >= historyCutoff.UtcDateTime)
                        {
                            offset = Math.Max(0, info.Length - maxBackfillBytes);
                            startupBackfill = true;
                        }
                        else
                            offset = info.Length;
                    }
                    else
                        offset = 0;
                    // The start offset is stored before the file is opened, so it is saved even if
                    // the read below fails.
                    _offsets[file] = offset;
                    changed = true;
                }
                try
                {
                    using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    // A file shorter than its cursor has been truncated or replaced. Reading
                    // restarts at zero and the header is re-read.
                    if (stream.Length < offset) { offset = 0; _fields.Remove(file); ReadHeader(file); }
                    stream.Seek(offset, SeekOrigin.Begin);
                    using StreamReader reader = new(stream);
                    // A backfill start in the middle of a file usually lands mid-line, so that
                    // first partial line is discarded.
                    if (startupBackfill && offset > 0) await reader.ReadLineAsync(ct);
                    for (string? line; (line = await reader.ReadLineAsync(ct)) is not null;)
                    {
                        // A last line without its line break is still being written; the cursor stays at its start.
                        if (LogTail.RewindUnfinishedLine(reader, stream, line)) break;
                        // A header found mid-file replaces the field list for all lines after it.
                        if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase)) { _fields[file] = line[8..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries); continue; }
                        var entry = Parse(file, line);
                        // Backfilled lines older than the history cutoff are skipped but still
                        // move the cursor forward.
                        if (entry is null || (startupBackfill && entry.Time < historyCutoff)) continue;
                        _web.Add(entry);
                        _lastIisReadAt = DateTimeOffset.UtcNow;
                        _lastIisFile = file;
                        // A probe match emits its own evidence and keeps the entry out of 4xx
                        // counting.
                        if (!await EmitProbeAsync(entry))
                            await Emit4xxAnomalyAsync(entry);
                    }
                    _offsets[file] = stream.Position;
                    changed = true;
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        _filesSeen = files.Count;
        // From here on, newly appearing files are read from their start.
        _initialDiscoveryCompleted = true;
        if (changed) SaveCursors();
    }
    /// <summary>
    /// Ignores entries with blank paths or negative offsets. Any read or parse error leaves the
    /// dictionary as it was.
    /// </summary>
    private void LoadCursors()
    {
        try
        {
            if (!File.Exists(_cursorPath)) return;
            Dictionary<string, long>? loaded = JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(_cursorPath));
            if (loaded is null) return;
            foreach (KeyValuePair<string, long> cursor in loaded)
                if (!string.IsNullOrWhiteSpace(cursor.Key) && cursor.Value >= 0) _offsets[cursor.Key] = cursor.Value;
        }
        catch { /* A corrupt cursor file must never prevent detection startup. */ }
    }
    /// <summary>
    /// Writing to a temporary file and moving it over the target replaces the cursor file in one
    /// step instead of rewriting it in place.
    /// </summary>
    private void SaveCursors()
    {
        try
        {
            string? directory = Path.GetDirectoryName(_cursorPath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            string temp = _cursorPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_offsets));
            File.Move(temp, _cursorPath, overwrite: true);
        }
        catch { /* Persistence is best-effort; detection continues with live tails. */ }
    }
    /// <summary>
    /// Lists up to 25 tracked files that still exist, newest write first. Stored offset and current
    /// length appear side by side, so their gap shows unread bytes.
    /// </summary>
    public IisLogDiagnostics GetDiagnostics()
    {
        var roots = _resolvedRoots.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        var tracked = _offsets.Keys
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Take(25)
            .Select(path =>
            {
                _offsets.TryGetValue(path, out long offset);
                FileInfo info = new(path);
                return new IisLogFileDiagnostic(path, offset, info.Length, File.GetLastWriteTimeUtc(path));
            })
            .ToArray();
        return new(Enabled, IsRunning, roots, tracked, _filesSeen, _lastIisReadAt == DateTimeOffset.MinValue ? null : _lastIisReadAt, _lastIisFile, _cursorPath, LastError);
    }

    /// <summary>
    /// Looks at most 40 lines deep for "#Fields:" and stores the space-separated names after that
    /// 8-character prefix. If none is found, or the file cannot be opened, _fields is left
    /// unchanged.
    /// </summary>
    private void ReadHeader(string file)
    { try { using StreamReader reader = new(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)); for (int i = 0; i < 40 && reader.ReadLine() is string line; i++) if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase)) { _fields[file] = line[8..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries); return; } } catch { } }

    /// <summary>
    /// Buffers older than three minutes are trimmed first, so an unmatched failure is retried on
    /// each pass for up to three minutes.
    /// </summary>
    private async Task CorrelateAsync()
    {
        DateTimeOffset cutoff = DateTimeOffset.UtcNow.AddMinutes(-3);
        _web.RemoveAll(x => x.Time < cutoff);
        _failures.RemoveAll(x => x.Timestamp < cutoff);
        foreach (WindowsEventRecord failure in _failures.ToArray())
        {
            // A candidate is an unused POST whose path ends in /login.aspx (query ignored), or a
            // 1309 entry, within 4 seconds of the failure. POSTs win over 1309 entries, then the
            // closest time wins. Example: a POST 3 seconds away beats a 1309 entry 1 second away.
            IisEntry? match = _web.Where(x => !x.Used && ((x.Method == "POST" && x.Path.Split('?')[0].EndsWith("/login.aspx", StringComparison.OrdinalIgnoreCase)) || x.Method == "ASP.NET-1309") && Math.Abs((x.Time - failure.Timestamp).TotalSeconds) <= 4)
                .OrderByDescending(x => x.Method == "POST").ThenBy(x => Math.Abs((x.Time - failure.Timestamp).TotalMilliseconds)).FirstOrDefault();
            if (match is null) continue;
            // Marking the entry used stops one request from explaining two failures.
            match.Used = true; _failures.Remove(failure);
            failure.Data.TryGetValue("TargetUserName", out var user);
            // 1309 entries have an empty referrer, so they are always labelled "RDWeb".
            string protocol = match.Referrer.Contains("/RDWeb/webclient", StringComparison.OrdinalIgnoreCase) ? "RDWeb HTML5" : "RDWeb";
            // Matches from 1309 entries have no source file, so LogFile records "EventLog".
            await EmitAsync(new(Guid.NewGuid(), failure.Timestamp, Id, "authentication_failure", protocol, match.ClientIp, user, failure.Computer, 4625, EvidenceSeverity.Warning, $"Failed {protocol} authentication for {user ?? "unknown user"} from {match.ClientIp}", new Dictionary < string, string?> { ["Uri"] = match.Path, ["MatchSource"] = match.Method, ["IisStatus"] = match.Status.ToString(CultureInfo.InvariantCulture), ["SecurityRecordId"] = failure.RecordId.ToString(CultureInfo.InvariantCulture), ["LogFile"] = match.SourceFile ?? "EventLog" }));
        }
    }

    /// <summary>
    /// Returns whether a pattern matched, which tells ReadIisAsync whether to skip 4xx counting.
    /// </summary>
    private async Task<bool> EmitProbeAsync(IisEntry e)
    {
        var match = HttpProtectionMatcher.Match(_options.IisProtection, e.Path);
        if (match is null) return false;
        await EmitAsync(new(Guid.NewGuid(), e.Time, Id, "dangerous_probe", "HTTP", e.ClientIp, null, Environment.MachineName, null, match.Severity, $"Web attack pattern matched '{match.Pattern}': {e.Method} {match.NormalizedPath}", new Dictionary < string, string?> { ["Pattern"] = match.Pattern, ["Method"] = e.Method, ["Uri"] = match.NormalizedPath, ["Status"] = e.Status.ToString(CultureInfo.InvariantCulture), ["LogFile"] = e.SourceFile ?? "unknown", ["ImmediateBlock"] = match.ImmediateBlock.ToString(), ["RuleClass"] = match.RuleClass, ["WebProfile"] = _options.IisProtection.WebProtectionProfile }));
        return true;
    }

    /// <summary>
    /// Acts only when detection is enabled and the status is 400..499. Window is clamped to
    /// 10..3600 seconds and minimum requests to 2..10000. Minimum distinct paths is clamped to
    /// 2..minimum requests, so settings of 5 and 50 give 5.
    /// </summary>
    private async Task Emit4xxAnomalyAsync(IisEntry e)
    {
        IisProtectionOptions options = _options.IisProtection;
        if (!options.Enable4xxAnomalyDetection || e.Status < 400 || e.Status > 499) return;
        int windowSeconds = Math.Clamp(options.FourXxWindowSeconds, 10, 3600);
        int minimumRequests = Math.Clamp(options.FourXxMinRequests, 2, 10000);
        int minimumDistinctPaths = Math.Clamp(options.FourXxMinDistinctPaths, 2, minimumRequests);
        int requestCount, distinctPathCount;
        Dictionary<int, int> statusCounts;
        string statusSummary;

        // The cutoff counts back from the entry's own log time, so backfilled lines are windowed
        // by when they were logged.
        DateTimeOffset cutoff = e.Time.AddSeconds(-windowSeconds);
        lock (_fourXxSync)
        {
            if (!_fourXxWindows.TryGetValue(e.ClientIp, out Queue<IisEntry>? window))
            {
                window = new Queue<IisEntry>();
                _fourXxWindows[e.ClientIp] = window;
            }

            // Entries arrive in log order, so expired ones are removed from the front of the
            // queue.
            while (window.Count > 0 && window.Peek().Time < cutoff)
                window.Dequeue();
            window.Enqueue(e);
            requestCount = window.Count;
            distinctPathCount = window.Select(x => x.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            statusCounts = window.GroupBy(x => x.Status).ToDictionary(g => g.Key, g => g.Count());

            // Keep the per-IP state bounded and remove clients whose whole window has expired.
            if (_fourXxWindows.Count > 4096)
            {
                // Only runs above 4096 tracked clients. It removes at most 1024 whose newest entry
                // is older than the current cutoff.
                foreach (string key in _fourXxWindows
                    .Where(kv => kv.Value.Count == 0 || kv.Value.Last().Time < cutoff)
                    .Select(kv => kv.Key)
                    .Take(1024)
                    .ToArray())
                    _fourXxWindows.Remove(key);
            }
        }

        // Once the thresholds are met, each further 4xx entry from that client inside the window
        // emits another piece of evidence.
        if (requestCount < minimumRequests || distinctPathCount < minimumDistinctPaths) return;
        // Sorted by status code. Three 404s and one 403 give "1x403, 3x404".
        statusSummary = string.Join(", ", statusCounts.OrderBy(x => x.Key).Select(x => $"{x.Value}x{x.Key}"));

        await EmitAsync(new SecurityEvidence(Guid.NewGuid(), e.Time, Id,
            "http_4xx_enumeration", "HTTP", e.ClientIp, null, Environment.MachineName, null,
            EvidenceSeverity.Warning,
            $"Excessive HTTP 4xx activity: {requestCount} responses across {distinctPathCount} distinct paths in {windowSeconds}s ({statusSummary}); latest {e.Status} {e.Method} {e.Path}",
            new Dictionary<string, string?>
            {
                ["Method"] = e.Method,
                ["Uri"] = e.Path,
                ["Status"] = e.Status.ToString(CultureInfo.InvariantCulture),
                ["WindowSeconds"] = windowSeconds.ToString(CultureInfo.InvariantCulture),
                ["Requests"] = requestCount.ToString(CultureInfo.InvariantCulture),
                ["DistinctPaths"] = distinctPathCount.ToString(CultureInfo.InvariantCulture),
                ["StatusCounts"] = statusSummary
            }));
    }

    private async Task EmitAsync(SecurityEvidence e)
    {
        // Collector heartbeat must reflect the most recent observed activity rather
        // than merely the last blocked probe.
        LastEventAt = e.Timestamp;
        if (EvidenceObserved is not null) await EvidenceObserved(e);
    }
    private static bool Wildcard(string value, string pattern) => !string.IsNullOrWhiteSpace(pattern) && Regex.IsMatch(value, "^" + Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// When a header is known, the line is split on single spaces and must have at least as many
    /// parts as there are fields. Date and time are read as UTC, and the query is appended unless
    /// it is empty or "-". Lines with an invalid client IP are rejected, and an unparsable status
    /// becomes 0.
    /// </summary>
    private IisEntry? Parse(string file, string line)
    {
        if (string.IsNullOrWhiteSpace(line) || line[0] == '#') return null;
        if (_fields.TryGetValue(file, out string[]? fields))
        {
            string[] parts = line.Split(' ');
            string Value(string name)
            {
                int index = Array.FindIndex(fields, f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
                return index < 0 || index >= parts.Length ? "" : parts[index];
            }
            if (parts.Length < fields.Length) return null;
            if (!DateTimeOffset.TryParseExact(Value("date") + " " + Value("time"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset time)) return null;
            string method = Value("cs-method");
            string path = Value("cs-uri-stem");
            string query = Value("cs-uri-query");
            if (!string.IsNullOrWhiteSpace(query) && query != "-") path = path + "?" + query;
            string clientIp = Value("c-ip");
            if (!IPAddress.TryParse(clientIp, out _)) return null;
            int.TryParse(Value("sc-status"), out int status);
            // '+' becomes a space before URL-decoding.
            string referrer = WebUtility.UrlDecode(Value("cs(Referer)").Replace('+', ' '));
            return new(time, method, path, clientIp, referrer, status, file);
        }
        // Fallback for lines with no header. It matches an IP, two tokens, a bracketed time with
        // offset, a quoted method and path with optional protocol, a three-digit status, then an
        // optional size and quoted referrer.
        Match m = Regex.Match(line, "^(?<ip>\\S+) \\S+ \\S+ \\[(?<time>[^\\]]+)\\] \"(?<method>[A-Z]+) (?<path>\\S+)(?: HTTP/[^\"]+)?\" (?<status>\\d{3})(?: \\S+)?(?: \"(?<ref>[^\"]*)\")?");
        if (!m.Success || !IPAddress.TryParse(m.Groups["ip"].Value, out _)) return null;
        if (!DateTimeOffset.TryParseExact(m.Groups["time"].Value, "dd/MMM/yyyy:HH:mm:ss zzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset timestamp)) return null;
        int.TryParse(m.Groups["status"].Value, out int code);
        return new(timestamp, m.Groups["method"].Value, m.Groups["path"].Value, m.Groups["ip"].Value, m.Groups["ref"].Value, code, file);
    }

    /// <summary>
    /// Immutable apart from Used, which CorrelateAsync sets once an entry is paired.
    /// </summary>
    private sealed class IisEntry(DateTimeOffset time, string method, string path, string clientIp, string referrer, int status, string? sourceFile)
    { public DateTimeOffset Time { get; } = time; public string Method { get; } = method; public string Path { get; } = path; public string ClientIp { get; } = clientIp; public string Referrer { get; } = referrer; public int Status { get; } = status; public string? SourceFile { get; } = sourceFile; public bool Used { get; set; } }
    private static class WebLogSourceDiscovery
    {
        /// <summary>
        /// Additional roots are always added, with surrounding quotes trimmed and environment
        /// variables expanded. With auto-discovery off, only LogRoot is added. Only directories
        /// that exist are returned.
        /// </summary>
        public static IEnumerable<string> Discover(IisProtectionOptions o)
        {
            HashSet<string> roots = new(StringComparer.OrdinalIgnoreCase);
            void Add(string? path) { if (!string.IsNullOrWhiteSpace(path)) roots.Add(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'))); }
            foreach (string root in o.AdditionalLogRoots ?? []) Add(root);
            if (!o.AutoDiscoverLogSources) { Add(o.LogRoot); return roots; }
            if (OperatingSystem.IsWindows()) { if (o.EnableIis) DiscoverIis(Add); foreach (string root in DiscoverServiceRoots()) { if (o.EnableApache) { Add(Path.Combine(root, "logs")); ParseDirectives(root, ["httpd.conf", "apache2.conf"], ["CustomLog", "ErrorLog"], Add); } if (o.EnableNginx) { Add(Path.Combine(root, "logs")); ParseDirectives(root, ["nginx.conf"], ["access_log", "error_log"], Add); } if (o.EnableTomcat) Add(Path.Combine(root, "logs")); if (o.EnableWildFly) Add(Path.Combine(root, "standalone", "log")); } Add(o.LogRoot); }
            return roots.Where(Directory.Exists);
        }
        /// <summary>
        /// Collects every directory attribute of logFile and centralW3CLogFile elements in
        /// applicationHost.config. The default inetpub log path is always added, even if the config
        /// cannot be read.
        /// </summary>
        private static void DiscoverIis(Action<string?> add)
        {
            string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "inetsrv", "config", "applicationHost.config"); try { if (File.Exists(config)) { string text = File.ReadAllText(config); foreach (Match m in Regex.Matches(text, "<logFile[^>]*\\bdirectory=\"(?<p>[^\"]+)\"", RegexOptions.IgnoreCase)) add(m.Groups["p"].Value); foreach (Match m in Regex.Matches(text, "<centralW3CLogFile[^>]*\\bdirectory=\"(?<p>[^\"]+)\"", RegexOptions.IgnoreCase)) add(m.Groups["p"].Value); } } catch { } add(@"%SystemDrive%\inetpub\logs\LogFiles");
        }
        /// <summary>
        /// Takes services whose ImagePath names one of the listed servers. It adds the executable's
        /// directory and that directory's parent, using the quoted part when the path starts with a
        /// quote. Fixed candidate folders are added when they exist.
        /// </summary>
        private static IEnumerable<string> DiscoverServiceRoots()
        {
            HashSet<string> roots = new(StringComparer.OrdinalIgnoreCase); try { using RegistryKey? services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"); if (services is not null) foreach (string name in services.GetSubKeyNames()) { using RegistryKey? key = services.OpenSubKey(name); if (key?.GetValue("ImagePath") is not string image || (!image.Contains("httpd", StringComparison.OrdinalIgnoreCase) && !image.Contains("nginx", StringComparison.OrdinalIgnoreCase) && !image.Contains("tomcat", StringComparison.OrdinalIgnoreCase) && !image.Contains("wildfly", StringComparison.OrdinalIgnoreCase) && !image.Contains("jboss", StringComparison.OrdinalIgnoreCase))) continue; string command = Environment.ExpandEnvironmentVariables(image.Trim()); string? executableDirectory = Path.GetDirectoryName(command.StartsWith('"') ? command.TrimStart('"').Split('"')[0] : command.Split(' ')[0]); if (!string.IsNullOrWhiteSpace(executableDirectory)) { roots.Add(executableDirectory); string? parent = Directory.GetParent(executableDirectory)?.FullName; if (parent is not null) roots.Add(parent); } } } catch { } foreach (string candidate in new[] { @"C:\Apache24", @"C:\nginx", @"C:\Tomcat", @"C:\wildfly", @"C:\Program Files\Apache Software Foundation" }) if (Directory.Exists(candidate)) roots.Add(candidate); return roots;
        }
        /// <summary>
        /// Reads up to 20 matching config files under the root and takes the first token after each
        /// directive. Relative values resolve against the config file's folder. For example,
        /// "CustomLog logs/access.log combined" in C:\Apache24\conf\httpd.conf adds
        /// C:\Apache24\conf\logs.
        /// </summary>
        private static void ParseDirectives(string root, string[] configNames, string[] directives, Action<string?> add)
        {
            try { foreach (string file in Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories).Where(x => configNames.Contains(Path.GetFileName(x), StringComparer.OrdinalIgnoreCase)).Take(20)) foreach (string line in File.ReadLines(file)) foreach (string directive in directives) if (line.TrimStart().StartsWith(directive + " ", StringComparison.OrdinalIgnoreCase)) { string value = line.Trim()[directive.Length..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0].Trim('"'); if (!Path.IsPathRooted(value)) value = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, value)); add(Path.GetDirectoryName(value)); } } catch { }
        }
    }
}
