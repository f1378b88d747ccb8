/*
 * Checks the helpers around custom monitor definitions. CustomMonitorEventClasses.Normalize tidies
 * event classes and copies them into the flat legacy fields. CustomMonitorLocalization.Resolve
 * picks a language variant, and Clone makes a deep copy. NotificationRouting.Resolve merges global
 * and scoped recipient lists. Several tests change a result and then assert that the source object
 * stayed as it was.
 */
using System.Globalization;
using Privedor.Guard.Core;

namespace Privedor.Guard.Tests.Core;

public class CustomMonitorHelperTests
{
    [Fact]
    public void Normalize_feeds_legacy_fields_from_classes_and_is_stable()
    {
        // The input is deliberately untidy: keys, regex and category padded with spaces, repeated
        // and negative event IDs, null Samples, and a second class with blank category and
        // severity.
        var m = new CustomMonitorDefinition
        {
            Sample = "login failed from 203.0.113.1",
            EventClasses =
            [
                new() { Key = " Failure ", MatchRegex = " denied ", EventIds = [4625, -1, 4625], Category = " authentication_failure ", Severity = "High", EmailOnTrigger = true, Samples = null! },
                new() { Key = "SUCCESS", MatchRegex = "accepted", Category = "", Severity = "" }
            ]
        };

        CustomMonitorEventClasses.Normalize(m);
        // A second call must give the same result as the first, so Normalize has to be idempotent.
        CustomMonitorEventClasses.Normalize(m);

        Assert.Equal(("denied", "authentication_failure", "High", true), (m.MatchRegex, m.Category, m.Severity, m.EmailOnTrigger));
        // [4625, -1, 4625] becomes [4625]: the negative ID is dropped and the duplicate removed.
        Assert.Equal([4625], m.EventIds);
        // The success class had a blank category and severity, so it gets the defaults
        // authentication_success and Informational, and these also fill the Success* fields.
        Assert.Equal(("accepted", "authentication_success", "Informational"), (m.SuccessMatchRegex, m.SuccessCategory, m.SuccessSeverity));
        // Keys are trimmed and lower-cased: " Failure " becomes "failure" and "SUCCESS" becomes
        // "success".
        Assert.Equal(["failure", "success"], m.EventClasses.Select(c => c.Key));
        // The null Samples list is replaced by one sample built from the definition's Sample text,
        // expected to carry the class's category.
        var sample = Assert.Single(m.EventClasses[0].Samples);
        Assert.Equal(("login failed from 203.0.113.1", "authentication_failure"), (sample.Text, sample.ExpectedCategory));
        Assert.Equal(("authentication_success", "Informational"), (m.EventClasses[1].Category, m.EventClasses[1].Severity));
    }

    [Fact]
    public void Normalize_keeps_a_class_under_its_long_key_without_a_short_twin()
    {
        // Keys already in the long category form are lower-cased but kept; they still feed
        // MatchRegex and SuccessMatchRegex.
        var m = new CustomMonitorDefinition { EventClasses = [new() { Key = "authentication_failure", MatchRegex = "denied" }, new() { Key = "Authentication_Success", MatchRegex = "accepted" }] };
        CustomMonitorEventClasses.Normalize(m);
        Assert.Equal(["authentication_failure", "authentication_success"], m.EventClasses.Select(c => c.Key));
        Assert.Equal(("denied", "accepted"), (m.MatchRegex, m.SuccessMatchRegex));
    }

    /// <summary>
    /// Builds a base definition plus one variant for each given language. The "EN" variant gets a
    /// single-space regex, while every other variant gets "re-" plus its language.
    /// </summary>
    static CustomMonitorDefinition Localized(params string[] languages) => new()
    {
        Name = "Base", MatchRegex = "base", UsernameRegex = "user=(?<user>\\S+)",
        LanguageVariants = languages.Select(l => new CustomMonitorLanguageVariant { Language = l, Name = "name-" + l, MatchRegex = l == "EN" ? " " : "re-" + l }).ToList()
    };

    /// <summary>
    /// en-GB matches its own variant exactly. en-US has no exact variant, so it falls to the
    /// language "EN", matched case-insensitively; that variant's blank regex leaves "base" in
    /// place. fr-FR falls to the "*" variant, and with no "*" it keeps the base name and regex.
    /// UsernameRegex never changes.
    /// </summary>
    [Theory]
    [InlineData("en-GB", "name-en-GB", "re-en-GB", "en-GB", "en", "*")]
    [InlineData("en-US", "name-EN", "base", "en-GB", "EN", "*")]   // blank variant regex keeps the base
    [InlineData("fr-FR", "name-*", "re-*", "en-GB", "en", "*")]
    [InlineData("fr-FR", "Base", "base", "en-GB", "en")]
    public void Resolve_picks_culture_then_language_then_wildcard(string culture, string name, string regex, params string[] languages)
    {
        var source = Localized(languages);
        var resolved = CustomMonitorLocalization.Resolve(source, new CultureInfo(culture));
        Assert.Equal((name, regex, "user=(?<user>\\S+)"), (resolved.Name, resolved.MatchRegex, resolved.UsernameRegex));
        Assert.Equal(("Base", "base"), (source.Name, source.MatchRegex));
    }

    [Fact]
    public void Clone_is_deep()
    {
        var source = new CustomMonitorDefinition { MatchRegex = "Failed password", NotificationRecipients = ["a@x"], BlockThresholdOverride = 7, LanguageVariants = [new() { Language = "de" }] };
        CustomMonitorEventClasses.Normalize(source);
        // This sample is added only to the source, so the copy starts with one sample that it can
        // clear independently.
        source.EventClasses[0].Samples.Add(new() { Text = "s" });

        var copy = CustomMonitorLocalization.Clone(source);
        copy.EventClasses[0].Samples.Clear();
        copy.EventClasses[0].EventIds.Add(1);
        copy.NotificationRecipients.Add("b@x");
        copy.LanguageVariants[0].Language = "fr";

        Assert.Equal((source.Id, 7, "Failed password"), (copy.Id, copy.BlockThresholdOverride, copy.EventClasses[0].MatchRegex));
        Assert.Equal(["failure"], copy.EventClasses.Select(c => c.Key)); // built from the legacy fields; no success rule, no success class
        // The copy's changes to samples, event IDs, recipients and variant language all leave the
        // source untouched, so these lists are not shared.
        Assert.Single(source.EventClasses[0].Samples);
        Assert.Empty(source.EventClasses[0].EventIds);
        Assert.Equal(["a@x"], source.NotificationRecipients);
        Assert.Equal("de", source.LanguageVariants[0].Language);
    }

    [Theory]
    [InlineData("Inherit", false, "g1@x,g2@x")]
    [InlineData(null, false, "g1@x,g2@x")]
    [InlineData("bogus", true, "g1@x,g2@x")]
    [InlineData(" add ", false, "g1@x,g2@x,s1@x")]
    [InlineData("Replace", false, "s1@x,G1@x")]
    [InlineData("REPLACE", true, "s1@x,G1@x,g2@x")]
    public void NotificationRouting_resolves_scoped_recipients(string? mode, bool escalate, string expected)
    {
        // Global entries "g1", "g2", a blank and "G2" meet scoped entries "s1", "G1", a blank and
        // "S1". Blanks are dropped, spaces trimmed, and case-insensitive duplicates keep their
        // first spelling. Inherit, null and an unknown mode give only the globals. "add" appends
        // the scoped entries. Replace gives only the scoped list. Replace with escalation adds
        // only the globals not already present, so "g2" is added but "g1" is not.
        var result = NotificationRouting.Resolve([" g1@x", "g2@x", "", "G2@X"], mode, ["s1@x", "G1@x", " ", "S1@X"], escalate);
        Assert.Equal(expected, string.Join(",", result));
    }
}
