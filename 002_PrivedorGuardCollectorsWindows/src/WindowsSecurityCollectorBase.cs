/*
 * Reads Windows event log records that match a query supplied by a subclass, turns each into
 * evidence through the subclass's CreateEvidence, and raises EvidenceObserved for each result.
 * Work runs on a background loop started by StartAsync. If enabled in the options, the loop first
 * replays recent history, limited by count and age and ordered by record id, then switches to a
 * live subscription. Both phases share _lastRecordId, so a record already replayed is not
 * delivered again by the subscription. StopAsync cancels the loop, and DisposeAsync stops with a
 * two-second limit.
 */
using Privedor.Guard.Core;

namespace Privedor.Guard.Collectors.Windows;

public abstract class WindowsSecurityCollectorBase : ISecurityCollector, IAsyncDisposable
{
    private readonly GuardOptions _options;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private WindowsEventSubscription? _subscription;
    /// <summary>
    /// Highest record id processed so far; it never decreases.
    /// </summary>
    private long _lastRecordId;

    public abstract string Id { get; }
    public abstract string DisplayName { get; }
    protected abstract string Query { get; }
    public bool Enabled { get; set; } = true;
    protected WindowsSecurityCollectorBase(GuardOptions options) => _options = options;
    protected virtual string LogName => "Security";
    public bool IsRunning => _loop is not null && !_loop.IsCompleted;
    public event Func<SecurityEvidence, Task>? EvidenceObserved;
    public DateTimeOffset? LastEventAt { get; protected set; }
    public string? LastError { get; protected set; }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second start while running, or any start while disabled, does nothing.
        if (!Enabled || IsRunning) return Task.CompletedTask;
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Off Windows, RunAsync returns at once, so IsRunning turns false almost immediately.
        _loop = Task.Run(() => RunAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_cts is null) return;
        _cts.Cancel();
        if (_loop is not null)
        {
            // The wait is bounded by the caller's token; if that fires, the cancellation is
            // swallowed and stop returns before the loop has ended.
            try { await _loop.WaitAsync(cancellationToken); } catch (OperationCanceledException) { }
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            if (_options.ProcessExistingEventsOnStartup)
            {
                // Example: a configured 0 reads 1 record, and 10000 reads 5000.
                var startupLimit = Math.Clamp(_options.StartupHistoryMaxEvents, 1, 5000);
                var records = await WindowsEventReader.ReadAsync(LogName, Query, startupLimit, ct);
                // Example: 0 hours becomes 1 hour, and 1000 hours becomes 720 (30 days).
                var cutoff = DateTimeOffset.UtcNow.AddHours(-Math.Clamp(_options.StartupHistoryHours, 1, 24 * 30));
                foreach (var record in records.Where(x => x.Timestamp >= cutoff).OrderBy(x => x.RecordId))
                    await ProcessRecordAsync(record);
            }
            _subscription = new WindowsEventSubscription(LogName, Query);
            _subscription.Start();
            LastError = null;
            await foreach (var record in _subscription.ReadAllAsync(ct))
            {
                await ProcessRecordAsync(record);
                LastError = null;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception ex) { LastError = ex.Message; }
        finally { if (_subscription is not null) { await _subscription.DisposeAsync(); _subscription = null; } }
    }

    private async Task ProcessRecordAsync(WindowsEventRecord record)
    {
        // Records with id 0 or below always pass and never move the mark; with a mark of 100, id
        // 100 is skipped and id 101 is processed.
        if (record.RecordId > 0 && record.RecordId <= _lastRecordId) return;
        _lastRecordId = Math.Max(_lastRecordId, record.RecordId);
        var evidence = CreateEvidence(record);
        if (evidence is null) return;
        LastEventAt = evidence.Timestamp;
        // Handlers are awaited inline, so a slow handler delays the next record.
        if (EvidenceObserved is not null) await EvidenceObserved(evidence);
    }

    protected abstract SecurityEvidence? CreateEvidence(WindowsEventRecord record);

    public async ValueTask DisposeAsync()
    {
        // Failures while stopping are ignored so the remaining resources are still disposed.
        try { using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(2)); await StopAsync(stopCts.Token); } catch { }
        if (_subscription is not null) await _subscription.DisposeAsync();
        _cts?.Dispose();
    }
}
