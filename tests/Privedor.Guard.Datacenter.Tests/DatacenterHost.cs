/*
 * Starts the built executables from the test output folder as child processes and gives tests a
 * handle on them. RunningProgram launches a program, gathers its standard output and error into
 * one shared buffer, and can wait for a given text to appear in it. DatacenterInstance builds on
 * it to run the Datacenter on a fresh loopback port, read its root certificate and admin token
 * from the data directory, and send authenticated requests. DatacenterFixture starts the license
 * and update programs first, seeds the Datacenter state with the update manifest address, and only
 * then starts the Datacenter. It tears all three down in reverse order before deleting its
 * temporary folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Privedor.Guard.Core;

namespace Privedor.Guard.Datacenter.Tests;

/// <summary>
/// One of the built programs copied into the test output folder (the Datacenter or a stand-in),
/// started as its users start it, with its output kept.
/// </summary>
public sealed class RunningProgram : IDisposable
{
    /// <summary>
    /// Owned by this object; Dispose kills it together with its whole process tree.
    /// </summary>
    private readonly Process _process;
    /// <summary>
    /// Collects stdout and stderr lines in arrival order. It is also the lock object, because the
    /// read callbacks run on threads other than the test's.
    /// </summary>
    private readonly StringBuilder _output = new();

    public RunningProgram(string name, IDictionary<string, string>? environment, params string[] args)
    {
        _process = Start(name, environment, args);
        // One handler serves both streams. The lock keeps appends from the two streams and reads
        // through Output from interleaving inside the builder.
        DataReceivedEventHandler keep = (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.OutputDataReceived += keep;
        _process.ErrorDataReceived += keep;
        // Asynchronous reading starts only after the handlers are attached, and it keeps both
        // pipes drained so the child does not stall on a full buffer.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>
    /// Returns a copy of everything gathered so far, taken under the same lock as the appends.
    /// </summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    public void WaitFor(string text)
    {
        // Polls every 50 ms for up to 60 seconds. If the program exits first it fails at once with
        // the gathered output, so a crash shows the program's own messages rather than a timeout.
        var until = DateTime.UtcNow.AddSeconds(60);
        while (!Output.Contains(text))
        {
            if (_process.HasExited || DateTime.UtcNow > until) throw new InvalidOperationException("Program did not start:\n" + Output);
            Thread.Sleep(50);
        }
    }

    /// <summary>Runs a one-shot command and returns its exit code and its last output line.</summary>
    public static (int ExitCode, string LastLine, string Output) Run(string name, params string[] args)
    {
        using var process = Start(name, null, args);
        // Both streams are read to their end, which returns once the program closes them, and the
        // stderr text is appended after the stdout text.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        // The outer Trim drops the trailing newline so the last element is real text, and the
        // inner Trim removes a leftover carriage return; for "old\nabc123\n" the last line is
        // "abc123".
        return (process.ExitCode, output.Trim().Split('\n')[^1].Trim(), output);
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the operating system choose an unused loopback port, which is
        // read back and released for the caller to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static Process Start(string name, IDictionary<string, string>? environment, string[] args)
    {
        // The executable is looked up by bare name in the test output folder, and that same folder
        // is the working directory.
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, name))
        {
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory
        };
        // ArgumentList passes each argument as its own item and no shell is involved, so a value
        // such as %DC_TEST_ROOT%/data reaches the program unexpanded.
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // Given entries are added to, or override, the inherited environment; a null dictionary
        // leaves the inherited environment unchanged.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) info.Environment[key] = value;
        return Process.Start(info)!;
    }

    public void Dispose()
    {
        // Kill(true) ends the program along with its child processes, and WaitForExit makes sure
        // it is gone before the handle is released.
        if (!_process.HasExited) _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

/// <summary>
/// Holds the status, the body parsed as JSON (null when the body is empty or not JSON) and the
/// response message itself, which is left undisposed.
/// </summary>
public sealed record Reply(HttpStatusCode Status, JsonNode? Json, HttpResponseMessage Message);

/// <summary>
/// The built Datacenter executable on a free loopback port, reached through the agent-side
/// <see cref="TrustedDatacenterHttp"/> client pinned to the root CA in its data directory.
/// </summary>
public sealed class DatacenterInstance : IDisposable
{
    /// <summary>
    /// Marker value for Call's bearer parameter: when it is passed, Call sends the admin token
    /// currently stored in the state file instead of this text.
    /// </summary>
    public const string Admin = "(admin token)";
    private readonly RunningProgram _program;

    /// <summary>
    /// dataDirectorySetting is what the program receives on its command line and may differ from
    /// dataDirectory, for example when it holds an environment variable that the program expands.
    /// dataDirectory is the resolved folder the test reads files from.
    /// </summary>
    public DatacenterInstance(string dataDirectory, string? dataDirectorySetting = null, IDictionary<string, string>? environment = null)
    {
        DataDirectory = dataDirectory;
        Port = RunningProgram.FreePort();
        _program = new RunningProgram("Privedor.Guard.Datacenter", environment,
            $"--DataDirectory={dataDirectorySetting ?? dataDirectory}", $"--Port={Port}", "--Hostname=localhost");
        // Blocks until the program logs that it is listening, so the root certificate below is
        // read only after startup.
        _program.WaitFor("Now listening on");
        // Root holds the certificate's DER bytes in Base64, the form passed as
        // TrustedCaCertificate to the pinned client.
        Root = Convert.ToBase64String(X509Certificate2.CreateFromPem(
            File.ReadAllText(Path.Combine(dataDirectory, "datacenter-root-ca.pem"))).RawData);
        Http = NewClient();
    }

    public string DataDirectory { get; }
    public int Port { get; }
    public string Root { get; }
    public HttpClient Http { get; }
    public string Url => $"https://localhost:{Port}/";
    public string Output => _program.Output;
    /// <summary>
    /// Read from disk on every access, so it reflects a token changed by a recovery command.
    /// </summary>
    public string AdminToken =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(DataDirectory, "datacenter-state.json")))!["AdminToken"]!.GetValue<string>();

    /// <summary>
    /// Each call returns a new client pinned to the same root, independent of the shared Http.
    /// </summary>
    public HttpClient NewClient() => TrustedDatacenterHttp.Create(new DatacenterOptions { Url = Url, TrustedCaCertificate = Root });

    /// <summary>
    /// bearer defaults to the Admin marker; pass null for an unauthenticated request, or any other
    /// string to send that string as given.
    /// </summary>
    public async Task<Reply> Call(HttpMethod method, string path, object? body = null, string? bearer = Admin,
        HttpClient? client = null, params (string Name, string Value)[] headers)
    {
        // An HttpContent body is sent as is, null sends no body, and any other object is
        // serialized to JSON.
        using var request = new HttpRequestMessage(method, Url + path)
        {
            Content = body as HttpContent ?? (body == null ? null : JsonContent.Create(body))
        };
        if (bearer != null) request.Headers.Authorization = new("Bearer", bearer == Admin ? AdminToken : bearer);
        // TryAddWithoutValidation lets tests send header values that the typed header API would
        // reject.
        foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        var response = await (client ?? Http).SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        JsonNode? json = null;
        // A body that is not valid JSON leaves Json null instead of failing the call.
        try { json = text.Length > 0 ? JsonNode.Parse(text) : null; } catch (System.Text.Json.JsonException) { }
        return new Reply(response.StatusCode, json, response);
    }

    public void Dispose()
    {
        Http.Dispose();
        _program.Dispose();
    }
}

/// <summary>
/// The shared Datacenter with the two stand-ins. Its state starts with the update manifest at the
/// update stand-in, so the background check has something to find.
/// </summary>
public sealed class DatacenterFixture : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor, so this folder already exists when the
    /// package path and data folder are built under it.
    /// </summary>
    public readonly string Temp = Directory.CreateTempSubdirectory("dc-tests-").FullName;
    /// <summary>
    /// Both ports are chosen before either program starts, so the update address can be written
    /// into the Datacenter state.
    /// </summary>
    public readonly int LicensePort = RunningProgram.FreePort(), UpdatePort = RunningProgram.FreePort();
    public readonly string PackagePath;
    private readonly RunningProgram _licenses, _updates;

    public DatacenterFixture()
    {
        PackagePath = Path.Combine(Temp, "datacenter-9.9.9.zip");
        // The package file holds 4096 random bytes.
        File.WriteAllBytes(PackagePath, RandomNumberGenerator.GetBytes(4096));
        _licenses = new RunningProgram("LicenseServer", null, "--urls", $"http://127.0.0.1:{LicensePort}");
        _updates = new RunningProgram("UpdateHost", null, "--urls", $"http://127.0.0.1:{UpdatePort}", $"--Package={PackagePath}");
        _licenses.WaitFor("Now listening on");
        // Both programs are started before either is waited on, so they start up side by side.
        _updates.WaitFor("Now listening on");
        var data = Directory.CreateDirectory(Path.Combine(Temp, "data")).FullName;
        // The state file exists before the Datacenter starts, so its first run reads this manifest
        // URL. The doubled braces are literal braces in the interpolated string.
        File.WriteAllText(Path.Combine(data, "datacenter-state.json"),
            $"{{\"UpdateSettings\":{{\"ManifestUrl\":\"http://127.0.0.1:{UpdatePort}/update.json\"}}}}");
        Dc = new DatacenterInstance(data);
    }

    public DatacenterInstance Dc { get; }

    public async Task<(Guid Id, string Secret)> EnrollAsync(string hostName)
    {
        // Uses the admin token to issue a fresh enrollment code, which the enrollment call then
        // presents.
        var code = (await Dc.Call(HttpMethod.Post, "api/v1/admin/enrollment-codes")).Json!["enrollmentCode"]!.GetValue<string>();
        // bearer: null sends no Authorization header; only the enrollment code in the body is
        // presented.
        var reply = await Dc.Call(HttpMethod.Post, "api/v1/agents/enroll",
            new { enrollmentCode = code, hostName, os = "Linux", guardVersion = "1.0.0" }, bearer: null);
        return (reply.Json!["agentId"]!.GetValue<Guid>(), reply.Json["agentSecret"]!.GetValue<string>());
    }

    public void Dispose()
    {
        // The Datacenter is stopped first, then the other two programs, and only then is the
        // folder holding the data and the package deleted.
        Dc.Dispose();
        _updates.Dispose();
        _licenses.Dispose();
        Directory.Delete(Temp, true);
    }
}
