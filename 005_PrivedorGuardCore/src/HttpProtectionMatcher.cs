namespace Privedor.Guard.Core;

/// <summary>
/// URL/path normalization and HTTP probe classification. Pure static: no service/IO dependencies.
/// </summary>
public static class HttpProtectionMatcher
{
    /// <summary>
    /// Canonicalizes a request target for evidence IDs, alert text and matching. Percent-encoding
    /// is decoded up to twice, to catch double-encoding, with '+' read as a space; decoding stops
    /// early when a pass changes nothing or fails. '\' folds to '/', runs of '/' in the path
    /// collapse, a leading '/' is added, and the query string is appended after the path unchanged.
    /// </summary>
    public static string NormalizePath(string raw)
    {
        var target = string.IsNullOrWhiteSpace(raw) ? "/" : raw.Trim();
        for (var pass = 0; pass < 2; pass++)
        {
            try
            {
                // '+' is turned into a space before each pass, so a literal "+" that was encoded
                // as %2B survives the first pass and becomes a space on the second.
                var decoded = Uri.UnescapeDataString(target.Replace('+', ' '));
                // Stopping when a pass changes nothing keeps already-plain input from being
                // processed twice.
                if (decoded == target) break;
                target = decoded;
            }
            catch { break; }
        }

        // Folding '\' comes after decoding so %5C and a raw backslash both normalize to '/'.
        target = target.Replace('\\', '/');
        // Only the first '?' splits path from query, so a '?' that appears after decoding also
        // counts as the split point.
        var queryIndex = target.IndexOf('?');
        var path = queryIndex >= 0 ? target[..queryIndex] : target;
        var query = queryIndex >= 0 ? target[queryIndex..] : string.Empty;
        path = System.Text.RegularExpressions.Regex.Replace(path, "/{2,}", "/", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!path.StartsWith('/')) path = "/" + path;
        return path + query;
    }

    /// <summary>
    /// Matches a request target, raw and normalized, against the known-bad probe corpus. Path
    /// traversal is classified first. Immediate rules apply only when immediate blocking is on and
    /// the profile is not MonitorOnly; the Strict profile adds further immediate rules. Other
    /// dangerous patterns are reported without blocking.
    /// </summary>
    public static HttpProbeMatch? Match(IisProtectionOptions options, string rawTarget)
    {
        // This mutates the supplied options, filling null lists and resetting an unknown profile
        // to "Standard" before any matching.
        options.EnsureDangerousProbePatterns();
        var raw = string.IsNullOrWhiteSpace(rawTarget) ? "/" : rawTarget.Trim();
        var normalizedPath = NormalizePath(raw);
        // Both the trimmed raw target and its normalized form are tested, so a pattern matches
        // either the encoded or the decoded spelling. Distinct drops the second copy when
        // normalization changed nothing.
        var candidates = new[] { raw, normalizedPath }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // This flag gates both the immediate-block result and the Critical rating for
        // high-confidence traversal.
        var immediateBlocking = options.EnableImmediateProbeBlocking
            && !string.Equals(options.WebProtectionProfile, "MonitorOnly", StringComparison.OrdinalIgnoreCase);

        // Semantic path traversal classification runs before pattern matching.
        var semantic = HttpTraversalClassifier.Evaluate(raw);
        // High-confidence traversal returns before any pattern check, so a traversal target is
        // never reported under another rule class.
        if (semantic.Disposition == HttpTraversalDisposition.HighConfidence)
        {
            return new HttpProbeMatch(
                "semantic:http-path-traversal",
                normalizedPath,
                immediateBlocking,
                immediateBlocking ? EvidenceSeverity.Critical : EvidenceSeverity.High,
                "PathTraversal");
        }
        // Contextual traversal is rated Medium and never blocks, whatever the profile.
        if (semantic.Disposition == HttpTraversalDisposition.Contextual)
        {
            return new HttpProbeMatch(
                "semantic:http-path-traversal-context",
                normalizedPath,
                false,
                EvidenceSeverity.Medium,
                "PathTraversal");
        }

        // Under Strict the configured immediate rules come first, so a configured rule wins when
        // several match. The Strict list is rebuilt on every call rather than stored.
        var activePatterns = string.Equals(options.WebProtectionProfile, "Strict", StringComparison.OrdinalIgnoreCase)
            ? options.ImmediateBlockProbePatterns.Concat(IisProtectionOptions.CreateStrictImmediateBlockProbePatterns()).Distinct(StringComparer.OrdinalIgnoreCase)
            : options.ImmediateBlockProbePatterns;
        // When immediate blocking is off, or under MonitorOnly, this step is skipped and
        // immediate-only patterns can still be reported through the dangerous list.
        var immediatePattern = immediateBlocking
            ? activePatterns.FirstOrDefault(p => candidates.Any(c => Wildcard(c, p)))
            : null;
        if (immediatePattern is not null)
        {
            // The rule class comes from the matched pattern text, not from the request.
            return new HttpProbeMatch(immediatePattern, normalizedPath, true, EvidenceSeverity.Critical, RuleClass(immediatePattern));
        }

        // The first matching pattern in list order wins, so the order of DangerousProbePatterns
        // decides which rule class is reported.
        var pattern = options.DangerousProbePatterns.FirstOrDefault(p => candidates.Any(c => Wildcard(c, p)));
        if (pattern is null) return null;
        var ruleClass = RuleClass(pattern);
        // Injection, file-inclusion and SSRF classes are rated High; every other class is rated
        // Medium.
        var severity = ruleClass is "SqlInjection" or "CommandInjection" or "TemplateInjection" or "FileInclusion" or "Ssrf"
            ? EvidenceSeverity.High
            : EvidenceSeverity.Medium;
        return new HttpProbeMatch(pattern, normalizedPath, false, severity, ruleClass);
    }

    /// <summary>
    /// Maps the matched probe rule to its incident class so the record shows WHAT was
    /// attempted, not only that something was dangerous.
    /// </summary>
    public static string RuleClass(string pattern)
    {
        // The checks run in a fixed order and the first hit decides the class. For example "*;cat
        // /etc/passwd*" is classed as CommandInjection because that check runs before the
        // SensitiveFile check.
        var lower = pattern.ToLowerInvariant();
        if (lower.Contains("union select") || lower.Contains("information_schema") || lower.Contains("@@") || lower.Contains("waitfor delay") || lower.Contains("pg_sleep") || lower.Contains("benchmark(") || lower.Contains("extractvalue") || lower.Contains("updatexml") || lower.Contains(" or 1=1") || lower.Contains("' or '1'='1")) return "SqlInjection";
        if (lower.Contains("<script") || lower.Contains("javascript:") || lower.Contains("onerror=") || lower.Contains("onload=") || lower.Contains("document.cookie") || lower.Contains("document.location") || lower.Contains("<svg")) return "Xss";
        if (lower.Contains("whoami") || lower.Contains("cat /etc/passwd") || lower.Contains("cmd.exe /c") || lower.Contains("/bin/sh -c") || lower.Contains("/bin/bash -c") || lower.Contains("powershell -enc") || lower.Contains(";id") || lower.Contains("|id")) return "CommandInjection";
        if (lower.Contains("{{7") || lower.Contains("${7") || lower.Contains("#{7") || lower.Contains("<%=") || lower.Contains("${jndi:")) return "TemplateInjection";
        if (lower.Contains("php://") || lower.Contains("expect://") || lower.Contains("file=../") || lower.Contains("page=../") || lower.Contains("include=../") || lower.Contains("template=../") || lower.Contains("include=http") || lower.Contains("url=file://")) return "FileInclusion";
        if (lower.Contains("169.254.169.254") || lower.Contains("metadata.google.internal") || lower.Contains("100.100.100.200") || lower.Contains("127.0.0.1") || lower.Contains("localhost") || lower.Contains("gopher://")) return "Ssrf";
        // Any "%0a" counts here, including the "%0a...set-cookie:" pattern.
        if (lower.Contains("%0d%0a") || lower.Contains("%0a") || lower.Contains("%00")) return "MalformedRequest";
        if (lower.Contains("../") || lower.Contains("..\\") || lower.Contains("%2e%2e")) return "PathTraversal";
        if (lower.Contains("/.env") || lower.Contains("/.git") || lower.Contains("/.aws") || lower.Contains("/.ssh") || lower.Contains("/.kube") || lower.Contains("/.docker") || lower.Contains("id_rsa") || lower.Contains("authorized_keys") || lower.Contains("/etc/passwd") || lower.Contains("/etc/shadow") || lower.Contains(".htpasswd") || lower.Contains(".npmrc") || lower.Contains(".netrc")) return "SensitiveFile";
        if (lower.Contains("shell.php") || lower.Contains("cmd.php") || lower.Contains("c99.php") || lower.Contains("r57.php")) return "WebShellProbe";
        return "Reconnaissance";
    }

    private static bool Wildcard(string value, string pattern)
    {
        // A blank or whitespace pattern never matches, so an empty entry in a configured list
        // cannot match every request.
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        // Singleline lets '*' span newlines, so a decoded %0a inside the target cannot split a
        // match. Matching ignores case under the invariant culture.
        return System.Text.RegularExpressions.Regex.IsMatch(value, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.Singleline);
    }
}
