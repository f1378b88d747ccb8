/*
 * Keeps the guard's events, blocks, repeat offenders and learned-safe entries in memory, and makes
 * them durable through a JSON snapshot plus an append-only journal beside it. Each mutating method
 * takes the lock, changes the in-memory lists, calls Save to append a sequenced journal record,
 * and usually calls AppendAudit to add a line to a daily audit log. Checkpoint rewrites the whole
 * snapshot and empties the journal. The constructor loads the snapshot, replays journal records
 * newer than its sequence, then checkpoints. A failed journal write latches the store, so every
 * later Save and Checkpoint throws until a new instance is built.
 */
using System.Text.Json;

namespace Privedor.Guard.Core;

public sealed class JsonGuardStore : IGuardStore, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Sequence is the number of the last journal record already folded into these lists; replay
    /// uses it to skip records the snapshot already holds.
    /// </summary>
    private sealed class State
    {
        public long Sequence { get; set; }
        public List<GuardEvent> Events { get; set; } = [];
        public List<GuardBlock> Blocks { get; set; } = [];
        public List<GuardOffender> Offenders { get; set; } = [];
        public List<LearnedSafeEntry> LearnedSafe { get; set; } = [];
    }
    private readonly string _path;
    private readonly string _auditDirectory;
    private State _state;
    private readonly string _journalPath;
    /// <summary>
    /// Set when the in-memory state holds changes the snapshot file lacks; Checkpoint does nothing
    /// while it is false.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Nothing in this class clears it once a journal write has failed.
    /// </summary>
    private bool _journalFaulted;
    private readonly object _sync = new();

    public JsonGuardStore(string path)
    {
        _path = path;
        _journalPath = path + ".wal";
        _auditDirectory = Path.Combine(Path.GetDirectoryName(path)!, "logs");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        Directory.CreateDirectory(_auditDirectory);
        if (File.Exists(path))
        {
            using var file = File.OpenRead(path);
            _state = JsonSerializer.Deserialize<State>(file, JsonOptions) ?? new State();
            // The first snapshot seen is copied once; later starts leave an existing backup
            // untouched.
            var backup = path + ".pre-journal.bak";
            if (!File.Exists(backup))
                File.Copy(path, backup);
        }
        else _state = new State();
        // A snapshot may carry explicit nulls for its lists, so they are normalized before replay
        // adds to them.
        _state.Events ??= []; _state.Blocks ??= []; _state.Offenders ??= []; _state.LearnedSafe ??= [];
        ReplayJournal();
        // Folds replayed records into a fresh snapshot and truncates the journal; with no snapshot
        // and nothing replayed, _dirty is false and no file is written.
        Checkpoint();
    }

    /// <summary>
    /// Sorted newest first by evidence timestamp rather than insertion order; take limits the count
    /// after sorting.
    /// </summary>
    public IReadOnlyList<GuardEvent> GetEvents(int take = 250)
    { lock (_sync) return _state.Events.OrderByDescending(x => x.Evidence.Timestamp).Take(take).ToArray(); }
    public IReadOnlyList<GuardBlock> GetBlocks(bool activeOnly = false)
    { lock (_sync) return _state.Blocks.Where(x => !activeOnly || x.Active).OrderByDescending(x => x.CreatedAt).ToArray(); }
    public GuardOffender? GetOffender(string ipAddress)
    { lock (_sync) return _state.Offenders.FirstOrDefault(x => string.Equals(x.IpAddress, ipAddress, StringComparison.OrdinalIgnoreCase)); }
    public IReadOnlyList<LearnedSafeEntry> GetLearnedSafe(bool trustedOnly = false)
    { lock (_sync) return _state.LearnedSafe.Where(x => !trustedOnly || x.Trusted).OrderByDescending(x => x.LastSeenAt).ToArray(); }
    /// <summary>
    /// The cap drops the oldest events by insertion order from the front: adding the 5001st event
    /// removes index 0. Events whose Enforcement starts with NOT BLOCKED are journaled but not
    /// audited.
    /// </summary>
    public void AppendEvent(GuardEvent item)
    { lock (_sync) { _state.Events.Add(item); if (_state.Events.Count > 5000) _state.Events.RemoveRange(0, _state.Events.Count - 5000); Save("event", item); if (!item.Enforcement.StartsWith("NOT BLOCKED", StringComparison.OrdinalIgnoreCase)) AppendAudit("event", item); } }

    public void UpdateEvent(GuardEvent item)
    {
        lock (_sync)
        {
            // An event already trimmed by the 5000 cap is not found, so nothing is replaced or
            // journaled.
            var index = _state.Events.FindIndex(x => x.Evidence.Id == item.Evidence.Id);
            if (index < 0) return;
            _state.Events[index] = item;
            Save("event_update", item);
            if (!item.Enforcement.StartsWith("NOT BLOCKED", StringComparison.OrdinalIgnoreCase))
                AppendAudit("event_enriched", item);
        }
    }

    /// <summary>
    /// Keeps one block per address, compared case-insensitively, by removing the old entry and
    /// appending the new one; block records are flushed through to disk.
    /// </summary>
    public void UpsertBlock(GuardBlock item)
    { lock (_sync) { _state.Blocks.RemoveAll(x => string.Equals(x.IpAddress, item.IpAddress, StringComparison.OrdinalIgnoreCase)); _state.Blocks.Add(item); Save("block", item, true); AppendAudit(item.Active ? "block_active" : "block_released", item); } }

    public IReadOnlyList<GuardIncident> GetIncidents(int take = 250, int windowMinutes = 60)
    {
        lock (_sync)
        {
            // Groups events by lowercased source, collector, protocol and username (null as empty)
            // plus a time bucket aligned to the Unix epoch, windowMinutes*60 seconds wide but at
            // least 60. With 60 minutes, events at 10:59:59 and 11:00:01 UTC land in different
            // incidents; windowMinutes 0 gives one-minute buckets.
            return _state.Events
                .GroupBy(x => (
                    SourceIp: x.Evidence.SourceIp.ToLowerInvariant(),
                    Collector: x.Evidence.Collector.ToLowerInvariant(),
                    Protocol: x.Evidence.Protocol.ToLowerInvariant(),
                    Username: (x.Evidence.Username ?? "").ToLowerInvariant(),
                    Bucket: x.Evidence.Timestamp.ToUnixTimeSeconds() / Math.Max(60, windowMinutes * 60)))
                .Select(g =>
                {
                    var ordered = g.OrderBy(x => x.Evidence.Timestamp).ToArray();
                    // The representative is drawn from events seen before a block when any exist,
                    // taking the highest Decision and then the highest Score.
                    var pre = ordered.Where(x => !x.PostBlockObservation).ToArray();
                    var representative = (pre.Length == 0 ? ordered : pre)
                        .OrderByDescending(x => x.Decision)
                        .ThenByDescending(x => x.Score)
                        .First();
                    var postBlockAttempts = ordered.Count(x => x.PostBlockObservation);
                    // Min over an empty sequence of a nullable value returns null rather than
                    // throwing, so groups with no post-block observations get a null ActiveBlockSince.
                    var activeBlockSince = ordered.Where(x => x.PostBlockObservation).Min(x => x.ActiveBlockSince);
                    // First and last seen come from the time-ordered group, while the peak score
                    // covers every event, post-block ones included.
                    return new GuardIncident(
                        representative.Evidence.SourceIp,
                        representative.Evidence.Collector,
                        representative.Evidence.Protocol,
                        representative.Evidence.Username,
                        ordered[0].Evidence.Timestamp,
                        ordered[^1].Evidence.Timestamp,
                        ordered.Length,
                        representative.Decision,
                        ordered.Max(x => x.Score),
                        representative.Enforcement,
                        representative.Reason,
                        ordered,
                        postBlockAttempts,
                        activeBlockSince
                    );
                })
                .OrderByDescending(x => x.LastSeen)
                .Take(take)
                .ToArray();
        }
    }

    /// <summary>
    /// Same one-per-address replacement as blocks; offender records are always flushed through to
    /// disk.
    /// </summary>
    public void UpsertOffender(GuardOffender item)
    { lock (_sync) { _state.Offenders.RemoveAll(x => string.Equals(x.IpAddress, item.IpAddress, StringComparison.OrdinalIgnoreCase)); _state.Offenders.Add(item); Save("offender", item, true); AppendAudit("offender_updated", item); } }

    /// <summary>
    /// Entries are keyed by address and source together, so one address can hold one entry per
    /// source; only trusted entries are flushed through to disk.
    /// </summary>
    public void UpsertLearnedSafe(LearnedSafeEntry item)
    { lock (_sync) { _state.LearnedSafe.RemoveAll(x => string.Equals(x.IpAddress, item.IpAddress, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Source, item.Source, StringComparison.OrdinalIgnoreCase)); _state.LearnedSafe.Add(item); Save("safe", item, item.Trusted); AppendAudit(item.Trusted ? "safe_trusted" : "safe_candidate", item); } }
    public void ClearOffender(string ipAddress)
    {
        lock (_sync)
        {
            // When no offender matched, nothing is journaled or audited. The journal payload is
            // the bare address string, which replay reads back with GetString.
            if (_state.Offenders.RemoveAll(x => string.Equals(x.IpAddress, ipAddress, StringComparison.OrdinalIgnoreCase)) == 0) return;
            Save("offender_clear", ipAddress, true);
            AppendAudit("offender_cleared", new { ipAddress });
        }
    }

    public void PruneHistory(GuardOptions options)
    {
        lock (_sync)
        {
            // Pruning writes no journal record: it marks the state dirty and checkpoints at once,
            // so removals reach disk only through the snapshot. Checkpoint re-enters the same
            // lock, which a Monitor allows for the owning thread.
            var now = DateTimeOffset.UtcNow;
            // The counts are added with +, so every RemoveAll runs. Inactive blocks go 90 days
            // past ExpiresAt, or CreatedAt when unset. Offenders go after the lookback (at least
            // one day) unless an active block remains for their address. Untrusted safe entries go
            // after MaxAgeDays (at least one day).
            if (_state.Blocks.RemoveAll(x => !x.Active && (x.ExpiresAt ?? x.CreatedAt) < now.AddDays(-90)) +
                _state.Offenders.RemoveAll(x => x.LastBlockedAt < now.AddDays(-Math.Max(1, (options.RepeatOffender ?? new RepeatOffenderOptions()).LookbackDays)) &&
                    !_state.Blocks.Any(b => b.Active && string.Equals(b.IpAddress, x.IpAddress, StringComparison.OrdinalIgnoreCase))) +
                _state.LearnedSafe.RemoveAll(x => !x.Trusted && x.LastSeenAt < now.AddDays(-Math.Max(1, options.SafeList.MaxAgeDays))) > 0)
            { _dirty = true; Checkpoint(); }
        }
    }

    private void AppendAudit(string type, object payload)
    {
        try
        {
            // One JSON object per line, in a file named by the current UTC day, so a new audit
            // file starts at UTC midnight.
            var line = JsonSerializer.Serialize(new { occurredAt = DateTimeOffset.UtcNow, type, payload });
            File.AppendAllText(Path.Combine(_auditDirectory, $"guard-audit-{DateTime.UtcNow:yyyyMMdd}.jsonl"), line + Environment.NewLine);
        }
        catch { /* auditing must not lose an already-durable decision */ }
    }
    private void Save(string type, object payload, bool durable = false)
    {
        // Each mutation becomes a WAL record before returning. A failed
        // write may consume the state transition, so the process must restart
        // and replay the last synchronized prefix rather than continue writing.
        if (_journalFaulted)
            throw new IOException("Guard state persistence failed; repair storage and restart before further writes.");
        // Sequence is committed only after the record is written and flushed, so a failed write
        // leaves it unchanged.
        var next = _state.Sequence + 1;
        // The outer catch also latches the fault when opening the journal fails, before any record
        // has started.
        try
        {
            // Opening with OpenOrCreate and positioning at the end, rather than using Append mode,
            // lets the failure path cut the file back with SetLength.
            using var journal = new FileStream(_journalPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            var recordStart = journal.Length;
            journal.Position = recordStart;
            try
            {
                JsonSerializer.Serialize(journal, new { sequence = next, type, payload });
                journal.WriteByte((byte)'\n');
                // Flush(true) writes through to disk; events and updates pass false and reach only
                // the operating system's buffers.
                journal.Flush(durable);
            }
            catch
            {
                // If the operating system exposed a bounded prefix before the
                // failed flush, remove it now so a reader cannot replay
                // a successful-looking write that production was told failed.
                _journalFaulted = true;
                try { journal.SetLength(recordStart); journal.Flush(true); } catch { }
                throw;
            }
        }
        catch { _journalFaulted = true; throw; }
        _state.Sequence = next;
        _dirty = true;
    }
    public void Checkpoint()
    {
        lock (_sync)
        {
            if (_journalFaulted)
                throw new IOException("Cannot checkpoint after a journal failure; repair storage and restart.");
            if (!_dirty) return;
            // The snapshot is written to a temp file and flushed before the move, so a crash while
            // writing leaves the previous snapshot in place.
            var temp = _path + ".tmp";
            using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            { JsonSerializer.Serialize(file, _state, JsonOptions); file.Flush(true); }
            File.Move(temp, _path, true);
            // The journal is emptied only after the new snapshot is in place. After a crash
            // between the move and this line, replay skips the leftover records because their
            // sequence is not above the snapshot's.
            using (var wal = new FileStream(_journalPath, FileMode.Create, FileAccess.Write, FileShare.Read)) wal.Flush(true);
            _dirty = false;
        }
    }

    private void ReplayJournal()
    {
        if (!File.Exists(_journalPath)) return;
        using var reader = new StreamReader(_journalPath);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(line);
            }
            catch (JsonException) when (reader.Peek() == -1)
            {
                // A single torn tail record is safe to discard, but keep the
                // raw bytes for support. Any malformed record before a valid
                // successor is treated as corruption and stops startup.
                File.Copy(_journalPath, _journalPath + ".partial-tail-backup", true);
                Console.Error.WriteLine("Guard recovered an incomplete final journal record; backup preserved.");
                // Marking dirty makes the constructor's Checkpoint rewrite the snapshot and drop
                // the torn record from the journal.
                _dirty = true;
                return;
            }
            using (document)
            {
                var root = document.RootElement;
                var sequence = root.GetProperty("sequence").GetInt64();
                // Example: with snapshot Sequence 7 and journal records 6, 7, 8, 10, records 6 and
                // 7 are skipped, 8 is applied, and 10 throws as a gap.
                if (sequence <= _state.Sequence) continue;
                if (sequence != _state.Sequence + 1)
                    throw new InvalidDataException("Guard journal sequence gap; refusing incomplete recovery.");
                var value = root.GetProperty("payload");
                switch (root.GetProperty("type").GetString())
                {
                    case "event":
                        var appended = JsonSerializer.Deserialize<GuardEvent>(value)!;
                        _state.Events.Add(appended);
                        // Replay applies the same 5000 cap, so the replayed list matches what
                        // AppendEvent would have kept.
                        if (_state.Events.Count > 5000) _state.Events.RemoveRange(0, _state.Events.Count - 5000);
                        break;
                    case "event_update":
                        var update = JsonSerializer.Deserialize<GuardEvent>(value)!;
                        var indexToUpdate = _state.Events.FindIndex(e => e.Evidence.Id == update.Evidence.Id);
                        // An update whose event is gone is skipped, but its sequence still
                        // advances below.
                        if (indexToUpdate >= 0) _state.Events[indexToUpdate] = update;
                        break;
                    case "block":
                        var block = JsonSerializer.Deserialize<GuardBlock>(value)!;
                        // Replay matches addresses case-insensitively, as the live upserts do.
                        _state.Blocks.RemoveAll(b => string.Equals(b.IpAddress, block.IpAddress, StringComparison.OrdinalIgnoreCase));
                        _state.Blocks.Add(block);
                        break;
                    case "offender":
                        var offender = JsonSerializer.Deserialize<GuardOffender>(value)!;
                        _state.Offenders.RemoveAll(o => string.Equals(o.IpAddress, offender.IpAddress, StringComparison.OrdinalIgnoreCase));
                        _state.Offenders.Add(offender);
                        break;
                    case "safe":
                        var safe = JsonSerializer.Deserialize<LearnedSafeEntry>(value)!;
                        _state.LearnedSafe.RemoveAll(e => string.Equals(e.IpAddress, safe.IpAddress, StringComparison.OrdinalIgnoreCase) && string.Equals(e.Source, safe.Source, StringComparison.OrdinalIgnoreCase));
                        _state.LearnedSafe.Add(safe);
                        break;
                    case "offender_clear":
                        _state.Offenders.RemoveAll(o => string.Equals(o.IpAddress, value.GetString(), StringComparison.OrdinalIgnoreCase));
                        break;
                    default:
                        throw new InvalidDataException("Unknown Guard journal operation.");
                }
                _state.Sequence = sequence; _dirty = true;
            }
        }
    }
    /// <summary>
    /// Disposing checkpoints, so it throws after a journal failure and writes nothing when nothing
    /// changed.
    /// </summary>
    public void Dispose() => Checkpoint();
}
