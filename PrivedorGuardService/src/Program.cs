using Privedor.Guard.Collectors.Linux;
using Privedor.Guard.Collectors.Windows;

// Settings come from a JSON config file whose path is itself a setting (ConfigPath); arguments such
// as --BlockThreshold 3 or --IisProtection:EnableNginx false override what the file says.
var builder = Host.CreateApplicationBuilder(args);
if (OperatingSystem.IsWindows())
    builder.Services.AddWindowsService();
var configuredPath = builder.Configuration["ConfigPath"];
string configPath = Path.GetFullPath(!string.IsNullOrWhiteSpace(configuredPath)
    ? Environment.ExpandEnvironmentVariables(configuredPath)
    : Path.Combine(AppContext.BaseDirectory, "config.json"));
// A named config file must exist; the default one beside the binary may be missing, and then the
// built-in defaults apply.
builder.Configuration
    .AddJsonFile(configPath, optional: string.IsNullOrWhiteSpace(configuredPath))
    .AddCommandLine(args);
var options = builder.Configuration.Get<GuardOptions>() ?? new GuardOptions();
// A configured DataDirectory may use %VAR% references. Otherwise the state lives where the
// collectors already keep theirs: ProgramData on Windows, /var/lib/privedor-guard elsewhere.
var configuredDataDirectory = builder.Configuration["DataDirectory"];
string dataDirectory = !string.IsNullOrWhiteSpace(configuredDataDirectory)
    ? Environment.ExpandEnvironmentVariables(configuredDataDirectory)
    : OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData),
            "Privedor", "Guard", "state")
        : "/var/lib/privedor-guard";
string storePath = Path.Combine(Path.GetFullPath(dataDirectory), "guard-state.json");
Console.WriteLine($"Guard config: {configPath}");
Console.WriteLine($"Guard state path: {storePath}");

using var host = builder.Build();
await host.StartAsync();
var stopping = host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;

// The store replays its journal here; its audit log goes to the logs folder beside it.
var store = new JsonGuardStore(storePath);
var correlation = new CorrelationEngine(options);
IBlockProvider blockProvider = OperatingSystem.IsWindows()
    ? new WindowsFirewallBlockProvider()
    : new NoOpBlockProvider();
var intelligence = new IpIntelligenceProvider(options);
var postProcessor = new PostDecisionProcessor(store, intelligence);
var license = new CentralLicenseService(options.Licensing);
var coordinator = new GuardCoordinator(
    options, correlation, store, blockProvider, postProcessor, intelligence, license);
using var enrichmentStop = new CancellationTokenSource();
var enrichment = postProcessor.RunAsync(enrichmentStop.Token);
Console.WriteLine("Licence: " + (await license.EnsureSeatAsync(stopping)).Message);

// Enforcement is rebuilt from the stored decisions before any collector can add new ones.
if (blockProvider is IBulkBlockProvider bulk)
    await bulk.ReconcileActiveBlocksAsync(
        store.GetBlocks(true).Select(x => x.IpAddress).ToArray(), stopping);
await coordinator.ReleaseAllowListedBlocksAsync(stopping);

var collectors = new List<ISecurityCollector>();
if (OperatingSystem.IsWindows())
{
    if (options.Collectors.KerberosPreAuth)
        collectors.Add(new KerberosPreAuthCollector(options));
    if (options.Collectors.SqlServerFailedLogin)
        collectors.Add(new SqlServerFailedLoginCollector(options));
    if (options.Collectors.WindowsSuccessfulLogon)
        collectors.Add(new WindowsSuccessfulLogonCollector(options));
    if (options.IisProtection.Enabled)
        collectors.Add(new IisRdWebCollector(options));
}
else
{
    if (options.IisProtection.Enabled)
        collectors.Add(new WebAccessLogCollector(options));
    if (options.CustomMonitors.Any(x => x.Enabled))
        collectors.Add(new CustomLogMonitorCollector(options));
}
if (options.Collectors.CrushFtpFailedAuth)
    collectors.Add(new CrushFtpLogCollector(options));
if (options.EnableSimulationCollector)
    collectors.Add(new SimulationCollector { Enabled = true });
foreach (var collector in collectors)
{
    // A decision already under way finishes even while the service stops.
    collector.EvidenceObserved += evidence =>
        coordinator.HandleAsync(evidence, CancellationToken.None);
    await collector.StartAsync(stopping);
    Console.WriteLine($"Collector {collector.Id}: {(collector.IsRunning ? "running" : "not running")}");
}
Console.WriteLine("Guard service started.");

// Maintenance runs once a minute until the host is asked to stop; the seat is renewed every
// RenewMinutes.
var renewEvery = TimeSpan.FromMinutes(Math.Max(1, options.Licensing.RenewMinutes));
var seatRenewal = DateTimeOffset.UtcNow + renewEvery;
try
{
    while (true)
    {
        try
        {
            await coordinator.ReleaseExpiredAsync(stopping);
            correlation.Prune(DateTimeOffset.UtcNow);
            store.PruneHistory(options);
            store.Checkpoint();
            if (DateTimeOffset.UtcNow >= seatRenewal)
            {
                await license.EnsureSeatAsync(stopping);
                seatRenewal = DateTimeOffset.UtcNow + renewEvery;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.Error.WriteLine("Maintenance failed: " + ex.Message);
        }
        await Task.Delay(TimeSpan.FromMinutes(1), stopping);
    }
}
catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }

// Orderly stop: collectors first, so no new decision follows; then the enrichment queue is closed
// and drained (for at most 15 seconds), then a checkpoint that leaves the journal empty.
Console.WriteLine("Guard service stopping.");
using (var stopTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
    foreach (var collector in collectors)
    {
        await collector.StopAsync(stopTimeout.Token);
        await collector.DisposeAsync();
    }
postProcessor.Complete();
enrichmentStop.CancelAfter(TimeSpan.FromSeconds(15));
try { await enrichment; } catch (OperationCanceledException) { }
store.Checkpoint();
await host.StopAsync();
Console.WriteLine("Guard service stopped.");
