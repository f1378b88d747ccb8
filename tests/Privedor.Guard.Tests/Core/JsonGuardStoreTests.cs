/*
 * Exercises the JSON-backed guard store and the `.wal` journal kept beside its snapshot. Each test
 * writes through one store, then often opens a second store on the same path. That checks three
 * things: opening replays the journal into the snapshot, opening empties the journal, and damaged
 * journals are either trimmed or refused. The remaining tests cover incident grouping by source,
 * username and time window, pruning of stale records across a restart, and the daily audit file
 * written under the `logs` folder.
 */
using System.Text.Json;
using Privedor.Guard.Core;

namespace Privedor.Guard.Tests.Core;

public sealed class JsonGuardStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own empty directory.
    /// `Dispose` removes the directory with everything the store created there, including logs and
    /// backups.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("guard-store-").FullName;
    string StatePath => Path.Combine(_dir, "state.json");
    /// <summary>
    /// The tests read and append to this journal file directly to stage crashes and damage.
    /// </summary>
    string Wal => StatePath + ".wal";
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The `RawLog` value carries embedded quotes so that replay proves JSON escaping round-trips.
    /// Passing `post` true sets both the flag and its timestamp to `at`.
    /// </summary>
    static GuardEvent Event(string ip, DateTimeOffset at, GuardDecision decision = GuardDecision.Observe, int score = 10, bool post = false, string user = "bob", string enforcement = "None") =>
        new(Rig.Ev(ip, user: user, at: at, attrs: new Dictionary<string, string> { ["RawLog"] = "line \"quoted\"" }), decision, score, "r", enforcement,
            new AggressorDetails(ip, "host.example", true, at, Country: "Germany", Asn: 3320, IsTor: false), post, post ? at : null);

    // Writes through a store that is never checkpointed again, as after a crash.
    JsonGuardStore Crashed(Action<JsonGuardStore> writes)
    {
        // The store is returned undisposed, so whatever it journaled is still only in the `.wal`
        // file when the next store opens.
        var store = new JsonGuardStore(StatePath);
        writes(store);
        return store;
    }

    [Fact]
    public void Restart_replays_the_journal_into_the_snapshot()
    {
        var at = DateTimeOffset.UtcNow;
        var ev = Event("203.0.113.1", at, GuardDecision.Block, 80);
        // Seven mutations go in, and each one adds exactly one journal line, which the count below
        // checks.
        Crashed(s =>
        {
            s.AppendEvent(ev);
            s.UpdateEvent(ev with { Enforcement = "Enforced" });
            s.UpsertBlock(new GuardBlock("203.0.113.1", at, null, "r", "c", true, true, 2, "desc"));
            s.UpsertOffender(new GuardOffender("203.0.113.1", 2, at, at));
            s.UpsertOffender(new GuardOffender("203.0.113.2", 1, at, at));
            s.ClearOffender("203.0.113.2");
            s.UpsertLearnedSafe(new LearnedSafeEntry("198.51.100.1", at, at, 3, 1, true, "LocalLearned", ["SSH"], ["alice"]));
        });
        Assert.Equal(7, File.ReadAllLines(Wal).Length);

        // Constructing on the same path performs the replay, and the journal is expected to be
        // emptied afterwards.
        using var restarted = new JsonGuardStore(StatePath);

        Assert.Equal(0, new FileInfo(Wal).Length);
        var back = Assert.Single(restarted.GetEvents());
        // The later `UpdateEvent` must win over the appended event, the quoted raw line must
        // survive escaping, and the ASN must come back as a long.
        Assert.Equal(("Enforced", "line \"quoted\"", 3320L), (back.Enforcement, back.Evidence.Attributes["RawLog"], back.Aggressor!.Asn));
        // Attributes are swapped in from the restored value because a dictionary compares by
        // reference inside record equality, while every other evidence field must match exactly.
        Assert.Equal(ev.Evidence with { Attributes = back.Evidence.Attributes }, back.Evidence);
        Assert.Equal(new GuardBlock("203.0.113.1", at, null, "r", "c", true, true, 2, "desc"), Assert.Single(restarted.GetBlocks(true)));
        Assert.Equal(2, restarted.GetOffender("203.0.113.1")!.BlockOccurrences);
        // An upsert followed by a clear in the same journal must leave no offender behind.
        Assert.Null(restarted.GetOffender("203.0.113.2"));
        Assert.Equal(["alice"], Assert.Single(restarted.GetLearnedSafe(true)).Usernames);
    }

    [Fact]
    public void Torn_last_record_is_dropped_and_its_bytes_kept()
    {
        Crashed(s => s.UpsertOffender(new GuardOffender("203.0.113.3", 1, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow)));
        // The fake record has no closing brace or newline, as if the process died mid-write.
        File.AppendAllText(Wal, "{\"sequence\":2,\"type\":\"offender\",\"payl");

        using var restarted = new JsonGuardStore(StatePath);

        Assert.NotNull(restarted.GetOffender("203.0.113.3"));
        // The unparsable tail is not lost: its bytes are moved to a sibling `.partial-tail-backup`
        // file.
        Assert.EndsWith("\"payl", File.ReadAllText(Wal + ".partial-tail-backup"));
        Assert.Equal(0, new FileInfo(Wal).Length);
        restarted.ClearOffender("203.0.113.3");
        // The next write reuses sequence 2, because the torn record was never applied.
        Assert.StartsWith("{\"sequence\":2,", File.ReadAllText(Wal)); // the sequence continues after the dropped record
    }

    /// <summary>
    /// Only a torn final record is forgiven. A sequence gap or an unknown record type raises
    /// `InvalidDataException`, and a torn record followed by a valid one raises `JsonException`.
    /// </summary>
    [Theory]
    [InlineData("{\"sequence\":3,\"type\":\"offender_clear\",\"payload\":\"203.0.113.4\"}\n", typeof(InvalidDataException))] // gap: 2 is missing
    [InlineData("{\"sequence\":2,\"type\":\"rename\",\"payload\":1}\n", typeof(InvalidDataException))]
    [InlineData("{\"sequence\":2,\"ty\n{\"sequence\":3,\"type\":\"offender_clear\",\"payload\":\"x\"}\n", typeof(JsonException))] // torn record before a valid one
    public void Damaged_journal_refuses_to_start(string tail, Type error)
    {
        Crashed(s => s.UpsertOffender(new GuardOffender("203.0.113.4", 1, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow)));
        File.AppendAllText(Wal, tail);
        // `IsAssignableFrom` also accepts subclasses of the expected exception.
        Assert.IsAssignableFrom(error, Record.Exception(() => new JsonGuardStore(StatePath)));
    }

    [Fact]
    public void Incidents_group_by_source_and_window()
    {
        using var store = new JsonGuardStore(StatePath);
        // Integer division floors now to a multiple of 7200 seconds, and subtracting 7200 more
        // moves back one full span. For example, at 14:37 UTC the result is 12:00. Every event
        // below, up to minute 65, therefore lies in the past and starts from an even two-hour
        // mark.
        var hour = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 7200 * 7200 - 7200);
        store.AppendEvent(Event("203.0.113.5", hour.AddMinutes(1), score: 40));
        store.AppendEvent(Event("203.0.113.5", hour.AddMinutes(20), GuardDecision.Block, 60, enforcement: "Enforced"));
        store.AppendEvent(Event("203.0.113.5", hour.AddMinutes(30), GuardDecision.Block, 0, post: true));
        store.AppendEvent(Event("203.0.113.5", hour.AddMinutes(65)));             // next window
        store.AppendEvent(Event("203.0.113.5", hour.AddMinutes(2), user: "eve"));  // other username
        store.AppendEvent(Event("203.0.113.6", hour.AddMinutes(3)));               // other source

        // Four incidents are expected: the three-event bob group, the minute-65 event, eve's event
        // and the other source.
        var incidents = store.GetIncidents();

        Assert.Equal(4, incidents.Count);
        var main = incidents.Single(i => i.Attempts == 3);
        // The merged incident takes Block over Observe, the Enforced text, the highest score of
        // 60, one post-block attempt, and the post-block event's time as ActiveBlockSince.
        Assert.Equal((GuardDecision.Block, "Enforced", 60, 1, hour.AddMinutes(1), hour.AddMinutes(30), hour.AddMinutes(30)),
            (main.Decision, main.Enforcement, main.HighestScore, main.PostBlockAttempts, main.FirstSeen, main.LastSeen, main.ActiveBlockSince));
        // The first incident is the minute-65 one, since it has the latest LastSeen.
        Assert.Equal(hour.AddMinutes(65), incidents[0].LastSeen);
        // With a 120-minute window, the minute-65 event joins bob's group, giving four attempts.
        Assert.Equal(4, store.GetIncidents(windowMinutes: 120).Max(i => i.Attempts));
    }

    [Fact]
    public void Prune_drops_stale_records_and_survives_restart()
    {
        // Two hundred days back is old enough that the default `GuardOptions` prune everything
        // that is not kept for another reason.
        var old = DateTimeOffset.UtcNow.AddDays(-200);
        var options = new GuardOptions();
        using (var store = new JsonGuardStore(StatePath))
        {
            // The temporary block expired long ago and is dropped, while the permanent one on `.8`
            // survives.
            store.UpsertBlock(new GuardBlock("203.0.113.7", old, old.AddHours(1), "r", "c", false));
            store.UpsertBlock(new GuardBlock("203.0.113.8", old, null, "r", "c", true, true));
            // The test expects `.7`'s offender to go with its block and `.8`'s to stay alongside
            // its surviving permanent block.
            store.UpsertOffender(new GuardOffender("203.0.113.7", 1, old, old));
            store.UpsertOffender(new GuardOffender("203.0.113.8", 1, old, old));
            // Only the learned-safe entry with the true flag and higher counts is expected to
            // survive.
            store.UpsertLearnedSafe(new LearnedSafeEntry("198.51.100.7", old, old, 1, 1, false, "LocalLearned", [], []));
            store.UpsertLearnedSafe(new LearnedSafeEntry("198.51.100.8", old, old, 9, 3, true, "LocalLearned", [], []));
            store.PruneHistory(options);
            // Pruning checkpoints the snapshot, so the journal is already empty before the store
            // is disposed.
            Assert.Equal(0, new FileInfo(Wal).Length);
        }
        using var restarted = new JsonGuardStore(StatePath);
        Assert.Equal(["203.0.113.8"], restarted.GetBlocks().Select(b => b.IpAddress));
        Assert.Null(restarted.GetOffender("203.0.113.7"));
        Assert.NotNull(restarted.GetOffender("203.0.113.8"));
        Assert.Equal(["198.51.100.8"], restarted.GetLearnedSafe().Select(e => e.IpAddress));
    }

    [Fact]
    public void Daily_audit_file_records_changes_but_not_unlicensed_decisions()
    {
        using var store = new JsonGuardStore(StatePath);
        // An enforcement text marking an unlicensed decision must stay out of the audit file,
        // while the Enforced event below is written.
        store.AppendEvent(Event("203.0.113.9", DateTimeOffset.UtcNow, enforcement: "NOT BLOCKED — no seat"));
        store.AppendEvent(Event("203.0.113.9", DateTimeOffset.UtcNow, enforcement: "Enforced"));
        // A block whose first flag is false is audited as `block_released`.
        store.UpsertBlock(new GuardBlock("203.0.113.9", DateTimeOffset.UtcNow, null, "r", "c", false));

        // The audit file sits in a `logs` folder next to the state file, named by the current UTC
        // date.
        var lines = File.ReadAllLines(Path.Combine(_dir, "logs", $"guard-audit-{DateTime.UtcNow:yyyyMMdd}.jsonl"));

        var types = lines.Select(l => JsonDocument.Parse(l).RootElement.GetProperty("type").GetString());
        Assert.Equal(["event", "block_released"], types);
        Assert.Contains("\"Enforced\"", lines[0]);
    }
}
