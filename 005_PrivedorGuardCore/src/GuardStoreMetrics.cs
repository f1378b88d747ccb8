namespace Privedor.Guard.Core;

/// <summary>Lightweight containment-store state for performance and health diagnostics.</summary>
public sealed record GuardStoreMetrics(
    int EventCount,
    int ActiveBlockCount,
    int PermanentActiveBlockCount,
    int TotalBlockCount,
    int LearnedSafeCount,
    long BlockRevision,
    long SafeRevision);
