namespace Privedor.Guard.Core;

/// <summary>
/// Resolves effective notification recipients for global and scoped notification policies.
/// </summary>
public static class NotificationRouting
{
    /// <summary>
    /// Normalizes recipient values by trimming blanks and removing duplicates case-insensitively.
    /// </summary>
    public static List<string> Normalize(IEnumerable<string>? values)
        => (values ?? Array.Empty<string>())
            .Select(x => (x ?? string.Empty).Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Normalizes notification recipient modes.
    /// </summary>
    public static string NormalizeMode(string? mode)
        => mode?.Trim().ToLowerInvariant() switch
        {
            "add" => "Add",
            "replace" => "Replace",
            _ => "Inherit"
        };

    /// <summary>
    /// Applies a global recipient set and a scoped override.
    /// </summary>
    /// <param name="globalRecipients">Global recipients.</param>
    /// <param name="mode">Scope mode: Inherit, Add, or Replace.</param>
    /// <param name="scopedRecipients">Scoped recipients.</param>
    /// <param name="escalateGlobal">When true, Replace also includes global recipients.</param>
    public static List<string> Resolve(IEnumerable<string>? globalRecipients, string? mode, IEnumerable<string>? scopedRecipients, bool escalateGlobal = false)
    {
        // Both lists are cleaned first, so blank or duplicate entries never reach the result.
        var global = Normalize(globalRecipients);
        var scoped = Normalize(scopedRecipients);

        // Unknown or missing modes fall back to Inherit, returning only global recipients.
        return NormalizeMode(mode) switch
        {
            "Add" => Normalize(global.Concat(scoped)),
            "Replace" => escalateGlobal ? Normalize(scoped.Concat(global)) : scoped,
            _ => global
        };
    }
}
