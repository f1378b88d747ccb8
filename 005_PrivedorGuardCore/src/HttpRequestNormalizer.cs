/*
 * Splits a raw HTTP request target into path and query, percent-decodes each part at most twice,
 * and canonicalizes the path's slashes. It rebuilds a decoded inspection string from these parts.
 * Separately, it flags encoding anomalies, which it detects on the raw target rather than the
 * decoded one. NormalizeTarget drives the work and calls DecodeComponent for the path and for each
 * query name and value. The result reports the highest pass count seen across all of them.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Privedor.Guard.Core;

public sealed record HttpQueryParameter(string Name, string Value, int Ordinal);

public sealed record HttpNormalizationResult(
    string RawTarget,
    string RawPath,
    string NormalizedPath,
    string InspectionTarget,
    IReadOnlyList<HttpQueryParameter> QueryParameters,
    int DecodePasses,
    IReadOnlyList<string> Signals);

public static class HttpRequestNormalizer
{
    static readonly Regex RepeatedSlash = new("/{2,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex EncodedMeta = new("%(?:2e|2f|5c|27|22|3b|3d|26|3f|00|0d|0a)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex DoubleEncoded = new("%25(?:2e|2f|5c|27|22|3b|3d|26|3f|00|0d|0a)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex MalformedPercent = new("%(?![0-9A-Fa-f]{2})", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static HttpNormalizationResult NormalizeTarget(string rawTarget)
    {
        // Blank or null input is treated as the root path "/".
        var raw = string.IsNullOrWhiteSpace(rawTarget) ? "/" : rawTarget.Trim();
        var q = raw.IndexOf('?');
        var rawPath = q >= 0 ? raw[..q] : raw;
        // A trailing "?" gives an empty query, so "/a?" yields path "/a" and no parameters.
        var rawQuery = q >= 0 && q < raw.Length - 1 ? raw[(q + 1)..] : string.Empty;
        var decodePasses = 0;
        var path = DecodeComponent(rawPath, false, out var pathPasses);
        decodePasses = Math.Max(decodePasses, pathPasses);
        // Backslashes are converted before slashes are collapsed, and both steps run after
        // decoding, so "/a%5c%2fb" becomes "/a\/b", then "/a//b", then "/a/b".
        path = path.Replace('\\', '/');
        path = RepeatedSlash.Replace(path, "/");
        if (!path.StartsWith('/')) path = "/" + path;
        var parameters = new List<HttpQueryParameter>();
        var ordinal = 0;
        if (rawQuery.Length > 0)
        {
            // The query is split on '&' before decoding, so an encoded "%26" stays inside its
            // value, and empty segments such as the one in "a=1&&b=2" are dropped.
            foreach (var part in rawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first '=' splits name from value, so "a=b=c" gives name "a" and value
                // "b=c"; with no '=', the value is empty.
                var eq = part.IndexOf('=');
                var rawName = eq >= 0 ? part[..eq] : part;
                var rawValue = eq >= 0 ? part[(eq + 1)..] : string.Empty;
                var name = DecodeComponent(rawName, true, out var namePasses);
                var value = DecodeComponent(rawValue, true, out var valuePasses);
                decodePasses = Math.Max(decodePasses, Math.Max(namePasses, valuePasses));
                parameters.Add(new HttpQueryParameter(name, value, ordinal++));
            }
        }
        var builder = new StringBuilder(path);
        if (parameters.Count > 0)
        {
            builder.Append('?');
            for (var i = 0; i < parameters.Count; i++)
            {
                if (i > 0) builder.Append('&');
                // Decoded names and values are joined without re-encoding, and a parameter that
                // had no '=' still appears as "name=".
                builder.Append(parameters[i].Name).Append('=').Append(parameters[i].Value);
            }
        }
        var signals = new List<string>();
        if (DoubleEncoded.IsMatch(raw)) signals.Add("double-encoded-metacharacter");
        // Requires at least two encoded metacharacters, so "%2e%2e" triggers this signal but a
        // single "%2e" does not.
        if (EncodedMeta.Matches(raw).Count >= 2) signals.Add("encoded-metacharacter-density");
        if (MalformedPercent.IsMatch(raw)) signals.Add("malformed-percent-encoding");
        if (raw.Contains("%00", StringComparison.OrdinalIgnoreCase)) signals.Add("encoded-null");
        if (raw.Contains("%0d", StringComparison.OrdinalIgnoreCase) || raw.Contains("%0a", StringComparison.OrdinalIgnoreCase)) signals.Add("encoded-control-character");
        // Duplicate names are compared after decoding and ignore case, so "ID" and "id" count as
        // duplicates.
        if (parameters.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) signals.Add("duplicate-query-parameter");
        return new HttpNormalizationResult(raw, rawPath, path, builder.ToString(), parameters, decodePasses, signals);
    }

    public static string DecodeComponent(string value, bool plusAsSpace, out int passes)
    {
        var current = value ?? string.Empty;
        passes = 0;
        // At most two passes, so "%252e" becomes "%2e" and then "."; any deeper encoding level
        // stays encoded.
        for (var i = 0; i < 2; i++)
        {
            try
            {
                // '+' is replaced on every pass, so a '+' produced by decoding "%2b" in the first
                // pass becomes a space in the second.
                var next = Uri.UnescapeDataString(plusAsSpace ? current.Replace("+", "%20") : current);
                if (next == current) break;
                current = next; passes++;
            }
            catch { break; }
        }
        return current;
    }
}
