/*
 * Lets a block provider expose diagnostic data as one untyped object.
 */
namespace Privedor.Guard.Core;

public interface IBlockProviderDiagnostics
{
    object GetDiagnostics();
}
