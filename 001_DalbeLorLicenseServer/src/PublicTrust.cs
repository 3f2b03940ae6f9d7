/*
 * Pins the license server's HTTPS identity to a configured SHA-256 certificate hash and checks a
 * configured ECDSA public signing key. CreateHttpClient calls Validate first, so a bad URL, hash
 * or key throws before any handler is built. The handler then sends server-certificate checks to
 * AcceptCertificate, where the hash pin takes the place of chain trust.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DalbeLor.LicenseServer;

public sealed record PublicTrust(string ServerUrl, string CertificateSha256, string SigningPublicKey)
{
    public HttpClient CreateHttpClient()
    {
        var uri = Validate();
        // With redirects and proxies off, requests go straight to the validated origin and nowhere
        // else. Only TLS 1.2 or 1.3 can be negotiated.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                AcceptCertificate(certificate, errors)
        };
        // Each request times out after six seconds, and a buffered response over 1,048,576 bytes
        // fails.
        return new(handler)
        {
            BaseAddress = uri,
            Timeout = TimeSpan.FromSeconds(6),
            MaxResponseContentBufferSize = 1024 * 1024
        };
    }
    public Uri Validate()
    {
        var uri = new Uri(ServerUrl, UriKind.Absolute);
        // The URL must be a bare HTTPS origin with the root path. Credentials, any other path, a
        // query or a fragment all throw, as does a hash that fails Protocol.IsHash.
        if (uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath != "/" ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
            !Protocol.IsHash(CertificateSha256))
            throw new InvalidDataException("Ungültige HTTPS-Vertrauenskonfiguration.");
        // The key must be a SubjectPublicKeyInfo blob read with no bytes left over and on one
        // fixed named curve. Bad Base64 throws already at decoding.
        using var key = ECDsa.Create();
        var encodedKey = Convert.FromBase64String(SigningPublicKey);
        key.ImportSubjectPublicKeyInfo(encodedKey, out var read);
        if (read != encodedKey.Length ||
            key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
            throw new InvalidDataException("Ungültiger öffentlicher Signaturschlüssel.");
        return uri;
    }
    public bool AcceptCertificate(X509Certificate2? certificate, SslPolicyErrors errors)
    {
        // Only a missing certificate or a name mismatch is rejected here. Chain errors are not
        // checked, so a self-signed certificate passes if its hash matches.
        if (certificate is null ||
            (errors & (SslPolicyErrors.RemoteCertificateNotAvailable |
                       SslPolicyErrors.RemoteCertificateNameMismatch)) != 0) return false;
        var now = DateTime.UtcNow;
        if (now < certificate.NotBefore.ToUniversalTime() || now > certificate.NotAfter.ToUniversalTime())
            return false;
        var expected = Convert.FromHexString(CertificateSha256);
        var actual = certificate.GetCertHash(HashAlgorithmName.SHA256);
        // The stored hex hash is compared with the certificate's SHA-256 hash in constant time.
        // Arrays of different lengths simply compare as unequal.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
