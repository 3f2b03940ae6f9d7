/*
 * Exercises the licence protocol's sign and verify round trip for claim envelopes and its device
 * proof checks. All envelopes are signed with one process-wide P-256 key, whose public half is
 * passed to Verify as base64 SPKI. The Claims helper builds a baseline claim set that each case
 * alters with record `with` copies before signing, so each case changes one rule, field or byte.
 * Envelope cases expect Verify either to return the claims or to throw CryptographicException.
 * Device cases sign the bytes from DeviceProofData with a fresh device key and expect
 * VerifyDeviceProof to accept only the same product and fields.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DalbeLor.LicenseServer;

namespace AlriVan.Tests;

// L1: signed licence envelopes; L2: device proofs.
public class LicenseEnvelopeTests
{
    /// <summary>
    /// Static, so signing and verification in every test use the same key pair; the second-key case
    /// creates its own key to get a mismatching signature.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Base64 of the SubjectPublicKeyInfo DER, the form Verify takes as its key argument; the
    /// trailing-bytes case appends one zero byte to this encoding.
    /// </summary>
    private static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
    /// <summary>
    /// Fixed issue instant, so offline deadlines can be written as exact offsets from it, such as
    /// plus 24 hours for the grace boundary.
    /// </summary>
    private static readonly DateTimeOffset Issued = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds claims with hashed key, hardware, device and nonce fields, expiry 30 days after
    /// issue, the given policy and deadline, and a fresh licence id per call; the positional order
    /// must match the LicenseClaims constructor.
    /// </summary>
    private static LicenseClaims Claims(OfflinePolicy policy, DateTimeOffset? offlineUntil, string status = "valid")
        => new(1, Protocol.Product, Guid.NewGuid(), Protocol.Hash("key"), Protocol.Hash("hw"), Protocol.Hash("device"),
            Protocol.Hash("nonce"), status, Issued, Issued.AddDays(30), offlineUntil, false, policy);

    /// <summary>
    /// Quota grant whose last counter set is one over the maximum on a single operation; Verify
    /// accepts it with Guid.Empty as reservation and refuses it with a real reservation id.
    /// </summary>
    private static TrialQuotaGrant OverLimit(Guid reservation)
        => new(reservation, 0, TrialQuotaCounters.Maximum, TrialQuotaCounters.Maximum.Increment(TrialQuotaOperation.KukaLoad));

    [Fact]
    public void RequireOnline_needs_the_deadline_at_issue_time()
    {
        // Under RequireOnline a deadline equal to the issue time round-trips and keeps its licence
        // id.
        var claims = Claims(OfflinePolicy.RequireOnline, Issued);
        Assert.Equal(claims.LicenseId, Protocol.Verify(Protocol.Sign(claims, Key), PublicKey).LicenseId);

        // A deadline only one minute past issue is refused although the signature is correct, so
        // Verify checks the policy rules and not just the signature.
        var late = Protocol.Sign(claims with { OfflineUntilUtc = Issued.AddMinutes(1) }, Key);
        Assert.Throws<CryptographicException>(() => Protocol.Verify(late, PublicKey));
    }

    [Theory]
    [InlineData("until-expiry")]
    [InlineData("grace-exactly-24h")]
    [InlineData("indefinite-trial")]
    [InlineData("quota-over-without-reservation")]
    [InlineData("refusal")]
    public void Valid_envelopes_verify(string kind)
    {
        // Each case is a boundary that must still pass: exactly 24 hours of grace, a trial of
        // count 0 without expiry, an over-limit quota without reservation, and a revoked status
        // with no offline deadline.
        var claims = kind switch
        {
            "until-expiry" => Claims(OfflinePolicy.UntilExpiry, Issued.AddDays(30)),
            "grace-exactly-24h" => Claims(OfflinePolicy.Grace24Hours, Issued.AddHours(24)),
            "indefinite-trial" => Claims(OfflinePolicy.Grace24Hours, Issued.AddHours(1)) with { ExpiresUtc = null, Term = new("trial", 0) },
            "quota-over-without-reservation" => Claims(OfflinePolicy.RequireOnline, Issued) with { TrialQuota = OverLimit(Guid.Empty) },
            _ => Claims(OfflinePolicy.RequireOnline, null, "revoked"),
        };
        // Comparing Status shows that the claims come back from the signed payload, including the
        // revoked refusal case.
        Assert.Equal(claims.Status, Protocol.Verify(Protocol.Sign(claims, Key), PublicKey).Status);
    }

    [Theory]
    [InlineData("payload-byte")]
    [InlineData("second-key")]
    [InlineData("key-trailing-bytes")]
    [InlineData("other-product")]
    [InlineData("non-hash-field")]
    [InlineData("unknown-status")]
    [InlineData("grace-past-24h")]
    [InlineData("refusal-with-offline")]
    [InlineData("no-expiry")]
    [InlineData("non-indefinite-trial-without-expiry")]
    [InlineData("quota-over-with-reservation")]
    [InlineData("no-deadline")]
    public void Bad_envelopes_are_refused(string kind)
    {
        // Starts from valid until-expiry claims so each case breaks one rule; cases not listed in
        // the switch sign these valid claims and are tampered with afterwards.
        var claims = Claims(OfflinePolicy.UntilExpiry, Issued.AddDays(30));
        var publicKey = PublicKey;
        var envelope = Protocol.Sign(kind switch
        {
            "other-product" => claims with { Product = Protocol.LegacyProduct },
            "non-hash-field" => claims with { HardwareId = "hw" },
            "unknown-status" => claims with { Status = "paused" },
            "grace-past-24h" => claims with { OfflinePolicy = OfflinePolicy.Grace24Hours, OfflineUntilUtc = Issued.AddHours(24).AddMinutes(1) },
            "refusal-with-offline" => claims with { Status = "expired" },
            "no-expiry" => claims with { ExpiresUtc = null, OfflinePolicy = OfflinePolicy.RequireOnline, OfflineUntilUtc = Issued },
            "non-indefinite-trial-without-expiry" => claims with { ExpiresUtc = null, Term = new("trial", 14), OfflinePolicy = OfflinePolicy.RequireOnline, OfflineUntilUtc = Issued },
            "quota-over-with-reservation" => claims with { TrialQuota = OverLimit(Guid.NewGuid()) },
            "no-deadline" => claims with { OfflineUntilUtc = null },
            _ => claims,
        }, Key);
        if (kind == "payload-byte")
        {
            var bytes = Convert.FromBase64String(envelope.Payload);
            // Flipping the lowest bit of the second-to-last payload byte after signing leaves the
            // signature untouched, so Verify must notice the altered bytes.
            bytes[^2] ^= 1;
            envelope = envelope with { Payload = Convert.ToBase64String(bytes) };
        }
        if (kind == "second-key")
        {
            using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // A valid signature over the same claims but from another key, so only the key binding
            // differs.
            envelope = envelope with { Signature = Protocol.Sign(claims, other).Signature };
        }
        // A valid SPKI with one extra zero byte must be refused as a key rather than parsed with
        // the tail ignored.
        if (kind == "key-trailing-bytes")
            publicKey = Convert.ToBase64String([.. Key.ExportSubjectPublicKeyInfo(), 0]);

        Assert.Throws<CryptographicException>(() => Protocol.Verify(envelope, publicKey));
    }

    /// <summary>
    /// Each call creates a new device key; the licence key is lower case with a trailing space,
    /// which the proof data hashes as the trimmed upper-case key. Protection, features and client
    /// nonce select the layout tag.
    /// </summary>
    private static (ValidationRequest Request, ECDsa Device) DeviceRequest(int protection = 0, int features = 0, string? clientNonce = null)
    {
        var device = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new ValidationRequest("k2r-abc ", Protocol.Hash("hw"), false,
            Convert.ToBase64String(device.ExportSubjectPublicKeyInfo()), Protocol.Hash("n"), null)
        { ProtectionVersion = protection, FeaturesVersion = features, ClientNonce = clientNonce };
        return (request, device);
    }

    /// <summary>
    /// Signs the proof bytes for the given product with SHA-256 in fixed-length r||s format and
    /// stores them as base64 in Proof; any later `with` on the signed fields invalidates it.
    /// </summary>
    private static ValidationRequest Signed(ValidationRequest request, ECDsa device, string product = Protocol.Product)
        => request with { Proof = Convert.ToBase64String(device.SignData(Protocol.DeviceProofData(request, product),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) };

    [Fact]
    public void A_device_proof_verifies_for_its_own_product_and_fields()
    {
        var (request, device) = DeviceRequest(features: 2, clientNonce: Protocol.Hash("c"));
        var signed = Signed(request, device);

        Assert.True(Protocol.VerifyDeviceProof(signed));
        // Changing the hardware id after signing breaks the proof.
        Assert.False(Protocol.VerifyDeviceProof(signed with { HardwareId = Protocol.Hash("other") }));
        // A legacy-product proof fails under the default product and passes when that product is
        // named, so the product is part of the signed bytes.
        Assert.False(Protocol.VerifyDeviceProof(Signed(request, device, Protocol.LegacyProduct)));
        Assert.True(Protocol.VerifyDeviceProof(Signed(request, device, Protocol.LegacyProduct), Protocol.LegacyProduct));
        // An undecodable device key gives false rather than an exception.
        Assert.False(Protocol.VerifyDeviceProof(signed with { DevicePublicKey = "not base64" }));
        Assert.Throws<ArgumentException>(() => Protocol.DeviceProofData(request, "Other"));
    }

    /// <summary>
    /// Expected tags in these cases: a protection version gives 4, otherwise a features version
    /// gives 3, otherwise a client nonce gives 2, and none of them gives 1.
    /// </summary>
    [Theory]
    [InlineData(1, 2, "c", 4)]
    [InlineData(0, 2, "c", 3)]
    [InlineData(0, 0, null, 1)]
    [InlineData(0, 0, "c", 2)]
    public void The_layout_tag_follows_the_request_fields(int protection, int features, string? clientNonce, int tag)
    {
        var (request, _) = DeviceRequest(protection, features, clientNonce);
        // The proof data is a JSON array; element 0 is the layout tag and element 2 the hash of
        // the normalised licence key.
        var values = JsonSerializer.Deserialize<JsonElement[]>(Protocol.DeviceProofData(request))!;
        Assert.Equal(tag, values[0].GetInt32());
        Assert.Equal(Protocol.Hash("K2R-ABC"), values[2].GetString());

        // A trial quota adds two elements to the array, and the quota format label is second from
        // last.
        var quota = Protocol.DeviceProofData(request with { TrialQuota = new(Guid.NewGuid(), 1, new TrialQuotaCounters()) });
        var quoted = JsonSerializer.Deserialize<JsonElement[]>(quota)!;
        Assert.Equal(values.Length + 2, quoted.Length);
        Assert.Equal("AlriVan.TrialQuota.v1", quoted[^2].GetString());
    }

    [Fact]
    public void App_requests_bind_the_request_hash_under_each_product_prefix()
    {
        var (device, key) = DeviceRequest();
        var app = new AppLicenseRequest(new WebsiteLicenseRequest(Guid.NewGuid(), "Max", "max@firma.example", "trial"),
            device.HardwareId, false, device.DevicePublicKey, device.Nonce, Protocol.Hash("c"), "");
        // Hash of the website request serialised with the protocol's JSON options; the proof key
        // is a product-specific prefix followed by this hash.
        var hash = Protocol.Hash(JsonSerializer.Serialize(app.Request, Protocol.Json));

        Assert.Equal("AlriVan.AppRequest.v1:" + hash, app.DeviceProofRequest().Key);
        Assert.Equal("KineForge.AppRequest.v1:" + hash, app.DeviceProofRequest(Protocol.LegacyProduct).Key);
        Assert.Equal(2, app.DeviceProofRequest().FeaturesVersion);
        Assert.Throws<ArgumentException>(() => app.DeviceProofRequest("Other"));

        var signed = Signed(app.DeviceProofRequest(), key);
        Assert.True(Protocol.VerifyDeviceProof(signed));
        // Copying a valid proof onto a request with a changed e-mail changes the derived key hash,
        // so the proof no longer verifies.
        var changed = app with { Request = app.Request with { Email = "eve@firma.example" }, Proof = signed.Proof! };
        Assert.False(Protocol.VerifyDeviceProof(changed.DeviceProofRequest()));
    }

    [Fact]
    public void Device_key_hash_and_portal_proof_data()
    {
        var (request, device) = DeviceRequest();
        var spki = device.ExportSubjectPublicKeyInfo();
        // The extra zero byte does not change the device key hash, and the next assertion fixes
        // that hash as upper-case hex SHA-256 of the original SPKI.
        Assert.Equal(Protocol.DeviceKeyHash(request.DevicePublicKey), Protocol.DeviceKeyHash(Convert.ToBase64String([.. spki, 0])));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(spki)), Protocol.DeviceKeyHash(request.DevicePublicKey));
        Assert.NotEqual(Protocol.DeviceKeyHash(request.DevicePublicKey), Protocol.DeviceKeyHash(DeviceRequest().Request.DevicePublicKey));

        var ids = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // Portal proof data depends on the three ids, the request and the optional code: equal
        // inputs give equal bytes, and a different or missing code gives different bytes.
        byte[] Portal(string? code) => Protocol.PortalDeviceProofData(ids.Item1, ids.Item2, ids.Item3, new(Guid.Empty, 3, request, code));
        Assert.Equal(Portal("1234"), Portal("1234"));
        Assert.NotEqual(Portal("1234"), Portal("1235"));
        Assert.NotEqual(Portal(null), Portal("1234"));
    }
}
