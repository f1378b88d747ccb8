/*
 * Defines the mutable settings sections of the guard configuration. Property initializers give
 * every value a default, so a newly constructed section is usable before anything is loaded into
 * it. Sections nest: AssessmentOptions holds the Lan, Certificates and CertificateRenewal
 * sections. Most classes only carry values. IisProtectionOptions also builds its built-in probe
 * pattern lists and has EnsureDangerousProbePatterns, which HttpProtectionMatcher.Match calls on
 * every request to repair lists and the profile name before matching. Default lists are created
 * per instance by the initializers, so two new objects do not share a list.
 */
namespace Privedor.Guard.Core;

/// <summary>
/// Describes one user-defined monitor. Its fields group by source: LogFilePath, LogDirectory,
/// LogFilePattern and LogRecursive describe files, while EventLogName, EventIds and EventProvider
/// describe an event log.
/// </summary>
public sealed class CustomMonitorDefinition
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and each new definition gets a fresh
    /// value unless a loaded one replaces it.
    /// </summary>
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
    /// <summary>
    /// MatchRegex starts empty, and SourceIpRegex and UsernameRegex are separate patterns for
    /// pulling the address and user out of a line.
    /// </summary>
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
    /// <summary>
    /// This second match set runs parallel to MatchRegex and EventIds, with its own defaults of
    /// "authentication_success" and "Informational" in place of the failure category and "Medium".
    /// </summary>
    public string SuccessMatchRegex { get; set; } = "";
    public List<int> SuccessEventIds { get; set; } = new();
    public string SuccessCategory { get; set; } = "authentication_success";
    public string SuccessSeverity { get; set; } = "Informational";
    public bool SuccessEmailOnTrigger { get; set; }
    public bool EmailOnTrigger { get; set; }
    /// <summary>
    /// The cooldown is in minutes, so the default of 60 is one hour.
    /// </summary>
    public int EmailCooldownMinutes { get; set; } = 60;
    public string NotificationMode { get; set; } = "Inherit";
    public List<string> NotificationRecipients { get; set; } = new();
    public bool EscalateGlobalOnBlock { get; set; } = true;
    /// <summary>
    /// The four nullable overrides below start as null, meaning no value is given, and
    /// OverrideGlobalPolicy starts as false.
    /// </summary>
    public bool OverrideGlobalPolicy { get; set; }
    public int? BlockThresholdOverride { get; set; }
    public int? WindowMinutesOverride { get; set; }
    public int? BlockMinutesOverride { get; set; }
    public bool? AlertOnBlockOverride { get; set; }
}

/// <summary>
/// Each flag switches one collector. CrushFtpFailedAuth is the only one off by default, and its log
/// roots list starts empty.
/// </summary>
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

/// <summary>
/// Enabled and ManagedEnabled default to true and LocalDisabled to false. The nested sections are
/// built here, so they are never null unless something assigns null.
/// </summary>
public sealed class AssessmentOptions
{
    public bool Enabled { get; set; } = true;
    public bool ManagedEnabled { get; set; } = true;
    public bool LocalDisabled { get; set; }
    public string LocalCheckScriptPath { get; set; } = "";
    /// <summary>
    /// The default is a bare file name rather than a full path.
    /// </summary>
    public string PowerShellPath { get; set; } = "powershell.exe";
    /// <summary>
    /// Intervals are in hours and timeouts in minutes: 24 hours between runs, with 30 minutes
    /// allowed per run.
    /// </summary>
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

/// <summary>
/// Unlike the parent section, the LAN scan is off by default and Network starts empty. Its timeout
/// of 60 minutes is twice the parent's 30.
/// </summary>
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
    /// <summary>
    /// Certificates within 30 days of expiry fall inside this window.
    /// </summary>
    public int ExpiringSoonDays { get; set; } = 30;
    public bool RunOnStartup { get; set; } = true;
}

public sealed class CertificateRenewalOptions
{
    public bool Enabled { get; set; }
    public string ScriptPath { get; set; } = "";
    /// <summary>
    /// 168 hours is 7 days × 24, so by default renewal runs weekly.
    /// </summary>
    public int IntervalHours { get; set; } = 168;
    public int TimeoutMinutes { get; set; } = 60;
    public bool RunOnStartup { get; set; }
    /// <summary>
    /// True by default, so renewal is rehearsed until this is turned off.
    /// </summary>
    public bool DryRunOnly { get; set; } = true;
}

/// <summary>
/// Email and ApiKey start empty; only the base address has a default value.
/// </summary>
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
    /// <summary>
    /// Defaults point at the "cmdb_ci" table. ReadOnly and MatchLanScanByIp both start as true.
    /// </summary>
    public string CmdbTable { get; set; } = "cmdb_ci";
    public bool MatchLanScanByIp { get; set; } = true;
    public bool ReadOnly { get; set; } = true;
}

public sealed class TorIntelligenceOptions
{
    public bool Enabled { get; set; } = true;
    public string ExitListUrl { get; set; } = "https://check.torproject.org/torbulkexitlist";
    /// <summary>
    /// Units differ within this section: the refresh interval is in hours and the timeout is in
    /// seconds.
    /// </summary>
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

    /// <summary>
    /// Repairs a section loaded from configuration. Individual entries are not validated, so blank
    /// patterns stay in the lists and are skipped by the matcher's wildcard check.
    /// </summary>
    public void EnsureDangerousProbePatterns()
    {
        // An unknown or wrongly cased profile name resets to "Standard", because the "is" pattern
        // compares case-sensitively.
        WebProtectionProfile = WebProtectionProfile is "Standard" or "Strict" or "MonitorOnly" or "Custom" ? WebProtectionProfile : "Standard";
        // Null lists are replaced with empty ones so that the Concat below and the matcher's
        // lookups have a list to read.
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
        // This sits outside the profile branch, so the upstream list is filled even under Custom.
        HaProxyTrustedUpstreams ??= [];
    }

    public bool Enabled { get; set; } = true;
    /// <summary>
    /// LogRoot defaults to the usual IIS log location, and AdditionalLogRoots adds further roots
    /// beside it.
    /// </summary>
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
    /// <summary>
    /// The matcher blocks immediately only when this is true and the profile is not MonitorOnly.
    /// </summary>
    public bool EnableImmediateProbeBlocking { get; set; } = true;
    /// <summary>
    /// These initial lists matter mostly for Custom, because every other profile re-merges the
    /// defaults whenever EnsureDangerousProbePatterns runs.
    /// </summary>
    public List<string> DangerousProbePatterns { get; set; } = CreateDefaultDangerousProbePatterns();
    public List<string> ImmediateBlockProbePatterns { get; set; } = CreateDefaultImmediateBlockProbePatterns();

    // 4xx anomaly detection
    public bool Enable4xxAnomalyDetection { get; set; } = true;
    /// <summary>
    /// A burst is counted within this window and must reach both FourXxMinRequests and
    /// FourXxMinDistinctPaths.
    /// </summary>
    public int FourXxWindowSeconds { get; set; } = 120;
    /// <summary>
    /// For example, 12 requests spread over 5 paths within 120 seconds do not count as a burst,
    /// because the distinct-path minimum of 8 is not met.
    /// </summary>
    public int FourXxMinRequests { get; set; } = 12;
    public int FourXxMinDistinctPaths { get; set; } = 8;
}

/// <summary>
/// Besides connection settings, this section holds values whose defaults describe a state with no
/// contact yet: LastStatus "Not configured", revision 0 and a null LastContactAt.
/// </summary>
public sealed class DatacenterOptions
{
    public bool Enabled { get; set; }
    public string Url { get; set; } = "";
    public string TrustedCaCertificate { get; set; } = "";
    public string EnrollmentCode { get; set; } = "";
    public string AgentId { get; set; } = "";
    public string AgentSecret { get; set; } = "";
    /// <summary>
    /// The poll interval is in seconds, so the default is 30 seconds.
    /// </summary>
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
    /// <summary>
    /// The meaning of CountryCodes depends on Mode. The list starts empty, and Tor exit blocking is
    /// a separate flag.
    /// </summary>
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
    /// <summary>
    /// With the defaults, a third block of the same address within 30 days reaches the permanent
    /// threshold of 3.
    /// </summary>
    public int LookbackDays { get; set; } = 30;
    public bool ClearHistoryOnManualUnblock { get; set; }
}

public sealed class EmailAlertOptions
{
    public bool Enabled { get; set; }
    public string SmtpHost { get; set; } = "";
    /// <summary>
    /// Port 587 is paired here with EnableSsl on, and the To list starts empty.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    public bool EnableSsl { get; set; } = true;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string From { get; set; } = "";
    public List<string> To { get; set; } = [];
    public bool AlertOnBlock { get; set; } = true;
    public bool AlertOnSafeListedThreshold { get; set; } = true;
    /// <summary>
    /// The cooldown applies per address, so a new address can still trigger an alert during another
    /// address's 60-minute cooldown.
    /// </summary>
    public int CooldownMinutesPerIp { get; set; } = 60;
}
