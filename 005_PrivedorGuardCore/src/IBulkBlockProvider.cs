/*
 * Declares one cancellable async call that receives a full collection of addresses.
 */
namespace Privedor.Guard.Core;

public interface IBulkBlockProvider
{
    Task ReconcileActiveBlocksAsync(IReadOnlyCollection<string> addresses, CancellationToken cancellationToken);
}
