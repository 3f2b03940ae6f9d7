/*
 * Tests the license server's TPM helpers by building TPM-shaped byte structures by hand and
 * feeding them to TpmIdentity, TpmQuote, TpmCredential, TpmBinding and TpmEnrollment. Small
 * big-endian writers compose length-prefixed blobs. One RSA key signs both the key attestation
 * built by Binding and the quotes built by Quote, so the identity read from a binding can verify
 * those quotes. The credential test unwraps the created blob step by step with the endorsement
 * private key, and the last test covers binding proofs, base64 size limits and signed enrollment
 * claims.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using DalbeLor.LicenseServer;

namespace AlriVan.Tests;

// L3: TPM key attestation, quotes, credentials, bindings and enrollment certificates.
public class TpmTests
{
    /// <summary>
    /// Shared by all tests: its public modulus goes into the public area, and its private key signs
    /// attestations and quotes, tying both to one identity.
    /// </summary>
    private static readonly RSA AttestedKey = RSA.Create(2048);

    /// <summary>
    /// Big-endian integer writers; U16 keeps only the low 16 bits through the ushort cast.
    /// </summary>
    private static byte[] U16(int value) { var b = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)value); return b; }
    private static byte[] U32(uint value) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, value); return b; }
    /// <summary>
    /// A sized blob is a 16-bit big-endian length followed by the bytes, e.g. Blob([1]) is 00 01
    /// 01.
    /// </summary>
    private static byte[] Blob(byte[] data) => [.. U16(data.Length), .. data];

    /// <summary>
    /// Public area for AttestedKey, ending with its 2048-bit modulus as a sized blob; the attribute
    /// word is a parameter so a test can set a bit the reader refuses.
    /// </summary>
    private static byte[] PublicArea(uint attributes = 0x2 | 0x10 | 0x20 | 0x10000 | 0x40000)
        => [.. U16(1), .. U16(0xB), .. U32(attributes), .. Blob([]), .. U16(0x10), .. U16(0x10), .. U16(2048), .. U32(0),
            .. Blob(AttestedKey.ExportParameters(false).Modulus!)];

    private static byte[] Binding(uint attributes = 0x2 | 0x10 | 0x20 | 0x10000 | 0x40000)
    {
        var publicArea = PublicArea(attributes);
        var bound = Encoding.UTF8.GetBytes("device key");
        // The key name is the two bytes 0x00 0x0B followed by the SHA-256 of the public area, the
        // value the first test expects back as identity.Name.
        byte[] name = [0, 0xB, .. SHA256.HashData(publicArea)];
        // The attested data embeds that name and the SHA-256 of the bound bytes, so one signature
        // covers both the key and what it is bound to.
        byte[] attestation = [.. U32(0xFF544347), .. U16(0x801A), .. Blob([1]), .. Blob([]), .. new byte[25], .. Blob(name), .. Blob(SHA256.HashData(bound))];
        var signature = AttestedKey.SignData(attestation, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Order read by TpmIdentity.Read: sized public area, sized bound data, sized attestation,
        // two 16-bit fields, then the sized signature.
        return [.. Blob(publicArea), .. Blob(bound), .. Blob(attestation), .. U16(0x14), .. U16(0xB), .. Blob(signature)];
    }

    [Fact]
    public void A_key_attestation_is_read_and_tampering_refused()
    {
        var identity = TpmIdentity.Read(Binding());
        var digest = SHA256.HashData(PublicArea());
        Assert.Equal([0, 0xB, .. digest], identity.Name);
        // KeyId is the upper-case hex of the same public-area digest that follows the name's two
        // prefix bytes.
        Assert.Equal(Convert.ToHexString(digest), identity.KeyId);

        var flipped = Binding();
        // Flipping the last signature byte, adding one more attribute bit and appending a trailing
        // byte are each refused with CryptographicException.
        flipped[^1] ^= 1;
        Assert.Throws<CryptographicException>(() => TpmIdentity.Read(flipped));
        Assert.Throws<CryptographicException>(() => TpmIdentity.Read(Binding(0x2 | 0x10 | 0x20 | 0x10000 | 0x40000 | 0x800)));
        Assert.Throws<CryptographicException>(() => TpmIdentity.Read([.. Binding(), 0]));
    }

    /// <summary>
    /// The nonce field is the hash of the given string, so Request("a") and Request("b") differ
    /// only there.
    /// </summary>
    private static ValidationRequest Request(string nonce)
        => new("K2R-1", Protocol.Hash("hw"), false, "", Protocol.Hash(nonce), null) { ProtectionVersion = 1, TpmKeyId = Protocol.Hash("tpm") };

    private static string Quote(byte[] nonce)
    {
        // The quote's extra data is the nonce, so a quote made for one request fails against
        // another request's nonce.
        byte[] message = [.. U32(0xFF544347), .. U16(0x8018), .. Blob([1]), .. Blob(nonce), .. new byte[25],
            .. U32(1), .. U16(0xB), 3, 0x80, 0, 0, .. Blob(new byte[32])];
        var signature = AttestedKey.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String([.. Blob(message), .. U16(0x14), .. U16(0xB), .. Blob(signature)]);
    }

    [Fact]
    public void Quotes_are_built_read_and_verified_against_the_nonce()
    {
        var identity = TpmIdentity.Read(Binding());
        var nonce = TpmQuote.Nonce(Request("a"));
        // Verify returns nothing; the test passes as long as no exception is thrown.
        TpmQuote.Verify(identity, Quote(nonce), nonce);
        Assert.Throws<CryptographicException>(() => TpmQuote.Verify(identity, Quote(TpmQuote.Nonce(Request("b"))), nonce));

        // The command carries its own total length as 32 bits at offset 2, the key handle at
        // offset 10 and the 32-byte nonce at bytes 29 to 60.
        var command = TpmQuote.Command(0x81000002, nonce);
        Assert.Equal((uint)command.Length, BinaryPrimitives.ReadUInt32BigEndian(command.AsSpan(2)));
        Assert.Equal(0x81000002u, BinaryPrimitives.ReadUInt32BigEndian(command.AsSpan(10)));
        Assert.Equal(nonce, command[29..61]);
        // A nonce shorter than 32 bytes is refused.
        Assert.Throws<CryptographicException>(() => TpmQuote.Command(1, new byte[31]));

        // A success response: 16-bit tag, total size 20, return code 0, then six payload bytes; 2
        // + 4 + 4 + 4 + 6 = 20.
        byte[] response = [.. U16(0x8002), .. U32(20), .. U32(0), .. U32(6), 1, 2, 3, 4, 5, 6];
        // With 20 passed, two trailing bytes beyond the declared size are ignored; passing 19
        // makes Response throw.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, TpmQuote.Response([.. response, 0, 0], 20));
        Assert.Throws<CryptographicException>(() => TpmQuote.Response(response, 19));
        // A nonzero return code appears as eight-digit hex in the exception message.
        byte[] error = [.. U16(0x8001), .. U32(10), .. U32(0x921)];
        Assert.Contains("0x00000921", Assert.Throws<CryptographicException>(() => TpmQuote.Response(error, 10)).Message);
    }

    /// <summary>
    /// Counter-mode KDF over HMAC-SHA256: counter 1, the ASCII label, a zero byte, the context and
    /// the output size in bits, cut to bits / 8 bytes; one round covers up to 256 bits.
    /// </summary>
    private static byte[] Kdf(byte[] key, string label, byte[] context, int bits)
        => HMACSHA256.HashData(key, (byte[])[.. U32(1), .. Encoding.ASCII.GetBytes(label), 0, .. context, .. U32((uint)bits)])[..(bits / 8)];

    /// <summary>
    /// MGF1 with SHA-256: hashes seed plus a 32-bit counter for ceil(length / 32) rounds; for 223
    /// that is 7 rounds, 224 bytes, cut to 223.
    /// </summary>
    private static byte[] Mask(byte[] seed, int length)
        => Enumerable.Range(0, (length + 31) / 32).SelectMany(i => SHA256.HashData([.. seed, .. U32((uint)i)])).Take(length).ToArray();

    [Fact]
    public void A_credential_unwraps_with_the_endorsement_key_to_the_secret()
    {
        using var endorsement = RSA.Create(2048);
        byte[] name = [0, 0xB, .. RandomNumberGenerator.GetBytes(32)];
        var secret = RandomNumberGenerator.GetBytes(32);
        var blob = TpmCredential.Create(endorsement, name, secret);

        // The blob is a sized pair (integrity HMAC plus encrypted secret) followed by a sized
        // 256-byte RSA-wrapped seed, matching the 2048-bit key.
        var pairLength = BinaryPrimitives.ReadUInt16BigEndian(blob);
        var pair = blob[2..(2 + pairLength)];
        var wrapped = blob[(4 + pairLength)..];
        Assert.Equal(256, BinaryPrimitives.ReadUInt16BigEndian(blob.AsSpan(2 + pairLength)));
        // Raw RSA, then OAEP-SHA256 with the label "IDENTITY\0".
        var p = endorsement.ExportParameters(true);
        // Raw RSA decryption m = c^d mod n, with big-endian unsigned conversions both ways.
        var em = BigInteger.ModPow(new(wrapped, true, true), new(p.D!, true, true), new(p.Modulus!, true, true)).ToByteArray(true, true);
        // Left-pads to 255 bytes, the OAEP block without its leading zero byte, which the integer
        // conversion drops.
        em = [.. new byte[255 - em.Length], .. em];
        // OAEP unmasking: the 32-byte masked seed is XORed with MGF1 of the 223-byte rest, then
        // the rest with MGF1 of that seed.
        var seed = em[..32].Zip(Mask(em[32..], 32), (a, b) => (byte)(a ^ b)).ToArray();
        var block = em[32..].Zip(Mask(seed, 223), (a, b) => (byte)(a ^ b)).ToArray();
        Assert.Equal(SHA256.HashData("IDENTITY\0"u8), block[..32]);
        // The 0x01 separator sits 17 bytes from the end, leaving the last 16 bytes as the
        // credential seed.
        Assert.Equal(1, block[^17]);
        var credentialSeed = block[^16..];

        // The pair holds a sized HMAC, keyed from the seed with label INTEGRITY over ciphertext
        // then name, followed by the encrypted secret.
        var outerLength = BinaryPrimitives.ReadUInt16BigEndian(pair);
        var encrypted = pair[(2 + outerLength)..];
        Assert.Equal(HMACSHA256.HashData(Kdf(credentialSeed, "INTEGRITY", [], 256), (byte[])[.. encrypted, .. name]), pair[2..(2 + outerLength)]);
        using var aes = Aes.Create();
        // The AES-128 key uses label STORAGE with the name as context; the decryption below uses
        // CFB with a zero IV.
        aes.Key = Kdf(credentialSeed, "STORAGE", name, 128);
        // The ciphertext is zero-padded to 48 bytes, and only the first 34 plain bytes, the sized
        // 32-byte secret, are compared.
        var plain = aes.DecryptCfb((byte[])[.. encrypted, .. new byte[48 - encrypted.Length]], new byte[16], PaddingMode.None, 128);
        Assert.Equal([.. U16(32), .. secret], plain[..34]);

        using var small = RSA.Create(1024);
        // A 1024-bit endorsement key and a name one byte short are both refused.
        Assert.Throws<CryptographicException>(() => TpmCredential.Create(small, name, secret));
        Assert.Throws<CryptographicException>(() => TpmCredential.Create(endorsement, name[..33], secret));
    }

    [Fact]
    public void Binding_proofs_sizes_and_enrollment_certificates()
    {
        var request = Request("a");
        var secret = RandomNumberGenerator.GetBytes(32);
        // The proof is deterministic for one secret and request and changes with the request's
        // nonce.
        Assert.Equal(TpmBinding.Proof(secret, request), TpmBinding.Proof(secret, request));
        Assert.NotEqual(TpmBinding.Proof(secret, request), TpmBinding.Proof(secret, Request("b")));
        // Decode accepts exactly the limit; it refuses 301 bytes, empty input, and 408 'A'
        // characters, which decode to 306 bytes.
        Assert.Equal(300, TpmBinding.Decode(Convert.ToBase64String(new byte[300]), 300).Length);
        Assert.Throws<CryptographicException>(() => TpmBinding.Decode(Convert.ToBase64String(new byte[301]), 300));
        Assert.Throws<CryptographicException>(() => TpmBinding.Decode(new string('A', 408), 300));
        Assert.Throws<CryptographicException>(() => TpmBinding.Decode("", 300));

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var issued = DateTimeOffset.UtcNow;
        var claims = new TpmEnrollmentClaims(TpmEnrollment.Domain, Protocol.Hash("k"), Protocol.Hash("h"), Protocol.Hash("d"), issued, issued.AddYears(1));
        // Verify returns claims equal to those signed when signature and public key match.
        Assert.Equal(claims, TpmEnrollment.Verify(TpmEnrollment.Sign(claims, key), publicKey));
        // A validity one second longer than a year is refused despite a good signature, as is a
        // signature by another key.
        Assert.Throws<CryptographicException>(() => TpmEnrollment.Verify(TpmEnrollment.Sign(claims with { ExpiresUtc = issued.AddYears(1).AddSeconds(1) }, key), publicKey));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Throws<CryptographicException>(() => TpmEnrollment.Verify(TpmEnrollment.Sign(claims, other), publicKey));
    }
}
