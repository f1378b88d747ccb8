/*
 * Holds the guard's configuration, with defaults set by property initializers so that an object
 * built without input is usable. Nested sections start as fresh instances. GuardCoordinator still
 * treats several of them as possibly null and falls back to new default instances.
 */
namespace Privedor.Guard.Core;

public sealed class GuardOptions
{
    public int BlockThreshold { get; set; } = 5;
    /// <summary>
    /// When true, instant username blocks from trusted authentication evidence become permanent on
    /// their first occurrence.
    /// </summary>
    public bool PropagateInstantUsernameBlocksToDatacenter { get; set; }
    public string[] InstantBlockUsernames { get; set; } = Array.Empty<string>();
    public int WindowMinutes { get; set; } = 5;
    /// <summary>
    /// Expiry length for timed automatic blocks, added to the current time. Permanent blocks ignore
    /// it.
    /// </summary>
    public int BlockMinutes { get; set; } = 60;
    /// <summary>
    /// Standard escalation policy. Scanners and other repeated offenders can be
    /// promoted to an unlimited automatic firewall block, while isolated blocks
    /// and explicit exceptions continue to expire normally.
    /// </summary>
    public RepeatOffenderOptions RepeatOffender { get; set; } = new();
    /// <summary>
    /// Country-level traffic rules and Tor exit-node blocking.
    /// </summary>
    public GeoBlockOptions GeoBlocking { get; set; } = new();
    /// <summary>
    /// When false, Block verdicts are recorded without enforcement and no new Datacenter shared
    /// blocks are added. Stale shared blocks are still released.
    /// </summary>
    public bool EnableBlocking { get; set; } = true;

    public DatacenterOptions Datacenter { get; set; } = new();
    public IisProtectionOptions IisProtection { get; set; } = new();
    public bool ProtectPrivateAddresses { get; set; } = true;
    public int StartupHistoryHours { get; set; } = 24;
    public int StartupHistoryMaxEvents { get; set; } = 1000;
    // Includes both IPv4 loopback and IPv6 loopback.
    public List<string> AllowList { get; set; } = new() { "127.0.0.1", "::1" };
    public List<string> LocalAllowList { get; set; } = new();
    public List<string> ManagedAllowList { get; set; } = new();
    public string ListenUrl { get; set; } = "http://127.0.0.1:8788";
    public bool ProcessExistingEventsOnStartup { get; set; }
    public bool EnableReverseDns { get; set; } = true;
    public int ReverseDnsTimeoutSeconds { get; set; } = 3;
    public bool EnableGeoIp { get; set; } = true;
    public bool EnableSimulationCollector { get; set; }
    public bool EnableAbuseIpDb { get; set; }
    public string AbuseIpDbApiKey { get; set; } = "";
    public int AbuseIpDbMaxAgeDays { get; set; } = 90;
    public bool AbuseIpDbReportConfirmedAttackers { get; set; }
    public string AbuseIpDbReportComment { get; set; } = "Blocked by Privedor Guard on {service}. Rule: {rule}.";
    public bool AbuseIpDbAutoLocalBlacklist { get; set; }
    public int AbuseIpDbLocalBlacklistThreshold { get; set; } = 90;
    public bool AbuseIpDbPropagateToDatacenter { get; set; }
    public ServerTlsOptions ServerTls { get; set; } = new();
    public EmailAlertOptions EmailAlerts { get; set; } = new();
    public AssessmentOptions Assessments { get; set; } = new();
    public PrivedorAccountOptions PrivedorAccount { get; set; } = new();
    public ServiceNowOptions ServiceNow { get; set; } = new();
    public TorIntelligenceOptions TorIntelligence { get; set; } = new();
    public CollectorOptions Collectors { get; set; } = new();
    public List<CustomMonitorDefinition> CustomMonitors { get; set; } = new();
    public UpdateOptions Updates { get; set; } = new();
    public MaintenanceOptions Maintenance { get; set; } = new();
    public SharedBlacklistOptions SharedBlacklist { get; set; } = new();
    public SafeListOptions SafeList { get; set; } = new();
    /// <summary>Verified crawlers are a separate trust class, never a safe-list bypass or block source.</summary>
    public TrustedCrawlerOptions TrustedCrawlers { get; set; } = new();
    public LicensingOptions Licensing { get; set; } = new();
}

public sealed class TrustedCrawlerOptions
{
    /// <summary>
    /// Controls whether verified crawlers are exempted and whether they may lift automatic web
    /// blocks.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Exact or parent DNS suffixes accepted after reverse and forward lookup.</summary>
    public List<string> VerifiedDnsSuffixes { get; set; } = new() { "googlebot.com", "google.com", "googleusercontent.com", "search.msn.com" };
}

public sealed class ServerTlsOptions
{
    public string Mode { get; set; } = "None";
    public string Path { get; set; } = "";
    public string Password { get; set; } = "";
    public string StoreName { get; set; } = "My";
    public string StoreLocation { get; set; } = "LocalMachine";
    public string Thumbprint { get; set; } = "";
}

public sealed class LicensingOptions
{
    public string CustomerEmail { get; set; } = "";
    public string CustomerLicenseKey { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "https://www.privedor.example/license";
    public string ApiKey { get; set; } = "";
    public int LeaseMinutes { get; set; } = 30;
    public int RenewMinutes { get; set; } = 5;
    public int OfflineGraceHours { get; set; } = 72;
    public bool ActivationEnabled { get; set; } = true;
}

public sealed class UpdateOptions
{
    public bool CheckForUpdates { get; set; } = true;
    public string Mode { get; set; } = "NotifyOnly";
    public string Channel { get; set; } = "beta";
    public int CheckIntervalHours { get; set; } = 12;
    public string ManifestUrl { get; set; } = "https://www.privedor.example/guard/update.json";
}

public sealed class MaintenanceOptions
{
    public int LogRetentionDays { get; set; } = 30;
    public int ReportRetentionDays { get; set; } = 90;
    public int UpdatePackageRetentionDays { get; set; } = 14;
}

public sealed class SharedBlacklistOptions
{
    /// <summary>
    /// Opt-in publication of permanent blocks.
    /// </summary>
    public bool PublishPermanentBlocks { get; set; }
    /// <summary>
    /// When true, this node reconciles its permanent blacklist from the
    /// Datacenter response.
    /// </summary>
    public bool ApplyFromDatacenter { get; set; } = true;
}

public sealed class SafeListOptions
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// When false, successful logins update nothing, though earlier learned entries still count.
    /// </summary>
    public bool LearnSuccessfulLogins { get; set; } = true;
    public bool ApplyFromDatacenter { get; set; } = true;
    public bool PublishTrustedToDatacenter { get; set; } = true;
    /// <summary>
    /// When false, IsSafeListed returns false for every address, so neither shared nor learned
    /// trust exempts a source.
    /// </summary>
    public bool ProtectTrustedFromBlocking { get; set; } = true;
    /// <summary>
    /// Both minimums are raised to 1 if set lower. A learned entry becomes eligible once both are
    /// met.
    /// </summary>
    public int MinSuccessfulLogins { get; set; } = 3;
    public int MinDistinctDays { get; set; } = 1;
    /// <summary>
    /// Learned entries older than this (never less than one day) stop protecting their address.
    /// </summary>
    public int MaxAgeDays { get; set; } = 180;
    /// <summary>
    /// Replaced by the shared safe-list reconciliation, and matched after address normalization.
    /// </summary>
    public List<string> SharedTrustedAddresses { get; set; } = new();
}
