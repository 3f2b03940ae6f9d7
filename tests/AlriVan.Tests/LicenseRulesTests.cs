/*
 * Checks the input and configuration rules of the licence library. It covers contact and device
 * label normalisation, e-mail domains, setup links, term arithmetic, notice period ends, module
 * flags, quota counters and the pinned HTTPS trust. Each test calls the static helpers or records
 * directly with literal inputs. It then asserts the exact normalised value, the German message
 * prefix or the exception type.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using DalbeLor.LicenseServer;

namespace AlriVan.Tests;

// L4 customer input, L5 setup links, L6 terms and counters, L7 the pinned server connection.
public class LicenseRulesTests
{
    [Fact]
    public void Contact_details_are_normalized_and_shown()
    {
        // Values are trimmed, and a company made only of spaces becomes null.
        var contact = ContactDetails.Normalize(new() { FirstName = "  Anna ", LastName = "Berg", Company = "   ", City = "Köln" });
        Assert.Equal(("Anna", "Berg", null, "Köln"), (contact.FirstName, contact.LastName, contact.Company, contact.City));
        Assert.Null(ContactDetails.Normalize(null).FirstName);
        // A 33-character postal code and a line break in the city are both refused, and each
        // message starts with the German field label.
        Assert.StartsWith("Postleitzahl:", Assert.Throws<ArgumentException>(() => ContactDetails.Normalize(new() { PostalCode = new string('1', 33) })).Message);
        Assert.StartsWith("Ort:", Assert.Throws<ArgumentException>(() => ContactDetails.Normalize(new() { City = "Kö\nln" })).Message);

        // The display name joins first and last name and prefers the company when one is set; with
        // neither, it falls back to the given text cut to 200 characters.
        Assert.Equal("Anna Berg", contact.DisplayName("fallback"));
        Assert.Equal("Firma GmbH", (contact with { Company = "Firma GmbH" }).DisplayName("fallback"));
        Assert.Equal(new string('x', 200), new ContactDetails().DisplayName(new string('x', 250)));
        // The details text has nine CRLF-separated lines, and an empty company is shown as a dash.
        var lines = contact.DetailsText().Split("\r\n");
        Assert.Equal(9, lines.Length);
        Assert.Equal(("Vorname: Anna", "Firma: —"), (lines[0], lines[2]));
    }

    [Fact]
    public void Device_labels_and_email_domains()
    {
        // Labels are trimmed, blank ones become null, 120 characters after trimming is the limit,
        // and control characters such as a tab are refused; Require turns a blank label into an
        // error.
        Assert.Equal("Büro-PC", DeviceLabels.Normalize("  Büro-PC "));
        Assert.Null(DeviceLabels.Normalize("   "));
        Assert.Equal(new string('a', 120), DeviceLabels.Normalize(" " + new string('a', 120) + " "));
        Assert.Throws<ArgumentException>(() => DeviceLabels.Normalize(new string('a', 121)));
        Assert.Throws<ArgumentException>(() => DeviceLabels.Normalize("a\tb"));
        Assert.Throws<ArgumentException>(() => DeviceLabels.Require(" "));

        // The domain comes back lower case in punycode form; display-name syntax, a single-label
        // host and a label starting with a hyphen are refused.
        Assert.True(EmailSyntax.TryDomain("info@Bücher.Example", out var domain));
        Assert.Equal("xn--bcher-kva.example", domain);
        Assert.False(EmailSyntax.TryDomain("Max <max@firma.example>", out _));
        Assert.False(EmailSyntax.TryDomain("max@localhost", out _));
        Assert.False(EmailSyntax.TryDomain("max@-firma.example", out _));
    }

    [Fact]
    public void Setup_links_round_trip_and_refuse_anything_else()
    {
        // A hash-shaped token survives Native then Parse, and the installed-scheme form parses to
        // the same token.
        var token = Protocol.Hash("setup");
        var link = LicenseSetupLink.Native(token);
        Assert.Equal(token, LicenseSetupLink.Parse(link));
        Assert.Equal(token, LicenseSetupLink.Parse("alrivan-installed://setup/" + token));
        Assert.Throws<ArgumentException>(() => LicenseSetupLink.Native("abc"));
        // An extra path, a query, a port, user info, a short token, another scheme or another host
        // each make Parse return null instead of throwing.
        foreach (var bad in new[] { link + "/x", link + "?a=1", $"alrivan://setup:8080/{token}", $"alrivan://me@setup/{token}",
                     "alrivan://setup/abc", $"https://setup/{token}", $"alrivan://other/{token}" })
            Assert.Null(LicenseSetupLink.Parse(bad));
    }

    /// <summary>
    /// Starting on the 31st, one month ends on the 28th instead of rolling over; ten years is the
    /// largest allowed count, zero is refused, and a trial term has no computed end.
    /// </summary>
    [Theory]
    [InlineData("hours", 5, "2026-01-31T05:00:00+00:00")]
    [InlineData("days", 3, "2026-02-03T00:00:00+00:00")]
    [InlineData("months", 1, "2026-02-28T00:00:00+00:00")]
    [InlineData("years", 10, "2036-01-31T00:00:00+00:00")]
    [InlineData("years", 11, null)]
    [InlineData("days", 0, null)]
    [InlineData("trial", 14, null)]
    public void Terms_end_per_unit_within_their_range(string unit, int count, string? end)
    {
        var start = new DateTimeOffset(2026, 1, 31, 0, 0, 0, TimeSpan.Zero);
        var term = new LicenseTerm(unit, count);
        if (end is null) Assert.Throws<ArgumentException>(() => term.EndFrom(start));
        else Assert.Equal(DateTimeOffset.Parse(end), term.EndFrom(start));
    }

    [Fact]
    public void Trial_notice_periods_end_at_Berlin_midnight()
    {
        // 10 March 15:00 CET to 10 April 00:00 CEST, across the change to summer time.
        Assert.Equal(new DateTimeOffset(2026, 4, 9, 22, 0, 0, TimeSpan.Zero),
            TrialNoticePeriod.EndExclusive(new DateTimeOffset(2026, 3, 10, 14, 0, 0, TimeSpan.Zero)));
        // This period spans the return to winter time, so its end at local midnight shows as 23:00
        // UTC on the previous UTC day.
        Assert.Equal(new DateTimeOffset(2026, 11, 22, 23, 0, 0, TimeSpan.Zero),
            TrialNoticePeriod.EndExclusive(new DateTimeOffset(2026, 10, 23, 21, 30, 0, TimeSpan.Zero)));
    }

    [Fact]
    public void Features_json_description_and_privacy_versions()
    {
        // The exact JSON strings fix the property names and their order in the output.
        Assert.Equal("""{"kuka":true,"abb":true,"fanuc":true}""", JsonSerializer.Serialize(LicenseFeatures.All, Protocol.Json));
        Assert.Equal("""{"kuka":false,"abb":false,"fanuc":false,"processSimulate":false,"staubli":false}""",
            JsonSerializer.Serialize(LicenseFeatures.None, Protocol.Json));
        Assert.Equal(new LicenseFeatures(true, false), JsonSerializer.Deserialize<LicenseFeatures>("""{"kuka":true,"abb":false}""", Protocol.Json));
        Assert.Equal("Keine Module", LicenseFeatures.None.Description);
        Assert.Equal("KUKA + ABB + FANUC + Stäubli + Process Simulate", LicenseFeatures.All.Description);
        // Description joins enabled modules with plus signs in a fixed order, or gives a German
        // no-modules text when none are enabled.
        Assert.Equal("ABB + Process Simulate", new LicenseFeatures(false, true, false, true, false).Description);

        // The current, previous and legacy privacy versions are supported; null and an unknown
        // version are not.
        Assert.All(new[] { PrivacyPolicy.Version, PrivacyPolicy.PreviousVersion, PrivacyPolicy.LegacyVersion }, v => Assert.True(PrivacyPolicy.SupportsVersion(v)));
        Assert.False(PrivacyPolicy.SupportsVersion(null));
        Assert.False(PrivacyPolicy.SupportsVersion("2026-01-01"));
    }

    [Fact]
    public void Trial_quota_counters()
    {
        // Chaining two increments on the same operation gives a count of two, and other operations
        // stay at zero.
        var counters = new TrialQuotaCounters().Increment(TrialQuotaOperation.AbbPackAndGo).Increment(TrialQuotaOperation.AbbPackAndGo);
        Assert.Equal(2, counters.Get(TrialQuotaOperation.AbbPackAndGo));
        Assert.Equal(0, counters.Get(TrialQuotaOperation.AbbLoad));
        // Incrementing from int.MaxValue throws OverflowException rather than wrapping, and an
        // undefined operation value is out of range.
        Assert.Throws<OverflowException>(() => new TrialQuotaCounters { FanucSave = int.MaxValue }.Increment(TrialQuotaOperation.FanucSave));
        Assert.Throws<ArgumentOutOfRangeException>(() => counters.Get((TrialQuotaOperation)99));
        // Equal counter sets pass AtMost while one count over on a single operation fails; Valid
        // rejects a negative count.
        Assert.True(TrialQuotaCounters.Maximum.AtMost(TrialQuotaCounters.Maximum));
        Assert.False(TrialQuotaCounters.Maximum.Increment(TrialQuotaOperation.StaubliSave).AtMost(TrialQuotaCounters.Maximum));
        Assert.True(counters.Valid);
        Assert.False((counters with { KukaSave = -1 }).Valid);
    }

    /// <summary>
    /// Self-signed P-256 certificate with a chosen validity window; each call makes a new key, so
    /// two calls give different certificates and hashes.
    /// </summary>
    private static X509Certificate2 Certificate(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new CertificateRequest("CN=lizenz.example", key, HashAlgorithmName.SHA256).CreateSelfSigned(notBefore, notAfter);
    }

    [Fact]
    public void Public_trust_validates_its_settings_and_pins_the_certificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var spki = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        using var certificate = Certificate(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // Trust is pinned by server URL, the hex SHA-256 hash of the certificate and the signing
        // key SPKI.
        var trust = new PublicTrust("https://lizenz.example/", Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256)), spki);

        Assert.Equal(new Uri("https://lizenz.example/"), trust.Validate());
        using (var client = trust.CreateHttpClient()) Assert.Equal(new Uri("https://lizenz.example/"), client.BaseAddress);
        // Plain HTTP, a URL with a path, a malformed hash and a key with trailing bytes each make
        // Validate throw.
        foreach (var bad in new[] { trust with { ServerUrl = "http://lizenz.example/" }, trust with { ServerUrl = "https://lizenz.example/api/" },
                     trust with { CertificateSha256 = "AB" }, trust with { SigningPublicKey = Convert.ToBase64String([.. key.ExportSubjectPublicKeyInfo(), 0]) } })
            Assert.Throws<InvalidDataException>(() => bad.Validate());

        // With the pinned certificate, chain errors are tolerated but a name mismatch is not, and
        // an unpinned certificate fails even with no errors.
        Assert.True(trust.AcceptCertificate(certificate, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(trust.AcceptCertificate(certificate, SslPolicyErrors.RemoteCertificateNameMismatch));
        using var other = Certificate(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        Assert.False(trust.AcceptCertificate(other, SslPolicyErrors.None));
        using var expired = Certificate(DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddDays(-1));
        // Pinning an expired certificate does not make it acceptable, so its validity dates are
        // checked as well as its hash.
        Assert.False((trust with { CertificateSha256 = Convert.ToHexString(expired.GetCertHash(HashAlgorithmName.SHA256)) }).AcceptCertificate(expired, SslPolicyErrors.None));
    }
}
