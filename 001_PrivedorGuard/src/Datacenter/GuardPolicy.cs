/*
 * Holds a Guard policy as a flat bag of settable auto-properties. These cover blocking thresholds,
 * geo and Tor rules, web-log probe detection, enrichment lookups, e-mail alerts, assessments,
 * ServiceNow, shared block and safe lists, and certificate renewal. Each property starts at a
 * default, and no setter checks its value, so negative numbers, empty strings or null lists are
 * accepted as assigned. The two static pattern factories supply the defaults for the probe-pattern
 * lists. Because they build a new list on every call, each GuardPolicy instance owns separate
 * lists, and changing one policy's patterns leaves other instances untouched.
 */
namespace Privedor.Guard.Datacenter;

public sealed class GuardPolicy
{
    public bool PropagateInstantUsernameBlocksToDatacenter { get; set; }

    public bool ClearHistoryOnManualUnblock { get; set; }
    /// <summary>
    /// Revision starts at 1 on every new instance and is never changed inside this class.
    /// </summary>
    public int Revision { get; set; } = 1;
    /// <summary>
    /// UpdatedAt is evaluated when each object is constructed, so two policies created at different
    /// moments carry different default timestamps rather than one fixed value.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// These defaults are plain numbers: 5 for BlockThreshold, 5 for WindowMinutes and 60 for
    /// BlockMinutes. Nothing in this class ties them together.
    /// </summary>
    public int BlockThreshold { get; set; } = 5;
    /// <summary>
    /// Uses a collection expression, so the default is an empty array rather than null.
    /// </summary>
    public string[] InstantBlockUsernames { get; set; } = [];
    public int WindowMinutes { get; set; } = 5;
    public int BlockMinutes { get; set; } = 60;
    public bool EnableBlocking { get; set; } = true;
    public bool RepeatOffenderEnabled { get; set; } = true;
    /// <summary>
    /// The default is 3 occurrences and a 30-day lookback. Like every other property here, these
    /// values are stored without bounds checks.
    /// </summary>
    public int BlockOccurrencesBeforePermanent { get; set; } = 3;
    public int RepeatOffenderLookbackDays { get; set; } = 30;
    public bool GeoBlockingEnabled { get; set; } = false;
    /// <summary>
    /// GeoBlockingMode is free text defaulting to "DenyList". Any other string is accepted by the
    /// setter.
    /// </summary>
    public string GeoBlockingMode { get; set; } = "DenyList";
    /// <summary>
    /// Empty by default, so with GeoBlockingEnabled false nothing country-specific is configured
    /// out of the box.
    /// </summary>
    public List<string> GeoCountryCodes { get; set; } = new();
    public bool BlockTorExitNodes { get; set; } = false;
    public bool ProtectPrivateAddresses { get; set; } = true;
    public bool ProcessExistingEventsOnStartup { get; set; }
    public int StartupHistoryHours { get; set; } = 24;
    public int StartupHistoryMaxEvents { get; set; } = 1000;
    public bool EnableReverseDns { get; set; } = true;
    public int ReverseDnsTimeoutSeconds { get; set; } = 3;
    public bool EnableGeoIp { get; set; } = true;
    public bool EnableAbuseIpDb { get; set; } = false;
    /// <summary>
    /// Defaults to an empty string, which is the initial state for every credential-like field
    /// here, including the SMTP, Privedor, ServiceNow and license values.
    /// </summary>
    public string AbuseIpDbApiKey { get; set; } = "";
    public int AbuseIpDbMaxAgeDays { get; set; } = 90;
    public bool AbuseIpDbReportConfirmedAttackers { get; set; } = false;
    /// <summary>
    /// The {service} and {rule} tokens are stored as literal text. This class performs no
    /// substitution of them.
    /// </summary>
    public string AbuseIpDbReportComment { get; set; } =
        "Blocked by Privedor Guard on {service}. Rule: {rule}.";
    public bool AbuseIpDbAutoLocalBlacklist { get; set; }
    /// <summary>
    /// The default is 90, the same number as AbuseIpDbMaxAgeDays, but the two are independent
    /// properties.
    /// </summary>
    public int AbuseIpDbLocalBlacklistThreshold { get; set; } = 90;
    public bool AbuseIpDbPropagateToDatacenter { get; set; } = false;
    public bool IisProtectionEnabled { get; set; } = true;
    /// <summary>
    /// A verbatim string, so the backslashes are literal Windows path separators.
    /// </summary>
    public string IisLogRoot { get; set; } = @"C:\inetpub\logs\LogFiles";
    public bool AutoDiscoverLogSources { get; set; } = true;
    public bool EnableIis { get; set; } = true;
    public bool EnableApache { get; set; } = true;
    public bool EnableNginx { get; set; } = true;
    public bool EnableTomcat { get; set; } = true;
    public bool EnableWildFly { get; set; } = true;
    public bool EnableHaProxy { get; set; } = true;
    /// <summary>
    /// Empty by default, so no upstream addresses are listed until configured.
    /// </summary>
    public List<string> HaProxyTrustedUpstreams { get; set; } = new();
    public List<string> AdditionalLogRoots { get; set; } = new();
    /// <summary>
    /// Initialised through the factory below, so every instance receives a new list of the default
    /// patterns.
    /// </summary>
    public List<string> DangerousProbePatterns { get; set; } = DefaultDangerousProbePatterns();
    /// <summary>
    /// Initialised the same way from its own factory, giving each instance a separate list.
    /// </summary>
    public List<string> ImmediateBlockProbePatterns { get; set; } = DefaultImmediateBlockProbePatterns();
    public string WebProtectionProfile { get; set; } = "Standard";
    public bool EnableImmediateProbeBlocking { get; set; } = true;
    public bool Enable4xxAnomalyDetection { get; set; } = true;
    /// <summary>
    /// 120 seconds is two minutes. The defaults pair this window with 12 requests and 8 distinct
    /// paths.
    /// </summary>
    public int FourXxWindowSeconds { get; set; } = 120;
    public int FourXxMinRequests { get; set; } = 12;
    public int FourXxMinDistinctPaths { get; set; } = 8;

    /// <summary>
    /// Builds a new list on each call from fixed wildcard patterns, each wrapped in leading and
    /// trailing asterisks. The patterns cover admin and console paths, SQL, script and template
    /// injection fragments, shell command fragments, cloud metadata hosts, encoded CR/LF and NUL,
    /// dotfiles, secrets and config files, web shells, and traversal in plain, single and double
    /// percent-encoded form. Callers can change the returned list freely.
    /// </summary>
    public static List<string> DefaultDangerousProbePatterns()
    {
        return new List<string>
        {
            "*/wp-login.php*",
            "*/wp-admin",
            "*/wp-admin/*",
            "*/phpmyadmin*",
            "*/manager/html*",
            "*/jmx-console*",
            "*/actuator*",
            "*/server-status*",
            "*/geoserver*",
            "*/showLogin*",
            "*/wp-config*",
            "*union select*",
            "*union all select*",
            "*information_schema*",
            "*@@version*",
            "*@@servername*",
            "*@@datadir*",
            "*@@hostname*",
            "*waitfor delay*",
            "*pg_sleep(*",
            "*benchmark(*",
            "*sleep(*",
            "*extractvalue(*",
            "*updatexml(*",
            "*' or '1'='1*",
            "*\" or \"1\"=\"1*",
            "*' or 1=1*",
            "* or 1=1*",
            "*<script*",
            "*javascript:*",
            "*onerror=*",
            "*onload=*",
            "*document.cookie*",
            "*document.location*",
            "*<svg*onload=*",
            "*;whoami*",
            "*|whoami*",
            "*$(whoami)*",
            "*`whoami`*",
            "*;id*",
            "*|id*",
            "*;cat /etc/passwd*",
            "*|cat /etc/passwd*",
            "*cmd.exe /c*",
            "*/bin/sh -c*",
            "*/bin/bash -c*",
            "*powershell -enc*",
            "*{{7*7}}*",
            "*${7*7}*",
            "*#{7*7}*",
            "*<%= 7*7 %>*",
            "*${jndi:*",
            "*php://filter*",
            "*php://input*",
            "*data://text/plain*",
            "*expect://*",
            "*file=../*",
            "*page=../*",
            "*include=../*",
            "*template=../*",
            "*include=http://*",
            "*include=https://*",
            "*url=file://*",
            "*169.254.169.254*",
            "*metadata.google.internal*",
            "*100.100.100.200*",
            "*127.0.0.1*",
            "*localhost*",
            "*gopher://*",
            "*%0d%0a*",
            "*%0a*set-cookie:*",
            "*%00*",
            "*/.env*",
            "*/.git*",
            "*/.hg/*",
            "*/.svn*",
            "*/.htaccess*",
            "*/.htpasswd*",
            "*/id_rsa*",
            "*/authorized_keys*",
            "*/etc/passwd*",
            "*/etc/shadow*",
            "*/proc/self/environ*",
            "*/web.config*",
            "*/application.properties*",
            "*/config.php*",
            "*/.aws*",
            "*/.ssh/*",
            "*/.kube/config*",
            "*/.docker/config.json*",
            "*/.npmrc*",
            "*/.netrc*",
            "*/appsettings.json*",
            "*/local.settings.json*",
            "*/shell.php*",
            "*/cmd.php*",
            "*/c99.php*",
            "*/r57.php*",
            "*../*",
            "*..\\*",
            "*%2e%2e%2f*",
            "*..%2f*",
            "*%252e%252e%252f*"
        };
    }

    public static List<string> DefaultImmediateBlockProbePatterns()
    {
        return new List<string>
        {
            "*/.env*",
            "*/.git/config*",
            "*/.hg/*",
            "*/.svn/*",
            "*/.htpasswd*",
            "*/id_rsa*",
            "*/authorized_keys*",
            "*/etc/passwd*",
            "*/etc/shadow*",
            "*/proc/self/environ*",
            "*/.aws/credentials*",
            "*/.ssh/*",
            "*/.kube/config*",
            "*/.docker/config.json*",
            "*/.npmrc*",
            "*/.netrc*",
            "*/shell.php*",
            "*/cmd.php*",
            "*/c99.php*",
            "*/r57.php*",
            "*../*",
            "*..\\*",
            "*%2e%2e%2f*",
            "*..%2f*",
            "*%252e%252e%252f*"
        };
    }
    /// <summary>
    /// SMTP and e-mail settings follow the pattern factories. By default SmtpHost is empty,
    /// SmtpPort is 587 with SmtpEnableSsl true, and EmailEnabled is false.
    /// </summary>
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public bool SmtpEnableSsl { get; set; } = true;
    public string SmtpUsername { get; set; } = "";
    public string SmtpPassword { get; set; } = "";
    public string EmailFrom { get; set; } = "";
    /// <summary>
    /// Starts as an empty list. It is also the recipient list named by the AssessmentEmailReports
    /// documentation below.
    /// </summary>
    public List<string> EmailTo { get; set; } = new();
    public bool EmailEnabled { get; set; } = false;
    public bool AlertOnBlock { get; set; } = true;
    /// <summary>
    /// Defaults to 60, the same figure as BlockMinutes, but the two are separate settings.
    /// </summary>
    public int CooldownMinutesPerIp { get; set; } = 60;
    public bool AssessmentsEnabled { get; set; } = true;
    public string AssessmentProfile { get; set; } = "Unified";
    /// <summary>
    /// The default schedule is 24 hours with a 30-minute timeout, and AssessmentRunOnStartup is
    /// true.
    /// </summary>
    public int AssessmentIntervalHours { get; set; } = 24;
    public int AssessmentTimeoutMinutes { get; set; } = 30;
    public bool AssessmentRunOnStartup { get; set; } = true;
    /// <summary>
    /// Sends Datacenter assessment PDF reports to <see cref="EmailTo"/> after each completed run
    /// (requires datacenter e-mail credentials).
    /// </summary>
    public bool AssessmentEmailReports { get; set; }

    /// <summary>
    /// When <see cref="AssessmentEmailReports"/> is enabled, only sends reports that contain failed checks or errors.
    /// </summary>
    public bool AssessmentEmailReportsOnlyOnFindings { get; set; }
    public bool AssessmentUseSavedPrivedorCredentials { get; set; }
    public string PrivedorEmail { get; set; } = "";
    public string PrivedorApiKey { get; set; } = "";
    /// <summary>
    /// The only Privedor value given a non-empty default. PrivedorEmail and PrivedorApiKey start
    /// empty.
    /// </summary>
    public string PrivedorApiBaseUrl { get; set; } = "https://www.privedor.com";
    public string ServiceNowInstanceUrl { get; set; } = "";
    /// <summary>
    /// Defaults to the free-text value "Basic". Any string is accepted.
    /// </summary>
    public string ServiceNowAuthMode { get; set; } = "Basic";
    public string ServiceNowUsername { get; set; } = "";
    public string ServiceNowSecret { get; set; } = "";
    public bool ServiceNowEnabled { get; set; } = false;
    public string ServiceNowCmdbTable { get; set; } = "cmdb_ci";
    public bool ServiceNowMatchLanScanByIp { get; set; } = true;
    public string GuardLicenseEmail { get; set; } = "";
    public string GuardLicenseKey { get; set; } = "";
    public bool TorIntelligenceEnabled { get; set; } = true;
    /// <summary>
    /// The default refresh period is 1 hour and the default timeout is 20 seconds.
    /// </summary>
    public string TorExitListUrl { get; set; } = "https://check.torproject.org/torbulkexitlist";
    public int TorRefreshHours { get; set; } = 1;
    public int TorTimeoutSeconds { get; set; } = 20;
    public bool CollectorWindowsFailedLogon { get; set; } = true;
    public bool CollectorWindowsSuccessfulLogon { get; set; } = true;
    public bool CollectorKerberosPreAuth { get; set; } = true;
    public bool CollectorSqlServerFailedLogin { get; set; } = true;
    public bool CollectorExchangeSmtpFailedAuth { get; set; } = true;
    public bool CollectorLinuxSshFailedLogin { get; set; } = true;
    public bool CollectorLinuxSshSuccessfulLogin { get; set; } = true;
    /// <summary>
    /// Unlike the collectors above it, this one has no initialiser and so starts false. Its
    /// CrushFtpLogRoots list starts empty.
    /// </summary>
    public bool CollectorCrushFtpFailedAuth { get; set; }
    public List<string> CrushFtpLogRoots { get; set; } = new();
    public bool ApplySharedBlacklist { get; set; } = true;
    /// <summary>
    /// Starts empty, and PublishPermanentBlocks defaults to false.
    /// </summary>
    public List<string> SharedPermanentBlocks { get; set; } = new();
    public bool PublishPermanentBlocks { get; set; }
    public bool SafeListEnabled { get; set; } = true;
    public bool LearnSuccessfulLogins { get; set; } = true;
    public bool PublishTrustedSafeList { get; set; } = true;
    public bool ApplySharedSafeList { get; set; } = true;
    public bool ProtectTrustedFromBlocking { get; set; } = true;
    /// <summary>
    /// The defaults require 3 successful logins on at least 1 distinct day, with SafeListMaxAgeDays
    /// at 180.
    /// </summary>
    public int SafeListMinSuccessfulLogins { get; set; } = 3;
    public int SafeListMinDistinctDays { get; set; } = 1;
    public int SafeListMaxAgeDays { get; set; } = 180;
    public List<string> SharedTrustedAddresses { get; set; } = new();
    /// <summary>
    /// The collection initializer pre-fills the IPv4 and IPv6 loopback literals. Each instance gets
    /// its own list, so additions do not leak between policies.
    /// </summary>
    public List<string> AllowList { get; set; } = new() { "127.0.0.1", "::1" };
    public bool LanAssessmentEnabled { get; set; } = false;
    /// <summary>
    /// Empty by default, with LanAssessmentEnabled false and LanAssessmentRunOnStartup false.
    /// </summary>
    public string LanAssessmentNetwork { get; set; } = "";
    public string LanAssessmentPortProfile { get; set; } = "Standard";
    public int LanAssessmentIntervalHours { get; set; } = 24;
    public int LanAssessmentTimeoutMinutes { get; set; } = 60;
    public bool LanAssessmentUseSavedPrivedorCredentials { get; set; } = true;
    public bool LanAssessmentRunOnStartup { get; set; } = false;

    public bool CertificateAssessmentEnabled { get; set; } = true;
    public int CertificateAssessmentIntervalHours { get; set; } = 24;
    /// <summary>
    /// The defaults run every 24 hours and use a 30-day expiring-soon threshold.
    /// </summary>
    public int CertificateExpiringSoonDays { get; set; } = 30;
    public bool CertificateAssessmentRunOnStartup { get; set; } = true;

    /// <summary>
    /// Optional path to an admin-provided PowerShell script that renews/adapts configured
    /// Windows endpoint or network-device certificates. Privedor does not replace local CA policy.
    /// </summary>
    public string CertificateRenewalScriptPath { get; set; } = "";
    public bool CertificateRenewalEnabled { get; set; } = false;
    /// <summary>
    /// 168 hours is seven days. Renewal is disabled by default and CertificateRenewalDryRunOnly is
    /// true.
    /// </summary>
    public int CertificateRenewalIntervalHours { get; set; } = 168;
    public int CertificateRenewalTimeoutMinutes { get; set; } = 60;
    public bool CertificateRenewalDryRunOnly { get; set; } = true;
    public bool CertificateRenewalRunOnStartup { get; set; } = false;
}
