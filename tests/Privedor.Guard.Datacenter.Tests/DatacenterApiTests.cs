using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Privedor.Guard.Core;
using Privedor.Guard.Transport;
using Xunit;

namespace Privedor.Guard.Datacenter.Tests;

/// <summary>
/// The admin and agent API against one running Datacenter (tests of a class run one after another).
/// </summary>
public sealed class DatacenterApiTests(DatacenterFixture fixture) : IClassFixture<DatacenterFixture>
{
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Delete = HttpMethod.Delete;
    private readonly DatacenterInstance _dc = fixture.Dc;

    private static string S(JsonNode? node) => node!.GetValue<string>();

    private static object Beat(Guid agentId, string ip = "203.0.113.9", params GuardEvent[] events) => new
    {
        agentId,
        guardVersion = "2.0.0",
        collectors = new[] { new RemoteCollectorInfo("ssh", "SSH", true, true, null, null) },
        blocks = new[] { new RemoteBlockInfo(ip, DateTimeOffset.UtcNow, null, "ssh brute force", true, 3) },
        events
    };

    private static GuardEvent Event(DateTimeOffset at, string summary) => new(
        new SecurityEvidence(Guid.NewGuid(), at, "ssh", "AuthFailure", "SSH", "203.0.113.9", "root", null, null,
            EvidenceSeverity.High, summary, new Dictionary<string, string>()),
        GuardDecision.Block, 10, "threshold", "BLOCKED");

    [Fact]
    public async Task D3_AdminAuthenticationCookieSessionOriginChecksAndThrottling()
    {
        var ok = await _dc.Call(Get, "api/v1/admin/agents");
        Assert.Equal(HttpStatusCode.OK, ok.Status);
        Assert.Equal("nosniff", ok.Message.Headers.GetValues("X-Content-Type-Options").Single());
        Assert.Equal("DENY", ok.Message.Headers.GetValues("X-Frame-Options").Single());
        Assert.Equal("no-store", ok.Message.Headers.CacheControl!.ToString());
        Assert.Equal(HttpStatusCode.Forbidden, (await _dc.Call(Post, "api/v1/admin/enrollment-codes", headers: ("Origin", "https://evil.example"))).Status);

        using var browser = _dc.NewClient();
        var origin = ("Origin", _dc.Url.TrimEnd('/'));
        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Post, "api/v1/admin/browser-session", client: browser)).Status);
        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Get, "api/v1/admin/agents", bearer: null, client: browser)).Status);
        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Post, "api/v1/admin/enrollment-codes", bearer: null, client: browser, headers: origin)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await _dc.Call(Post, "api/v1/admin/enrollment-codes", bearer: null, client: browser, headers: ("Origin", "https://evil.example"))).Status);
        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Post, "api/v1/admin/browser-session/logout", bearer: null, client: browser, headers: origin)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _dc.Call(Get, "api/v1/admin/agents", bearer: null, client: browser)).Status);

        // That was the first failure of this minute: nine more get 401, the eleventh 429; a valid token still passes.
        var statuses = new List<HttpStatusCode>();
        for (var i = 0; i < 10; i++) statuses.Add((await _dc.Call(Get, "api/v1/admin/agents", bearer: "wrong")).Status);
        Assert.Equal(Enumerable.Repeat(HttpStatusCode.Unauthorized, 9).Append(HttpStatusCode.TooManyRequests), statuses);
        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Get, "api/v1/admin/agents")).Status);
    }

    [Fact]
    public async Task D4_EnrollmentPackageVerifiesThroughTheAgentTrustHelpersAndEnrollsOnce()
    {
        var reply = await _dc.Call(Post, "api/v1/admin/enrollment-package");
        Assert.Equal("datacenter.privedor-enrollment.json", reply.Message.Content.Headers.ContentDisposition!.FileName);
        var package = reply.Json!;
        string url = S(package["datacenter"]), root = S(package["rootCertificateBase64"]), code = S(package["enrollmentCode"]);
        Assert.Equal(DatacenterTrust.Fingerprint(root), S(package["fingerprint"]));
        DatacenterTrust.VerifyEnrollment(url, root, code);
        Assert.Throws<WebException>(() => DatacenterTrust.VerifyEnrollment(url, root, "WRONG"));

        var enroll = new { enrollmentCode = code, hostName = "web04", os = "Linux", guardVersion = "1.0.0" };
        var enrolled = await _dc.Call(Post, "api/v1/agents/enroll", enroll, bearer: null);
        Assert.Equal(HttpStatusCode.OK, enrolled.Status);
        Assert.False(string.IsNullOrEmpty(S(enrolled.Json!["agentSecret"])));
        Assert.Equal(HttpStatusCode.Unauthorized, (await _dc.Call(Post, "api/v1/agents/enroll", enroll, bearer: null)).Status);

        // Every verification counts: two so far, eight more refused, the eleventh throttled.
        var statuses = new List<HttpStatusCode>();
        for (var i = 0; i < 9; i++)
            statuses.Add((await _dc.Call(Post, "api/v1/agents/verify-enrollment",
                new FormUrlEncodedContent([new("code", "WRONG")]), bearer: null)).Status);
        Assert.Equal(Enumerable.Repeat(HttpStatusCode.Unauthorized, 8).Append(HttpStatusCode.TooManyRequests), statuses);
    }

    [Fact]
    public async Task D5_HeartbeatTakesTheSecretInEitherHeaderAndTheAdminSeesTheReport()
    {
        var (id, secret) = await fixture.EnrollAsync("web05");
        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Post, "api/v1/agents/heartbeat", Beat(id), bearer: secret)).Status);
        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Post, "api/v1/agents/heartbeat", Beat(id), bearer: null,
            headers: ("X-Privedor-Agent-Secret", secret))).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _dc.Call(Post, "api/v1/agents/heartbeat", Beat(id), bearer: "wrong")).Status);
        var agent = (await _dc.Call(Get, "api/v1/admin/agents")).Json!.AsArray().Single(x => S(x!["agentId"]) == id.ToString())!;
        Assert.Equal("2.0.0", S(agent["guardVersion"]));
        Assert.Equal("ssh", S(agent["collectors"]![0]!["id"]));
    }

    [Fact]
    public async Task D6_GlobalAndPerAgentPolicies()
    {
        var (id, secret) = await fixture.EnrollAsync("web06");
        Assert.Equal(7, (await _dc.Call(Put, "api/v1/admin/policy", new { blockThreshold = 7 })).Json!["blockThreshold"]!.GetValue<int>());
        Assert.Equal(7, (await _dc.Call(Get, "api/v1/admin/policy")).Json!["blockThreshold"]!.GetValue<int>());
        Assert.False((await _dc.Call(Get, $"api/v1/admin/agents/{id}/policy")).Json!["isCustom"]!.GetValue<bool>());

        await _dc.Call(Put, $"api/v1/admin/agents/{id}/policy", new { blockThreshold = 2 });
        var custom = await _dc.Call(Get, $"api/v1/admin/agents/{id}/policy");
        Assert.True(custom.Json!["isCustom"]!.GetValue<bool>());
        var applied = (await _dc.Call(Get, $"api/v1/agents/{id}/policy", bearer: secret)).Json!;
        Assert.Equal(2, applied["blockThreshold"]!.GetValue<int>());

        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Delete, $"api/v1/admin/agents/{id}/policy")).Status);
        var back = (await _dc.Call(Get, $"api/v1/agents/{id}/policy", bearer: secret)).Json!;
        Assert.Equal(7, back["blockThreshold"]!.GetValue<int>());
        Assert.True(back["revision"]!.GetValue<int>() > applied["revision"]!.GetValue<int>());
        Assert.Equal(HttpStatusCode.Unauthorized, (await _dc.Call(Get, $"api/v1/agents/{id}/policy", bearer: "wrong")).Status);
    }

    [Fact]
    public async Task D7_QueuedCommandIsPolledAndAcknowledged()
    {
        var (id, secret) = await fixture.EnrollAsync("web07");
        var queued = await _dc.Call(Post, $"api/v1/admin/agents/{id}/commands", new { action = "block", value = "203.0.113.70", reason = "manual" });
        var commandId = S(queued.Json!["commandId"]);
        Assert.Equal(HttpStatusCode.BadRequest, (await _dc.Call(Post, $"api/v1/admin/agents/{id}/commands", new { action = "block", value = "nope" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await _dc.Call(Post, $"api/v1/admin/agents/{Guid.NewGuid()}/commands", new { action = "block", value = "203.0.113.70" })).Status);

        var pending = (await _dc.Call(Get, $"api/v1/agents/{id}/commands", bearer: secret)).Json!.AsArray();
        Assert.Equal(commandId, S(pending.Single()!["commandId"]));
        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Post, $"api/v1/agents/{id}/commands/{commandId}/ack", new { success = true, result = "blocked" }, bearer: secret)).Status);
        Assert.Empty((await _dc.Call(Get, $"api/v1/agents/{id}/commands", bearer: secret)).Json!.AsArray());
        var done = (await _dc.Call(Get, $"api/v1/admin/agents/{id}/commands")).Json!.AsArray().Single()!;
        Assert.Equal("blocked", S(done["result"]));
        Assert.Equal(HttpStatusCode.Unauthorized, (await _dc.Call(Get, $"api/v1/agents/{id}/commands", bearer: "wrong")).Status);
    }

    [Fact]
    public async Task D8_AgentBlocksEventsAndDeletion()
    {
        var (id, secret) = await fixture.EnrollAsync("web08");
        var now = DateTimeOffset.UtcNow;
        await _dc.Call(Post, "api/v1/agents/heartbeat", Beat(id, "203.0.113.80", Event(now.AddMinutes(-1), "older"), Event(now, "newer")), bearer: secret);
        Assert.Equal("203.0.113.80", S((await _dc.Call(Get, $"api/v1/admin/agents/{id}/blocks")).Json![0]!["ipAddress"]));
        var events = (await _dc.Call(Get, $"api/v1/admin/agents/{id}/events?take=1")).Json!.AsArray();
        Assert.Equal("newer", S(events.Single()!["evidence"]!["summary"]));

        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Delete, $"api/v1/admin/agents/{id}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await _dc.Call(Delete, $"api/v1/admin/agents/{id}")).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _dc.Call(Post, "api/v1/agents/heartbeat", Beat(id), bearer: secret)).Status);
    }

    [Fact]
    public async Task D9_SharedListsReachTheAgentPolicy()
    {
        var (id, secret) = await fixture.EnrollAsync("web09");
        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Post, "api/v1/agents/heartbeat", new { agentId = id }, bearer: secret)).Status);
        var added = await _dc.Call(Post, "api/v1/admin/shared-blacklist", new { ipAddress = "::ffff:198.51.100.23", reason = "scanner" });
        Assert.Equal("198.51.100.23", S(added.Json!["ipAddress"]));
        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Post, "api/v1/admin/shared-safelist", new { ipAddress = "192.0.2.77", reason = "office" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await _dc.Call(Post, "api/v1/admin/shared-blacklist", new { ipAddress = "not-an-ip", reason = "x" })).Status);
        Assert.Contains("198.51.100.23", (await _dc.Call(Get, "api/v1/admin/shared-blacklist")).Json!.AsArray().Select(x => S(x!["ipAddress"])));

        var policy = (await _dc.Call(Get, $"api/v1/agents/{id}/policy", bearer: secret)).Json!;
        Assert.Contains("198.51.100.23", policy["sharedPermanentBlocks"]!.AsArray().Select(S));
        Assert.Contains("192.0.2.77", policy["sharedTrustedAddresses"]!.AsArray().Select(S));

        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Delete, "api/v1/admin/shared-blacklist?ip=198.51.100.23")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await _dc.Call(Delete, "api/v1/admin/shared-blacklist?ip=198.51.100.23")).Status);
        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Delete, "api/v1/admin/shared-safelist?ip=192.0.2.77")).Status);
        policy = (await _dc.Call(Get, $"api/v1/agents/{id}/policy", bearer: secret)).Json!;
        Assert.DoesNotContain("198.51.100.23", policy["sharedPermanentBlocks"]!.AsArray().Select(S));
        Assert.DoesNotContain("192.0.2.77", policy["sharedTrustedAddresses"]!.AsArray().Select(S));
    }

    [Fact]
    public async Task D10_LicensingIsForwardedAndTheCentralRefusalComesBack()
    {
        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Put, "api/v1/admin/license", new { apiBaseUrl = $"http://127.0.0.1:{fixture.LicensePort}", leaseMinutes = 30 })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await _dc.Call(Put, "api/v1/admin/license", new { apiBaseUrl = "not a url", leaseMinutes = 30 })).Status);
        var settings = await _dc.Call(Put, "api/v1/admin/guard-licensing", new { email = "ops@example.org", licenseKey = "KEY-0010" });
        Assert.True(settings.Json!["licenseKeyConfigured"]!.GetValue<bool>());
        Assert.DoesNotContain("KEY-0010", settings.Json.ToJsonString());

        var (id, secret) = await fixture.EnrollAsync("web10");
        foreach (var refusal in new[]
        {
            await _dc.Call(Post, "api/v1/admin/guard-licensing/test", new { email = "ops@example.org", licenseKey = "" }),
            await _dc.Call(Post, "api/v1/admin/guard-licensing/trial", new { email = "ops@example.org" }),
            await _dc.Call(Post, "api/v1/license/checkout", new { agentId = id.ToString() }, bearer: secret)
        })
        {
            Assert.False(refusal.Json!["success"]!.GetValue<bool>());
            Assert.Equal(403, refusal.Json["statusCode"]!.GetValue<int>());
            Assert.Contains("refused", S(refusal.Json["message"]));
        }
        Assert.Empty((await _dc.Call(Get, "api/v1/admin/license")).Json!["leases"]!.AsArray());
        Assert.Equal(HttpStatusCode.Unauthorized, (await _dc.Call(Post, "api/v1/license/checkout", new { agentId = id.ToString() }, bearer: "wrong")).Status);
        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Post, "api/v1/license/release", new { agentId = id.ToString(), leaseId = "none" }, bearer: secret)).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await _dc.Call(Delete, "api/v1/admin/license/leases/none")).Status);
    }

    [Fact]
    public async Task D11_AdvertisedConnectionRenamesTheServerCertificate()
    {
        Assert.Equal("localhost", S((await _dc.Call(Get, "api/v1/admin/connection")).Json!["connection"]!["hostname"]));
        Assert.Equal(HttpStatusCode.BadRequest, (await _dc.Call(Put, "api/v1/admin/connection", new { hostname = "bad host!", fqdn = "", port = _dc.Port })).Status);
        try
        {
            var saved = await _dc.Call(Put, "api/v1/admin/connection", new { hostname = "dc-test", fqdn = "dc-test.example.org", port = _dc.Port });
            Assert.Equal($"https://dc-test.example.org:{_dc.Port}/", S(saved.Json!["connection"]!["url"]));
            var tls = (await _dc.Call(Get, "api/v1/admin/tls")).Json!;
            Assert.Equal("dc-test.example.org", S(tls["connection"]));
            Assert.Equal(DatacenterTrust.Fingerprint(_dc.Root), S(tls["fingerprint"]));

            // An agent that reaches the new name accepts the reissued certificate.
            using var tcp = new TcpClient();
            await tcp.ConnectAsync("localhost", _dc.Port);
            using var ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, errors) => DatacenterTrust.Validate(_dc.Root, cert!, errors));
            await ssl.AuthenticateAsClientAsync("dc-test.example.org");
        }
        finally
        {
            await _dc.Call(Put, "api/v1/admin/connection", new { hostname = "localhost", fqdn = "", port = _dc.Port });
        }
    }

    [Fact]
    public async Task D12_BackgroundCheckAdminCheckAndInstallAgainstTheStandIn()
    {
        JsonNode status = null!;
        for (var i = 0; i < 100 && status?["lastCheckedAt"] == null; i++, await Task.Delay(100))
            status = (await _dc.Call(Get, "api/v1/admin/update")).Json!["status"]!;
        Assert.Equal("9.9.9", S(status["latestVersion"]));
        Assert.Equal(HttpStatusCode.BadRequest, (await _dc.Call(Put, "api/v1/admin/update", new { mode = "Sometimes", channel = "beta", checkIntervalHours = 12, manifestUrl = "http://127.0.0.1:1/update.json" })).Status);

        Assert.True((await _dc.Call(Post, "api/v1/admin/update/check")).Json!["updateAvailable"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.OK, (await _dc.Call(Post, "api/v1/admin/update/install")).Status);
        Assert.Equal(File.ReadAllBytes(fixture.PackagePath), File.ReadAllBytes(Path.Combine(_dc.DataDirectory, "updates", "datacenter-9.9.9.zip")));
    }

    [Fact]
    public async Task D12_InstallRefusesAPackageWhoseDigestDiffersFromTheManifest()
    {
        var port = RunningProgram.FreePort();
        using var host = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        host.Start();
        _ = Task.Run(async () =>
        {
            while (host.IsListening)
            {
                var context = await host.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath == "/update.json"
                    ? """{"products":[{"product":"PrivedorGuardDatacenter","channel":"beta","version":"9.9.9","downloadUrl":"/bad.zip","sha256":"00"}]}"""u8.ToArray()
                    : "tampered"u8.ToArray();
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        await _dc.Call(Put, "api/v1/admin/update", new { mode = "NotifyOnly", channel = "beta", checkIntervalHours = 12, manifestUrl = $"http://127.0.0.1:{port}/update.json" });
        var refused = await _dc.Call(Post, "api/v1/admin/update/install");
        Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
        Assert.Contains("does not match", S(refused.Json!["error"]));
        Assert.False(File.Exists(Path.Combine(_dc.DataDirectory, "updates", "bad.zip")));
        await _dc.Call(Put, "api/v1/admin/update", new { mode = "NotifyOnly", channel = "beta", checkIntervalHours = 12, manifestUrl = $"http://127.0.0.1:{fixture.UpdatePort}/update.json" });
    }

    [Fact]
    public async Task D13_NewsStatusFallsBackWhenTheFeedCannotBeRead()
    {
        var news = (await _dc.Call(Get, "api/v1/admin/news-status")).Json!;
        Assert.False(news["active"]!.GetValue<bool>());
        Assert.Equal("News / Upcoming", S(news["title"]));
    }
}
