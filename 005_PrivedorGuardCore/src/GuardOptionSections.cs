namespace Privedor.Guard.Core;

public sealed class CustomMonitorDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Custom monitor";
    public bool Enabled { get; set; } = true;
    public string SourceType { get; set; } = "LogFile"; // LogFile or EventLog
    public string EventLogName { get; set; } = "Application";
    public List<int> EventIds { get; set; } = new();
    public string EventProvider { get; set; } = "";
    public string LogFilePath { get; set; } = "";
    public string LogDirectory { get; set; } = "";
    public string LogFilePattern { get; set; } = "*.log";
    public string MatchRegex { get; set; } = "";
    /// <summary>
    /// The named group "ip" matches dotted-quad text only, and octet values above 255 are not
    /// rejected.
    /// </summary>
    public string SourceIpRegex { get; set; } = @"(?<ip>(?:\d{1,3}\.){3}\d{1,3})";
    public string UsernameRegex { get; set; } = "";
    public string Category { get; set; } = "authentication_failure";
    public string Protocol { get; set; } = "Custom";
    public string Severity { get; set; } = "Medium";
    public string Sample { get; set; } = "";
    public bool StartAtEnd { get; set; } = true;
    public bool LogRecursive { get; set; }
    public string CatalogId { get; set; } = "";
    public string Version { get; set; } = "";
    public string Publisher { get; set; } = "Local";
    public string TrustLevel { get; set; } = "Local";
    public string ManagedBy { get; set; } = "Local";
    public string Language { get; set; } = "*";
    public List<CustomMonitorLanguageVariant> LanguageVariants { get; set; } = new();
    public List<CustomMonitorEventClass> EventClasses { get; set; } = new();
    public string SuccessMatchRegex { get; set; } = "";
    public List<int> SuccessEventIds { get; set; } = new();
    public string SuccessCategory { get; set; } = "authentication_success";
    public string SuccessSeverity { get; set; } = "Informational";
    public bool SuccessEmailOnTrigger { get; set; }
    public bool EmailOnTrigger { get; set; }
    public int EmailCooldownMinutes { get; set; } = 60;
    public string NotificationMode { get; set; } = "Inherit";
    public List<string> NotificationRecipients { get; set; } = new();
    public bool EscalateGlobalOnBlock { get; set; } = true;
    public bool OverrideGlobalPolicy { get; set; }
    public int? BlockThresholdOverride { get; set; }
    public int? WindowMinutesOverride { get; set; }
    public int? BlockMinutesOverride { get; set; }
    public bool? AlertOnBlockOverride { get; set; }
}

public sealed class CollectorOptions
{
    public bool WindowsFailedLogon { get; set; } = true;
    public bool WindowsSuccessfulLogon { get; set; } = true;
    public bool KerberosPreAuth { get; set; } = true;
    public bool SqlServerFailedLogin { get; set; } = true;
    public bool ExchangeSmtpFailedAuth { get; set; } = true;
    public bool LinuxSshFailedLogin { get; set; } = true;
    public bool LinuxSshSuccessfulLogin { get; set; } = true;
    public bool CrushFtpFailedAuth { get; set; }
    public List<string> CrushFtpLogRoots { get; set; } = new();
}

public sealed class AssessmentOptions
{
    public bool Enabled { get; set; } = true;
    public bool ManagedEnabled { get; set; } = true;
    public bool LocalDisabled { get; set; }
    public string LocalCheckScriptPath { get; set; } = "";
    public string PowerShellPath { get; set; } = "powershell.exe";
    public int IntervalHours { get; set; } = 24;
    public int TimeoutMinutes { get; set; } = 30;
    public bool RunOnStartup { get; set; } = true;
    public bool UseSavedPrivedorCredentials { get; set; }
    public bool EmailReports { get; set; }
    public bool EmailReportsOnlyOnFindings { get; set; }
    public string Profile { get; set; } = "Unified";
    public List<string> Modules { get; set; } = new();
    public LanAssessmentOptions Lan { get; set; } = new();
    public CertificateAssessmentOptions Certificates { get; set; } = new();
    public CertificateRenewalOptions CertificateRenewal { get; set; } = new();
}

public sealed class LanAssessmentOptions
{
    public bool Enabled { get; set; }
    public bool RunOnStartup { get; set; }
    public string Network { get; set; } = "";
    public string PortProfile { get; set; } = "Standard";
    public int IntervalHours { get; set; } = 24;
    public int TimeoutMinutes { get; set; } = 60;
    public bool UseSavedPrivedorCredentials { get; set; } = true;
    public string ScriptPath { get; set; } = "";
}

public sealed class CertificateAssessmentOptions
{
    public bool Enabled { get; set; } = true;
    public int IntervalHours { get; set; } = 24;
    public int ExpiringSoonDays { get; set; } = 30;
    public bool RunOnStartup { get; set; } = true;
}

public sealed class CertificateRenewalOptions
{
    public bool Enabled { get; set; }
    public string ScriptPath { get; set; } = "";
    public int IntervalHours { get; set; } = 168;
    public int TimeoutMinutes { get; set; } = 60;
    public bool RunOnStartup { get; set; }
    /// <summary>
    /// True by default, so renewal is rehearsed until this is turned off.
    /// </summary>
    public bool DryRunOnly { get; set; } = true;
}

public sealed class PrivedorAccountOptions
{
    public string Email { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "https://www.privedor.com";
}

public sealed class ServiceNowOptions
{
    public bool Enabled { get; set; }
    public string InstanceUrl { get; set; } = "";
    public string AuthMode { get; set; } = "Basic"; // Basic or OAuth2
    public string Username { get; set; } = "";
    public string Secret { get; set; } = "";
    public string CmdbTable { get; set; } = "cmdb_ci";
    public bool MatchLanScanByIp { get; set; } = true;
    public bool ReadOnly { get; set; } = true;
}

public sealed class TorIntelligenceOptions
{
    public bool Enabled { get; set; } = true;
    public string ExitListUrl { get; set; } = "https://check.torproject.org/torbulkexitlist";
    public int RefreshHours { get; set; } = 1;
    public int TimeoutSeconds { get; set; } = 20;
}

public sealed class IisProtectionOptions
{
    public static List<string> CreateDefaultDangerousProbePatterns() =>
    [
        // Application, platform, and framework recon (FortiWeb-class signatures)
        "*/wp-login.php*", "*/wp-admin", "*/wp-admin/*", "*/phpmyadmin", "*/phpmyadmin/*",
        "*/manager/html*", "*/jmx-console*", "*/actuator", "*/actuator/*", "*/server-status*",
        "*/geoserver*", "*/showLogin*", "*/wp-config*",
        // SQL injection probes
        "*union select*", "*union all select*", "*information_schema*", "*@@version*",
        "*@@servername*", "*@@datadir*", "*@@hostname*", "*waitfor delay*", "*pg_sleep(*",
        "*benchmark(*", "*sleep(*", "*extractvalue(*", "*updatexml(*",
        "*' or '1'='1*", "*\" or \"1\"=\"1*", "*' or 1=1*", "* or 1=1*",
        // XSS probes
        "*<script*", "*javascript:*", "*onerror=*", "*onload=*", "*document.cookie*", "*document.location*", "*<svg*onload=*",
        // OS command injection probes
        "*;whoami*", "*|whoami*", "*$(whoami)*", "*`whoami`*", "*;id*", "*|id*", "*;cat /etc/passwd*", "*|cat /etc/passwd*", "*cmd.exe /c*", "*/bin/sh -c*", "*/bin/bash -c*", "*powershell -enc*",
        // Template, log, deserialization, and server-side injection probes
        "*{{7*7}}*", "*${7*7}*", "*#{7*7}*", "*<%= 7*7 %>*", "*${jndi:*",
        // File inclusion and SSRF probes
        "*php://filter*", "*php://input*", "*data://text/plain*", "*expect://*", "*file=../*", "*page=../*", "*include=../*", "*template=../*", "*include=http://*", "*include=https://*", "*url=file://*", "*169.254.169.254*", "*metadata.google.internal*", "*100.100.100.200*", "*127.0.0.1*", "*localhost*", "*gopher://*",
        // CRLF and response splitting probes
        "*%0d%0a*", "*%0a*set-cookie:*", "*%00*",
        // Sensitive files and secret-store probes
        "*/.env", "*/.env.*", "*/.env*", "*/.git", "*/.git/*", "*/.git*", "*/.hg/*", "*/.svn*", "*/.htaccess*", "*/.htpasswd*", "*/id_rsa*", "*/authorized_keys*", "*/etc/passwd*", "*/etc/shadow*", "*/proc/self/environ*", "*/web.config*", "*/application.properties*", "*/config.php*", "*/.aws*", "*/.ssh/*", "*/.kube/config*", "*/.docker/config.json*", "*/.npmrc*", "*/.netrc*", "*/appsettings.json*", "*/local.settings.json*",
        // Webshell probes
        "*/shell.php*", "*/cmd.php*", "*/c99.php*", "*/r57.php*"
    ];

    public static List<string> CreateDefaultImmediateBlockProbePatterns() =>
    [
        "*/.env", "*/.env.*", "*/.env*", "*/.git/config*", "*/.hg/*", "*/.svn/*", "*/.htpasswd*", "*/id_rsa*", "*/authorized_keys*", "*/etc/passwd*", "*/etc/shadow*", "*/proc/self/environ*", "*/.aws/credentials*", "*/.ssh/*", "*/.kube/config*", "*/.docker/config.json*", "*/.npmrc*", "*/.netrc*", "*/shell.php*", "*/cmd.php*", "*/c99.php*", "*/r57.php*"
    ];

    /// <summary>
    /// Default immediate rules plus additional attack signatures used by the Strict profile.
    /// </summary>
    public static List<string> CreateStrictImmediateBlockProbePatterns() =>
        CreateDefaultImmediateBlockProbePatterns().Concat(new[]
        {
            "*union select*", "*union all select*", "*information_schema*", "*@@version*", "*@@servername*", "*waitfor delay*",
            "*pg_sleep(*", "*benchmark(*", "*${jndi:*", "*php://filter*", "*expect://*", "*;cat /etc/passwd*", "*|cat /etc/passwd*",
            "*cmd.exe /c*", "*/bin/sh -c*", "*169.254.169.254*", "*metadata.google.internal*", "*gopher://*", "*%00*"
        }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public void EnsureDangerousProbePatterns()
    {
        // An unknown or wrongly cased profile name resets to "Standard", because the "is" pattern
        // compares case-sensitively.
        WebProtectionProfile = WebProtectionProfile is "Standard" or "Strict" or "MonitorOnly" or "Custom" ? WebProtectionProfile : "Standard";
        DangerousProbePatterns ??= [];
        ImmediateBlockProbePatterns ??= [];
        // Every profile except Custom re-merges the built-in defaults ahead of user entries, so
        // default patterns cannot be removed by editing the lists. Custom keeps the lists as
        // given.
        if (!string.Equals(WebProtectionProfile, "Custom", StringComparison.OrdinalIgnoreCase))
        {
            // Defaults come first and duplicates are removed ignoring case, so calling this again
            // leaves the lists unchanged.
            DangerousProbePatterns = [.. CreateDefaultDangerousProbePatterns().Concat(DangerousProbePatterns).Distinct(StringComparer.OrdinalIgnoreCase)];
            ImmediateBlockProbePatterns = [.. CreateDefaultImmediateBlockProbePatterns().Concat(ImmediateBlockProbePatterns).Distinct(StringComparer.OrdinalIgnoreCase)];
        }
        HaProxyTrustedUpstreams ??= [];
    }

    public bool Enabled { get; set; } = true;
    public string LogRoot { get; set; } = @"C:\inetpub\logs\LogFiles";
    public List<string> AdditionalLogRoots { get; set; } = [];
    public bool AutoDiscoverLogSources { get; set; } = true;
    public bool EnableIis { get; set; } = true;
    public bool EnableApache { get; set; } = true;
    public bool EnableNginx { get; set; } = true;
    public bool EnableTomcat { get; set; } = true;
    public bool EnableWildFly { get; set; } = true;
    public bool EnableHaProxy { get; set; } = true;
    public List<string> HaProxyTrustedUpstreams { get; set; } = [];

    // Web protection profile. MonitorOnly observes and alerts without blocking immediately.
    // Strict adds further attack signatures to the immediate block rules.
    public string WebProtectionProfile { get; set; } = "Standard";
    public bool EnableImmediateProbeBlocking { get; set; } = true;
    public List<string> DangerousProbePatterns { get; set; } = CreateDefaultDangerousProbePatterns();
    public List<string> ImmediateBlockProbePatterns { get; set; } = CreateDefaultImmediateBlockProbePatterns();

    // 4xx anomaly detection
    public bool Enable4xxAnomalyDetection { get; set; } = true;
    /// <summary>
    /// A burst is counted within this window and must reach both FourXxMinRequests and
    /// FourXxMinDistinctPaths.
    /// </summary>
    public int FourXxWindowSeconds { get; set; } = 120;
    public int FourXxMinRequests { get; set; } = 12;
    public int FourXxMinDistinctPaths { get; set; } = 8;
}

public sealed class DatacenterOptions
{
    public bool Enabled { get; set; }
    public string Url { get; set; } = "";
    public string TrustedCaCertificate { get; set; } = "";
    public string EnrollmentCode { get; set; } = "";
    public string AgentId { get; set; } = "";
    public string AgentSecret { get; set; } = "";
    public int PollSeconds { get; set; } = 30;
    public string LastStatus { get; set; } = "Not configured";
    public int AppliedPolicyRevision { get; set; }
    public DateTimeOffset? LastContactAt { get; set; }
    public bool AbuseIpDbManagedAvailable { get; set; }
    public bool AbuseIpDbLocalOverride { get; set; }
    public bool LicenseManagedAvailable { get; set; }
    public bool LicenseLocalOverride { get; set; }
    public bool PrivedorManagedAvailable { get; set; }
    public bool ServiceNowManagedAvailable { get; set; }
}

public sealed class GeoBlockOptions
{
    public bool Enabled { get; set; }
    public string Mode { get; set; } = "DenyList"; // DenyList or AllowListOnly
    public List<string> CountryCodes { get; set; } = [];
    public bool BlockTorExitNodes { get; set; }
}

public sealed class RepeatOffenderOptions
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// After this many blocks within LookbackDays, an address is treated as a permanent offender.
    /// </summary>
    public int BlockOccurrencesBeforePermanent { get; set; } = 3;
    public int LookbackDays { get; set; } = 30;
    public bool ClearHistoryOnManualUnblock { get; set; }
}

public sealed class EmailAlertOptions
{
    public bool Enabled { get; set; }
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public bool EnableSsl { get; set; } = true;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string From { get; set; } = "";
    public List<string> To { get; set; } = [];
    public bool AlertOnBlock { get; set; } = true;
    public bool AlertOnSafeListedThreshold { get; set; } = true;
    public int CooldownMinutesPerIp { get; set; } = 60;
}

/// <summary>
/// URL/path normalization and HTTP probe classification. Pure static: no service/IO dependencies.
/// </summary>
public static class HttpProtectionMatcher
{
    /// <summary>
    /// Canonicalizes a request target for evidence IDs, alert text and matching. Percent-encoding
    /// is decoded up to twice, to catch double-encoding, with '+' read as a space; decoding stops
    /// early when a pass changes nothing or fails. '\' folds to '/', runs of '/' in the path
    /// collapse, a leading '/' is added, and the query string is appended after the path unchanged.
    /// </summary>
    public static string NormalizePath(string raw)
    {
        var target = string.IsNullOrWhiteSpace(raw) ? "/" : raw.Trim();
        for (var pass = 0; pass < 2; pass++)
        {
            try
            {
                // '+' is turned into a space before each pass, so a literal "+" that was encoded
                // as %2B survives the first pass and becomes a space on the second.
                var decoded = Uri.UnescapeDataString(target.Replace('+', ' '));
                // Stopping when a pass changes nothing keeps already-plain input from being
                // processed twice.
                if (decoded == target) break;
                target = decoded;
            }
            catch { break; }
        }

        // Folding '\' comes after decoding so %5C and a raw backslash both normalize to '/'.
        target = target.Replace('\\', '/');
        // Only the first '?' splits path from query, so a '?' that appears after decoding also
        // counts as the split point.
        var queryIndex = target.IndexOf('?');
        var path = queryIndex >= 0 ? target[..queryIndex] : target;
        var query = queryIndex >= 0 ? target[queryIndex..] : string.Empty;
        path = System.Text.RegularExpressions.Regex.Replace(path, "/{2,}", "/", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!path.StartsWith('/')) path = "/" + path;
        return path + query;
    }

    /// <summary>
    /// Matches a request target, raw and normalized, against the known-bad probe corpus. Path
    /// traversal is classified first. Immediate rules apply only when immediate blocking is on and
    /// the profile is not MonitorOnly; the Strict profile adds further immediate rules. Other
    /// dangerous patterns are reported without blocking.
    /// </summary>
    public static HttpProbeMatch? Match(IisProtectionOptions options, string rawTarget)
    {
        // This mutates the supplied options, filling null lists and resetting an unknown profile
        // to "Standard" before any matching.
        options.EnsureDangerousProbePatterns();
        var raw = string.IsNullOrWhiteSpace(rawTarget) ? "/" : rawTarget.Trim();
        var normalizedPath = NormalizePath(raw);
        // Both the trimmed raw target and its normalized form are tested, so a pattern matches
        // either the encoded or the decoded spelling. Distinct drops the second copy when
        // normalization changed nothing.
        var candidates = new[] { raw, normalizedPath }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // This flag gates both the immediate-block result and the Critical rating for
        // high-confidence traversal.
        var immediateBlocking = options.EnableImmediateProbeBlocking
            && !string.Equals(options.WebProtectionProfile, "MonitorOnly", StringComparison.OrdinalIgnoreCase);

        // Semantic path traversal classification runs before pattern matching.
        var semantic = HttpTraversalClassifier.Evaluate(raw);
        // High-confidence traversal returns before any pattern check, so a traversal target is
        // never reported under another rule class.
        if (semantic.Disposition == HttpTraversalDisposition.HighConfidence)
        {
            return new HttpProbeMatch(
                "semantic:http-path-traversal",
                normalizedPath,
                immediateBlocking,
                immediateBlocking ? EvidenceSeverity.Critical : EvidenceSeverity.High,
                "PathTraversal");
        }
        // Contextual traversal is rated Medium and never blocks, whatever the profile.
        if (semantic.Disposition == HttpTraversalDisposition.Contextual)
        {
            return new HttpProbeMatch(
                "semantic:http-path-traversal-context",
                normalizedPath,
                false,
                EvidenceSeverity.Medium,
                "PathTraversal");
        }

        // Under Strict the configured immediate rules come first, so a configured rule wins when
        // several match. The Strict list is rebuilt on every call rather than stored.
        var activePatterns = string.Equals(options.WebProtectionProfile, "Strict", StringComparison.OrdinalIgnoreCase)
            ? options.ImmediateBlockProbePatterns.Concat(IisProtectionOptions.CreateStrictImmediateBlockProbePatterns()).Distinct(StringComparer.OrdinalIgnoreCase)
            : options.ImmediateBlockProbePatterns;
        // When immediate blocking is off, or under MonitorOnly, this step is skipped and
        // immediate-only patterns can still be reported through the dangerous list.
        var immediatePattern = immediateBlocking
            ? activePatterns.FirstOrDefault(p => candidates.Any(c => Wildcard(c, p)))
            : null;
        if (immediatePattern is not null)
        {
            // The rule class comes from the matched pattern text, not from the request.
            return new HttpProbeMatch(immediatePattern, normalizedPath, true, EvidenceSeverity.Critical, RuleClass(immediatePattern));
        }

        // The first matching pattern in list order wins, so the order of DangerousProbePatterns
        // decides which rule class is reported.
        var pattern = options.DangerousProbePatterns.FirstOrDefault(p => candidates.Any(c => Wildcard(c, p)));
        if (pattern is null) return null;
        var ruleClass = RuleClass(pattern);
        // Injection, file-inclusion and SSRF classes are rated High; every other class is rated
        // Medium.
        var severity = ruleClass is "SqlInjection" or "CommandInjection" or "TemplateInjection" or "FileInclusion" or "Ssrf"
            ? EvidenceSeverity.High
            : EvidenceSeverity.Medium;
        return new HttpProbeMatch(pattern, normalizedPath, false, severity, ruleClass);
    }

    /// <summary>
    /// Maps the matched probe rule to its incident class so the record shows WHAT was
    /// attempted, not only that something was dangerous.
    /// </summary>
    public static string RuleClass(string pattern)
    {
        // The checks run in a fixed order and the first hit decides the class. For example "*;cat
        // /etc/passwd*" is classed as CommandInjection because that check runs before the
        // SensitiveFile check.
        var lower = pattern.ToLowerInvariant();
        if (lower.Contains("union select") || lower.Contains("information_schema") || lower.Contains("@@") || lower.Contains("waitfor delay") || lower.Contains("pg_sleep") || lower.Contains("benchmark(") || lower.Contains("extractvalue") || lower.Contains("updatexml") || lower.Contains(" or 1=1") || lower.Contains("' or '1'='1")) return "SqlInjection";
        if (lower.Contains("<script") || lower.Contains("javascript:") || lower.Contains("onerror=") || lower.Contains("onload=") || lower.Contains("document.cookie") || lower.Contains("document.location") || lower.Contains("<svg")) return "Xss";
        if (lower.Contains("whoami") || lower.Contains("cat /etc/passwd") || lower.Contains("cmd.exe /c") || lower.Contains("/bin/sh -c") || lower.Contains("/bin/bash -c") || lower.Contains("powershell -enc") || lower.Contains(";id") || lower.Contains("|id")) return "CommandInjection";
        if (lower.Contains("{{7") || lower.Contains("${7") || lower.Contains("#{7") || lower.Contains("<%=") || lower.Contains("${jndi:")) return "TemplateInjection";
        if (lower.Contains("php://") || lower.Contains("expect://") || lower.Contains("file=../") || lower.Contains("page=../") || lower.Contains("include=../") || lower.Contains("template=../") || lower.Contains("include=http") || lower.Contains("url=file://")) return "FileInclusion";
        if (lower.Contains("169.254.169.254") || lower.Contains("metadata.google.internal") || lower.Contains("100.100.100.200") || lower.Contains("127.0.0.1") || lower.Contains("localhost") || lower.Contains("gopher://")) return "Ssrf";
        // Any "%0a" counts here, including the "%0a...set-cookie:" pattern.
        if (lower.Contains("%0d%0a") || lower.Contains("%0a") || lower.Contains("%00")) return "MalformedRequest";
        if (lower.Contains("../") || lower.Contains("..\\") || lower.Contains("%2e%2e")) return "PathTraversal";
        if (lower.Contains("/.env") || lower.Contains("/.git") || lower.Contains("/.aws") || lower.Contains("/.ssh") || lower.Contains("/.kube") || lower.Contains("/.docker") || lower.Contains("id_rsa") || lower.Contains("authorized_keys") || lower.Contains("/etc/passwd") || lower.Contains("/etc/shadow") || lower.Contains(".htpasswd") || lower.Contains(".npmrc") || lower.Contains(".netrc")) return "SensitiveFile";
        if (lower.Contains("shell.php") || lower.Contains("cmd.php") || lower.Contains("c99.php") || lower.Contains("r57.php")) return "WebShellProbe";
        return "Reconnaissance";
    }

    private static bool Wildcard(string value, string pattern)
    {
        // A blank or whitespace pattern never matches, so an empty entry in a configured list
        // cannot match every request.
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        // Singleline lets '*' span newlines, so a decoded %0a inside the target cannot split a
        // match. Matching ignores case under the invariant culture.
        return System.Text.RegularExpressions.Regex.IsMatch(value, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.Singleline);
    }
}
