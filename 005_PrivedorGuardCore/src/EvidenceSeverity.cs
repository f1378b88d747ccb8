/*
 * Severity levels in ascending order, so default(EvidenceSeverity) is None.
 */
namespace Privedor.Guard.Core;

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
