/*
 * Plain settings and rule-definition classes whose property initializers give every new instance
 * working defaults, so callers only assign what differs. The integration, reputation, feed,
 * catalog and policy option classes hold configuration plus a few fields that record the last
 * contact and status. The monitor classes describe language variants, event classes and test
 * samples that the custom-monitor code in MonitorCatalogClient.cs copies and resolves.
 */
namespace Privedor.Guard.Core;

public sealed class WordPressIntegrationOptions
{
    public bool Enabled { get; set; } = true;
    public string SharedSecret { get; set; } = "";
    public int MaxClockSkewMinutes { get; set; } = 10;
    /// <summary>
    /// 64 * 1024 gives a limit of 65,536 bytes.
    /// </summary>
    public int MaxRequestBytes { get; set; } = 64 * 1024;
    public string ExternalScanApiUrl { get; set; } = "https://www.privedor.com/api/external-scan.php";
    public string IntelligenceApiUrl { get; set; } = "https://www.privedor.com/api/wordpress-intelligence.php";
}

public sealed class GlobalReputationOptions
{
    public bool Enabled { get; set; }
    public string ApiBaseUrl { get; set; } = "https://www.privedor.com/api/v1/guard/reputation";
    public string ClientId { get; set; } = "";
    public string AccountEmail { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public bool ReportObservations { get; set; } = true;
    public bool PublishPermanentBlocks { get; set; } = true;
    public bool ApplyGlobalBlockFeed { get; set; } = true;
    public int RefreshMinutes { get; set; } = 60;
    /// <summary>
    /// Null until a contact time is assigned, which lets readers tell "never contacted" apart from
    /// a real timestamp.
    /// </summary>
    public DateTimeOffset? LastContactAt { get; set; }
    public long LastFeedVersion { get; set; }
    public string LastStatus { get; set; } = "Configured client sync not active in this build";
}

public sealed class CrowdSecOptions
{
    public bool Enabled { get; set; }
    public string ApiUrl { get; set; } = "http://127.0.0.1:8080";
    public string ApiKey { get; set; } = "";
    public int PollSeconds { get; set; } = 10;
    public string Origins { get; set; } = "";
    public DateTimeOffset? LastContactAt { get; set; }
    public string LastStatus { get; set; } = "Not configured";
}

public sealed class CustomActionDefinition
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format, 32 hex digits without hyphens, so two
    /// definitions created without an explicit Id still differ.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Custom action";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// The default trigger is stored as the text of an enum member name taken with nameof, so
    /// renaming that member changes the stored default string.
    /// </summary>
    public List<string> Triggers { get; set; } = new() { nameof(GuardNotificationType.BlockCreated) };
    public string Executable { get; set; } = "";
    public List<string> Arguments { get; set; } = new();
    public string WorkingDirectory { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 30;
}

public sealed class MonitorCatalogOptions
{
    public bool Enabled { get; set; } = true;
    public string CatalogUrl { get; set; } = "https://www.privedor.com/guard/monitors/catalog.json";
    public bool ShowCommunity { get; set; } = true;
    public bool AllowCommunityInstall { get; set; } = true;
}

public sealed class MonitorPolicyOverride
{
    public bool Enabled { get; set; }
    /// <summary>
    /// The nullable overrides stay null unless assigned, which keeps "not set" distinct from a real
    /// value such as zero.
    /// </summary>
    public int? BlockThreshold { get; set; }
    public int? WindowMinutes { get; set; }
    public int? BlockMinutes { get; set; }
    public bool? AlertOnBlock { get; set; }
    public string NotificationMode { get; set; } = "Inherit";
    public List<string> NotificationRecipients { get; set; } = new();
    public bool EscalateGlobalOnBlock { get; set; } = true;
}

public sealed class CustomMonitorLanguageVariant
{
    /// <summary>
    /// In CustomMonitorLocalization.Resolve, "*" is tried after the full culture name and the
    /// two-letter code, so a variant left at this default applies only when no culture-specific
    /// variant matches.
    /// </summary>
    public string Language { get; set; } = "*";
    /// <summary>
    /// Resolve copies Name only when it is not blank; Description is carried along by Clone but
    /// never applied by Resolve.
    /// </summary>
    public string? Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// A blank pattern here leaves the base monitor's MatchRegex in place when Resolve applies the
    /// variant; the same holds for UsernameRegex.
    /// </summary>
    public string MatchRegex { get; set; } = "";
    public string UsernameRegex { get; set; } = "";
}

public sealed class CustomMonitorEventSample
{
    public string Text { get; set; } = "";
    public string ExpectedSourceIp { get; set; } = "";
    public string ExpectedUsername { get; set; } = "";
    public string ExpectedCategory { get; set; } = "";
    public string Notes { get; set; } = "";
}

public sealed class CustomMonitorEventClass
{
    /// <summary>
    /// Clone copies Key as is and does not check it for uniqueness.
    /// </summary>
    public string Key { get; set; } = "failure";
    public string MatchRegex { get; set; } = "";
    public List<int> EventIds { get; set; } = new();
    public string Category { get; set; } = "authentication_failure";
    public string Severity { get; set; } = "Medium";
    public bool EmailOnTrigger { get; set; }
    /// <summary>
    /// Clone rebuilds each sample as a new object, and SubmitCommunityAsync replaces this list with
    /// an empty one before upload.
    /// </summary>
    public List<CustomMonitorEventSample> Samples { get; set; } = new();
}
