using Privedor.Guard.Core;

namespace Privedor.Guard.Tests.Core;

// Only the refusal paths: every URL here is turned down before any request is sent.
public class MonitorCatalogClientTests
{
    [Fact]
    public async Task Disabled_catalog_is_empty_without_a_request()
    {
        var catalog = await MonitorCatalogClient.GetCatalogAsync(new MonitorCatalogOptions { Enabled = false, CatalogUrl = "http://evil.example/" }, "a@b", "key", default);
        Assert.Empty(catalog.Monitors);
        Assert.Empty((await MonitorCatalogClient.GetCatalogAsync(null!, null, null, default)).Monitors);
    }

    [Theory]
    [InlineData("http://www.privedor.com/guard/monitors/catalog.json", "must use HTTPS")]
    [InlineData("ftp://privedor.com/catalog.json", "must use HTTPS")]
    [InlineData("/guard/monitors/catalog.json", "must use HTTPS")]
    [InlineData("", "must use HTTPS")]
    [InlineData("https://evil.example/catalog.json", "hosted on privedor.com")]
    [InlineData("https://privedor.com.evil.example/catalog.json", "hosted on privedor.com")]
    [InlineData("https://www.privedor.com@evil.example/catalog.json", "hosted on privedor.com")]
    [InlineData("https://api.privedor.com/catalog.json", "hosted on privedor.com")]
    public async Task Catalog_and_package_urls_outside_privedor_https_are_refused(string url, string message)
    {
        var catalog = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            MonitorCatalogClient.GetCatalogAsync(new MonitorCatalogOptions { CatalogUrl = url }, "a@b", "key", default));
        var package = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            MonitorCatalogClient.DownloadPackageAsync(url, "a@b", "key", default));
        Assert.Contains(message, catalog.Message);
        Assert.Equal(catalog.Message, package.Message);
    }
}
