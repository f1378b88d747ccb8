/*
 * Runs table-driven checks on HTTP request inspection. HttpProtectionMatcher.Match picks a
 * pattern, rule class, immediate-block flag and severity, depending on the web protection profile.
 * NormalizePath and HttpRequestNormalizer.NormalizeTarget decode and fold request targets.
 * RuleClass maps a probe pattern to an attack family, and HttpTraversalClassifier rates traversal
 * in the path and the query.
 */
using Privedor.Guard.Core;

namespace Privedor.Guard.Tests.Core;

public class HttpProtectionTests
{
    /// <summary>
    /// Under Standard, traversal is blocked at once as Critical, whether written plainly,
    /// single-encoded, double-encoded (%252e) or as "..;". MonitorOnly finds the same matches but
    /// never blocks and lowers severity. Strict flags a mild relative return value as contextual
    /// Medium. SQL injection is blocked only under Strict, and an unknown profile name still
    /// matches reconnaissance.
    /// </summary>
    [Theory]
    [InlineData("Standard", "/index.php?file=../../etc/passwd", "semantic:http-path-traversal", "PathTraversal", true, EvidenceSeverity.Critical)]
    [InlineData("Standard", "/static/..%2f..%2fwindows/win.ini", "semantic:http-path-traversal", "PathTraversal", true, EvidenceSeverity.Critical)]
    [InlineData("Standard", "/a/%252e%252e/%252e%252e/etc/passwd", "semantic:http-path-traversal", "PathTraversal", true, EvidenceSeverity.Critical)]
    [InlineData("Standard", "/app/..;/manager/html", "semantic:http-path-traversal", "PathTraversal", true, EvidenceSeverity.Critical)]
    [InlineData("MonitorOnly", "/index.php?file=../../etc/passwd", "semantic:http-path-traversal", "PathTraversal", false, EvidenceSeverity.High)]
    [InlineData("Strict", "/login?return=../home", "semantic:http-path-traversal-context", "PathTraversal", false, EvidenceSeverity.Medium)]
    [InlineData("Standard", "/.env", "*/.env", "SensitiveFile", true, EvidenceSeverity.Critical)]
    [InlineData("Standard", "/%2egit/config", "*/.git/config*", "SensitiveFile", true, EvidenceSeverity.Critical)]
    [InlineData("MonitorOnly", "/.env", "*/.env", "SensitiveFile", false, EvidenceSeverity.Medium)]
    [InlineData("Standard", "/search?q=1+union+select+password", "*union select*", "SqlInjection", false, EvidenceSeverity.High)]
    [InlineData("Strict", "/search?q=1+union+select+password", "*union select*", "SqlInjection", true, EvidenceSeverity.Critical)]
    [InlineData("Bogus", "/wp-login.php", "*/wp-login.php*", "Reconnaissance", false, EvidenceSeverity.Medium)]
    public void Match_classifies_request_targets(string profile, string target, string pattern, string ruleClass, bool immediate, EvidenceSeverity severity)
    {
        var options = new IisProtectionOptions { WebProtectionProfile = profile };
        var match = HttpProtectionMatcher.Match(options, target);
        Assert.Equal((pattern, ruleClass, immediate, severity), (match!.Pattern, match.RuleClass, match.ImmediateBlock, match.Severity));
    }

    [Fact]
    public void Match_returns_null_for_ordinary_requests_and_honours_the_immediate_switch()
    {
        Assert.Null(HttpProtectionMatcher.Match(new IisProtectionOptions(), "/images/logo.png?v=2"));
        // With the switch off, even .env, which Standard blocks at once, comes back with
        // ImmediateBlock false.
        var off = new IisProtectionOptions { EnableImmediateProbeBlocking = false };
        Assert.False(HttpProtectionMatcher.Match(off, "/.env")!.ImmediateBlock);
        // The Custom profile uses only its listed patterns, so the built-in .env rule no longer
        // fires.
        var custom = new IisProtectionOptions { WebProtectionProfile = "Custom", DangerousProbePatterns = ["*/secret*"], ImmediateBlockProbePatterns = [] };
        Assert.Null(HttpProtectionMatcher.Match(custom, "/.env"));
        // The doubled slash and the backslash fold into single forward slashes before matching.
        Assert.Equal("/secret/x", HttpProtectionMatcher.Match(custom, "//secret\\x")!.NormalizedPath);
    }

    /// <summary>
    /// An empty input becomes "/". %2f decodes to a slash, and backslashes and repeated slashes
    /// fold. %255c decodes twice, first to a backslash and then to a slash. In the query, "+"
    /// becomes a space but "//" stays. An invalid escape such as %zz is left as written.
    /// </summary>
    [Theory]
    [InlineData("", "/")]
    [InlineData("a%2fb", "/a/b")]
    [InlineData("//a\\b//c", "/a/b/c")]
    [InlineData("/x%255cy", "/x/y")]
    [InlineData("/p?q=a+b&r=//s", "/p?q=a b&r=//s")]
    [InlineData("/%zz", "/%zz")]
    public void NormalizePath_decodes_and_folds_the_path(string raw, string expected) =>
        Assert.Equal(expected, HttpProtectionMatcher.NormalizePath(raw));

    [Theory]
    [InlineData("*;cat /etc/passwd*", "CommandInjection")]
    [InlineData("*${jndi:*", "TemplateInjection")]
    [InlineData("*169.254.169.254*", "Ssrf")]
    [InlineData("*%0a*set-cookie:*", "MalformedRequest")]
    [InlineData("*..\\*", "PathTraversal")]
    [InlineData("*/.aws/credentials*", "SensitiveFile")]
    [InlineData("*/actuator", "Reconnaissance")]
    public void RuleClass_names_what_was_attempted(string pattern, string expected) =>
        Assert.Equal(expected, HttpProtectionMatcher.RuleClass(pattern));

    [Fact]
    public void NormalizeTarget_splits_decodes_and_signals()
    {
        // Outer spaces are trimmed. The two %5c escapes become backslashes and fold to /a/b. The
        // %252e values need two decoding passes, hence DecodePasses is 2. "x" and "X" count as one
        // repeated parameter, and "flag" with no "=" gets an empty value.
        var r = HttpRequestNormalizer.NormalizeTarget(" /a%5c%5cb?x=1&X=%252e%252e&q=a+b&flag ");
        Assert.Equal(("/a%5c%5cb", "/a/b", 2), (r.RawPath, r.NormalizedPath, r.DecodePasses));
        Assert.Equal(["x=1", "X=..", "q=a b", "flag="], r.QueryParameters.Select(p => p.Name + "=" + p.Value));
        Assert.Equal("/a/b?x=1&X=..&q=a b&flag=", r.InspectionTarget);
        Assert.Equal(["double-encoded-metacharacter", "encoded-metacharacter-density", "duplicate-query-parameter"], r.Signals);
    }

    /// <summary>
    /// A single ../ to an image is only contextual. Backslash climbs, web.config, a %00 byte,
    /// double encoding or an encoded slash in the path make it high-confidence. With several
    /// parameters, the high-confidence one ("file") is the one reported. "b..c" and a bare ".."
    /// value are not traversal.
    /// </summary>
    [Theory]
    [InlineData("/files?path=../img.png", HttpTraversalDisposition.Contextual, "path")]
    [InlineData("/files?path=..\\..\\boot.ini", HttpTraversalDisposition.HighConfidence, "path")]
    [InlineData("/files?path=../web.config", HttpTraversalDisposition.HighConfidence, "path")]
    [InlineData("/dl?f=../config%00.png", HttpTraversalDisposition.HighConfidence, "f")]
    [InlineData("/dl?f=%252e%252e/secret", HttpTraversalDisposition.HighConfidence, "f")]
    [InlineData("/a/..%2fb", HttpTraversalDisposition.HighConfidence, null)]
    [InlineData("/index.php?return=../home&file=../../../../etc/passwd", HttpTraversalDisposition.HighConfidence, "file")]
    [InlineData("/a/b..c/d?x=..", HttpTraversalDisposition.None, null)]
    public void Traversal_classifier_reads_path_and_parameters(string target, HttpTraversalDisposition disposition, string? parameter)
    {
        var finding = HttpTraversalClassifier.Evaluate(target);
        Assert.Equal((disposition, parameter), (finding.Disposition, finding.ParameterName));
        // ImmediateBlock is expected to be true exactly when the disposition is HighConfidence.
        Assert.Equal(disposition == HttpTraversalDisposition.HighConfidence, finding.ImmediateBlock);
    }
}
