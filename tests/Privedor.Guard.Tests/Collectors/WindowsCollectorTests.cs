/*
 * Checks how the Windows collectors turn event records and IIS logs into evidence without a live
 * event log. Evidence invokes each collector's non-public CreateEvidence by reflection on a record
 * built by Record, so one test can feed many field combinations. The IIS test likewise calls the
 * non-public read and correlate steps directly, in order, so each pass runs exactly when the test
 * calls it. The suite also checks that the event-log collectors finish at once off Windows, and
 * that the simulation collector injects evidence only once enabled.
 */
using Privedor.Guard.Collectors.Windows;
using Privedor.Guard.Core;

namespace Privedor.Guard.Tests.Collectors;

public sealed class WindowsCollectorTests
{
    /// <summary>
    /// Captured once so every record and every expected Timestamp share the same instant.
    /// </summary>
    static readonly DateTimeOffset At = DateTimeOffset.UtcNow;

    static SecurityEvidence? Evidence(WindowsSecurityCollectorBase collector, WindowsEventRecord record) =>
        (SecurityEvidence?)Kit.Call(collector, "CreateEvidence", record);

    /// <summary>
    /// Builds a record with id 42 on DC01. The pairs alternate names and values, so ("IpAddress",
    /// "-", "TargetUserName", "alice") becomes two properties.
    /// </summary>
    static WindowsEventRecord Record(int id, string? message, params string[] pairs) =>
        new(42, id, At, "DC01", pairs.Chunk(2).ToDictionary(p => p[0], p => p[1]), message);

    [Fact]
    public void Kerberos_4771_becomes_an_authentication_failure_from_the_normalized_address()
    {
        var e = Evidence(new KerberosPreAuthCollector(new()), Record(4771, null,
            "IpAddress", "::ffff:198.51.100.4", "TargetUserName", "alice", "Status", "0x18", "ServiceName", "krbtgt/CORP", "PreAuthType", "2"))!;
        // The IPv4-mapped IPv6 address in the record is reported as plain 198.51.100.4.
        Assert.Equal(("kerberos-preauth", "authentication_failure", "Kerberos", "198.51.100.4", "alice", "DC01", 4771, EvidenceSeverity.High, At),
            (e.Collector, e.Category, e.Protocol, e.SourceIp, e.Username, e.Computer, e.EventId, e.Severity, e.Timestamp));
        // RecordId is the record's numeric id as text.
        Assert.Equal(("0x18", "krbtgt/CORP", "2", "42"), (e.Attributes["Status"], e.Attributes["ServiceName"], e.Attributes["PreAuthType"], e.Attributes["RecordId"]));
    }

    [Theory]
    [InlineData("-")]
    [InlineData(" ")]
    [InlineData("not-an-address")]
    public void Kerberos_4771_without_a_usable_address_is_ignored(string ip) =>
        Assert.Null(Evidence(new KerberosPreAuthCollector(new()), Record(4771, null, "IpAddress", ip, "TargetUserName", "alice")));

    /// <summary>
    /// The client is read from the [CLIENT: ...] part and the user from single or double quotes. A
    /// &lt;local machine&gt; client or a null message gives no evidence.
    /// </summary>
    [Theory]
    [InlineData("Login failed for user 'sa'. Reason: Password did not match. [CLIENT: 203.0.113.7]", "203.0.113.7", "sa")]
    [InlineData("Login failed for user \"app\". [CLIENT: ::ffff:203.0.113.8]", "203.0.113.8", "app")]
    [InlineData("Login failed. [CLIENT: 2001:db8::8]", "2001:db8::8", null)]
    [InlineData("Login failed for user 'sa'. [CLIENT: <local machine>]", null, null)]
    [InlineData(null, null, null)]
    public void SqlServer_18456_reads_client_and_user_from_the_message(string? message, string? ip, string? user)
    {
        var e = Evidence(new SqlServerFailedLoginCollector(new()), Record(18456, message));
        // When no evidence is produced, both sides are (null, null).
        Assert.Equal((ip, user), (e?.SourceIp, e?.Username));
        if (e is not null) Assert.Equal(("MSSQL", 18456, message), (e.Protocol, e.EventId, e.Attributes["Message"]));
    }

    [Fact]
    public void SqlServer_18456_keeps_at_most_500_characters_of_the_message()
    {
        // A message of more than 600 characters is cut to 500.
        var e = Evidence(new SqlServerFailedLoginCollector(new()), Record(18456, "Login failed for user 'sa'. [CLIENT: 203.0.113.7] " + new string('x', 600)))!;
        Assert.Equal(500, e.Attributes["Message"].Length);
    }

    /// <summary>
    /// Logon type 10 maps to RDP and type 3 to Windows Network. Type 2, machine accounts ending in
    /// $, ANONYMOUS LOGON and a "-" address yield no evidence, which shows as a null protocol.
    /// </summary>
    [Theory]
    [InlineData("203.0.113.9", "bob", "10", "RDP")]
    [InlineData("203.0.113.9", "bob", "3", "Windows Network")]
    [InlineData("203.0.113.9", "bob", "2", null)]
    [InlineData("203.0.113.9", "HOST01$", "3", null)]
    [InlineData("203.0.113.9", "ANONYMOUS LOGON", "3", null)]
    [InlineData("-", "bob", "10", null)]
    public void Successful_4624_is_kept_for_network_and_rdp_logons_of_real_accounts(string ip, string user, string logonType, string? protocol)
    {
        var e = Evidence(new WindowsSuccessfulLogonCollector(new()), Record(4624, null,
            "IpAddress", ip, "TargetUserName", user, "LogonType", logonType, "WorkstationName", "WS1", "AuthenticationPackageName", "NTLM"));
        Assert.Equal(protocol, e?.Protocol);
        if (e is not null)
            Assert.Equal(("authentication_success", EvidenceSeverity.None, 4624, "WS1", "NTLM"),
                (e.Category, e.Severity, e.EventId, e.Attributes["Workstation"], e.Attributes["AuthenticationPackage"]));
    }

    [Fact]
    public async Task Iis_log_probe_and_rdweb_login_failure_correlated_with_a_4625_record()
    {
        var root = Directory.CreateTempSubdirectory("iis-").FullName;
        try
        {
            var options = new GuardOptions();
            // Discovery is off, so only LogRoot is scanned.
            options.IisProtection.AutoDiscoverLogSources = false;
            options.IisProtection.LogRoot = root;
            await using var iis = new IisRdWebCollector(options);
            var seen = new List<SecurityEvidence>();
            iis.EvidenceObserved += e => { seen.Add(e); return Task.CompletedTask; };
            var log = Path.Combine(root, "u_ex250101.log");
            // The W3C #Fields header names the columns by which the following lines are read.
            File.WriteAllText(log, "#Fields: date time s-ip cs-method cs-uri-stem cs-uri-query s-port cs-username c-ip cs(User-Agent) cs(Referer) sc-status\n");
            await (Task)Kit.Call(iis, "ReadIisAsync", CancellationToken.None)!; // first sighting starts at the end

            var now = DateTime.UtcNow;
            // One .env probe and one RDWeb login POST. The POST produces no evidence on its own,
            // since only two pieces arrive in total and the login one carries the 4625 data.
            File.AppendAllLines(log, [
                $"{now:yyyy-MM-dd HH:mm:ss} 10.0.0.1 GET /.env - 443 - 203.0.113.40 curl/8 - 404",
                $"{now:yyyy-MM-dd HH:mm:ss} 10.0.0.1 POST /RDWeb/Pages/en-US/login.aspx ReturnUrl=/RDWeb/Pages/en-US/Default.aspx 443 - 198.51.100.40 Mozilla/5.0 https://gw.example/RDWeb/webclient/index.html 200"]);
            await (Task)Kit.Call(iis, "ReadIisAsync", CancellationToken.None)!;
            ((List<WindowsEventRecord>)Kit.Field(iis, "_failures")!).Add(new(7, 4625, new DateTimeOffset(now), "RDS01", new Dictionary<string, string> { ["TargetUserName"] = "bob" }, null));
            await (Task)Kit.Call(iis, "CorrelateAsync")!;

            Assert.Equal(2, seen.Count);
            Assert.Equal(("dangerous_probe", "203.0.113.40", "True", log), (seen[0].Category, seen[0].SourceIp, seen[0].Attributes["ImmediateBlock"], seen[0].Attributes["LogFile"]));
            var login = seen[1];
            // The correlated failure supplies the username, computer, event id and, below,
            // SecurityRecordId. The log line supplies the client address.
            Assert.Equal(("authentication_failure", "RDWeb HTML5", "198.51.100.40", "bob", "RDS01", 4625, EvidenceSeverity.Warning),
                (login.Category, login.Protocol, login.SourceIp, login.Username, login.Computer, login.EventId, login.Severity));
            Assert.Equal(("POST", "7", log), (login.Attributes["MatchSource"], login.Attributes["SecurityRecordId"], login.Attributes["LogFile"]));
            Assert.Equal([log], iis.GetDiagnostics().Files.Select(f => f.Path));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task Event_log_collectors_return_at_once_off_Windows()
    {
        // This suite expects to run off Windows.
        Assert.False(OperatingSystem.IsWindows());
        var options = new GuardOptions();
        ISecurityCollector[] all = [new KerberosPreAuthCollector(options), new SqlServerFailedLoginCollector(options), new WindowsSuccessfulLogonCollector(options), new IisRdWebCollector(options)];
        foreach (var collector in all) await collector.StartAsync(CancellationToken.None);
        Assert.True(await Kit.Until(() => all.All(c => !c.IsRunning)));
        // Each loop task ran to completion with no LastError, so off Windows these collectors stop
        // by returning rather than by failing.
        Assert.All(all, c => Assert.Equal((TaskStatus.RanToCompletion, null), (((Task)Kit.Field(c, "_loop")!).Status, c.LastError)));
    }

    [Fact]
    public async Task Simulation_injects_a_failed_rdp_logon_only_when_enabled()
    {
        var simulation = new SimulationCollector();
        SecurityEvidence? seen = null;
        simulation.EvidenceObserved += e => { seen = e; return Task.CompletedTask; };
        // Injecting while disabled throws and raises no evidence.
        await Assert.ThrowsAsync<InvalidOperationException>(() => simulation.InjectAsync("203.0.113.70", "bob"));
        Assert.Null(seen);

        simulation.Enabled = true;
        await simulation.StartAsync(CancellationToken.None);
        // The mapped address is normalized, and the evidence reads as an RDP failed logon: event
        // 4625, LogonType 10, High severity.
        await simulation.InjectAsync("::ffff:203.0.113.70", "bob");
        Assert.Equal((true, "simulation", "authentication_failure", "RDP", "203.0.113.70", "bob", 4625, EvidenceSeverity.High, "10"),
            (simulation.IsRunning, seen!.Collector, seen.Category, seen.Protocol, seen.SourceIp, seen.Username, seen.EventId, seen.Severity, seen.Attributes["LogonType"]));
        Assert.Equal(seen.Timestamp, simulation.LastEventAt);
    }
}
