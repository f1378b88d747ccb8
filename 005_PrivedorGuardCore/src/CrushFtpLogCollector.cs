/*
 * Tails the server's per-session log files and turns failed logins and suspicious HTTPS request
 * paths into SecurityEvidence for the EvidenceObserved handlers. StartAsync runs a background loop
 * that reads newly appended bytes from the current file list every two seconds, rediscovers files
 * every 20 seconds and persists per-file read offsets every 30 seconds. Each log file gets its own
 * SessionState, built up line by line from connection, bracket and USER lines. A failure line is
 * therefore attributed to the IP and user seen earlier in the same file. Offsets are loaded in the
 * constructor and saved again when a started collector stops, so a restart resumes from the saved
 * byte positions.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Privedor.Guard.Core;

/// <summary>
/// CrushFTP collector that reads CrushFTP session logs instead of Windows Event Viewer.
///
/// Why this exists:
/// - CrushFTP often does not write failed FTP/HTTPS authentication into WindowsFTP, OpenSSH, or IIS W3SVC logs.
/// - CrushFTP session_*.log files include the remote client IP, protocol, username, request verbs,
///   and file action markers needed for CrushArmor-style protection.
///
/// This is intentionally independent of the Windows event-log collectors.
/// It can run with or without Security Event Log access and supports log roots from config.
/// </summary>
public sealed class CrushFtpLogCollector : ISecurityCollector, IAsyncDisposable
{
    private readonly GuardOptions _options;
    private readonly string _offsetStatePath;
    /// <summary>
    /// Byte position already consumed per log path, keyed case-insensitively; this is the
    /// dictionary written to the JSON state file.
    /// </summary>
    private readonly Dictionary<string, long> _offsets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Parse context per log path; an entry is dropped once its file no longer exists on disk.
    /// </summary>
    private readonly Dictionary<string, SessionState> _sessions = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Starting at MinValue makes the first loop pass run discovery immediately; the same holds for
    /// the first offset save.
    /// </summary>
    private DateTimeOffset _nextDiscovery = DateTimeOffset.MinValue;
    private DateTimeOffset _nextOffsetSave = DateTimeOffset.MinValue;
    /// <summary>
    /// Set on the first read pass, which fills in starting offsets for files that have no saved
    /// position yet.
    /// </summary>
    private bool _baselineSet;

    /// <summary>
    /// Replaced with a new array on each discovery, never modified in place, so ActiveFiles callers
    /// always see a complete list.
    /// </summary>
    private string[] _activeFiles = Array.Empty<string>();

    public CrushFtpLogCollector(GuardOptions options)
    {
        _options = options;
        var root = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privedor", "Guard", "state")
            : "/var/lib/privedor-guard";
        _offsetStatePath = Path.Combine(root, "crushftp-offsets.json");
        // Loaded before any read so saved positions take precedence, since the baseline step only
        // fills paths missing from _offsets.
        LoadOffsets();
    }

    public string Id => "crushftp-failed-auth";
    public string DisplayName => "CrushFTP Session Protection";
    public bool IsRunning => _loop is { IsCompleted: false };
    public bool Enabled { get; set; } = true;
    public DateTimeOffset? LastEventAt { get; private set; }
    public string? LastError { get; private set; }
    public IReadOnlyList<string> ActiveFiles => _activeFiles;
    public DateTimeOffset? LastDiscoveryAt { get; private set; }
    public event Func<SecurityEvidence, Task>? EvidenceObserved;

    /// <summary>
    /// The digit groups also accept values above 255, so UpdateContext still runs
    /// IPAddress.TryParse before using the IP; tail is everything after the port and may carry a
    /// request line or a TLS_Cipher entry.
    /// </summary>
    private static readonly Regex AcceptRegex = new(@"Accepting connection from:\s*(?<ip>(?:\d{1,3}\.){3}\d{1,3}):(?<port>\d+)(?::(?<tail>.*))?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BracketContextRegex = new(@"\[(?<protocol>FTP|FTPS|SFTP|HTTP|HTTPS):[^\]]*:(?<user>[^:\]]*):(?<ip>(?:\d{1,3}\.){3}\d{1,3})\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The user name stops at the first asterisk or whitespace.
    /// </summary>
    private static readonly Regex FtpUserRegex = new(@"READ\s*:\s*\*USER\s+(?<user>[^*\s]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures everything after "Username :" to the end of the line; the caller trims it.
    /// </summary>
    private static readonly Regex PasswordAttemptRegex = new(@"Password attempt\.\s*Username\s*:(?<user>.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HttpRequestRegex = new(@"(?:READ:\s*\*)?(?<method>GET|POST|HEAD|PUT|DELETE|PATCH|OPTIONS)\s+(?<path>\S+)\s+HTTP/\d(?:\.\d)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The session group runs to the first dot, so session_HTTPS_user_1.log yields protocol HTTPS
    /// and session user_1.
    /// </summary>
    private static readonly Regex SessionFileRegex = new(@"session_(?<protocol>[A-Za-z0-9]+)_(?<session>[^.]+)\.log$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Day folders are exactly eight digits; sorting the names descending as strings puts the
    /// highest-numbered folder first.
    /// </summary>
    private static readonly Regex DayFolderRegex = new(@"^\d{8}$", RegexOptions.Compiled);

    /// <summary>
    /// Each marker is matched case-insensitively as a substring anywhere in the line.
    /// </summary>
    private static readonly string[] ConfirmedFailureMarkers =
    {
        "530 Access denied",
        "530 Login incorrect",
        "authentication failed",
        "authentication failure",
        "login failed",
        "login failure",
        "bad password",
        "invalid password",
        "incorrect password",
        "logondenied",
        "password failed"
    };

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Calling this while disabled or already running does nothing, so repeated starts do not
        // create a second loop.
        if (!Enabled || IsRunning) return Task.CompletedTask;
        // A source left over from an earlier start is disposed before being replaced.
        _cts?.Dispose();
        // Linked so that either the caller's token or StopAsync's Cancel ends the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _loop = Task.Run(() => LoopAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_cts is null) return;
        _cts.Cancel();
        if (_loop is not null)
        {
            // The loop's Task.Delay throws once cancelled, so the loop task usually ends as
            // cancelled; that case and a timeout on the caller's token are both absorbed here.
            try { await _loop.WaitAsync(cancellationToken); } catch (OperationCanceledException) { }
        }
        SaveOffsets();
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (DateTimeOffset.UtcNow >= _nextDiscovery)
                {
                    // Distinct removes paths found through more than one root; sorting keeps the
                    // read order the same from pass to pass.
                    _activeFiles = DiscoverFiles().Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();
                    // State for files that vanished is pruned; entries for files that still exist
                    // but are no longer discovered are kept.
                    foreach (var f in _sessions.Keys.Where(f => !File.Exists(f)).ToArray()) _sessions.Remove(f);
                    foreach (var f in _offsets.Keys.Where(f => !File.Exists(f)).ToArray()) _offsets.Remove(f);
                    LastDiscoveryAt = DateTimeOffset.UtcNow;
                    _nextDiscovery = DateTimeOffset.UtcNow.AddSeconds(20);
                }

                await ReadFilesAsync(ct);

                if (DateTimeOffset.UtcNow >= _nextOffsetSave)
                {
                    SaveOffsets();
                    _nextOffsetSave = DateTimeOffset.UtcNow.AddSeconds(30);
                }
                // Cleared only after a pass completes without throwing, so LastError reflects the
                // most recent pass.
                LastError = null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's token ends the loop; any other
                // OperationCanceledException is recorded as an error below.
                break;
            }
            catch (Exception ex)
            {
                // The error is recorded and the loop keeps running, retrying on the next pass.
                LastError = ex.Message;
            }

            // This delay sits outside the try, so cancellation here ends the loop by throwing
            // rather than through the break above.
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
    }

    /// <summary>
    /// Configured roots are searched before the built-in default locations, and results are yielded
    /// lazily as each root is scanned.
    /// </summary>
    private IEnumerable<string> DiscoverFiles()
    {
        var roots = new List<string>();
        roots.AddRange(_options.Collectors.CrushFtpLogRoots ?? new List<string>());

        if (OperatingSystem.IsWindows())
        {
            roots.AddRange(new[]
            {
                @"C:\CrushFTP",
                @"C:\CrushFTP11",
                @"C:\CrushFTP10",
                @"C:\Program Files\CrushFTP",
                @"C:\ProgramData\CrushFTP"
            });
        }
        else
        {
            roots.AddRange(new[]
            {
                "/opt/CrushFTP",
                "/opt/crushftp",
                "/usr/local/CrushFTP",
                "/var/opt/CrushFTP",
                "/var/log/crushftp"
            });
        }

        // Blank entries are dropped and %VAR% tokens are expanded before duplicates are removed,
        // so two spellings of the same expanded path are scanned once.
        foreach (var root in roots.Where(x => !string.IsNullOrWhiteSpace(x)).Select(Environment.ExpandEnvironmentVariables).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A root may name a single .log file, which is yielded as is even if it does not
            // follow the session_ naming.
            if (File.Exists(root) && root.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
            {
                yield return root;
                continue;
            }

            if (!Directory.Exists(root)) continue;

            foreach (var f in DiscoverSessionLogs(root))
                yield return f;
        }
    }

    /// <summary>
    /// Directory errors are swallowed throughout, so an unreadable folder counts as empty and does
    /// not stop discovery.
    /// </summary>
    private static IEnumerable<string> DiscoverSessionLogs(string root)
    {
        // CrushFTP normally writes to ...\session_logs\YYYYMMDD\session_FTP_USER_IP.log.
        // Some deployments also keep a plain logs directory. Search both.
        var subfolders = Array.Empty<string>();
        try { subfolders = Directory.GetDirectories(root); } catch { }

        // Only the eight highest-named day folders directly under root are scanned, which limits
        // how many files each pass opens.
        var dayFolders = subfolders
            .Where(d => DayFolderRegex.IsMatch(Path.GetFileName(d)))
            .OrderByDescending(Path.GetFileName)
            .Take(8)
            .ToArray();

        if (dayFolders.Length > 0)
        {
            foreach (var day in dayFolders)
            {
                var files = Array.Empty<string>();
                try { files = Directory.GetFiles(day, "session_*.log", SearchOption.TopDirectoryOnly); } catch { }
                foreach (var f in files) yield return f;
            }
            // When root itself has day folders, the fallback locations below are not searched.
            yield break;
        }

        // Fallback search: each existing candidate contributes session logs from up to eight of
        // its day folders plus session logs stored directly in it.
        foreach (var candidate in new[] { root, Path.Combine(root, "logs"), Path.Combine(root, "logs", "session_logs"), Path.Combine(root, "session_logs") })
        {
            if (!Directory.Exists(candidate)) continue;

            var candidates = Array.Empty<string>();
            try { candidates = Directory.GetDirectories(candidate); } catch { }
            var recentDayFolders = candidates
                .Where(d => DayFolderRegex.IsMatch(Path.GetFileName(d)))
                .OrderByDescending(Path.GetFileName)
                .Take(8)
                .ToArray();

            foreach (var day in recentDayFolders)
            {
                var files = Array.Empty<string>();
                try { files = Directory.GetFiles(day, "session_*.log", SearchOption.TopDirectoryOnly); } catch { }
                foreach (var f in files) yield return f;
            }

            var direct = Array.Empty<string>();
            try { direct = Directory.GetFiles(candidate, "session_*.log", SearchOption.TopDirectoryOnly); } catch { }
            foreach (var f in direct) yield return f;
        }
    }

    private async Task ReadFilesAsync(CancellationToken ct)
    {
        // The baseline runs once per collector instance. It only touches files that have no saved
        // offset.
        if (!_baselineSet)
        {
            _baselineSet = true;
            foreach (var f in _activeFiles)
            {
                if (!_offsets.ContainsKey(f))
                    _offsets[f] = _options.ProcessExistingEventsOnStartup ? Math.Max(0L, SafeLength(f) - 2 * 1024 * 1024) : SafeLength(f);
            }

            // Without the option, this first pass reads nothing at all, including files with saved
            // offsets; those are read from the next pass on.
            if (!_options.ProcessExistingEventsOnStartup && _offsets.Count > 0)
                return;
        }

        foreach (var file in _activeFiles)
        {
            ct.ThrowIfCancellationRequested();

            // Files discovered after the baseline have no offset and are read from the start.
            if (!_offsets.TryGetValue(file, out var offset))
            {
                offset = 0;
                _offsets[file] = 0;
            }

            FileStream stream;
            // A session log deleted or made unreadable since discovery is skipped, so the files
            // after it are still read in this pass.
            try { stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            using var openStream = stream;
            // A file shorter than its saved offset has been truncated or replaced, so it is read
            // again from the beginning.
            if (stream.Length < offset) offset = 0;
            stream.Seek(offset, SeekOrigin.Begin);
            // leaveOpen is true because openStream owns the stream, and the stream's Position is
            // needed after reading.
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 4096, true);
            while (!reader.EndOfStream)
            {
                var line = await reader.ReadLineAsync(ct);
                if (line is null) break;
                // A last line without its line break is still being written; the offset stays at
                // its start so the next pass reads it whole.
                if (LogTail.RewindUnfinishedLine(reader, stream, line)) break;
                // Each evidence item is passed to the handlers and awaited before the next line is
                // read, so handler latency slows the read pass.
                foreach (var ev in ParseLine(file, line))
                {
                    // The evidence timestamp is the time it was built, not a time parsed from the
                    // log line.
                    LastEventAt = ev.Timestamp;
                    var observed = EvidenceObserved;
                    if (observed is not null) await observed(ev);
                }
            }
            // Position is the FileStream's, which runs ahead of the last parsed line by whatever
            // the reader buffered; when a read ends at end of stream this is the file length, or
            // the start of an unfinished last line.
            _offsets[file] = stream.Position;
        }
    }

    private IEnumerable<SecurityEvidence> ParseLine(string file, string line)
    {
        // Context is updated before the checks below, so a line that carries both connection
        // details and a failure marker is attributed to those details.
        var state = GetSession(file);
        UpdateContext(state, line);

        // CrushFTP HTTPS failed-login lines frequently look like:
        // FTP HTTPS-192.168.1.10:USER:192.168.1.10: Accepting connection from: [HTTPS:HTTPS-192.168.1.10:USER:192.168.1.10]:203.0.113.86:60712
        // PASS : USER _ Password attempt. Username :admin
        var attempt = PasswordAttemptRegex.Match(line);
        if (attempt.Success)
        {
            var user = attempt.Groups["user"].Value.Trim();
            // A blank username leaves the previously known user in place.
            if (!string.IsNullOrWhiteSpace(user)) state.Username = user;
        }

        // CrushFTP FTP session logs commonly record authentication failures as a 530 response. We
        // deliberately avoid the broad "access denied" marker because CrushFTP also emits
        // "Access granted for IP on" during aggressive negotiation/probe traffic.
        if (state.Protocol.Equals("FTP", StringComparison.OrdinalIgnoreCase) &&
            ConfirmedFailureMarkers.Any(m => line.Contains(m, StringComparison.OrdinalIgnoreCase)) &&
            !string.IsNullOrWhiteSpace(state.SourceIp))
        {
            // The key includes a counter that rises with each emission, so every FTP failure line
            // in a session produces its own evidence, numbered per session.
            var key = $"auth:{state.SourceIp}:{state.Username}:{state.FailureSequence}";
            if (!state.Emitted.Contains(key))
            {
                state.Emitted.Add(key);
                state.FailureSequence++;
                yield return BuildEvidence(file, state, "authentication_failure", "FTP", EvidenceSeverity.Medium,
                    $"CrushFTP FTP authentication failure{(string.IsNullOrWhiteSpace(state.Username) ? "" : " for " + state.Username)} from {state.SourceIp}", line);
            }
        }
        else if (!state.Protocol.Equals("FTP", StringComparison.OrdinalIgnoreCase) &&
            ConfirmedFailureMarkers.Any(m => line.Contains(m, StringComparison.OrdinalIgnoreCase)) &&
            !string.IsNullOrWhiteSpace(state.SourceIp) &&
            !string.Equals(state.Username, "anonymous", StringComparison.OrdinalIgnoreCase))
        {
            // Here the key includes the whole line, so an identical repeated line in the same
            // session is reported once. Anonymous users are excluded in this branch only, and
            // files with the default protocol label also fall into it.
            var key = $"auth:{state.SourceIp}:{state.Username}:{line}";
            if (state.Emitted.Add(key))
                yield return BuildEvidence(file, state, "authentication_failure", state.Protocol, EvidenceSeverity.Medium,
                    $"CrushFTP {state.Protocol} authentication failure{(string.IsNullOrWhiteSpace(state.Username) ? "" : " for " + state.Username)} from {state.SourceIp}", line);
        }

        // Dangerous HTTPS paths are useful for public catch-all CrushFTP hosting environments where noisy
        // scanners hit /phpunit, /eval-stdin.php, /cgi-bin/bins, etc.
        var http = HttpRequestRegex.Match(line);
        // Probe detection applies only to sessions whose protocol is HTTPS and whose source IP is
        // known.
        if (http.Success && state.Protocol.Equals("HTTPS", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(state.SourceIp))
        {
            var method = http.Groups["method"].Value.ToUpperInvariant();
            var path = http.Groups["path"].Value;
            state.LastMethod = method;
            state.LastPath = path;
            // Configured rules are checked first; when only the built-in list matches, severity
            // defaults to High, ImmediateBlock to false and RuleClass to Reconnaissance.
            var match = HttpProtectionMatcher.Match(_options.IisProtection, path);
            if (match is not null || IsDangerousPath(path))
            {
                // One report per method and path per session, so a scanner repeating the same
                // request adds nothing new.
                var key = "probe:" + method + ":" + path;
                if (state.Emitted.Add(key))
                    yield return BuildEvidence(file, state, "dangerous_web_probe", "HTTPS", match?.Severity ?? EvidenceSeverity.High,
                        $"CrushFTP suspicious web probe {method} {match?.NormalizedPath ?? path} from {state.SourceIp}", line, new Dictionary<string, string>
                        {
                            ["HttpMethod"] = method,
                            ["RequestPath"] = match?.NormalizedPath ?? path,
                            ["Pattern"] = match?.Pattern ?? "built-in-crushftp-probe",
                            ["ImmediateBlock"] = (match?.ImmediateBlock ?? false).ToString(),
                            ["RuleClass"] = match?.RuleClass ?? "Reconnaissance",
                            ["WebProfile"] = _options.IisProtection.WebProtectionProfile
                        });
            }
        }
    }

    /// <summary>
    /// Session state is cached by full path. Protocol comes from the file name in upper case, so
    /// session_https_x.log gives HTTPS. A name that does not match keeps the default label, and
    /// bracket lines can overwrite it later.
    /// </summary>
    private SessionState GetSession(string file)
    {
        if (_sessions.TryGetValue(file, out var existing)) return existing;
        var m = SessionFileRegex.Match(Path.GetFileName(file));
        var state = new SessionState
        {
            Protocol = m.Success ? m.Groups["protocol"].Value.ToUpperInvariant() : "CrushFTP",
            SessionId = m.Success ? m.Groups["session"].Value : Path.GetFileNameWithoutExtension(file)
        };
        _sessions[file] = state;
        return state;
    }

    /// <summary>
    /// The checks run in a fixed order: on the same line a bracket IP overrides the connection IP,
    /// and a USER command overrides the bracket user.
    /// </summary>
    private static void UpdateContext(SessionState state, string line)
    {
        var accepted = AcceptRegex.Match(line);
        if (accepted.Success && IPAddress.TryParse(accepted.Groups["ip"].Value, out var ip))
        {
            state.SourceIp = ip.ToString();
            var tail = accepted.Groups["tail"].Value;
            var req = HttpRequestRegex.Match(tail);
            if (req.Success)
            {
                state.LastMethod = req.Groups["method"].Value.ToUpperInvariant();
                state.LastPath = req.Groups["path"].Value;
            }
            var idx = tail.IndexOf("TLS_Cipher:", StringComparison.OrdinalIgnoreCase);
            // The cipher is everything after "TLS_Cipher:" to the end of the tail, trimmed.
            if (idx >= 0) state.TlsCipher = tail[(idx + "TLS_Cipher:".Length)..].Trim();
        }

        var bracket = BracketContextRegex.Match(line);
        if (bracket.Success)
        {
            state.Protocol = bracket.Groups["protocol"].Value.ToUpperInvariant();
            if (IPAddress.TryParse(bracket.Groups["ip"].Value, out var bracketIp)) state.SourceIp = bracketIp.ToString();
            var user = bracket.Groups["user"].Value.Trim();
            // A blank bracket user or one equal to "lookup" leaves the earlier username in place.
            if (!string.IsNullOrWhiteSpace(user) && !user.Equals("lookup", StringComparison.OrdinalIgnoreCase)) state.Username = user;
        }

        var ftpUser = FtpUserRegex.Match(line);
        if (ftpUser.Success) state.Username = ftpUser.Groups["user"].Value.Trim();
    }

    private bool IsDangerousPath(string rawPath)
    {
        string path;
        // If unescaping throws, the raw path is used unchanged.
        try { path = Uri.UnescapeDataString(rawPath); } catch { path = rawPath; }
        // Match exact endpoint values. Query-string camouflage must not disable CrushArmor.
        var pathOnly = path.IndexOf('?') is var q && q >= 0 ? path[..q] : path;
        // Configured patterns are used, or the defaults when IisProtection is null; any single
        // match is enough.
        if ((_options.IisProtection?.DangerousProbePatterns ?? IisProtectionOptions.CreateDefaultDangerousProbePatterns()).Any(p => WildcardMatch(pathOnly, p))) return true;
        var lower = path.ToLowerInvariant();
        return lower.Contains("phpunit")
            || lower.Contains("eval-stdin.php")
            || lower.Contains("/cgi-bin/") && lower.Contains("bin/sh")
            || lower.Contains("think\\app\\invokefunction")
            || lower.Contains("auto_prepend_file=php://input")
            || lower.EndsWith("/backup.sql")
            || lower.EndsWith("/appsettings.json")
            || lower.Contains("/.htpasswd")
            || lower.Contains("/admin/config.php");
    }

    /// <summary>
    /// Whole-string and case-insensitive: * matches any run and ? a single character, so
    /// "/wp-*.php" matches "/wp-login.php" but not "/wp-login.php/x".
    /// </summary>
    private static bool WildcardMatch(string value, string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        // Regex.Escape turns * and ? into \* and \?, which are then replaced with their regex
        // forms; every other character is matched literally.
        var regex = "^" + Regex.Escape(pattern.Trim()).Replace("\\*", ".*", StringComparison.Ordinal).Replace("\\?", ".", StringComparison.Ordinal) + "$";
        return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private SecurityEvidence BuildEvidence(string file, SessionState state, string category, string protocol, EvidenceSeverity severity, string summary, string rawLine, IReadOnlyDictionary<string, string>? extra = null)
    {
        // The raw line is cut to 900 characters. The Protocol field is the session's, which can
        // differ from the protocol argument.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SourceAttribution"] = "crushftp-session-log",
            ["LogFile"] = file,
            ["SessionId"] = state.SessionId,
            ["Protocol"] = state.Protocol,
            ["RawLog"] = rawLine.Length > 900 ? rawLine[..900] : rawLine
        };
        if (!string.IsNullOrWhiteSpace(state.TlsCipher)) fields["TlsCipher"] = state.TlsCipher;
        if (!string.IsNullOrWhiteSpace(state.LastMethod)) fields["LastHttpMethod"] = state.LastMethod;
        if (!string.IsNullOrWhiteSpace(state.LastPath)) fields["LastRequestPath"] = state.LastPath;
        // Extra fields are applied last and overwrite base fields with the same key.
        if (extra is not null) foreach (var kv in extra) fields[kv.Key] = kv.Value;

        return new SecurityEvidence(
            Guid.NewGuid(), DateTimeOffset.UtcNow, Id, category, protocol, state.SourceIp,
            state.Username, Environment.MachineName, null, severity, summary, fields);
    }

    /// <summary>
    /// Any read or parse error leaves the offsets loaded so far, and the collector then falls back
    /// to the baseline for missing files.
    /// </summary>
    private void LoadOffsets()
    {
        try
        {
            if (!File.Exists(_offsetStatePath)) return;
            var json = File.ReadAllText(_offsetStatePath);
            var offsets = JsonSerializer.Deserialize<Dictionary<string, long>>(json);
            if (offsets is null) return;
            // Copying into the existing dictionary keeps its case-insensitive key comparison.
            foreach (var kv in offsets) _offsets[kv.Key] = kv.Value;
        }
        catch { }
    }

    private void SaveOffsets()
    {
        try
        {
            var dir = Path.GetDirectoryName(_offsetStatePath);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            // Only paths that still exist are written, which keeps the state file from growing
            // with deleted logs.
            var offsets = _offsets.Where(kv => File.Exists(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            // Failures are swallowed, and the next scheduled save tries again.
            File.WriteAllText(_offsetStatePath, JsonSerializer.Serialize(offsets, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// An unreadable file counts as length 0, so its baseline offset is 0 and it is read from the
    /// start.
    /// </summary>
    private static long SafeLength(string path) { try { return new FileInfo(path).Length; } catch { return 0; } }

    /// <summary>
    /// Stopping is given two seconds before disposal continues.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await StopAsync(stopCts.Token);
        _cts?.Dispose();
    }

    /// <summary>
    /// One instance per log file, holding what earlier lines revealed so later lines can be
    /// attributed.
    /// </summary>
    private sealed class SessionState
    {
        public string SessionId { get; set; } = "";
        public string Protocol { get; set; } = "CrushFTP";
        public string? SourceIp { get; set; }
        public string? Username { get; set; }
        public string? LastMethod { get; set; }
        public string? LastPath { get; set; }
        public string? TlsCipher { get; set; }
        /// <summary>
        /// Deduplication keys stay for as long as the file's session state exists, which is until
        /// the file disappears.
        /// </summary>
        public HashSet<string> Emitted { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Increases once per FTP failure emitted and feeds into the FTP deduplication key.
        /// </summary>
        public int FailureSequence { get; set; }
    }
}
