/*
 * Positional records describe one assessment run: its provider, profile, timing, status,
 * per-module results and optional error text.
 */
using System;
using System.Collections.Generic;

namespace Privedor.Guard.Core;

public enum AssessmentRunStatus
{
    Queued,
    Running,
    Completed,
    CompletedWithFindings,
    Failed,
    Cancelled,
    TimedOut
}

public sealed record AssessmentModuleResult(string Module, string Status, double Seconds, string Note, string JsonValue);

/// <summary>
/// CompletedAt may be null, and Error is null whenever it is omitted.
/// </summary>
public sealed record AssessmentRun(
    Guid Id,
    string Provider,
    string Profile,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    AssessmentRunStatus Status,
    IReadOnlyList<AssessmentModuleResult> Results,
    string? Error = null);
