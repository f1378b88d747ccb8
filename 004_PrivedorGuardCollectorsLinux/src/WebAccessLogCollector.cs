/*
 * Polls web-server and proxy logs and reports suspicious HTTP traffic. `StartAsync` runs a
 * background loop that calls `ReadAsync` every three seconds. Log sources are rediscovered at most
 * every five minutes. Each tracked file is tailed from a stored byte offset, and its complete new
 * lines go through `ProcessLineAsync`, which parses them and raises probe or 4xx evidence. HAProxy
 * journal output is read as well once an HAProxy config has been found. The offsets, source sets
 * and dedupe sets are used by the loop without locking; only the 4xx windows are guarded by a
 * lock.
 */
using Privedor.Guard.Core;

namespace Privedor.Guard.Collectors.Linux;

/// <summary>Web server / proxy access-log anomaly collector.</summary>
public sealed partial class WebAccessLogCollector : ISecurityCollector, IAsyncDisposable
{
    private readonly GuardOptions _options;
    /// <summary>
    /// This holds the next read position per file, and its keys are what `ActiveFiles` reports.
    /// </summary>
    private readonly Dictionary<string, long> _offsets = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _roots = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _explicitFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _haProxyConfigs = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _haProxyFrontends = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _haProxyBackends = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by client IP, each queue holds that client's recent 4xx entries in arrival order.
    /// </summary>
    private readonly Dictionary<string, Queue<WebEntry>> _fourXxWindows = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<string> _journalSeenOrder = new();
    private readonly HashSet<string> _journalSeen = new(StringComparer.Ordinal);
    /// <summary>
    /// Together with the next field, this remembers up to 4096 HAProxy entry keys. It lets the same
    /// request read from a log file and from journald be counted once.
    /// </summary>
    private readonly Queue<string> _haProxyRecentOrder = new();
    private readonly HashSet<string> _haProxyRecent = new(StringComparer.Ordinal);
    private readonly object _fourXxSync = new();
    /// <summary>
    /// Starting at the minimum value forces discovery on the first pass.
    /// </summary>
    private DateTimeOffset _nextDiscovery = DateTimeOffset.MinValue;
    /// <summary>
    /// The first journal query therefore covers lines logged since construction.
    /// </summary>
    private DateTimeOffset _journalSince = DateTimeOffset.UtcNow;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public WebAccessLogCollector(GuardOptions options)
    {
        _options = options;
        _options.IisProtection.EnsureDangerousProbePatterns();
        Enabled = options.IisProtection.Enabled;
    }

    public string Id => "web-access-protection";
    public string DisplayName => "Apache / Nginx / Tomcat / WildFly / HAProxy Protection";
    public bool Enabled { get; set; }
    public bool IsRunning => _loop is { IsCompleted: false };
    public DateTimeOffset? LastEventAt { get; private set; }
    public string? LastError { get; private set; }
    public DateTimeOffset? LastScanAt { get; private set; }
    public DateTimeOffset? LastFileActivityAt { get; private set; }
    public string? LastParsedRequest { get; private set; }
    public DateTimeOffset? LastHaProxyActivityAt { get; private set; }
    public string? LastHaProxyRequest { get; private set; }
    /// <summary>
    /// Returns true when a config was found or an explicit log file has `haproxy` in its name.
    /// </summary>
    public bool HaProxyDetected => _haProxyConfigs.Count > 0 || _explicitFiles.Any(x =>
        Path.GetFileName(x).Contains("haproxy", StringComparison.OrdinalIgnoreCase));
    public event Func<SecurityEvidence, Task>? EvidenceObserved;
    public IReadOnlyList<string> DetectedRoots => _roots.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    public IReadOnlyList<string> ActiveFiles => _offsets.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    public IReadOnlyList<string> HaProxyConfigs => _haProxyConfigs.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    public IReadOnlyList<string> HaProxyFrontends => _haProxyFrontends.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    public IReadOnlyList<string> HaProxyBackends => _haProxyBackends.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Returns at once without waiting for the loop. The linked token lets either the caller's
    /// token or `StopAsync` stop the loop, and a second start while the loop runs does nothing.
    /// </summary>
    public Task StartAsync(CancellationToken ct)
    {
        if (!Enabled || IsRunning) return Task.CompletedTask;
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _loop = Task.Run(() => LoopAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancellation errors are swallowed, whether the loop ended through its token or the caller's
    /// wait ran out.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        if (_cts == null) return;
        _cts.Cancel();
        if (_loop != null)
            try { await _loop.WaitAsync(ct); } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The loop is given two seconds to finish before the token source is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await StopAsync(timeout.Token);
        _cts?.Dispose();
    }

    public object GetDiagnostics() => new
    {
        Enabled,
        IsRunning,
        DetectedRoots,
        ActiveFiles,
        LastScanAt,
        LastFileActivityAt,
        LastParsedRequest,
        LastError,
        HaProxy = new
        {
            Enabled = _options.IisProtection.EnableHaProxy,
            Detected = HaProxyDetected,
            Configs = HaProxyConfigs,
            Frontends = HaProxyFrontends,
            Backends = HaProxyBackends,
            TrustedUpstreams = _options.IisProtection.HaProxyTrustedUpstreams,
            LastActivityAt = LastHaProxyActivityAt,
            LastRequest = LastHaProxyRequest,
            LogCandidates = HaProxyLogCandidates().ToArray(),
            JournaldAvailable = File.Exists("/usr/bin/journalctl") || File.Exists("/bin/journalctl")
        }
    };

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A failed pass records its message, and the next successful pass clears it. The loop
            // keeps running either way.
            try { await ReadAsync(ct); LastError = null; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) { LastError = e.Message; }
            // When cancelled, this delay throws and ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
    }

    private async Task ReadAsync(CancellationToken ct)
    {
        LastScanAt = DateTimeOffset.UtcNow;
        if (DateTimeOffset.UtcNow >= _nextDiscovery)
        {
            DiscoverSources();
            _nextDiscovery = DateTimeOffset.UtcNow.AddMinutes(5);
        }

        // Explicit files are tailed only while they exist. Under roots, only `*.log` files written
        // within the last two days are picked up.
        var tracked = new HashSet<string>(_explicitFiles.Where(File.Exists), StringComparer.OrdinalIgnoreCase);
        foreach (var root in _roots.ToArray())
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(root, "*.log", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                    .Where(x => File.GetLastWriteTimeUtc(x) > DateTime.UtcNow.AddDays(-2)))
                    tracked.Add(file);
            }
            catch { }
        }

        foreach (var file in tracked) await ReadFileAsync(file, ct);
        // The journal is read only when HAProxy is enabled and discovery found at least one
        // config.
        if (_options.IisProtection.EnableHaProxy && _haProxyConfigs.Count > 0) await ReadHaProxyJournalAsync(ct);
    }

    private async Task ReadFileAsync(string file, CancellationToken ct)
    {
        // The first sighting only records the current length. Content written before that is never
        // processed; only later appends are.
        if (!_offsets.TryGetValue(file, out var offset))
        {
            _offsets[file] = new FileInfo(file).Length;
            return;
        }

        var info = new FileInfo(file);
        // Activity time is reported only for writes within the last ten minutes.
        if (info.LastWriteTimeUtc > DateTime.UtcNow.AddMinutes(-10))
            LastFileActivityAt = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);

        // The sharing flags let the server keep writing and let log rotation rename or delete the
        // file while it is open.
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A file shorter than its stored offset was truncated or replaced. For example, with an
        // offset of 5000 and a new length of 200, reading restarts at 0.
        if (fs.Length < offset) offset = 0;
        fs.Seek(offset, SeekOrigin.Begin);
        using var sr = new StreamReader(fs);
        while (await sr.ReadLineAsync(ct) is { } line)
        {
            // A last line without its line break is still being written; the offset stays at its
            // start so the next pass reads it whole.
            if (LogTail.RewindUnfinishedLine(sr, fs, line)) break;
            await ProcessLineAsync(line, file);
        }
        // The position after the last complete line becomes the new offset.
        _offsets[file] = fs.Position;
    }

    private async Task ProcessLineAsync(string line, string source)
    {
        // The HAProxy format is tried first, and the common format is the fallback.
        var e = ParseHaProxy(line) ?? ParseCommon(line);
        if (e is null) return;
        if (e.IsHaProxy)
        {
            // The key uses millisecond time and all request fields, so the same request seen in
            // both syslog and journald matches.
            var key = $"{e.Time.ToUnixTimeMilliseconds()}|{e.Ip}|{e.Method}|{e.Path}|{e.Status}|{e.Frontend}|{e.Backend}|{e.Server}";
            if (!_haProxyRecent.Add(key)) return;
            _haProxyRecentOrder.Enqueue(key);
            while (_haProxyRecentOrder.Count > 4096) _haProxyRecent.Remove(_haProxyRecentOrder.Dequeue());

            var peer = e.Ip;
            var forwarded = ExtractForwardedClient(line);
            if (!string.IsNullOrWhiteSpace(forwarded) && IpPolicy.IsAllowed(peer, _options.IisProtection.HaProxyTrustedUpstreams))
                e = e with { Ip = forwarded, DirectPeer = peer };

            LastHaProxyActivityAt = DateTimeOffset.UtcNow;
            LastHaProxyRequest = $"{e.Ip} {e.Method} {e.Path} {e.Status} {e.Frontend ?? "-"} -> {e.Backend ?? "-"}/{e.Server ?? "-"}";
        }
        LastParsedRequest = $"{e.Ip} {e.Method} {e.Path} {e.Status} ({Path.GetFileName(source)})";
        // The 4xx window is updated only for entries that did not match a probe pattern.
        if (!await EmitProbeAsync(e, source))
            await Emit4xxAnomalyAsync(e, source);
    }
}
