/*
 * Runs the built Guard service as a separate process against a temporary web access log and checks
 * it end to end. A suspicious request line must be detected, the block must be refused because no
 * licence server answers, and a SIGTERM must stop the service with exit code 0 after it writes its
 * state. ReadShared lets the test watch the service's journal file while the service still holds
 * it open.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Privedor.Guard.Service.Tests;

public sealed class GuardServiceTests
{
    [Fact]
    public void Service_records_web_attacks_from_the_watched_log_with_the_licence_refusal_and_stops_cleanly()
    {
        var root = Directory.CreateTempSubdirectory("guard-service-").FullName;
        var www = Directory.CreateDirectory(Path.Combine(root, "www")).FullName;
        var log = Path.Combine(www, "access.log");
        File.WriteAllText(log, "");
        // Nothing listens on the licence port: an unreachable server counts as a refusal.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 yields a free port number; the listener is stopped straight away so
        // nothing answers there.
        listener.Start();
        var licencePort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Turns off reverse DNS, Tor intelligence and the listed web-server types, and adds the
        // www folder as a log root.
        var config = Path.Combine(root, "config.json");
        File.WriteAllText(config, JsonSerializer.Serialize(new
        {
            EnableReverseDns = false,
            TorIntelligence = new { Enabled = false },
            Licensing = new { ApiBaseUrl = $"http://127.0.0.1:{licencePort}" },
            IisProtection = new
            {
                AdditionalLogRoots = new[] { www },
                EnableApache = false, EnableNginx = false, EnableTomcat = false, EnableWildFly = false, EnableHaProxy = false
            }
        }));
        var data = Path.Combine(root, "data");

        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Privedor.Guard.Service"))
        {
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root
        };
        // The config path and the data directory go in as separate name and value arguments. The
        // service keeps guard-state.json and its .wal journal in that data directory.
        foreach (var arg in new[] { "--ConfigPath", config, "--DataDirectory", data }) info.ArgumentList.Add(arg);
        using var service = Process.Start(info)!;
        var output = new StringBuilder();
        // Both streams append under one lock, and the Output local function reads under the same
        // lock.
        DataReceivedEventHandler keep = (_, e) => { lock (output) output.AppendLine(e.Data); };
        service.OutputDataReceived += keep;
        service.ErrorDataReceived += keep;
        service.BeginOutputReadLine();
        service.BeginErrorReadLine();
        string Output() { lock (output) return output.ToString(); }
        try
        {
            // The collector skips what the log held when it first saw it, so lines are appended
            // until a decision reaches the store's journal.
            var journal = Path.Combine(data, "guard-state.json.wal");
            // Allows up to 60 seconds. One request line for the test address is appended each
            // second, and the loop ends once the journal text contains NOT BLOCKED.
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!ReadShared(journal).Contains("NOT BLOCKED"))
            {
                Assert.False(service.HasExited || DateTime.UtcNow > until, "No decision recorded:\n" + Output());
                // Formats the current local time and offset in access-log form; the invariant
                // culture keeps the month name in English.
                var time = DateTimeOffset.Now.ToString("dd/MMM/yyyy:HH:mm:ss zzz", CultureInfo.InvariantCulture);
                File.AppendAllText(log, $"203.0.113.7 - - [{time}] \"GET /.env HTTP/1.1\" 404 153\n");
                Thread.Sleep(1000);
            }

            // Sends SIGTERM through the kill command, the signal a service manager uses to ask for
            // a graceful stop.
            Process.Start("kill", ["-TERM", service.Id.ToString(CultureInfo.InvariantCulture)])!.WaitForExit();
            Assert.True(service.WaitForExit(30_000), "Service did not stop:\n" + Output());
            // The untimed WaitForExit after the timed one waits until the redirected output has
            // been fully read, so the stop message is in the buffer.
            service.WaitForExit();
            Assert.Equal(0, service.ExitCode);
            Assert.Contains("Guard service stopped.", Output());
            // The stop checkpointed the store: the journal is empty and the snapshot holds the events.
            Assert.Equal(0, new FileInfo(journal).Length);
            using var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "guard-state.json")));
            // Keeps only events from the web-access collector for the test address and takes their
            // enforcement text.
            var refused = state.RootElement.GetProperty("Events").EnumerateArray()
                .Where(x => x.GetProperty("Evidence").GetProperty("Collector").GetString() == "web-access-protection" &&
                            x.GetProperty("Evidence").GetProperty("SourceIp").GetString() == "203.0.113.7")
                .Select(x => x.GetProperty("Enforcement").GetString()!)
                .ToList();
            Assert.NotEmpty(refused);
            // Every such event carries the licence refusal, because no licence server answered.
            Assert.All(refused, x => Assert.StartsWith("NOT BLOCKED — The licence server could not be reached", x));
            // No block was stored, since blocking was refused.
            Assert.Empty(state.RootElement.GetProperty("Blocks").EnumerateArray());
        }
        finally
        {
            // Kills the service tree if an assertion failed before it stopped, so the folder can
            // then be deleted.
            if (!service.HasExited) service.Kill(true);
            Directory.Delete(root, true);
        }
    }

    private static string ReadShared(string path)
    {
        if (!File.Exists(path)) return "";
        // FileShare.ReadWrite and Delete allow this open while the service holds the journal open
        // for writing; a missing file reads as empty.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }
}
