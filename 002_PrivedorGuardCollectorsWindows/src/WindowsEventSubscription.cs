using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using System.Threading.Channels;
using System.Xml.Linq;

namespace Privedor.Guard.Collectors.Windows;

/// <summary>
/// Live subscription to one Windows event log; records arrive through a channel so callers can
/// either await them or drain what is queued.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsEventSubscription(string logName, string query) : IAsyncDisposable
{
    private readonly Channel<WindowsEventRecord> _records = Channel.CreateUnbounded<WindowsEventRecord>();
    private EventLogWatcher? _watcher;

    public void Start()
    {
        _watcher = new EventLogWatcher(new EventLogQuery(logName, PathType.LogName, query));
        _watcher.EventRecordWritten += (_, e) =>
        {
            if (e.EventRecord is null) return;
            using var record = e.EventRecord;
            _records.Writer.TryWrite(WindowsEventReader.Convert(record));
        };
        _watcher.Enabled = true;
    }

    public IAsyncEnumerable<WindowsEventRecord> ReadAllAsync(CancellationToken cancellationToken) => _records.Reader.ReadAllAsync(cancellationToken);

    public bool TryRead(out WindowsEventRecord record) => _records.Reader.TryRead(out record!);

    public ValueTask DisposeAsync()
    {
        _records.Writer.TryComplete();
        if (_watcher is not null) { _watcher.Enabled = false; _watcher.Dispose(); _watcher = null; }
        return ValueTask.CompletedTask;
    }
}

[SupportedOSPlatform("windows")]
public static class WindowsEventReader
{
    /// <summary>
    /// Reads the newest matching records, at most limit of them, newest first.
    /// </summary>
    public static Task<IReadOnlyList<WindowsEventRecord>> ReadAsync(string logName, string query, int limit, CancellationToken cancellationToken) => Task.Run<IReadOnlyList<WindowsEventRecord>>(() =>
    {
        var result = new List<WindowsEventRecord>();
        using var reader = new EventLogReader(new EventLogQuery(logName, PathType.LogName, query) { ReverseDirection = true });
        while (result.Count < limit && !cancellationToken.IsCancellationRequested)
        {
            using var record = reader.ReadEvent();
            if (record is null) break;
            result.Add(Convert(record));
        }
        return result;
    }, cancellationToken);

    internal static WindowsEventRecord Convert(EventRecord record)
    {
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<string>();
        foreach (var element in XDocument.Parse(record.ToXml()).Descendants().Where(x => x.Name.LocalName == "Data"))
        {
            ordered.Add(element.Value);
            var name = (string?)element.Attribute("Name");
            if (!string.IsNullOrEmpty(name)) data[name] = element.Value;
        }
        string? message;
        try { message = record.FormatDescription(); } catch (EventLogException) { message = null; }
        return new WindowsEventRecord(record.RecordId ?? 0, record.Id, record.TimeCreated is { } t ? new DateTimeOffset(t) : DateTimeOffset.UtcNow, record.MachineName, data, message, ordered);
    }
}
