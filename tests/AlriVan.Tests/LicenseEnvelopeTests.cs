using System.Security.Cryptography;
using DalbeLor.LicenseServer;

namespace AlriVan.Tests;

// L1: signed licence envelopes.
public class LicenseEnvelopeTests
{
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
    private static readonly DateTimeOffset Issued = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    private static LicenseClaims Claims(OfflinePolicy policy, DateTimeOffset? offlineUntil, string status = "valid")
        => new(1, Protocol.Product, Guid.NewGuid(), Protocol.Hash("key"), Protocol.Hash("hw"), Protocol.Hash("device"),
            Protocol.Hash("nonce"), status, Issued, Issued.AddDays(30), offlineUntil, false, policy);

    [Fact]
    public void RequireOnline_needs_the_deadline_at_issue_time()
    {
        var claims = Claims(OfflinePolicy.RequireOnline, Issued);
        Assert.Equal(claims.LicenseId, Protocol.Verify(Protocol.Sign(claims, Key), PublicKey).LicenseId);

        var late = Protocol.Sign(claims with { OfflineUntilUtc = Issued.AddMinutes(1) }, Key);
        Assert.Throws<CryptographicException>(() => Protocol.Verify(late, PublicKey));
    }
}
