using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Privedor.Guard.Datacenter;

/// <summary>
/// Checks the manifest at <see cref="DatacenterUpdateOptions.ManifestUrl"/> for this product on the
/// configured channel: on start and then every <c>CheckIntervalHours</c> while checks are enabled,
/// downloading on its own in <c>DownloadAndInstall</c> mode. A download whose SHA-256 differs from
/// the manifest's is refused; an accepted package is kept in the data directory's updates folder.
/// </summary>
public sealed class DatacenterUpdateService : BackgroundService
{
    public const string Product = "PrivedorGuardDatacenter";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(100) };
    private readonly DatacenterStore _store;
    private readonly ILogger<DatacenterUpdateService> _logger;
    private volatile DatacenterUpdateStatus _status;

    public DatacenterUpdateService(DatacenterStore store, ILogger<DatacenterUpdateService> logger)
    {
        _store = store;
        _logger = logger;
        _status = new DatacenterUpdateStatus(CurrentVersion, null, false, "Not checked yet.", null);
    }

    public static string CurrentVersion =>
        (Assembly.GetEntryAssembly() ?? typeof(DatacenterUpdateService).Assembly).GetName().Version?.ToString(3) ?? "0.0.0";

    public DatacenterUpdateStatus Describe() => _status;

    /// <summary>
    /// An automatic check is skipped while checks are disabled; an administrator's check always runs.
    /// </summary>
    public async Task<DatacenterUpdateStatus> CheckAsync(bool automatic, CancellationToken ct)
    {
        var settings = _store.State.UpdateSettings;
        if (automatic && !settings.CheckForUpdates) return _status;
        try
        {
            var (product, _) = await FetchAsync(settings, ct);
            var available = product != null && IsNewer(product.Version);
            _status = new DatacenterUpdateStatus(CurrentVersion, product?.Version, available,
                product == null ? $"The manifest lists no {Product} release on the {settings.Channel} channel."
                : available ? $"Version {product.Version} is available." : "Datacenter is up to date.",
                DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _status = _status with { Message = "Update check failed: " + ex.Message, LastCheckedAt = DateTimeOffset.UtcNow };
        }
        if (automatic && _status.UpdateAvailable && settings.Mode == "DownloadAndInstall")
        {
            try { await InstallAsync(ct); }
            catch (Exception ex) when (!ct.IsCancellationRequested) { _logger.LogWarning("Update download failed: {Message}", ex.Message); }
        }
        return _status;
    }

    public async Task<DatacenterUpdateStatus> InstallAsync(CancellationToken ct)
    {
        var (product, manifestUri) = await FetchAsync(_store.State.UpdateSettings, ct);
        if (product == null || !IsNewer(product.Version))
            throw new InvalidOperationException("No newer Datacenter release is available.");
        var url = new Uri(manifestUri, product.DownloadUrl);
        var package = await Http.GetByteArrayAsync(url, ct);
        var digest = Convert.ToHexString(SHA256.HashData(package));
        if (!string.Equals(digest, product.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The downloaded package (SHA-256 {digest}) does not match the manifest; it was discarded.");
        var directory = Path.Combine(_store.DataDirectory, "updates");
        Directory.CreateDirectory(directory);
        var name = Path.GetFileName(url.LocalPath);
        var path = Path.Combine(directory, string.IsNullOrWhiteSpace(name) ? $"{Product}-package" : name);
        await File.WriteAllBytesAsync(path + ".tmp", package, ct);
        File.Move(path + ".tmp", path, true);
        _status = new DatacenterUpdateStatus(CurrentVersion, product.Version, true,
            $"Version {product.Version} downloaded and verified (SHA-256 {digest}): {path}", DateTimeOffset.UtcNow);
        return _status;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();
        while (!stoppingToken.IsCancellationRequested)
        {
            await CheckAsync(true, stoppingToken);
            try { await Task.Delay(TimeSpan.FromHours(Math.Max(1, _store.State.UpdateSettings.CheckIntervalHours)), stoppingToken); }
            catch (OperationCanceledException) { }
        }
    }

    private static async Task<(DcUpdateProduct? Product, Uri ManifestUri)> FetchAsync(DatacenterUpdateOptions settings, CancellationToken ct)
    {
        var manifestUri = new Uri(settings.ManifestUrl);
        var manifest = JsonSerializer.Deserialize<DcUpdateManifest>(
            await Http.GetStringAsync(manifestUri, ct), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var product = (manifest?.Products ?? [])
            .Where(x => string.Equals(x.Product, Product, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.Channel, settings.Channel, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => ParseVersion(x.Version))
            .FirstOrDefault();
        return (product, manifestUri);
    }

    private static bool IsNewer(string version) => ParseVersion(version) > ParseVersion(CurrentVersion);

    private static Version ParseVersion(string? version) =>
        Version.TryParse((version ?? "").Split('-', '+')[0], out var parsed) ? parsed : new Version(0, 0);
}
