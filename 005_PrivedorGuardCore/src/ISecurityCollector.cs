namespace Privedor.Guard.Core;

/// <summary>
/// A source that can be started, stopped and disposed, raising EvidenceObserved and reporting its
/// running state, last event time and last error.
/// </summary>
public interface ISecurityCollector : IAsyncDisposable
{
    string Id { get; }
    string DisplayName { get; }
    bool Enabled { get; set; }
    bool IsRunning { get; }
    DateTimeOffset? LastEventAt { get; }
    string? LastError { get; }
    event Func<SecurityEvidence, Task>? EvidenceObserved;
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}
