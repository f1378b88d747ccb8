/*
 * Hosts an HTTPS web service that keeps agent, policy and licensing state in one JSON file, serves
 * agent endpoints (enrollment, heartbeat, policy, command polling, license checkout) and
 * bearer-token admin endpoints. It first checks for credential-recovery switches, which need an
 * elevated user and no other same-named process, print one value and exit before the web host is
 * built. Otherwise a single DatacenterStore built from the resolved state path is registered as a
 * singleton, and every handler uses that instance, while a TLS helper supplies certificate, port
 * and fingerprint. One middleware runs before routing: it turns a valid session cookie into a
 * bearer header, adds security headers, throttles failed admin calls per remote address and
 * rejects cross-origin state changes.
 */
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http.Features;
using System.Security.Cryptography.X509Certificates;

// Any one of these three switches selects one-shot recovery mode; that branch returns before the
// app is built, so it never opens a listener.
var adminRequest = args.Contains("--recover-admin-token") ||
                   args.Contains("--reset-admin-token") ||
                   args.Contains("--show-license-key");
// On Windows the current identity must be in the built-in Administrators role; elsewhere only a
// user name of exactly "root" passes. Any other user gets the exception before the state file is
// opened.
if (adminRequest &&
    !(OperatingSystem.IsWindows()
        ? new System.Security.Principal.WindowsPrincipal(
                System.Security.Principal.WindowsIdentity.GetCurrent())
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)
        : Environment.UserName == "root"))
{
    throw new UnauthorizedAccessException(
        "Run credential recovery locally as Administrator or root.");
}
// A running instance is detected by process name alone, so any other process with the same name
// and a different id blocks recovery, whether or not it is serving.
if (adminRequest &&
    System.Diagnostics.Process.GetProcessesByName(
            System.Diagnostics.Process.GetCurrentProcess().ProcessName)
        .Any(p => p.Id != Environment.ProcessId))
{
    throw new InvalidOperationException(
        "Stop Datacenter before running credential recovery.");
}

var builder = WebApplication.CreateBuilder(args);
if (OperatingSystem.IsWindows())
    builder.Host.UseWindowsService();
var configuredDataDirectory = builder.Configuration["DataDirectory"];
// A configured DataDirectory wins and has %VAR% references expanded. Without it, Windows uses a
// fixed subfolder of the common application-data folder and other platforms use "data" beside the
// executable.
string dataDirectory = !string.IsNullOrWhiteSpace(configuredDataDirectory)
    ? Environment.ExpandEnvironmentVariables(configuredDataDirectory)
    : OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData),
            "Privedor", "Guard", "Datacenter")
        : Path.Combine(AppContext.BaseDirectory, "data");
// CreateDirectory does nothing when the folder exists; it must run before the store, TLS helper
// and session key write files here.
Directory.CreateDirectory(dataDirectory);
// The old location is always "data" beside the executable, whatever DataDirectory says; it only
// serves as the source of the one-time copy below.
string previousStatePath = Path.Combine(
    AppContext.BaseDirectory, "data", "datacenter-state.json");
string stablePath = Path.Combine(
    dataDirectory, "datacenter-state.json");
// The copy happens only when the new file is absent, the paths differ ignoring case, and the old
// file exists. On non-Windows hosts with no DataDirectory both paths are equal, so nothing is
// copied; the old file is left in place afterwards.
if (!File.Exists(stablePath) &&
    !string.Equals(previousStatePath, stablePath,
        StringComparison.OrdinalIgnoreCase) &&
    File.Exists(previousStatePath))
{
    File.Copy(previousStatePath, stablePath);
    Console.WriteLine(
        $"Migrated Datacenter state to stable path: {stablePath}");
}
Console.WriteLine($"Datacenter state path: {stablePath}");
// The same store instance answers recovery requests and, once registered, every request handler.
var store = new DatacenterStore(stablePath);

if (adminRequest)
{
    // --show-license-key wins when combined with the other switches. Otherwise RecoverAdminToken
    // gets true only for --reset-admin-token, so --recover-admin-token alone passes false; the
    // result is printed and Main returns.
    Console.WriteLine(args.Contains("--show-license-key")
        ? store.State.GuardLicensing.LicenseKey
        : store.RecoverAdminToken(
            args.Contains("--reset-admin-token")));
    return;
}
builder.Services.AddSingleton(store);
// The update service is a singleton and the hosted-service registration resolves that same
// instance, so endpoints injecting DatacenterUpdateService talk to the one running in the
// background.
builder.Services.AddSingleton<DatacenterUpdateService>();
builder.Services.AddHostedService(sp =>
    sp.GetRequiredService<DatacenterUpdateService>());
builder.Services.AddSingleton<CentralLicenseProxy>();
var tls = new DatacenterTls(dataDirectory, builder.Configuration);
var initialConnection = store.State.AdvertisedConnection;
// Only a saved connection with a non-blank PreferredHost feeds its names to the TLS helper, and it
// is normalized first, as the PUT endpoint does.
if (initialConnection != null &&
    !string.IsNullOrWhiteSpace(initialConnection.PreferredHost))
{
    tls.AddAdvertisedNames(initialConnection.Normalize());
}
builder.WebHost.ConfigureKestrel(options =>
{
    // One listener on every interface at tls.Port; it accepts HTTPS only, restricted to TLS 1.2
    // and 1.3.
    options.ListenAnyIP(tls.Port, listener =>
        listener.UseHttps(https =>
        {
            https.SslProtocols =
                System.Security.Authentication.SslProtocols.Tls12 |
                System.Security.Authentication.SslProtocols.Tls13;
            // The selector ignores the requested server name and asks tls on every handshake, so
            // whatever GetCertificate returns at that moment is served rather than a certificate
            // fixed at startup.
            https.ServerCertificateSelector =
                (context, name) => tls.GetCertificate();
        }));
});
var app = builder.Build();
// Cookie contents are protected with a key kept as a file in the data directory, so sessions
// depend on that file staying in place.
var sessionSecrets =
    new DatacenterSecretProtector(
        Path.Combine(dataDirectory, "datacenter-browser-sessions.key"));
// One dictionary of per-key timestamp queues serves both throttles; enrollment checks use keys
// prefixed "verify:", so they never share a queue with admin failures from the same address.
var rejectedAdminRequests =
    new ConcurrentDictionary<string, Queue<DateTimeOffset>>(
        StringComparer.OrdinalIgnoreCase);
app.Use(async (context, next) =>
{
    // The cookie is read only when no Authorization header is present, so an explicit header
    // always takes precedence over a browser session.
    if (!context.Request.Headers.ContainsKey("Authorization") &&
        context.Request.Cookies.TryGetValue(
            "__Host-PrivedorAdmin", out var cookie))
    {
        try
        {
            // A cookie that fails to unprotect or deserialize throws into the catch and is
            // deleted. An expired session or a token that no longer authenticates does not throw:
            // the cookie stays, no header is added, and the request continues unauthenticated.
            var session = System.Text.Json.JsonSerializer.Deserialize<
                BrowserAdminSession>(sessionSecrets.Unprotect(cookie));
            if (session != null &&
                session.ExpiresAt > DateTimeOffset.UtcNow &&
                store.AuthenticateAdmin(session.Token))
            {
                if (!HttpMethods.IsGet(context.Request.Method) &&
                    !HttpMethods.IsHead(context.Request.Method))
                {
                    string origin = context.Request.Scheme + "://" +
                        context.Request.Host;
                    if (!string.Equals(
                            context.Request.Headers.Origin.ToString(),
                            origin,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                        return;
                    }
                }
                // Later checks read only the Authorization header, so writing the token here is
                // what lets cookie sessions reach admin handlers.
                context.Request.Headers.Authorization =
                    "Bearer " + session.Token;
            }
        }
        catch
        {
            // Delete repeats the Secure and Path settings used when the cookie was issued; the
            // __Host- prefix requires Secure and Path=/, and a deletion without them would not
            // replace the cookie.
            context.Response.Cookies.Delete("__Host-PrivedorAdmin",
                new CookieOptions { Secure = true, HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/" });
        }
    }
    // These headers are set on every response that gets past the cookie step, including static
    // files and the 401, 403 and 429 results below.
    context.Response.Headers["X-Content-Type-Options"] = "nosniff";
    context.Response.Headers["X-Frame-Options"] = "DENY";
    context.Response.Headers["Referrer-Policy"] = "no-referrer";
    context.Response.Headers["Content-Security-Policy"] =
        "default-src 'self'; style-src 'self' 'unsafe-inline'; " +
        "script-src 'self' 'unsafe-inline'; img-src 'self' data:; " +
        "connect-src 'self'; frame-ancestors 'none'; base-uri 'self'; " +
        "form-action 'self'";
    // API responses are never cached; other content may be cached but must be revalidated.
    context.Response.Headers["Cache-Control"] =
        context.Request.Path.StartsWithSegments("/api") ? "no-store" : "no-cache";
    // This block never rejects a bad token itself; it only counts failures and returns 429 once
    // the limit is hit, leaving the 401 to the handler.
    if (context.Request.Path.StartsWithSegments("/api/v1/admin"))
    {
        string presentedValue = context.Request.Headers.Authorization.ToString();
        // The prefix match ignores case, and Substring(7) drops exactly the seven characters of
        // "Bearer " before trimming.
        string? presented = presentedValue.StartsWith(
            "Bearer ", StringComparison.OrdinalIgnoreCase)
            ? presentedValue.Substring(7).Trim()
            : null;
        if (!store.AuthenticateAdmin(presented))
        {
            // Requests without a remote address all share the "unknown" queue.
            string remote = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            var now = DateTimeOffset.UtcNow;
            var attempts = rejectedAdminRequests.GetOrAdd(
                remote, _ => new Queue<DateTimeOffset>());
            // Queue is not thread-safe and parallel requests from one address share it, so
            // pruning, counting and enqueueing happen under one lock.
            lock (attempts)
            {
                // Timestamps older than one minute are discarded first, making this a sliding
                // one-minute window.
                while (attempts.Count > 0 && attempts.Peek() < now.AddMinutes(-1))
                    attempts.Dequeue();
                // With ten failures inside the window the eleventh gets 429 and is not recorded,
                // so the address is let through again one minute after its oldest recorded
                // failure; successful requests never touch the queue.
                if (attempts.Count >= 10)
                {
                    context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                    context.Response.Headers["Retry-After"] = "60";
                    return;
                }
                attempts.Enqueue(now);
            }
        }
    }
    if (context.Request.Path.StartsWithSegments("/api") &&
        (HttpMethods.IsPost(context.Request.Method) ||
         HttpMethods.IsPut(context.Request.Method) ||
         HttpMethods.IsDelete(context.Request.Method)))
    {
        string origin = context.Request.Headers.Origin.ToString();
        if (!string.IsNullOrWhiteSpace(origin))
        {
            if (!Uri.TryCreate(
                        origin, UriKind.Absolute, out var originUri) ||
                    !string.Equals(
                        originUri.Authority,
                        context.Request.Host.Value,
                        StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode =
                    StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(
                    new { error = "Cross-origin state changes are not allowed." });
                return;
            }
        }
    }
    await next();
});
// UseDefaultFiles must come before UseStaticFiles so a folder request is rewritten to its default
// file before the static handler looks for it.
app.UseDefaultFiles();
app.UseStaticFiles();
// Issues a 30-day cookie holding the raw admin token. Each use rechecks the token against the
// store, so resetting the admin token invalidates existing cookies; because the middleware injects
// cookie tokens, a valid cookie can call this to get a fresh 30 days.
app.MapPost("/api/v1/admin/browser-session",
    (HttpRequest request, HttpResponse response, DatacenterStore db) =>
{
    if (!AuthenticateAdmin(request, db))
        return Results.Unauthorized();
    var expires = DateTimeOffset.UtcNow.AddDays(30);
    response.Cookies.Append(
        "__Host-PrivedorAdmin",
        sessionSecrets.Protect(
            System.Text.Json.JsonSerializer.Serialize(
                new BrowserAdminSession(BearerToken(request)!, expires))),
        new CookieOptions
        {
            HttpOnly = true,
            Secure = true,
            SameSite = SameSiteMode.Strict,
            Path = "/",
            Expires = expires
        });
    return Results.Ok(new { expiresAt = expires });
});
// Clears only the browser cookie; the admin token itself stays valid.
app.MapPost("/api/v1/admin/browser-session/logout",
    (HttpResponse response) =>
{
    response.Cookies.Delete(
        "__Host-PrivedorAdmin",
        new CookieOptions
        {
            Secure = true,
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Path = "/"
        });
    return Results.Ok(new { ok = true });
});
// Every call is counted here, not only failures, so a single address gets 429 on its eleventh call
// within a minute. A missing remote address yields the key "verify:".
app.MapPost("/api/v1/agents/verify-enrollment",
    async (HttpRequest request, DatacenterStore db) =>
{
    string remote = "verify:" + request.HttpContext.Connection
        .RemoteIpAddress?.ToString();
    var now = DateTimeOffset.UtcNow;
    var attempts = rejectedAdminRequests.GetOrAdd(
        remote, _ => new Queue<DateTimeOffset>());
    lock (attempts)
    {
        while (attempts.Count > 0 && attempts.Peek() < now.AddMinutes(-1))
            attempts.Dequeue();
        if (attempts.Count >= 10)
            return Results.StatusCode(StatusCodes.Status429TooManyRequests);
        attempts.Enqueue(now);
    }
    // The code comes from the form field "code"; this endpoint only reports whether
    // VerifyEnrollmentCode accepts it and enrolls nothing.
    var form = await request.ReadFormAsync();
    return db.VerifyEnrollmentCode(form["code"].ToString())
        ? Results.Ok(new { ok = true })
        : Results.Unauthorized();
});
// Enroll runs only after ConsumeEnrollmentCode returns true, and its result is returned as the
// response body.
app.MapPost("/api/v1/agents/enroll", (EnrollRequest request, DatacenterStore db) =>
    db.ConsumeEnrollmentCode(request.EnrollmentCode)
        ? Results.Ok(db.Enroll(request.HostName, request.Os, request.GuardVersion))
        : Results.Unauthorized());
// Rejections log whether the agent id is known and whether any credential came in, never the
// credential itself.
app.MapPost("/api/v1/agents/heartbeat", (HeartbeatRequest request, HttpRequest http, DatacenterStore db) =>
{
    var presented = AgentSecret(http);
    if (!db.Authenticate(request.AgentId, presented))
    {
        Console.WriteLine(
            $"Rejected agent heartbeat: agentId={request.AgentId}, " +
            $"knownAgent={db.AgentExists(request.AgentId)}, " +
            $"credentialPresent={!string.IsNullOrWhiteSpace(presented)}");
        return Results.Unauthorized();
    }
    db.Heartbeat(request);
    return Results.Ok(new { ok = true, now = DateTimeOffset.UtcNow });
});
app.MapPost(
    "/api/v1/license/checkout",
    async (
        LicenseCheckoutRequest request,
        HttpRequest http,
        DatacenterStore db,
        CentralLicenseProxy licensing,
        CancellationToken ct) =>
{
    // An AgentId that is not a GUID gets the same 401 as a wrong secret, and the proxy's reply is
    // passed back unchanged.
    if (!Guid.TryParse(request.AgentId, out var agentId) ||
        !db.Authenticate(agentId, AgentSecret(http)))
        return Results.Unauthorized();
    var response =
        await licensing.CheckoutAsync(request, ct);
    return Results.Ok(response);
});
app.MapPost(
    "/api/v1/license/release",
    async (
        LicenseReleaseRequest request,
        HttpRequest http,
        DatacenterStore db,
        CentralLicenseProxy licensing,
        CancellationToken ct) =>
{
    // Release is authorized by finding any agent holding the presented secret; no agent id from
    // the request is checked against it.
    if (db.FindAgentBySecret(AgentSecret(http)) == null)
        return Results.Unauthorized();
    await licensing.ReleaseAsync(request, ct);
    return Results.Ok(new { ok = true });
});
app.MapGet("/api/v1/agents/{agentId:guid}/policy", (Guid agentId, HttpRequest http, DatacenterStore db) =>
{
    var presented = AgentSecret(http);
    if (!db.Authenticate(agentId, presented))
    {
        Console.WriteLine(
            $"Rejected agent policy request: agentId={agentId}, " +
            $"knownAgent={db.AgentExists(agentId)}, " +
            $"credentialPresent={!string.IsNullOrWhiteSpace(presented)}");
        return Results.Unauthorized();
    }
    return Results.Ok(db.GetPolicy(agentId));
});
app.MapGet("/api/v1/agents/{agentId:guid}/commands", (Guid agentId, HttpRequest http, DatacenterStore db) =>
    db.Authenticate(agentId, AgentSecret(http))
        ? Results.Ok(db.GetPendingCommands(agentId))
        : Results.Unauthorized());
app.MapPost("/api/v1/agents/{agentId:guid}/commands/{commandId:guid}/ack",
    (Guid agentId, Guid commandId, CommandAck ack, HttpRequest http, DatacenterStore db) =>
{
    if (!db.Authenticate(agentId, AgentSecret(http)))
        return Results.Unauthorized();
    db.AcknowledgeCommand(agentId, commandId, ack.Success, ack.Result);
    return Results.Ok(new { ok = true });
});
// Agents are returned sorted by HostName.
app.MapGet("/api/v1/admin/agents", (HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db) ? Results.Ok(db.State.Agents.OrderBy(x => x.HostName)) : Results.Unauthorized());
app.MapGet("/api/v1/admin/guard-licensing", (HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db)
        ? Results.Ok(db.DescribeGuardLicensing())
        : Results.Unauthorized());
app.MapPut("/api/v1/admin/guard-licensing", (
    GuardLicenseSettingsUpdate value, HttpRequest http,
    DatacenterStore db) =>
{
    if (!AuthenticateAdmin(http, db))
        return Results.Unauthorized();
    // Validation failures thrown by the store become 400 responses carrying the exception message,
    // as in the other admin updates wrapped this way.
    try
    {
        return Results.Ok(db.UpdateGuardLicensing(value));
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});
app.MapPost("/api/v1/admin/guard-licensing/test", async (
    GuardLicenseSettingsUpdate value, HttpRequest http,
    DatacenterStore db, CentralLicenseProxy licensing,
    CancellationToken ct) =>
{
    if (!AuthenticateAdmin(http, db))
        return Results.Unauthorized();
    try
    {
        // The submitted settings go through ResolveGuardLicensing first, and its Email and
        // LicenseKey are what the proxy tests.
        var licensing2 = db.ResolveGuardLicensing(value);
        return Results.Ok(
            await licensing.TestGuardLicenseAsync(
                licensing2.Email, licensing2.LicenseKey, ct));
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});
app.MapPost("/api/v1/admin/guard-licensing/trial", async (
    TrialLicenseRequest value, HttpRequest http,
    DatacenterStore db, CentralLicenseProxy licensing,
    CancellationToken ct) =>
{
    if (!AuthenticateAdmin(http, db))
        return Results.Unauthorized();
    try
    {
        // The store is passed to the proxy along with the email and seat count.
        return Results.Ok(
            await licensing.RequestTrialAsync(
                value.Email, value.Seats, db, ct));
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});
app.MapGet("/api/v1/admin/license", (HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db)
        ? Results.Ok(db.DescribeLicense())
        : Results.Unauthorized());
app.MapPut("/api/v1/admin/license", (
    LicenseConfiguration config, HttpRequest http,
    DatacenterStore db) =>
{
    if (!AuthenticateAdmin(http, db))
        return Results.Unauthorized();
    try
    {
        return Results.Ok(db.UpdateLicenseConfiguration(config));
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});
// RevokeLease returning false becomes 404.
app.MapDelete("/api/v1/admin/license/leases/{leaseId}",
    (string leaseId, HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db)
        ? db.RevokeLease(leaseId)
            ? Results.Ok(new { ok = true })
            : Results.NotFound()
        : Results.Unauthorized());
app.MapGet("/api/v1/admin/connection", (HttpRequest http,
    DatacenterStore db) =>
{
    // Without a saved PreferredHost, a connection is built from the TLS hostname, an empty FQDN
    // and the TLS port.
    AdvertisedConnection FriendlyConnection()
    {
        if (!string.IsNullOrWhiteSpace(
                db.State.AdvertisedConnection?.PreferredHost))
            return db.State.AdvertisedConnection!;
        return new AdvertisedConnection(
            tls.Hostname, "", tls.Port);
    }
    return AuthenticateAdmin(http, db)
        ? Results.Ok(new {
            connection = FriendlyConnection(),
            port = tls.Port,
            fingerprint = tls.Fingerprint
        })
        : Results.Unauthorized();
});
app.MapPut("/api/v1/admin/connection",
    (AdvertisedConnection request, HttpRequest http,
        DatacenterStore db) =>
{
    if (!AuthenticateAdmin(http, db))
        return Results.Unauthorized();
    try
    {
        // Normalize runs first and the TLS names are added before the store saves; if either of
        // the first two throws, nothing is saved and the caller gets 400.
        var connection = request.Normalize();
        tls.AddAdvertisedNames(connection);
        db.UpdateAdvertisedConnection(connection);
        return Results.Ok(new
        {
            connection,
            port = tls.Port,
            fingerprint = tls.Fingerprint
        });
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});
// Same fallback as FriendlyConnection, shared by the enrollment package and the TLS endpoint.
AdvertisedConnection AdvertisedInfo(DatacenterStore db) =>
    !string.IsNullOrWhiteSpace(
            db.State.AdvertisedConnection?.PreferredHost)
        ? db.State.AdvertisedConnection!
        : new AdvertisedConnection(tls.Hostname, "", tls.Port);

app.MapPost("/api/v1/admin/enrollment-package", (HttpRequest http, DatacenterStore db) =>
{
    if (!AuthenticateAdmin(http, db))
        return Results.Unauthorized();
    // Every download creates a new enrollment code.
    var code = db.CreateEnrollmentCode();
    var connection = AdvertisedInfo(db);
    // The code object is serialized and read back by the property names "enrollmentCode" and
    // "expiresAt"; if its serialized names differ, GetProperty throws and the request fails.
    var codeJson =
        System.Text.Json.JsonSerializer.SerializeToElement(code);
    var package = new
    {
        format = "privedor-datacenter-enrollment-v1",
        datacenter = connection.Url,
        hostname = connection.Hostname,
        fqdn = connection.Fqdn,
        port = connection.Port,
        rootCertificateBase64 = tls.RootCertificateBase64,
        fingerprint = tls.Fingerprint,
        enrollmentCode = codeJson.GetProperty("enrollmentCode").GetString(),
        expiresAt = codeJson.GetProperty("expiresAt").GetDateTimeOffset()
    };
    // The package is returned as a JSON file download holding the connection details, root
    // certificate, fingerprint and the new code.
    return Results.File(
        System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(package),
        "application/json", "datacenter.privedor-enrollment.json");
});
app.MapGet("/api/v1/admin/tls", (HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db)
        ? Results.Ok(new
        {
            connection = AdvertisedInfo(db).PreferredHost,
            port = AdvertisedInfo(db).Port,
            fingerprint = tls.Fingerprint
        })
        : Results.Unauthorized());
// Returns a new enrollment code directly, without the connection and certificate details of the
// package.
app.MapPost("/api/v1/admin/enrollment-codes", (HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db) ? Results.Ok(db.CreateEnrollmentCode()) : Results.Unauthorized());
app.MapGet("/api/v1/admin/update", (HttpRequest http,
    DatacenterStore db, DatacenterUpdateService updates) =>
        AuthenticateAdmin(http, db)
        ? Results.Ok(new
        {
            settings = db.State.UpdateSettings,
            status = updates.Describe()
        })
        : Results.Unauthorized());
app.MapPut("/api/v1/admin/update", (DatacenterUpdateOptions settings,
    HttpRequest http, DatacenterStore db) =>
{
    if (!AuthenticateAdmin(http, db))
        return Results.Unauthorized();
    try
    {
        db.UpdateUpdateSettings(settings);
        return Results.Ok(db.State.UpdateSettings);
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});
// CheckAsync is called with false.
app.MapPost("/api/v1/admin/update/check", async (
    HttpRequest http, DatacenterStore db,
    DatacenterUpdateService updates, CancellationToken ct) =>
    AuthenticateAdmin(http, db)
        ? Results.Ok(
            await updates.CheckAsync(false, ct))
        : Results.Unauthorized());
app.MapPost("/api/v1/admin/update/install", async (
    HttpRequest http, DatacenterStore db,
    DatacenterUpdateService updates, CancellationToken ct) =>
{
    if (!AuthenticateAdmin(http, db))
        return Results.Unauthorized();
    try
    {
        return Results.Ok(
            await updates.InstallAsync(ct));
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});
// No try/catch here, so an exception from UpdatePolicy is not turned into a 400.
app.MapPut("/api/v1/admin/policy", (GuardPolicy policy, HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db) ? Results.Ok(db.UpdatePolicy(policy)) : Results.Unauthorized());
app.MapGet("/api/v1/admin/policy", (HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db) ? Results.Ok(db.State.Policy) : Results.Unauthorized());
// Any failure fetching or parsing the news feed, including a timeout or cancellation, returns
// active=false with default title and URL instead of an error; a missing property gets its default
// individually.
app.MapGet("/api/v1/admin/news-status", async (HttpRequest http, DatacenterStore db, CancellationToken ct) =>
{
    if (!AuthenticateAdmin(http, db))
        return Results.Unauthorized();
    try
    {
        // A new HttpClient is created per request and abandons the fetch after five seconds.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var body = await client.GetStringAsync("https://www.privedor.com/guard/news.json", ct);
        using var document = System.Text.Json.JsonDocument.Parse(body);
        var root = document.RootElement;
        return Results.Ok(new {
            active = true,
            id = root.TryGetProperty("id", out var id) ? id.ToString() : "",
            title = root.TryGetProperty("title", out var title) ? title.ToString() : "News / Upcoming",
            url = root.TryGetProperty("url", out var url) ? url.ToString() : "https://www.privedor.com/guard/news/"
        });
    }
    catch
    {
        return Results.Ok(new {
            active = false,
            id = "",
            title = "News / Upcoming",
            url = "https://www.privedor.com/guard/news/"
        });
    }
});
// isCustom comes from HasOverride, while policy is whatever GetPolicy returns for the agent.
app.MapGet("/api/v1/admin/agents/{agentId:guid}/policy", (Guid agentId, HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db)
        ? Results.Ok(new { isCustom = db.HasOverride(agentId), policy = db.GetPolicy(agentId) })
        : Results.Unauthorized());
app.MapPut("/api/v1/admin/agents/{agentId:guid}/policy", (Guid agentId, GuardPolicy policy, HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db)
        ? Results.Ok(db.UpdateAgentPolicy(agentId, policy))
        : Results.Unauthorized());
app.MapDelete("/api/v1/admin/agents/{agentId:guid}/policy", (Guid agentId, HttpRequest http, DatacenterStore db) =>
{
    if (!AuthenticateAdmin(http, db))
        return Results.Unauthorized();
    db.RemoveAgentPolicy(agentId);
    return Results.Ok();
});
app.MapGet("/api/v1/admin/agents/{agentId:guid}/blocks", (Guid agentId, HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db)
        ? Results.Ok(db.GetAgentBlocks(agentId))
        : Results.Unauthorized());
// take defaults to 200 and is clamped to 1..500, so take=0 gives 1 and take=1000 gives 500.
app.MapGet("/api/v1/admin/agents/{agentId:guid}/events",
    (Guid agentId, int? take, HttpRequest http, DatacenterStore db) =>
        AuthenticateAdmin(http, db)
        ? Results.Ok(db.GetAgentEvents(agentId, Math.Clamp(take ?? 200, 1, 500)))
        : Results.Unauthorized());
app.MapDelete("/api/v1/admin/agents/{agentId:guid}", (Guid agentId, HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db)
        ? db.DeleteAgent(agentId) ? Results.Ok(new { ok = true }) : Results.NotFound(new { error = "Agent not found." })
        : Results.Unauthorized());
// Exceptions from QueueCommand become 400 with the exception message.
app.MapPost("/api/v1/admin/agents/{agentId:guid}/commands",
    (Guid agentId, AdminCommandRequest request, HttpRequest http, DatacenterStore db) =>
{
    if (!AuthenticateAdmin(http, db))
        return Results.Unauthorized();
    try
    {
        return Results.Ok(db.QueueCommand(agentId, request.Action, request.Value, request.Reason));
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});
app.MapGet("/api/v1/admin/agents/{agentId:guid}/commands",
    (Guid agentId, HttpRequest http, DatacenterStore db) =>
        AuthenticateAdmin(http, db)
            ? Results.Ok(db.GetCommands(agentId))
            : Results.Unauthorized());
app.MapGet("/api/v1/admin/shared-blacklist", (HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db)
        ? Results.Ok(db.GetSharedBlacklist())
        : Results.Unauthorized());
// The entry is recorded with no agent id and the administrator label as its source.
app.MapPost("/api/v1/admin/shared-blacklist", (SharedBlacklistRequest request, HttpRequest http, DatacenterStore db) =>
{
    if (!AuthenticateAdmin(http, db))
        return Results.Unauthorized();
    try
    {
        return Results.Ok(db.AddSharedPermanentBlock(
            request.IpAddress, request.Reason, null, "Datacenter administrator"));
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});
// The address to remove comes from the "ip" query string.
app.MapDelete("/api/v1/admin/shared-blacklist", (string ip, HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db)
        ? db.RemoveSharedPermanentBlock(ip)
            ? Results.Ok(new { ok = true })
            : Results.NotFound(new { error = "Address not found in shared blacklist." })
        : Results.Unauthorized());
app.MapGet("/api/v1/admin/shared-safelist", (HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db)
        ? Results.Ok(db.GetSharedSafeList())
        : Results.Unauthorized());
app.MapPost("/api/v1/admin/shared-safelist", (SharedSafeListRequest request, HttpRequest http, DatacenterStore db) =>
{
    if (!AuthenticateAdmin(http, db))
        return Results.Unauthorized();
    try
    {
        return Results.Ok(db.AddSharedSafeAddress(
            request.IpAddress, request.Reason, null, "Datacenter administrator"));
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});
app.MapDelete("/api/v1/admin/shared-safelist", (string ip, HttpRequest http, DatacenterStore db) =>
    AuthenticateAdmin(http, db)
        ? db.RemoveSharedSafeAddress(ip)
            ? Results.Ok(new { ok = true })
            : Results.NotFound(new { error = "Address not found in shared safe list." })
        : Results.Unauthorized());
// Run blocks until the host shuts down; the local functions below are used by the handlers above.
app.Run();
// A Bearer header takes precedence over X-Privedor-Agent-Secret. A whitespace-only alternate
// header yields null, but "Bearer " with nothing after it yields an empty string.
static string? AgentSecret(HttpRequest request)
{
    var authorization = request.Headers.Authorization.ToString();
    if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        return authorization[7..].Trim();
    var alternateHeader = request.Headers["X-Privedor-Agent-Secret"].ToString().Trim();
    return string.IsNullOrWhiteSpace(alternateHeader) ? null : alternateHeader;
}

// Unlike AgentSecret there is no fallback header: a header of "Bearer" without the space yields
// null, while "Bearer" followed only by spaces yields an empty string.
static string? BearerToken(HttpRequest request)
{
    var authorization = request.Headers.Authorization.ToString();
    return authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
        ? authorization[7..].Trim() : null;
}

// Admin handlers call this; it sees only the Authorization header, which the middleware fills from
// a valid cookie.
static bool AuthenticateAdmin(HttpRequest request, DatacenterStore store) =>
    store.AuthenticateAdmin(BearerToken(request));
