/*
 * Downloads a monitor catalog and custom-monitor packages over HTTPS, uploads a local monitor for
 * community review, and picks the language variant of a monitor that fits a culture. Every network
 * method first passes its URL through ValidatePrivedorHttps, then builds a short-lived HttpClient
 * carrying optional email and license headers, and checks the returned JSON against an expected
 * schema or acceptance state before handing it back. CustomMonitorLocalization.Clone is shared by
 * Resolve and by the submission path, so both work on a detached copy whose lists are new.
 * Failures of any check surface as InvalidOperationException, and non-success HTTP statuses on
 * downloads surface through EnsureSuccessStatusCode.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Privedor.Guard.Core;

public sealed class MonitorCatalogDocument
{
    public string Schema { get; set; } = "privedor.monitor-catalog/v1";
    public DateTimeOffset GeneratedAt { get; set; }
    public List<MonitorCatalogEntry> Monitors { get; set; } = new();
}

public sealed class MonitorCatalogEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string TrustLevel { get; set; } = "Community";
    public bool LicenseRequired { get; set; }
    public string Description { get; set; } = "";
    public List<string> Platforms { get; set; } = new();
    public List<string> Languages { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public string PackageUrl { get; set; } = "";
}

public sealed class CustomMonitorPackageDocument
{
    public string Schema { get; set; } = "privedor.custom-monitors/v2";
    public string? PackageId { get; set; }
    public string? Name { get; set; }
    public string? Publisher { get; set; }
    public string? TrustLevel { get; set; }
    public string? Version { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public List<CustomMonitorDefinition> Monitors { get; set; } = new();
}

public sealed class CommunityMonitorSubmission
{
    public bool Accepted { get; set; }
    public string SubmissionId { get; set; } = "";
    public string State { get; set; } = "";
}

/// <summary>
/// Builds copies of monitor definitions and overlays the best-matching language variant onto the
/// copy.
/// </summary>
public static class CustomMonitorLocalization
{
    /// <summary>Returns the monitor definition that should actually apply for the requested
    /// UI/system language. Matching is case-insensitive and accepts either a full culture
    /// name (for example <c>en-GB</c>) or a two-letter language code (for example
    /// <c>es</c>).</summary>
    public static CustomMonitorDefinition Resolve(CustomMonitorDefinition source, System.Globalization.CultureInfo? culture = null)
    {
        // With no culture given, the current UI culture of the calling thread decides the match.
        culture ??= System.Globalization.CultureInfo.CurrentUICulture;
        // The overrides below are written to this copy, so the definition passed in keeps its own
        // Name and regex values.
        var resolved = Clone(source);
        // A null variant list is treated like an empty one, and the plain copy is returned.
        var variants = source.LanguageVariants ?? [];
        if (variants.Count == 0) return resolved;

        // Candidates run from most to least specific; for en-GB the order is "en-GB", "en", "*".
        // Distinct drops repeats, so for a neutral culture "es" the name and the two-letter code
        // collapse into one "es" entry.
        var candidates = new[] { culture.Name, culture.TwoLetterISOLanguageName, "*" }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        // Each candidate in turn takes the first variant whose trimmed Language matches ignoring
        // case, and the first candidate with a hit wins. An exact culture therefore beats the
        // language code, which beats the wildcard, and among duplicate languages the earliest
        // variant wins. A variant with a null Language never matches.
        var variant = candidates
            .Select(name => variants.FirstOrDefault(v => string.Equals(v.Language?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(v => v is not null);
        // With no matching variant the copy equals the source definition field for field.
        if (variant is null) return resolved;

        // Only non-blank variant values replace the base ones, so a variant can change the pattern
        // alone and keep the default name.
        if (!string.IsNullOrWhiteSpace(variant.MatchRegex)) resolved.MatchRegex = variant.MatchRegex;
        if (!string.IsNullOrWhiteSpace(variant.UsernameRegex)) resolved.UsernameRegex = variant.UsernameRegex;
        if (!string.IsNullOrWhiteSpace(variant.Name)) resolved.Name = variant.Name;
        return resolved;
    }

    /// <summary>
    /// Nested variants, event classes and samples are rebuilt as new objects and every list is
    /// copied into a new list; a null list in the source becomes an empty list in the copy, so
    /// callers can iterate without null checks.
    /// </summary>
    public static CustomMonitorDefinition Clone(CustomMonitorDefinition m)
    {
        // Normalize is applied to the source object itself before copying, not to the returned
        // copy.
        CustomMonitorEventClasses.Normalize(m);
        return new CustomMonitorDefinition
        {
            Id = m.Id, Name = m.Name, CatalogId = m.CatalogId, Version = m.Version,
            Publisher = m.Publisher, TrustLevel = m.TrustLevel, ManagedBy = m.ManagedBy,
            Language = m.Language,
            LanguageVariants = (m.LanguageVariants ?? new()).Select(v => new CustomMonitorLanguageVariant
            {
                Language = v.Language,
                MatchRegex = v.MatchRegex,
                UsernameRegex = v.UsernameRegex,
                Name = v.Name,
                Description = v.Description
            }).ToList(),
            EventClasses = (m.EventClasses ?? new()).Select(c => new CustomMonitorEventClass
            {
                Key = c.Key,
                MatchRegex = c.MatchRegex,
                EventIds = (c.EventIds ?? new()).ToList(),
                Category = c.Category,
                Severity = c.Severity,
                EmailOnTrigger = c.EmailOnTrigger,
                Samples = (c.Samples ?? new()).Select(x => new CustomMonitorEventSample
                {
                    Text = x.Text,
                    ExpectedSourceIp = x.ExpectedSourceIp,
                    ExpectedUsername = x.ExpectedUsername,
                    ExpectedCategory = x.ExpectedCategory,
                    Notes = x.Notes
                }).ToList()
            }).ToList(),
            Enabled = m.Enabled, SourceType = m.SourceType, EventLogName = m.EventLogName, EventIds = (m.EventIds ?? new()).ToList(),
            EventProvider = m.EventProvider, LogFilePath = m.LogFilePath, LogDirectory = m.LogDirectory,
            LogFilePattern = m.LogFilePattern, LogRecursive = m.LogRecursive, MatchRegex = m.MatchRegex,
            SuccessMatchRegex = m.SuccessMatchRegex, SuccessEventIds = (m.SuccessEventIds ?? new()).ToList(),
            SuccessCategory = m.SuccessCategory, SuccessSeverity = m.SuccessSeverity, SuccessEmailOnTrigger = m.SuccessEmailOnTrigger,
            SourceIpRegex = m.SourceIpRegex, UsernameRegex = m.UsernameRegex, Category = m.Category, Protocol = m.Protocol,
            Severity = m.Severity, EmailOnTrigger = m.EmailOnTrigger, EmailCooldownMinutes = m.EmailCooldownMinutes,
            NotificationMode = m.NotificationMode,
            NotificationRecipients = (m.NotificationRecipients ?? new()).ToList(),
            EscalateGlobalOnBlock = m.EscalateGlobalOnBlock,
            OverrideGlobalPolicy = m.OverrideGlobalPolicy,
            BlockThresholdOverride = m.BlockThresholdOverride,
            WindowMinutesOverride = m.WindowMinutesOverride,
            BlockMinutesOverride = m.BlockMinutesOverride,
            AlertOnBlockOverride = m.AlertOnBlockOverride,
            Sample = m.Sample, StartAtEnd = m.StartAtEnd
        };
    }
}

/// <summary>
/// Static helpers for catalog download, package download and community submission; each call
/// creates and disposes its own HttpClient.
/// </summary>
public static class MonitorCatalogClient
{
    /// <summary>
    /// Web defaults map camelCase JSON names to these properties, and case-insensitive matching
    /// also accepts other casings when reading.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    public static async Task<MonitorCatalogDocument> GetCatalogAsync(MonitorCatalogOptions options, string? email, string? licenseKey, CancellationToken ct)
    {
        // Null or disabled options return an empty document with the default schema and no
        // monitors, and no request is sent.
        if (options is null || !options.Enabled) return new();
        // Checking the host before any request is sent keeps the email and license headers from
        // going to any host other than privedor.com over HTTPS.
        var uri = ValidatePrivedorHttps(options.CatalogUrl);
        using var client = CreateClient(email, licenseKey);
        using var response = await client.GetAsync(uri, ct);
        // A non-success status throws HttpRequestException here, before the body is read.
        response.EnsureSuccessStatusCode();
        // A body that deserializes to null, such as the JSON literal null, is turned into an
        // exception instead of a null result.
        var document = await response.Content.ReadFromJsonAsync<MonitorCatalogDocument>(Json, ct)
                       ?? throw new InvalidOperationException("Monitor catalog returned no data.");
        if (!string.Equals(document.Schema, "privedor.monitor-catalog/v1", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unsupported monitor catalog schema.");
        // With community entries hidden, only entries whose TrustLevel is "Community", ignoring
        // case, are dropped; entries with any other or empty trust level stay.
        if (!options.ShowCommunity)
            document.Monitors = document.Monitors.Where(x => !string.Equals(x.TrustLevel, "Community", StringComparison.OrdinalIgnoreCase)).ToList();
        return document;
    }

    /// <summary>
    /// The package URL goes through the same host and scheme check as the catalog before any
    /// credentials are attached.
    /// </summary>
    public static async Task<CustomMonitorPackageDocument> DownloadPackageAsync(string packageUrl, string? email, string? licenseKey, CancellationToken ct)
    {
        var uri = ValidatePrivedorHttps(packageUrl);
        using var client = CreateClient(email, licenseKey);
        using var response = await client.GetAsync(uri, ct);
        response.EnsureSuccessStatusCode();
        var package = await response.Content.ReadFromJsonAsync<CustomMonitorPackageDocument>(Json, ct)
                      ?? throw new InvalidOperationException("Monitor package returned no data.");
        // Both the v2 and v1 package schemas are accepted; anything else, including a missing
        // schema, is rejected.
        if (!string.Equals(package.Schema, "privedor.custom-monitors/v2", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(package.Schema, "privedor.custom-monitors/v1", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unsupported custom-monitor package format.");
        // A package with zero monitors or more than 100, or a null list, is rejected; 1 and 100
        // both pass.
        if (package.Monitors is null || package.Monitors.Count < 1 || package.Monitors.Count > 100) throw new InvalidOperationException("Monitor package must contain between 1 and 100 monitors.");
        return package;
    }

    public static async Task<CommunityMonitorSubmission> SubmitCommunityAsync(CustomMonitorDefinition source, string email, string licenseKey, CancellationToken ct)
    {
        // Working on a clone keeps the clearing steps below from touching the caller's definition
        // fields.
        var monitor = CustomMonitorLocalization.Clone(source);
        // Sample log text, per-class samples, notification recipients and local log paths are
        // cleared before upload so that captured log lines, addresses and paths are never sent
        // with the rule.
        monitor.Sample = "";
        foreach (var evt in monitor.EventClasses ?? new())
            evt.Samples = new();
        monitor.NotificationRecipients = new();
        monitor.LogFilePath = "";
        monitor.LogDirectory = "";
        // The shared copy is disabled, given a fixed Id and an empty CatalogId, and marked as a
        // community submission, so no local identity or enabled state goes out with the rule.
        monitor.Enabled = false;
        monitor.ManagedBy = "CommunitySubmission";
        monitor.TrustLevel = "Community";
        monitor.CatalogId = "";
        monitor.Id = "submission-monitor";
        // A blank publisher or the value "Local" becomes "Community submission"; any other
        // publisher name is kept.
        monitor.Publisher = string.IsNullOrWhiteSpace(monitor.Publisher) || monitor.Publisher == "Local"
            ? "Community submission" : monitor.Publisher;
        // Each submission wraps the one monitor in a v2 package with a newly generated package id
        // and the current UTC time.
        var package = new CustomMonitorPackageDocument
        {
            Schema = "privedor.custom-monitors/v2",
            PackageId = Guid.NewGuid().ToString("N"),
            Name = monitor.Name,
            Publisher = monitor.Publisher,
            TrustLevel = "Community",
            Version = monitor.Version,
            CreatedAt = DateTimeOffset.UtcNow,
            Monitors = [monitor]
        };
        // The fixed endpoint still passes through the validator, so the same scheme and host rules
        // apply to uploads.
        var uri = ValidatePrivedorHttps("https://www.privedor.com/guard/monitors/submit.php");
        using var client = CreateClient(email, licenseKey);
        using var response = await client.PostAsJsonAsync(uri, package, Json, ct);
        // The body is read before the status check so that a failure message can include the
        // server's reply text.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Monitor sharing failed (HTTP {(int)response.StatusCode}): {body}");
        CommunityMonitorSubmission? result;
        try { result = JsonSerializer.Deserialize<CommunityMonitorSubmission>(body, Json); }
        catch (Exception ex) { throw new InvalidOperationException("Monitor sharing returned an invalid response.", ex); }
        // Success needs all three: Accepted set to true, a non-blank SubmissionId, and a State of
        // "PendingReview" ignoring case; a 2xx reply missing any of these still throws.
        if (result is null || !result.Accepted || string.IsNullOrWhiteSpace(result.SubmissionId) || !string.Equals(result.State, "PendingReview", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Monitor sharing was not accepted into the review queue.");
        return result;
    }

    static HttpClient CreateClient(string? email, string? licenseKey)
    {
        // Each client times out after 20 seconds; the caller disposes it after its single request.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Privedor-Guard/0.8.4");
        // The email and license headers are added only when non-blank and are trimmed first;
        // TryAddWithoutValidation skips header format parsing for these values.
        if (!string.IsNullOrWhiteSpace(email)) client.DefaultRequestHeaders.TryAddWithoutValidation("X-Privedor-Email", email.Trim());
        if (!string.IsNullOrWhiteSpace(licenseKey)) client.DefaultRequestHeaders.TryAddWithoutValidation("X-Privedor-License", licenseKey.Trim());
        return client;
    }

    static Uri ValidatePrivedorHttps(string? value)
    {
        // Relative strings, null and any scheme other than https are rejected with the same
        // message.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("Monitor catalog/package URL must use HTTPS.");
        // The host must equal one of the two accepted names exactly, ignoring case; any other
        // host, including other subdomains, is refused. Port and path are not checked.
        if (!uri.Host.Equals("www.privedor.com", StringComparison.OrdinalIgnoreCase)
            && !uri.Host.Equals("privedor.com", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Monitor catalog/package URL must be hosted on privedor.com.");
        return uri;
    }
}
