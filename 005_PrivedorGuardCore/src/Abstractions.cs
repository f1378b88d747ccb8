/*
 * Contracts shared across the guard core, with no logic of their own. A store persists events,
 * incidents, blocks, offenders keyed by IP address string, and learned-safe entries. Separate
 * providers carry out blocking and unblocking, Tor exit-node reconciliation and IP lookups. A
 * licence service gates blocking, export and propagation, and assessment providers produce runs
 * that an assessment store keeps.
 */
namespace Privedor.Guard.Core;

public interface IGuardStore
{
    IReadOnlyList<GuardEvent> GetEvents(int take = 250);
    /// <summary>
    /// The defaults cap the result at 250 incidents and a 60-minute window when callers pass
    /// neither argument.
    /// </summary>
    IReadOnlyList<GuardIncident> GetIncidents(int take = 250, int windowMinutes = 60);
    IReadOnlyList<GuardBlock> GetBlocks(bool activeOnly = false);
    GuardOffender? GetOffender(string ipAddress);
    IReadOnlyList<LearnedSafeEntry> GetLearnedSafe(bool trustedOnly = false);
    void AppendEvent(GuardEvent item);
    void UpdateEvent(GuardEvent item);
    void UpsertBlock(GuardBlock item);
    void UpsertOffender(GuardOffender item);
    void UpsertLearnedSafe(LearnedSafeEntry item);
    void ClearOffender(string ipAddress);
}
public interface IBlockProvider
{
    Task BlockAsync(string ipAddress, string reason, CancellationToken cancellationToken);
    Task UnblockAsync(string ipAddress, CancellationToken cancellationToken);
}
public interface IPreemptiveBlockProvider
{
    /// <summary>
    /// Takes the whole address collection in one call, not one address at a time.
    /// </summary>
    Task ReconcileTorExitNodesAsync(IReadOnlyCollection<string> addresses, CancellationToken cancellationToken);
}
public interface IIpIntelligenceProvider { Task<AggressorDetails> ResolveAsync(string ipAddress, CancellationToken cancellationToken); }
public interface IPostDecisionProcessor { void Queue(GuardEvent item); }
public interface ILicenseService
{
    LicenseSnapshot Current { get; }
    bool CanBlock { get; }
    bool CanExportBlocks { get; }
    bool CanPropagateBlocks { get; }
    string BlockingDenialReason { get; }
    /// <summary>
    /// Returns a LicenseSnapshot whose State may be any LicenseState, for example NoSeatAvailable.
    /// </summary>
    Task<LicenseSnapshot> EnsureSeatAsync(CancellationToken cancellationToken);
}

public interface IAssessmentStore
{
    IReadOnlyList<AssessmentRun> GetAssessmentRuns(int take = 50);
    AssessmentRun? GetAssessmentRun(Guid id);
    void UpsertAssessmentRun(AssessmentRun run);
}

public interface IAssessmentProvider
{
    string Id { get; }
    string DisplayName { get; }
    bool IsSupported { get; }
    Task<AssessmentRun> RunAsync(string profile, IReadOnlyList<string> modules, CancellationToken cancellationToken);
}
