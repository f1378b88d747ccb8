/*
 * Watches configured text log files for lines that match a regex and raises security evidence for
 * each matching line that yields a parseable source IP. StartAsync launches a background loop that
 * re-reads the monitor definitions every two seconds, resolves each monitor's files and tails them
 * from in-memory byte offsets, so each line is evaluated once. The offsets, the set of monitors
 * past their first pass, and a per-monitor settings signature are kept by that loop. Static
 * helpers list candidate files, read a tail sample, test a definition against sample text and
 * suggest regexes. A small process runner locates and runs external commands with a timeout.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privedor.Guard.Core;
using Privedor.Guard.Collectors.Windows;

namespace Privedor.Guard.Collectors.Linux;

/// <summary>
/// Exit code plus the full captured standard output and standard error of one finished process.
/// </summary>
internal sealed record CommandResult(int ExitCode, string Output, string Error);

internal static class CommandRunner
{
    /// <summary>
    /// Arguments go through ArgumentList, so each one reaches the process as a single argument
    /// without shell quoting; the process is killed if it runs longer than timeoutSeconds, 20 by
    /// default.
    /// </summary>
    public static async Task<CommandResult> RunAsync(string file, IEnumerable<string> arguments, CancellationToken ct, int timeoutSeconds = 20)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var a in arguments) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException($"Unable to start {file}.");
        // Both streams are read concurrently before the wait starts, so a child that fills one
        // redirected pipe does not stall while waiting to exit.
        var output = p.StandardOutput.ReadToEndAsync(ct);
        var error = p.StandardError.ReadToEndAsync(ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        // On cancellation the process tree is killed and kill errors are ignored; the outer token
        // then decides the outcome: caller cancellation is rethrown, otherwise the timeout is
        // reported as a TimeoutException.
        try { await p.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) { try { p.Kill(true); } catch { } if (ct.IsCancellationRequested) throw; throw new TimeoutException($"{file} timed out."); }
        // The reads are awaited only after exit, when the pipes have closed and both reads can
        // finish.
        return new CommandResult(p.ExitCode, await output, await error);
    }

    public static string? Find(params string[] names)
    {
        // Candidate directories are PATH in order followed by common system binary directories,
        // de-duplicated; each name is tried across all directories before the next name, and the
        // first existing file wins, or null if none exists.
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.None).Concat(["/usr/sbin", "/sbin", "/usr/bin", "/bin"]).Distinct();
        return names.SelectMany(n => dirs.Select(d => Path.Combine(d, n))).FirstOrDefault(File.Exists);
    }
}

public sealed class CustomLogMonitorCollector : ISecurityCollector, IAsyncDisposable
{
    /// <summary>
    /// _cts and _loop belong to the current run; a new StartAsync replaces both.
    /// </summary>
    private readonly GuardOptions _options; private CancellationTokenSource? _cts; private Task? _loop;
    /// <summary>
    /// Key is "monitorId|path", value is the byte offset where the next unread line starts.
    /// </summary>
    private readonly Dictionary<string, long> _offsets = new(StringComparer.Ordinal);
    private readonly HashSet<string> _initializedMonitors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last path-settings signature seen per monitor id; a change resets that monitor's offsets and
    /// first-pass state.
    /// </summary>
    private readonly Dictionary<string, string> _signatures = new(StringComparer.OrdinalIgnoreCase);

    public bool Enabled { get; set; } = true;
    public CustomLogMonitorCollector(GuardOptions options) => _options = options;
    public string Id => "custom-monitors";
    public string DisplayName => "Custom monitors (log files)";
    /// <summary>
    /// True while a loop task exists and has not finished, which is what keeps StartAsync from
    /// launching a second loop.
    /// </summary>
    public bool IsRunning => _loop is { IsCompleted: false };
    public DateTimeOffset? LastEventAt { get; private set; }
    public string? LastError { get; private set; }
    public event Func<SecurityEvidence, Task>? EvidenceObserved;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Disabled collectors and an already running loop make this a no-op.
        if (!Enabled || IsRunning) return Task.CompletedTask;
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _loop = Task.Run(() => LoopAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Stop only signals cancellation and waits; the token source is kept until DisposeAsync.
        if (_cts is null) return;
        _cts.Cancel();
        if (_loop is not null)
        {
            try
            {
                await _loop.WaitAsync(cancellationToken);
            }
            catch
            {
                // Best effort: stopping must not fail while the monitor loop is shutting down.
            }
        }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Only enabled monitors whose SourceType is LogFile are read here; other source
                // types are skipped.
                foreach (var monitor in Snapshot().Where(m => m.Enabled && IsLogFile(m)))
                    await ReadMonitorAsync(monitor, ct);
                // A pass that completes without throwing clears the error, though per-file IO
                // errors set inside ReadMonitorAsync survive because they are caught there.
                LastError = null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { LastError = ex.Message; }
            // Cancellation during this delay throws out of the loop, ending the task as cancelled;
            // StopAsync absorbs that.
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
    }

    /// <summary>
    /// Each pass works on copies, so edits to the options during a pass do not change the
    /// definitions being read.
    /// </summary>
    private List<CustomMonitorDefinition> Snapshot() => (_options.CustomMonitors ?? []).Select(Clone).ToList();

    private async Task ReadMonitorAsync(CustomMonitorDefinition monitor, CancellationToken ct)
    {
        var signature = Signature(monitor);
        // A first sighting or changed path settings drop every offset for this monitor and clear
        // its first-pass flag, so StartAtEnd applies again to the new file set. MatchRegex is not
        // part of the signature, so regex edits keep positions.
        if (!_signatures.TryGetValue(monitor.Id, out var oldSignature) || !string.Equals(oldSignature, signature, StringComparison.Ordinal))
        {
            foreach (var key in _offsets.Keys.Where(k => k.StartsWith(monitor.Id + "|", StringComparison.OrdinalIgnoreCase)).ToArray()) _offsets.Remove(key);
            _initializedMonitors.Remove(monitor.Id);
            _signatures[monitor.Id] = signature;
        }
        var files = ResolveLogFiles(monitor);
        var active = new HashSet<string>(files.Select(p => Key(monitor, p)), StringComparer.Ordinal);
        // Offsets for files no longer matched by the settings are kept if the file still exists,
        // so re-matching it later resumes where it left off.
        foreach (var stale in _offsets.Keys.Where(k => k.StartsWith(monitor.Id + "|", StringComparison.OrdinalIgnoreCase) && !active.Contains(k)).ToArray())
        {
            // Only forget genuinely deleted files.
            if (!File.Exists(stale[(monitor.Id.Length + 1)..])) _offsets.Remove(stale);
        }
        // The first pass after start or after a settings change is the only one where StartAtEnd
        // skips existing content; files appearing later are read from offset 0.
        var initialPass = !_initializedMonitors.Contains(monitor.Id);
        foreach (var path in files)
        {
            var key = Key(monitor, path);
            try
            {
                await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (!_offsets.TryGetValue(key, out var start))
                {
                    // Example: a 5000-byte file seen on the first pass with StartAtEnd starts at
                    // 5000 and is skipped this time; the same file found on a later pass starts at
                    // 0.
                    start = monitor.StartAtEnd && initialPass ? fs.Length : 0;
                    _offsets[key] = start;
                    if (start == fs.Length && start > 0) continue;
                }
                if (fs.Length < start) start = 0; // File was replaced/truncated; it is read from the beginning.
                fs.Seek(start, SeekOrigin.Begin);
                using var reader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
                while (!reader.EndOfStream)
                {
                    var line = await reader.ReadLineAsync(ct);
                    if (line is null) break;
                    // A last line without its line break is still being written; the offset stays
                    // at its start so the next pass reads it whole.
                    if (LogTail.RewindUnfinishedLine(reader, fs, line)) break;
                    await EvaluateAsync(monitor, path, line, DateTimeOffset.Now, ct);
                }
                // The reader ran to EndOfStream, so the stream position is the end of the data
                // consumed, or the start of an unfinished last line. The next pass resumes there.
                _offsets[key] = fs.Position;
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (IOException ex) { LastError = $"{monitor.Name}: {ex.Message}"; }
            catch (UnauthorizedAccessException ex) { LastError = $"{monitor.Name}: {ex.Message}"; }
        }
        // Marked only after all files were visited, so every file found on the first pass gets the
        // StartAtEnd treatment.
        _initializedMonitors.Add(monitor.Id);
    }

    private async Task EvaluateAsync(CustomMonitorDefinition monitor, string path, string text, DateTimeOffset timestamp, CancellationToken ct)
    {
        // Without a match regex nothing is evaluated.
        if (string.IsNullOrWhiteSpace(monitor.MatchRegex)) return;
        Match match;
        // The one-second timeout bounds each match; any exception, including a timeout, records
        // LastError and drops just this line.
        try { match = Regex.Match(text, monitor.MatchRegex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)); }
        catch (Exception ex) { LastError = $"{monitor.Name}: invalid match regex: {ex.Message}"; return; }
        if (!match.Success) return;
        var ip = Extract(monitor.SourceIpRegex, text, "ip");
        if (string.IsNullOrWhiteSpace(ip) || !IPAddress.TryParse(ip, out var parsedIp)) return;
        ip = parsedIp.ToString();
        var user = Extract(monitor.UsernameRegex, text, "user");
        // Severity parses case-insensitively from the monitor's text; an empty or unknown value
        // becomes High.
        var severity = Enum.TryParse<EvidenceSeverity>(monitor.Severity, true, out var parsed) ? parsed : EvidenceSeverity.High;
        var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CustomMonitorId"] = monitor.Id,
            ["CustomMonitorName"] = monitor.Name,
            ["SourceType"] = "LogFile",
            ["LogFile"] = path,
            ["MatchedText"] = Truncate(match.Value, 1000)
        };
        var evidence = new SecurityEvidence(Guid.NewGuid(), timestamp, string.IsNullOrWhiteSpace(monitor.Name) ? "Custom monitor" : monitor.Name.Trim(), string.IsNullOrWhiteSpace(monitor.Category) ? "custom_event" : monitor.Category.Trim(), string.IsNullOrWhiteSpace(monitor.Protocol) ? "Custom" : monitor.Protocol.Trim(), ip, user, Environment.MachineName, null, severity, $"{monitor.Name}: {monitor.Category} from {ip}" + (string.IsNullOrWhiteSpace(user) ? "" : $" ({user})"), tags);
        LastEventAt = timestamp;
        // The handler is awaited, so lines are evaluated one at a time and a handler exception
        // ends the current pass.
        if (EvidenceObserved is not null) await EvidenceObserved(evidence);
    }

    /// <summary>
    /// Returns at most the 250 most recently written files matching pattern, "*.log" when blank; a
    /// missing directory throws DirectoryNotFoundException.
    /// </summary>
    public static IReadOnlyList<object> GetFiles(string directory, string pattern, bool recursive)
    {
        directory = ExpandPath(directory);
        pattern = string.IsNullOrWhiteSpace(pattern) ? "*.log" : pattern.Trim();
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) throw new DirectoryNotFoundException($"The log directory does not exist: {directory}");
        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        return Directory.EnumerateFiles(directory, pattern, option)
            .Select(p => new FileInfo(p))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Take(250)
            .Select(f => (object)new { Path = f.FullName, f.Name, Size = f.Length, LastWriteUtc = f.LastWriteTimeUtc })
            .ToList();
    }

    public static object ReadSample(string path, int maxBytes = 131072)
    {
        path = ExpandPath(path);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("The sample log file does not exist.", path);
        // maxBytes is forced into 4096..262144, so a request for 1000 bytes reads 4096.
        maxBytes = Math.Clamp(maxBytes, 4096, 262144);
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Example: a 300000-byte file with the default 131072 starts reading at 168928.
        long start = Math.Max(0, fs.Length - maxBytes);
        fs.Seek(start, SeekOrigin.Begin);
        using var reader = new StreamReader(fs, Encoding.UTF8, true, 4096, true);
        var content = reader.ReadToEnd();
        if (start > 0)
        {
            int firstNewLine = content.IndexOf('\n');
            // Reading from mid-file usually begins inside a line, so text up to the first newline
            // is dropped unless that would leave nothing.
            if (firstNewLine >= 0 && firstNewLine + 1 < content.Length) content = content[(firstNewLine + 1)..];
        }
        return new { Path = Path.GetFullPath(path), Content = content, Bytes = Encoding.UTF8.GetByteCount(content), FileSize = fs.Length };
    }

    /// <summary>
    /// Runs the same matching and extraction as live evaluation against the whole sample, reporting
    /// problems as a failed result instead of throwing.
    /// </summary>
    public static CustomMonitorTestResult Test(CustomMonitorDefinition monitor, string sample)
    {
        try
        {
            if (monitor is null) return new(false, null, null, "Monitor is missing.");
            if (string.IsNullOrWhiteSpace(monitor.MatchRegex)) return new(false, null, null, "Text-log monitors require a match regex.");
            var m = Regex.Match(sample ?? "", monitor.MatchRegex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            if (!m.Success) return new(false, null, null, "Sample does not match the monitor expression.");
            var ip = Extract(monitor.SourceIpRegex, sample ?? "", "ip");
            var user = Extract(monitor.UsernameRegex, sample ?? "", "user");
            return new(true, ip, user, string.IsNullOrWhiteSpace(ip) ? "Matched, but no source IP was extracted." : "Matched and source IP extracted.");
        }
        catch (Exception ex) { return new(false, null, null, ex.Message); }
    }

    /// <summary>
    /// Builds starter regexes from sample text: an escaped phrase match, an IPv4 capture and, if a
    /// user label is present, a username capture.
    /// </summary>
    public static CustomMonitorSuggestion Suggest(string? sample)
    {
        sample ??= "";
        var searchable = Regex.Replace(sample, "\\s+", " ").Trim();
        var failurePhrases = new[]
        {
            "Unsuccessful login attempts",
            "unsuccessful login", "Access denied", "authentication failed", "authentication failure", "login failed", "login failure",
            "invalid password", "incorrect password", "bad password", "failed logon", "failed login", "failed authentication",
            "530"
        };
        // The first phrase in array order that occurs wins, not the earliest one in the sample.
        var failurePhrase = failurePhrases.FirstOrDefault(x => searchable.Contains(x, StringComparison.OrdinalIgnoreCase));
        var successPhrase = new[]
        {
            "successful login", "login successful", "authentication succeeded", "authentication successful",
            "successfully logged in", "logged in successfully", "login accepted", "authentication accepted"
        }.FirstOrDefault(x => searchable.Contains(x, StringComparison.OrdinalIgnoreCase));
        // When a sample contains phrases from both lists, the phrase from the success list
        // wins and sets the category.
        var phrase = successPhrase ?? failurePhrase;
        // With no phrase found the category still defaults to authentication_failure and the match
        // regex is empty.
        var category = successPhrase is null ? "authentication_failure" : "authentication_success";
        var match = phrase is null ? "" : Regex.Escape(phrase);
        const string ip = @"(?<ip>(?:\d{1,3}\.){3}\d{1,3})";
        var username = "";
        // More specific labels are tried first, so "Username:" is preferred over "User:" and
        // either over "Account:".
        if (Regex.IsMatch(searchable, @"Username\s*[:=]", RegexOptions.IgnoreCase)) username = @"Username\s*[:=]\s*(?<user>[^\s,;]+)";
        else if (Regex.IsMatch(searchable, @"User(?:name)?\s*[:=]", RegexOptions.IgnoreCase)) username = @"User(?:name)?\s*[:=]\s*(?<user>[^\s,;]+)";
        else if (Regex.IsMatch(searchable, @"Account(?:Name)?\s*[:=]", RegexOptions.IgnoreCase)) username = @"Account(?:Name)?\s*[:=]\s*(?<user>[^\s,;]+)";
        var detected = phrase is null
            ? "No common authentication phrase was detected. Enter a stable matching phrase or regex."
            : "Detected " + (successPhrase is null ? "authentication-failure" : "successful-authentication") + " phrase: " + phrase;
        return new(match, ip, username, category, detected);
    }

    /// <summary>
    /// Combines files from LogDirectory with LogFilePath, which may hold wildcards in its file
    /// name; enumeration errors are swallowed and contribute nothing.
    /// </summary>
    private static string[] ResolveLogFiles(CustomMonitorDefinition monitor)
    {
        var list = new List<string>();
        var directory = ExpandPath(monitor.LogDirectory);
        var pattern = string.IsNullOrWhiteSpace(monitor.LogFilePattern) ? "*.log" : monitor.LogFilePattern.Trim();
        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
        {
            try { list.AddRange(Directory.EnumerateFiles(directory, pattern, monitor.LogRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)); } catch { }
        }
        var logFilePath = ExpandPath(monitor.LogFilePath);
        if (!string.IsNullOrWhiteSpace(logFilePath))
        {
            if (logFilePath.IndexOfAny(['*', '?']) >= 0)
            {
                var dir = Path.GetDirectoryName(logFilePath);
                var filePattern = Path.GetFileName(logFilePath);
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir)) { try { list.AddRange(Directory.EnumerateFiles(dir, filePattern, SearchOption.TopDirectoryOnly)); } catch { } }
            }
            else if (File.Exists(logFilePath)) list.Add(logFilePath);
        }
        // Duplicates from both sources collapse, and ordinal sorting gives a stable reading order
        // across passes.
        return list.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Environment variables are expanded first; only a bare "~" or a "~/" prefix maps to the user
    /// profile directory.
    /// </summary>
    private static string ExpandPath(string? value)
    {
        var p = Environment.ExpandEnvironmentVariables(value ?? "").Trim();
        if (p == "~") return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (p.StartsWith("~/", StringComparison.Ordinal)) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), p[2..]);
        return p;
    }

    /// <summary>
    /// Returns null for a blank pattern, no match, or any regex error.
    /// </summary>
    private static string? Extract(string pattern, string text, string group)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return null;
        try
        {
            var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            if (!m.Success) return null;
            if (m.Groups[group].Success) return m.Groups[group].Value.Trim();
            // Falls back to the first capture group, then to the whole match; e.g. "from (\S+)"
            // without an ip group yields group 1.
            return m.Groups.Count > 1 ? m.Groups[1].Value.Trim() : m.Value.Trim();
        }
        catch { return null; }
    }

    private static bool IsLogFile(CustomMonitorDefinition m) => string.Equals(m.SourceType, "LogFile", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only path-selection settings and StartAtEnd form the signature.
    /// </summary>
    private static string Signature(CustomMonitorDefinition m) => $"{m.LogFilePath}|{m.LogDirectory}|{m.LogFilePattern}|{m.LogRecursive}|{m.StartAtEnd}";
    private static string Key(CustomMonitorDefinition m, string path) => m.Id + "|" + path;
    /// <summary>
    /// Cuts to max characters and appends an ellipsis, so the result can be max + 1 characters
    /// long.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max] + "…";
    /// <summary>
    /// EventIds is copied into a new collection, so the clone does not share that list with the
    /// options.
    /// </summary>
    private static CustomMonitorDefinition Clone(CustomMonitorDefinition m) => new() { Id = m.Id, Name = m.Name, Enabled = m.Enabled, SourceType = m.SourceType, EventLogName = m.EventLogName, EventIds = [.. m.EventIds ?? []], EventProvider = m.EventProvider, LogFilePath = m.LogFilePath, LogDirectory = m.LogDirectory, LogFilePattern = m.LogFilePattern, LogRecursive = m.LogRecursive, MatchRegex = m.MatchRegex, SourceIpRegex = m.SourceIpRegex, UsernameRegex = m.UsernameRegex, Category = m.Category, Protocol = m.Protocol, Severity = m.Severity, Sample = m.Sample, StartAtEnd = m.StartAtEnd };

    /// <summary>
    /// Stops the loop without a deadline, then releases the token source; a second call returns
    /// immediately because _cts is null.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_cts is null) return;
        await StopAsync(CancellationToken.None);
        _cts.Dispose();
        _cts = null;
    }
}
