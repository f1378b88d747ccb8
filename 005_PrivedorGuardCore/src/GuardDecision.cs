namespace Privedor.Guard.Core;

/// <summary>
/// Observe is declared first, so default(GuardDecision) is Observe.
/// </summary>
public enum GuardDecision { Observe, Warn, Block }
