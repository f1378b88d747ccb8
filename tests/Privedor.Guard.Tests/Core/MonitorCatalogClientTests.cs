/*
 * Checks the client for the remote monitor catalog without any traffic leaving the machine.
 * Disabled or null options must return an empty catalog without contacting anything, and catalog
 * and package URLs are held to the same HTTPS-and-host rule with identical messages. Community
 * submission is intercepted through `HttpClient` diagnostic events so its request body can be
 * inspected.
 */
using System.Diagnostics;
using Privedor.Guard.Core;

namespace Privedor.Guard.Tests.Core;

// No request leaves this machine: every URL here is turned down before a request is sent, and the
// community submission is read from the HTTP client's diagnostic events and stopped there.
public class MonitorCatalogClientTests
{
    [Fact]
    public async Task Disabled_catalog_is_empty_without_a_request()
    {
        // The unacceptable URL proves that no URL validation happens once the catalog is disabled.
        var catalog = await MonitorCatalogClient.GetCatalogAsync(new MonitorCatalogOptions { Enabled = false, CatalogUrl = "http://evil.example/" }, "a@b", "key", default);
        Assert.Empty(catalog.Monitors);
        // Null options behave as a disabled catalog rather than throwing.
        Assert.Empty((await MonitorCatalogClient.GetCatalogAsync(null!, null, null, default)).Monitors);
    }

    /// <summary>
    /// The cases cover a non-HTTPS scheme, a relative or empty URL, a lookalike host suffix, a
    /// userinfo prefix before `@` that hides the real host, and a subdomain that is refused.
    /// </summary>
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
        // Both entry points must fail with exactly the same message.
        Assert.Equal(catalog.Message, package.Message);
    }

    [Fact]
    public async Task Community_submission_leaves_out_samples_recipients_and_local_paths()
    {
        var source = new CustomMonitorDefinition { Name = "App login", MatchRegex = "failed", Sample = "failed from 203.0.113.1",
            LogFilePath = "/srv/app/app.log", LogDirectory = "/srv/app", NotificationRecipients = ["ops@example.com"] };
        string? body = null;
        IDisposable? events = null;
        using (DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
        {
            // This listener name is the diagnostic source that the .NET HTTP handler publishes
            // request events on.
            if (listener.Name == "HttpHandlerDiagnosticListener")
                events = listener.Subscribe(new Observer<KeyValuePair<string, object?>>(e =>
                {
                    // The payload type is not public, so its `Request` property is read by
                    // reflection and only the submission path is captured.
                    if (e.Value?.GetType().GetProperty("Request")?.GetValue(e.Value) is HttpRequestMessage { RequestUri.AbsolutePath: "/guard/monitors/submit.php" } request)
                    {
                        body = request.Content!.ReadAsStringAsync().Result;
                        // Throwing from the observer aborts the request inside
                        // `SubmitCommunityAsync`, which is why any exception is accepted below.
                        throw new InvalidOperationException("Stopped by the test before sending.");
                    }
                }));
        })))
        {
            await Assert.ThrowsAnyAsync<Exception>(() => MonitorCatalogClient.SubmitCommunityAsync(source, "a@b", "key", default));
        }
        // The inner subscription is created inside the callback, so it is disposed separately once
        // the global one is gone.
        events?.Dispose();

        Assert.Contains("\"matchRegex\":\"failed\"", body);
        Assert.DoesNotContain("ops@example.com", body);
        Assert.DoesNotContain("/srv/app", body);
        Assert.DoesNotContain("203.0.113.1", body);
        // Stripping fields must not mutate the caller's definition.
        Assert.Equal(("/srv/app/app.log", "ops@example.com"), (source.LogFilePath, source.NotificationRecipients[0]));
    }

    /// <summary>
    /// Adapts a lambda to `IObserver`, ignoring errors and completion.
    /// </summary>
    sealed class Observer<T>(Action<T> next) : IObserver<T>
    {
        public void OnNext(T value) => next(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }
}
