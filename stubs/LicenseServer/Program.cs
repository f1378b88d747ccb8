// Stand-in for the central Privedor licence server (a host that cannot be had here). It ALWAYS
// refuses: every POST to /checkout, /release, /validate or /trial (and any other path or method)
// answers 403 with a JSON body {"error": "..."} naming what was asked. It issues no key, seat or
// lease. Start: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5071
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
app.Run(async context =>
{
    string? email = null;
    if (context.Request.HasJsonContentType())
    {
        try
        {
            using var body = await JsonDocument.ParseAsync(context.Request.Body);
            if (body.RootElement.ValueKind == JsonValueKind.Object && body.RootElement.TryGetProperty("email", out var value))
                email = value.ToString();
        }
        catch (JsonException) { }
    }
    var what = context.Request.Path.Value?.Trim('/') is { Length: > 0 } route ? route : "request";
    context.Response.StatusCode = StatusCodes.Status403Forbidden;
    await context.Response.WriteAsJsonAsync(new
    {
        error = $"Licence {what} refused{(string.IsNullOrWhiteSpace(email) ? "" : " for " + email)}: this licence server grants no licences."
    });
});
app.Run();
