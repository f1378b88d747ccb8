/*
 * Cleans up a monitor definition's event classes and keeps them in step with the definition's flat
 * failure and success fields. Each class is trimmed and lowercased first, so the key matching that
 * follows can use exact literal keys. The first failure-like and success-like classes then push
 * their non-blank values into the flat fields. After that, the flat fields are written back into
 * "failure" and "success" alias classes through UpsertAlias, which creates those classes when they
 * are missing.
 */
namespace Privedor.Guard.Core;

public static class CustomMonitorEventClasses
{
    public static void Normalize(CustomMonitorDefinition m)
    {
        if (m.EventClasses == null)
            m.EventClasses = new List<CustomMonitorEventClass>();

        foreach (var c in m.EventClasses)
        {
            // Lowercasing here is what lets the exact key patterns below match, so " Failure "
            // becomes "failure".
            c.Key = (c.Key ?? "").Trim().ToLowerInvariant();
            c.MatchRegex = c.MatchRegex?.Trim() ?? "";
            if (c.EventIds == null)
                c.EventIds = new List<int>();

            // Drops negative ids and duplicates, so [4625, -1, 4625] becomes [4625].
            c.EventIds = c.EventIds.Where(x => x >= 0).Distinct().ToList();

            if (c.Samples == null)
                c.Samples = new List<CustomMonitorEventSample>();

            c.Category = c.Category?.Trim() ?? "";
            c.Severity = c.Severity?.Trim() ?? "";
        }

        // Only the first match is used, so if both "failure" and "authentication_failure" exist,
        // whichever comes earlier in the list wins.
        var failure = m.EventClasses.FirstOrDefault(x => x.Key is "failure" or "authentication_failure");
        var success = m.EventClasses.FirstOrDefault(x => x.Key is "success" or "authentication_success");

        if (failure != null)
        {
            if (!string.IsNullOrWhiteSpace(failure.MatchRegex))
                m.MatchRegex = failure.MatchRegex;
            if (failure.EventIds.Count > 0)
                m.EventIds = failure.EventIds.ToList();
            if (!string.IsNullOrWhiteSpace(failure.Category))
                m.Category = failure.Category;
            if (!string.IsNullOrWhiteSpace(failure.Severity))
                m.Severity = failure.Severity;
            // The email flag is copied even when false, unlike the string fields, which only
            // overwrite when non-blank.
            m.EmailOnTrigger = failure.EmailOnTrigger;
        }

        if (success != null)
        {
            if (!string.IsNullOrWhiteSpace(success.MatchRegex))
                m.SuccessMatchRegex = success.MatchRegex;
            if (success.EventIds.Count > 0)
                m.SuccessEventIds = success.EventIds.ToList();
            if (!string.IsNullOrWhiteSpace(success.Category))
                m.SuccessCategory = success.Category;
            if (!string.IsNullOrWhiteSpace(success.Severity))
                m.SuccessSeverity = success.Severity;
            m.SuccessEmailOnTrigger = success.EmailOnTrigger;
        }

        // The failure alias is written on every call, so a definition with no failure class still
        // gains one built from its flat fields.
        UpsertAlias(m, "failure", m.MatchRegex, m.EventIds, m.Category, m.Severity, m.EmailOnTrigger, m.Sample);
        // The success alias is only created when a success regex or at least one success event id
        // exists.
        if (!string.IsNullOrWhiteSpace(m.SuccessMatchRegex) || (m.SuccessEventIds?.Count ?? 0) > 0)
            UpsertAlias(m, "success", m.SuccessMatchRegex, m.SuccessEventIds, m.SuccessCategory, m.SuccessSeverity, m.SuccessEmailOnTrigger, "");
    }

    /// <summary>
    /// Key lookup ignores case and accepts the long spelling ("authentication_" + key), so alias
    /// keys spelled differently are still found rather than duplicated.
    /// </summary>
    static void UpsertAlias(CustomMonitorDefinition m, string key, string regex, List<int>? ids, string category, string severity, bool email, string legacySample)
    {
        var c = m.EventClasses.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)
            || string.Equals(x.Key, "authentication_" + key, StringComparison.OrdinalIgnoreCase));
        if (c == null)
        {
            c = new CustomMonitorEventClass { Key = key };
            m.EventClasses.Add(c);
        }
        // An existing alias class is fully overwritten with the flat values.
        c.MatchRegex = regex ?? "";
        c.EventIds = (ids ?? new List<int>()).ToList();
        c.Category = category ?? "";
        c.Severity = severity ?? "";
        c.EmailOnTrigger = email;
        c.Samples ??= new List<CustomMonitorEventSample>();

        // The legacy sample is only imported into a class with no samples, so calling Normalize
        // again does not add it a second time.
        if (!string.IsNullOrWhiteSpace(legacySample) && c.Samples.Count == 0)
            c.Samples.Add(new CustomMonitorEventSample { Text = legacySample, ExpectedCategory = category ?? "", Notes = "Imported from legacy Sample field" });
    }
}
