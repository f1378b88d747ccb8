using System.Net.Http.Json;
using System.Text.Json;

namespace Privedor.Guard.Service;

/// <summary>
/// Asks the central licence server at <see cref="LicensingOptions.ApiBaseUrl"/> for a seat
/// (POST <c>/checkout</c>, the route the Datacenter's proxy uses) and renews it on each call. Only
/// a successful answer licenses blocking; a refusal (any non-2xx status, with a JSON body
/// <c>{"error": "..."}</c>) or an unreachable server leaves <see cref="CanBlock"/> false with the
/// reason. A seat once granted stays usable for OfflineGraceHours past its lease while the server
/// cannot be reached.
/// </summary>
public sealed class CentralLicenseService(LicensingOptions options) : ILicenseService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private LicenseSnapshot _current = new(LicenseState.Unreachable, "The licence has not been checked yet.", DateTimeOffset.MinValue);
    private string? _leaseId;
    private DateTimeOffset? _leaseExpiresAt;

    public LicenseSnapshot Current => _current;
    public bool CanBlock => _current.State is LicenseState.Licensed or LicenseState.OfflineGrace;
    public bool CanExportBlocks => CanBlock;
    public bool CanPropagateBlocks => CanBlock;
    public string BlockingDenialReason => CanBlock ? "" : _current.Message;

    public async Task<LicenseSnapshot> EnsureSeatAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        if (!options.ActivationEnabled)
            return _current = new(LicenseState.Invalid, "Licence activation is disabled in the settings.", now);
        try
        {
            using var response = await Http.PostAsJsonAsync(options.ApiBaseUrl.TrimEnd('/') + "/checkout", new
            {
                email = options.CustomerEmail,
                licenseKey = options.CustomerLicenseKey,
                apiKey = options.ApiKey,
                hostName = Environment.MachineName,
                leaseId = _leaseId,
                leaseMinutes = options.LeaseMinutes
            }, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            JsonElement root = default;
            try { root = JsonDocument.Parse(text).RootElement; } catch (JsonException) { }
            string? Read(string name) =>
                root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
                    ? value.ToString() : null;
            if (!response.IsSuccessStatusCode)
            {
                _leaseId = null;
                _leaseExpiresAt = null;
                return _current = new(LicenseState.Invalid,
                    Read("error") ?? $"The licence server refused the seat ({(int)response.StatusCode}).", now);
            }
            _leaseId = Read("leaseId") ?? _leaseId;
            _leaseExpiresAt = DateTimeOffset.TryParse(Read("expiresAt"), out var expires) ? expires : now.AddMinutes(options.LeaseMinutes);
            return _current = new(LicenseState.Licensed, Read("message") ?? "Licence seat confirmed.", now);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException && !cancellationToken.IsCancellationRequested)
        {
            var inGrace = _leaseExpiresAt is { } leased && now < leased.AddHours(options.OfflineGraceHours);
            return _current = new(inGrace ? LicenseState.OfflineGrace : LicenseState.Unreachable,
                "The licence server could not be reached: " + ex.Message, now);
        }
    }
}
