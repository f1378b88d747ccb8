namespace Privedor.Guard.Core;

/// <summary>
/// One finding produced when a request value is checked for path traversal.
/// </summary>
/// <param name="Disposition">The shape disposition for the scanned value.</param>
/// <param name="Explanation">Short sentence describing the finding.</param>
/// <param name="ParameterName">Optional parameter / header name the value came from.</param>
/// <param name="Evidence">Optional snippet of the shape that triggered this finding.</param>
public sealed record HttpTraversalFinding(
    HttpTraversalDisposition Disposition,
    string Explanation,
    string? ParameterName = null,
    string? Evidence = null)
{
    /// <summary>True when the disposition is <see cref="HttpTraversalDisposition.HighConfidence"/>.</summary>
    public bool ImmediateBlock => Disposition == HttpTraversalDisposition.HighConfidence;
}
