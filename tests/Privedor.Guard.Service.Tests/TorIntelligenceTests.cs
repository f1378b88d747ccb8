/*
 * Checks Tor exit-node blocking inside the test process. A local HTTP listener serves an exit list
 * with one address. The GuardCoordinator is built from the correlation engine, store and
 * intelligence provider, with a licence that permits blocking and NoOpBlockProvider as the block
 * provider. Two failed-logon evidence items are handled, one from a listed address and one from an
 * unlisted one, and the stored events and blocks then show which address was blocked as Tor.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Privedor.Guard.Core;
using Privedor.Guard.Collectors.Windows;

namespace Privedor.Guard.Service.Tests;

// Test-only licence that allows blocking; the service's own licence service asks the server.
sealed class BlockingLicence : ILicenseService
{
    /// <summary>
    /// Always reports Licensed and allows every licensed action, so licensing cannot be why an
    /// address goes unblocked.
    /// </summary>
    public LicenseSnapshot Current => new(LicenseState.Licensed, "", DateTimeOffset.UtcNow);
    public bool CanBlock => true;
    public bool CanExportBlocks => true;
    public bool CanPropagateBlocks => true;
    public string BlockingDenialReason => "";
    public Task<LicenseSnapshot> EnsureSeatAsync(CancellationToken cancellationToken) => Task.FromResult(Current);
}

public sealed class TorIntelligenceTests
{
    [Fact]
    public async Task Address_on_the_downloaded_exit_list_is_blocked_as_tor_and_an_unlisted_one_is_not()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Listens on the port the probe found. The served task answers exactly one request with
        // the exit list and then closes the response.
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var served = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("# exit addresses\n203.0.113.50\n\n"));
            context.Response.Close();
        });
        var dir = Directory.CreateTempSubdirectory("guard-tor-").FullName;
        // Tor blocking is switched on under geo-blocking, and the exit list URL points at the
        // local listener.
        var options = new GuardOptions { EnableReverseDns = false, GeoBlocking = new GeoBlockOptions { BlockTorExitNodes = true } };
        options.TorIntelligence.ExitListUrl = $"http://127.0.0.1:{port}/exits.txt";
        var store = new JsonGuardStore(Path.Combine(dir, "state.json"));
        var intelligence = new IpIntelligenceProvider(options);
        var coordinator = new GuardCoordinator(options, new CorrelationEngine(options), store, new NoOpBlockProvider(),
            new PostDecisionProcessor(store, intelligence), intelligence, new BlockingLicence());
        try
        {
            // Both evidence items are identical apart from the source address and are handled in
            // turn.
            foreach (var ip in new[] { "203.0.113.50", "203.0.113.51" })
                await coordinator.HandleAsync(new SecurityEvidence(Guid.NewGuid(), DateTimeOffset.UtcNow, "test-logon", "authentication_failure",
                    "RDP", ip, "bob", "host", null, EvidenceSeverity.Medium, "test evidence", new Dictionary<string, string>()));
            // Awaiting the listener task confirms the list was requested and surfaces any error
            // the task hit.
            await served;

            // Events are keyed by source address; if either address had produced more than one
            // event, ToDictionary would throw.
            var events = store.GetEvents().ToDictionary(x => x.Evidence.SourceIp);
            Assert.Equal((GuardDecision.Block, "Source 203.0.113.50 is identified as a Tor exit node.", true),
                (events["203.0.113.50"].Decision, events["203.0.113.50"].Reason, events["203.0.113.50"].Aggressor?.IsTor));
            Assert.Equal((GuardDecision.Observe, false), (events["203.0.113.51"].Decision, events["203.0.113.51"].Aggressor?.IsTor));
            // Only the Tor address appears among the stored blocks.
            Assert.Equal(["203.0.113.50"], store.GetBlocks(true).Select(x => x.IpAddress));
        }
        finally
        {
            // The store is disposed before its folder is deleted.
            store.Dispose();
            Directory.Delete(dir, true);
        }
    }
}
