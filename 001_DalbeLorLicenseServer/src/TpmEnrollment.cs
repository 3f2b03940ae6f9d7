/*
 * Issues and checks enrollment certificates. Sign serializes the claims to JSON with the shared
 * options, signs those exact bytes with ECDSA over SHA-256 in fixed-field format, and returns both
 * as Base64. Verify decodes both, checks the signature against a Base64 SubjectPublicKeyInfo key,
 * and only then parses and validates the claims.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DalbeLor.LicenseServer;

public sealed record TpmEnrollmentClaims(string Domain,string KeyId,string HardwareId,string DeviceKeyHash,DateTimeOffset IssuedUtc,DateTimeOffset ExpiresUtc);
public sealed record TpmEnrollmentCertificate(string Payload,string Signature);
public static class TpmEnrollment
{
    public const string Domain="AlriVan.TpmEnrollment.v1";
    public static TpmEnrollmentCertificate Sign(TpmEnrollmentClaims claims,ECDsa key)
    {
        var payload=JsonSerializer.SerializeToUtf8Bytes(claims,Protocol.Json);
        return new(Convert.ToBase64String(payload),Convert.ToBase64String(key.SignData(payload,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
    }
    public static TpmEnrollmentClaims Verify(TpmEnrollmentCertificate certificate,string publicKey)
    {
        var payload=TpmBinding.Decode(certificate.Payload,2048); var signature=TpmBinding.Decode(certificate.Signature,64);
        using var key=ECDsa.Create(); key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey),out _);
        if(!key.VerifyData(payload,signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new CryptographicException("Ungültige TPM-Einrichtungsbestätigung.");
        var claims=JsonSerializer.Deserialize<TpmEnrollmentClaims>(payload,Protocol.Json);
        // Claims must carry this domain, three hash-shaped identifiers and a validity window that
        // ends strictly after it starts and spans at most one year, so an expiry exactly one year
        // after issue passes and one second later fails.
        if(claims is null || claims.Domain!=Domain || !Protocol.IsHash(claims.KeyId) || !Protocol.IsHash(claims.HardwareId) || !Protocol.IsHash(claims.DeviceKeyHash) || claims.ExpiresUtc<=claims.IssuedUtc || claims.ExpiresUtc>claims.IssuedUtc.AddYears(1))
            throw new CryptographicException("Ungültiger TPM-Einrichtungsinhalt.");
        return claims;
    }
}
