// Stand-in for the update manifest and package host that the Datacenter's ManifestUrl names (a
// host that cannot be had here). It serves one package file and a manifest whose SHA-256 is
// computed from that file at each request.
//   GET /update.json           {"products":[{"product","channel","version","downloadUrl","sha256"}]}
//   GET /packages/{file name}  the package bytes
// Settings: --Package=<path of the file to serve> (required), --Version=9.9.9,
// --Product=PrivedorGuardDatacenter, --Channel=beta.
// Start: dotnet run --project stubs/UpdateHost -- --urls http://127.0.0.1:5072 --Package=/tmp/pkg.zip
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var package = Path.GetFullPath(builder.Configuration["Package"] ?? throw new InvalidOperationException("Set --Package=<file>."));
var app = builder.Build();
app.MapGet("/update.json", async () => Results.Json(new
{
    products = new[]
    {
        new
        {
            product = app.Configuration["Product"] ?? "PrivedorGuardDatacenter",
            channel = app.Configuration["Channel"] ?? "beta",
            version = app.Configuration["Version"] ?? "9.9.9",
            downloadUrl = "/packages/" + Uri.EscapeDataString(Path.GetFileName(package)),
            sha256 = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(package)))
        }
    }
}));
app.MapGet("/packages/{name}", (string name) =>
    name == Path.GetFileName(package) ? Results.File(package, "application/octet-stream", name) : Results.NotFound());
app.Run();
