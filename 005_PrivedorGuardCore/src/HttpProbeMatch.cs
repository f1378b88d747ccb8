/*
 * Immutable record holding one probe match result; equality compares all five values.
 */
namespace Privedor.Guard.Core;

public sealed record HttpProbeMatch(
    string Pattern,
    string NormalizedPath,
    bool ImmediateBlock,
    EvidenceSeverity Severity,
    string RuleClass);
