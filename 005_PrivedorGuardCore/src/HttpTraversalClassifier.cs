namespace Privedor.Guard.Core;

/// <summary>
/// Classifies path traversal in a request target after <see cref="HttpRequestNormalizer"/> has
/// decoded it: a parent-directory segment in the path, or a parameter value that climbs out of its
/// folder.
/// </summary>
public static class HttpTraversalClassifier
{
    static readonly string[] SensitiveTargets = ["etc/passwd", "etc/shadow", "win.ini", "boot.ini", "web.config", ".env", "proc/self", "windows/system32"];

    public static HttpTraversalFinding Evaluate(string rawTarget)
    {
        var normalized = HttpRequestNormalizer.NormalizeTarget(rawTarget);
        // "..;" is read as ".." by servlet containers, so the matrix parameter does not hide it.
        if (normalized.NormalizedPath.Split('/').Any(segment => segment.Split(';')[0] == ".."))
            return new HttpTraversalFinding(HttpTraversalDisposition.HighConfidence, "The request path climbs above its folder with a '..' segment.", null, normalized.RawPath);
        HttpTraversalFinding? contextual = null;
        foreach (var parameter in normalized.QueryParameters)
        {
            var value = parameter.Value.Replace('\\', '/');
            if (!value.Contains("../")) continue;
            var lower = value.ToLowerInvariant();
            // Repeated climbing, a known system file or an encoding trick is an attack; a single
            // relative step such as "?return=../home" may be an application's own link.
            var highConfidence = lower.Contains("../../") || SensitiveTargets.Any(lower.Contains)
                || normalized.Signals.Contains("double-encoded-metacharacter") || normalized.Signals.Contains("encoded-null");
            if (highConfidence)
                return new HttpTraversalFinding(HttpTraversalDisposition.HighConfidence, $"Parameter '{parameter.Name}' climbs out of its folder.", parameter.Name, parameter.Value);
            contextual ??= new HttpTraversalFinding(HttpTraversalDisposition.Contextual, $"Parameter '{parameter.Name}' holds a relative parent path.", parameter.Name, parameter.Value);
        }
        return contextual ?? new HttpTraversalFinding(HttpTraversalDisposition.None, "No path traversal found.");
    }
}
