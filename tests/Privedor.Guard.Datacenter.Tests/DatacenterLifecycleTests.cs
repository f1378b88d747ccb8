/*
 * Runs the Datacenter executable through its start-up and offline recovery paths, one test at a
 * time, each test using its own temporary folder that Dispose removes.
 */
using System.Net;
using Privedor.Guard.Transport;
using Xunit;

namespace Privedor.Guard.Datacenter.Tests;

/// <summary>
/// Runs after the parallel tests, alone: recovery refuses while any Datacenter process runs, and
/// migration reads the state folder beside the binary.
/// </summary>
[CollectionDefinition(nameof(LifecycleCollection), DisableParallelization = true)]
public sealed class LifecycleCollection;

[Collection(nameof(LifecycleCollection))]
public sealed class DatacenterLifecycleTests : IDisposable
{
    private const string Exe = "Privedor.Guard.Datacenter";
    private readonly string _temp = Directory.CreateTempSubdirectory("dc-life-").FullName;

    [Fact]
    public async Task D1_StartExpandsTheDataDirectoryMigratesOldStateAndServesOnlyHttps()
    {
        // Old state is placed in a data folder beside the binary, the location the Datacenter
        // migrates from. The finally block removes that folder again.
        var old = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "data")).FullName;
        File.WriteAllText(Path.Combine(old, "datacenter-state.json"), """{"AdminToken":"migrated-token"}""");
        try
        {
            // The program gets the unexpanded %DC_TEST_ROOT%/data along with the variable in its
            // environment. The test reads the certificate from the expanded path, so construction
            // succeeds only if the program expanded the variable.
            using var dc = new DatacenterInstance(Path.Combine(_temp, "data"), "%DC_TEST_ROOT%/data",
                new Dictionary<string, string> { ["DC_TEST_ROOT"] = _temp });
            Assert.Contains("Migrated Datacenter state", dc.Output);
            // The migrated token authenticating shows that the old state was carried into the new
            // folder.
            var tls = await dc.Call(HttpMethod.Get, "api/v1/admin/tls", bearer: "migrated-token");
            Assert.Equal(HttpStatusCode.OK, tls.Status);
            // The fingerprint the server reports must match the fingerprint of the root that the
            // client pinned.
            Assert.Equal(DatacenterTrust.Fingerprint(dc.Root), tls.Json!["fingerprint"]!.GetValue<string>());
            using var plain = new HttpClient();
            // A plain HTTP request to the same port fails at the transport level instead of
            // returning a response.
            await Assert.ThrowsAsync<HttpRequestException>(() => plain.GetAsync($"http://127.0.0.1:{dc.Port}/api/v1/admin/tls"));
        }
        finally
        {
            Directory.Delete(old, true);
        }
    }

    [Fact]
    public async Task D2_RecoveryCommandsWorkOnlyWhileTheDatacenterIsStopped()
    {
        var data = Path.Combine(_temp, "data");
        var setting = $"--DataDirectory={data}";
        string token;
        using (var dc = new DatacenterInstance(data))
        {
            token = dc.AdminToken;
            await dc.Call(HttpMethod.Put, "api/v1/admin/guard-licensing", new { email = "ops@example.org", licenseKey = "KEY-0002" });
            // Runs while the instance is still up, so the command must refuse with a non-zero exit
            // code.
            var refused = RunningProgram.Run(Exe, setting, "--recover-admin-token");
            Assert.NotEqual(0, refused.ExitCode);
            Assert.Contains("Stop Datacenter before running credential recovery.", refused.Output);
        }
        // After the using block has disposed the instance, recovery prints the same token as its
        // last output line.
        Assert.Equal(token, RunningProgram.Run(Exe, setting, "--recover-admin-token").LastLine);
        // The licence key set through the API while the Datacenter was running can be read back
        // offline.
        Assert.Equal("KEY-0002", RunningProgram.Run(Exe, setting, "--show-license-key").LastLine);
        var reset = RunningProgram.Run(Exe, setting, "--reset-admin-token").LastLine;
        Assert.NotEqual(token, reset);

        using var restarted = new DatacenterInstance(data);
        // A restarted Datacenter on the same folder rejects the old token and accepts the reset
        // one.
        Assert.Equal(HttpStatusCode.Unauthorized, (await restarted.Call(HttpMethod.Get, "api/v1/admin/tls", bearer: token)).Status);
        Assert.Equal(HttpStatusCode.OK, (await restarted.Call(HttpMethod.Get, "api/v1/admin/tls", bearer: reset)).Status);
    }

    public void Dispose() => Directory.Delete(_temp, true);
}
