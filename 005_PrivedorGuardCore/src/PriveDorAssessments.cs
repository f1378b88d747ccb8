namespace Privedor.Guard.Core;

public enum AssessmentRunStatus
{
    Queued,
    Running,
    Completed,
    CompletedWithFindings,
    Failed,
    Cancelled,
    /// <summary>
    /// TimedOut is kept apart from Failed and Cancelled.
    /// </summary>
    TimedOut
}

/// <summary>
/// Members are ordered from least to most severe.
/// </summary>
public enum EvidenceSeverity
{
    None,
    Informational,
    Low,
    Warning,
    Medium,
    Suspicious,
    High,
    Critical
}
