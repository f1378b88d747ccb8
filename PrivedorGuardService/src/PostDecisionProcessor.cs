using System.Threading.Channels;

namespace Privedor.Guard.Service;

/// <summary>
/// Queues each recorded event; after the decision, <see cref="RunAsync"/> looks up the source of
/// events that carry no aggressor details yet and stores the enriched event through
/// <see cref="IGuardStore.UpdateEvent"/>. A lookup that learned nothing leaves the event as it was.
/// </summary>
public sealed class PostDecisionProcessor(IGuardStore store, IIpIntelligenceProvider intelligence) : IPostDecisionProcessor
{
    private readonly Channel<GuardEvent> _queue = Channel.CreateUnbounded<GuardEvent>(new UnboundedChannelOptions { SingleReader = true });

    public void Queue(GuardEvent item) => _queue.Writer.TryWrite(item);

    /// <summary>Closes the queue: <see cref="RunAsync"/> returns once what it holds is done.</summary>
    public void Complete() => _queue.Writer.TryComplete();

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        await foreach (var item in _queue.Reader.ReadAllAsync(cancellationToken))
        {
            if (item.Aggressor is not null || !IpPolicy.IsValid(item.Evidence.SourceIp)) continue;
            try
            {
                var details = await intelligence.ResolveAsync(item.Evidence.SourceIp, cancellationToken);
                if (details.ReverseDns is not null || details.Error is not null)
                    store.UpdateEvent(item with { Aggressor = details });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Console.Error.WriteLine($"Enrichment of {item.Evidence.SourceIp} failed: {ex.Message}");
            }
        }
    }
}
