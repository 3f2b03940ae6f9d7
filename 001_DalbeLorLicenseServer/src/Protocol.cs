/*
 * Defines the license protocol's signing and checking steps. A device signs a tagged JSON array
 * built by DeviceProofData with its ECDSA key, and VerifyDeviceProof checks that signature against
 * the public key sent in the same request. The server signs its answer as LicenseClaims with Sign,
 * and a client checks the envelope and its contents with Verify. All of these serialize through
 * the shared Json options, so both sides produce the same bytes only while they use them. The
 * records at the end carry the feature set, the license term and the challenge returned to
 * clients.
 */
namespace DalbeLor.LicenseServer;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

public static class Protocol
{
    public const string Product = "AlriVan";
    public const string LegacyProduct = "KineForge Studio";
    public const string ApiVersion = "7.4.0";
    /// <summary>
    /// Used by Verify as the upper bound on how far a Grace24Hours offline deadline may lie past
    /// IssuedUtc.
    /// </summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromHours(24);
    public const string LicenseKeyPrefix = "K2R-";

    /// <summary>
    /// Uses Web defaults, so JSON names are camelCase. For LicenseFeatures, processSimulate and
    /// staubli are written only when false. A true value is omitted and comes back through the
    /// constructor defaults of true, so LicenseFeatures.All serializes as kuka, abb and fanuc only.
    /// </summary>
    private static JsonSerializerOptions CreateJson()
    {
        var contract = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver();
        contract.Modifiers.Add(info =>
        {
            if (info.Type != typeof(LicenseFeatures))
                return;
            foreach (var property in info.Properties.Where(p => p.Name is "processSimulate" or "staubli"))
                property.ShouldSerialize = (_, value) => value is bool enabled && !enabled;
        });
        return new(JsonSerializerDefaults.Web) { TypeInfoResolver = contract };
    }

    public static readonly JsonSerializerOptions Json
        = CreateJson();

    /// <summary>
    /// Produces 64 uppercase hex characters, the shape IsHash accepts.
    /// </summary>
    public static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Produces 32 random bytes as 64 hex characters, which also passes IsHash.
    /// </summary>
    public static string NewSecret()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Accepts hex digits in either case, but the length must be exactly 64.
    /// </summary>
    public static bool IsHash(string value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Keys are trimmed and uppercased before hashing, so " k2r-ab " and "K2R-AB" hash alike.
    /// </summary>
    public static string NormalizeKey(string key)
        => key.Trim().ToUpperInvariant();

    /// <summary>
    /// The leading tag string sets this array apart from the validation arrays. The device's own
    /// proof data is embedded as base64. The code is stored only as its hash, with an empty string
    /// when no code is given.
    /// </summary>
    public static byte[] PortalDeviceProofData(
        Guid customerId, Guid actorId, Guid licenseId, PortalDeviceChangeRequest request)
        => JsonSerializer.SerializeToUtf8Bytes((object?[])["AlriVan.DeviceChange.v1", customerId, actorId,
            request.OperationId, licenseId, request.ExpectedBindingRevision,
            Convert.ToBase64String(DeviceProofData(request.Device)),
            request.Code is { } code ? Hash(code) : ""], Json);

    public static byte[] DeviceProofData(ValidationRequest request)
        => DeviceProofData(request, Product);

    public static byte[] DeviceProofData(ValidationRequest request, string product)
    {
        // Only the two known product names are accepted, so a proof cannot be built for any other
        // product string.
        if (product is not (Product or LegacyProduct))
            throw new ArgumentException("Unbekanntes Lizenzprodukt.", nameof(product));
        // The layout number at index 0 comes from the request. ProtectionVersion 1 selects layout
        // 4, with the TPM fields. Otherwise a nonzero FeaturesVersion selects 3, a null
        // ClientNonce selects 1, and anything else selects 2. For example, ProtectionVersion 0,
        // FeaturesVersion 0 and ClientNonce "abc" yield [2, product, keyHash, hardwareId, isVm,
        // publicKey, nonce, "abc"].
        var values = request.ProtectionVersion == 1
            ? new object?[] { 4, product, Hash(NormalizeKey(request.Key)), request.HardwareId,
                request.IsVirtualMachine, request.DevicePublicKey, request.Nonce, request.ClientNonce ?? "",
                request.FeaturesVersion, request.ProtectionVersion, request.TpmKeyId ?? "" }
            : request.FeaturesVersion != 0
                ? new object?[] { 3, product, Hash(NormalizeKey(request.Key)), request.HardwareId,
                    request.IsVirtualMachine, request.DevicePublicKey, request.Nonce, request.ClientNonce ?? "",
                    request.FeaturesVersion }
                : request.ClientNonce is null
                    ? new object?[] { 1, product, Hash(NormalizeKey(request.Key)), request.HardwareId,
                        request.IsVirtualMachine, request.DevicePublicKey, request.Nonce }
                    : new object?[] { 2, product, Hash(NormalizeKey(request.Key)), request.HardwareId,
                        request.IsVirtualMachine, request.DevicePublicKey, request.Nonce, request.ClientNonce };
        // The trial quota is appended after whichever layout was chosen, behind its own tag, so a
        // quota is covered by the signature in every layout.
        if (request.TrialQuota is not null)
            values = [.. values, "AlriVan.TrialQuota.v1", request.TrialQuota];
        return JsonSerializer.SerializeToUtf8Bytes(values, Json);
    }

    public static bool VerifyDeviceProof(ValidationRequest request)
        => VerifyDeviceProof(request, Product);

    public static bool VerifyDeviceProof(ValidationRequest request, string product)
        => VerifyDeviceProof(request, DeviceProofData(request, product));

    /// <summary>
    /// Bad base64, a key with trailing bytes, another curve or a failed signature all return false.
    /// Exceptions of other types are not caught.
    /// </summary>
    public static bool VerifyDeviceProof(ValidationRequest request, byte[] signedData)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            var key = Convert.FromBase64String(request.DevicePublicKey);
            ecdsa.ImportSubjectPublicKeyInfo(key, out int bytesRead);
            if (bytesRead != key.Length || ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7") return false;
            return ecdsa.VerifyData(signedData,
                Convert.FromBase64String(request.Proof),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Hashes the re-exported SPKI rather than the decoded input bytes. Decoding and import errors
    /// are not caught here.
    /// </summary>
    public static string DeviceKeyHash(string base64Key)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64Key), out _);
        return Convert.ToHexString(SHA256.HashData(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// The payload carries the exact serialized bytes as base64, so Verify checks those bytes
    /// without serializing them again.
    /// </summary>
    public static SignedLicense Sign(LicenseClaims claims, ECDsa key)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(claims, Json);
        var signature = key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new(Convert.ToBase64String(data), Convert.ToBase64String(signature));
    }

    public static LicenseClaims Verify(SignedLicense envelope, string publicKey)
    {
        // Lengths are checked on the base64 strings before any decoding, which bounds the work
        // done on oversized input.
        if (envelope.Payload is not { Length: <= 16384 } || envelope.Signature is not { Length: <= 256 })
            throw new CryptographicException("Ungültige Größe des Lizenznachweises.");
        var data = Convert.FromBase64String(envelope.Payload);
        using var ecdsa = ECDsa.Create();
        var key = Convert.FromBase64String(publicKey);
        ecdsa.ImportSubjectPublicKeyInfo(key, out int bytesRead);
        // OpenSSL/System.Security.Cryptography will happily read the P-256 SPKI
        // prefix and then ignore trailing material.  Accept exactly one SPKI.
        if (bytesRead != key.Length || ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
            throw new CryptographicException("Unbekannter Signaturschlüssel.");
        if (!ecdsa.VerifyData(data, Convert.FromBase64String(envelope.Signature),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new CryptographicException("Ungültige Lizenzsignatur.");
        // Deserialization happens only after the signature has been checked over the raw bytes.
        var claims = JsonSerializer.Deserialize<LicenseClaims>(data, Json)
            ?? throw new JsonException("Leere Lizenzantwort.");
        // Every identifier claim must be a 64-character hex hash, ClientNonce and TpmKeyId are
        // checked only when present, and Status must be one of the listed codes.
        if (claims.Version != 1 || claims.Product != Product || !IsHash(claims.KeyHash) ||
            !IsHash(claims.HardwareId) || !IsHash(claims.DeviceKeyHash) || !IsHash(claims.Nonce) ||
            claims.ClientNonce is not null && !IsHash(claims.ClientNonce) ||
            claims.Features is null || claims.TpmKeyId is not null && !IsHash(claims.TpmKeyId) ||
            claims.Status is not ("valid" or "unknown_license" or "device_mismatch" or "revoked" or
            "expired" or "hardware_mismatch" or "vm_not_allowed" or "trial_already_used" or
            "agreement_required" or "client_update_required" or "tpm_required" or "tpm_mismatch"))
            throw new CryptographicException("Unbekannter Lizenznachweis.");
        if (claims.Status == "valid")
        {
            // ExpiresUtc wins when set. Otherwise an indefinite trial term never ends, and any
            // other case gets MinValue, which then fails the validUntil <= IssuedUtc check below.
            var validUntil = claims.ExpiresUtc ?? (claims.Term?.IsIndefinite == true
                ? DateTimeOffset.MaxValue : DateTimeOffset.MinValue);
            // With an empty ReservationId, the reported counters are not compared against the
            // limits. The limits themselves must still stay within TrialQuotaCounters.Maximum.
            if (claims.TrialQuota is { } quota
                && (quota.ResetGeneration < 0 || quota.Limits is not { Valid: true }
                    || quota.Reported is not { Valid: true } || !quota.Limits.AtMost(TrialQuotaCounters.Maximum)
                    || quota.ReservationId != Guid.Empty && !quota.Reported.AtMost(quota.Limits)))
                throw new CryptographicException("Ungültige Testkontingente im Lizenznachweis.");
            // The offline deadline must lie within [IssuedUtc, validUntil]. RequireOnline requires deadline
            // == IssuedUtc, Grace24Hours allows at most 24 hours past IssuedUtc, and UntilExpiry
            // requires deadline == validUntil. For example, if a license is issued at 10:00 under
            // Grace24Hours, a deadline of 10:00 the next day passes and 10:01 fails.
            if (claims.LicenseId is null || claims.OfflineUntilUtc is not { } deadline ||
                validUntil <= claims.IssuedUtc || deadline < claims.IssuedUtc ||
                deadline > validUntil || !Enum.IsDefined(claims.OfflinePolicy) ||
                claims.OfflinePolicy == OfflinePolicy.RequireOnline && deadline != claims.IssuedUtc ||
                claims.OfflinePolicy == OfflinePolicy.Grace24Hours &&
                deadline - claims.IssuedUtc > OfflineGrace ||
                claims.OfflinePolicy == OfflinePolicy.UntilExpiry && deadline != validUntil)
                throw new CryptographicException("Ungültige Lizenzzeitgrenzen.");
        }
        else if (claims.OfflineUntilUtc is not null)
            throw new CryptographicException("Eine Ablehnung darf keine Offline-Freigabe enthalten.");
        // Only claims that passed every check above reach this line.
        return claims;
    }
}

/// <summary>
/// ProcessSimulate and Staubli default to true here, which the Json options rely on when those
/// fields are omitted.
/// </summary>
public sealed record LicenseFeatures(
    bool Kuka, bool Abb, bool Fanuc = true, bool ProcessSimulate = true, bool Staubli = true)
{
    public static LicenseFeatures All { get; } = new(true, true, true, true, true);
    public static LicenseFeatures None { get; } = new(false, false, false, false, false);

    /// <summary>
    /// Record equality compares all five flags, so only an all-false set prints the no-modules
    /// text. Otherwise the enabled names are joined in a fixed order.
    /// </summary>
    [JsonIgnore]
    public string Description => this == None ? "Keine Module"
        : string.Join(" + ", new string?[]
        {
            Kuka ? "KUKA" : null, Abb ? "ABB" : null, Fanuc ? "FANUC" : null,
            Staubli ? "Stäubli" : null, ProcessSimulate ? "Process Simulate" : null
        }.OfType<string>());
}

/// <summary>
/// Unit and Count come straight from JSON, so EndFrom re-checks them.
/// </summary>
public sealed record LicenseTerm(string Unit, int Count)
{
    [JsonIgnore]
    public bool IsIndefinite => Unit == "trial" && Count == 0;

    /// <summary>
    /// Each unit is capped at roughly ten years. For example, ("days", 3650) is accepted while
    /// 3651, a zero count or the unit "trial" throws.
    /// </summary>
    public DateTimeOffset EndFrom(DateTimeOffset start)
        => (Unit, Count) switch
        {
            ("hours", > 0 and <= 87_600) => start.AddHours(Count),
            ("days", > 0 and <= 3_650) => start.AddDays(Count),
            ("months", > 0 and <= 120) => start.AddMonths(Count),
            ("years", > 0 and <= 10) => start.AddYears(Count),
            _ => throw new ArgumentException("Laufzeit: hours (1–87600), days (1–3650), months (1–120), years (1–10).")
        };
}

public sealed record ChallengeResponse(string Nonce, int ValidForSeconds)
{
    /// <summary>
    /// Set only through an initializer, so a response built without one reports version 0.
    /// </summary>
    public int ProtectionVersion { get; init; }
}
