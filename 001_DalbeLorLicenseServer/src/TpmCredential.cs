/*
 * Defines the request and response records for a TPM-backed device challenge, an HMAC proof over
 * device data and a size-bounded Base64 decoder, and builds an encrypted credential blob bound to
 * a key name. TpmCredential.Create draws a random seed and derives an AES key and an HMAC key from
 * it. It encrypts the length-prefixed secret in a CFB-style loop, tags the ciphertext together
 * with the name, and encrypts the seed to the supplied 2048-bit RSA key with hand-built OAEP. Only
 * the public half of that key is exported, and the seed and derived keys are zeroed when Create
 * exits.
 */
using System.Collections.Immutable;
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace DalbeLor.LicenseServer;

public sealed record DeviceProtectionRequest(bool AllowSoftware,string Reason);

public sealed record TpmChallengeRequest(string HardwareId,string DevicePublicKey,string ClientNonce,
    string IdentityBinding,string EndorsementCertificate)
{
    public TpmEnrollmentCertificate? Enrollment { get; init; }
}

public sealed record TpmChallengeResponse(string Nonce,int ValidForSeconds,string Credential,string KeyId)
{
    public string Mode { get; init; } = "activation";
}

public static class TpmBinding
{
    /// <summary>
    /// The trailing NUL is part of the HMAC input, so a verifier must include it byte for byte.
    /// </summary>
    public const string ProofDomain="AlriVan.TpmActivation.v1\0";
    public static string Proof(byte[] secret,ValidationRequest request)=>Convert.ToBase64String(HMACSHA256.HashData(
        secret,Encoding.UTF8.GetBytes(ProofDomain).Concat(Protocol.DeviceProofData(request)).ToArray()));
    public static byte[] Decode(string value,int maximum)
    {
        // Text length is checked before decoding so oversized input is refused without decoding
        // it; with maximum 256 the limit is 256*4/3+4 = 345 characters.
        if(value==null||value.Length>maximum*4/3+4)throw new CryptographicException("TPM-Nachweis zu groß.");
        var data=Convert.FromBase64String(value);
        // Empty decoded data is rejected as well as data longer than maximum.
        if(data.Length==0||data.Length>maximum)throw new CryptographicException("Ungültige TPM-Datenlänge.");
        return data;
    }
}

public static class TpmCredential
{
    public static byte[] Create(RSA endorsementKey,byte[] name,byte[] secret)
    {
        // Only a 256-byte modulus, a 34-byte name starting with bytes 0 and 11, and a 32-byte
        // secret are accepted; anything else throws before any key material is created.
        if(endorsementKey.KeySize!=2048||name.Length!=34||name[0]!=0||name[1]!=11||secret.Length!=32)
            throw new CryptographicException("Nicht unterstützte TPM-Credential-Parameter.");
        var seed=RandomNumberGenerator.GetBytes(16);
        var storage=Derive(seed,"STORAGE",name,128);
        var hmac=Derive(seed,"INTEGRITY",[],256);
        try
        {
            using var aes=Aes.Create();aes.Key=storage;
            var plain=Pack(secret);
            var encrypted=new byte[plain.Length];
            // The zero-filled feedback block is the starting value; each round encrypts it to get
            // a keystream mask and, after a full 16-byte chunk, that chunk's ciphertext becomes
            // the next block. The packed 34-byte secret runs as chunks of 16, 16 and 2 bytes.
            var block=new byte[16];
            for(int offset=0;offset<plain.Length;offset+=16)
            {
                var mask=aes.EncryptEcb(block,PaddingMode.None);
                var length=Math.Min(16,plain.Length-offset);
                for(int i=0;i<length;i++)encrypted[offset+i]=(byte)(plain[offset+i]^mask[i]);
                if(length==16)encrypted.AsSpan(offset,16).CopyTo(block);
            }
            CryptographicOperations.ZeroMemory(plain);
            // The tag covers the ciphertext followed by the name, so the blob only verifies
            // against that exact name.
            var outer=HMACSHA256.HashData(hmac,encrypted.Concat(name).ToArray());
            var protectedSeed=Oaep(endorsementKey.ExportParameters(false),seed);
            // Result is the length-prefixed pair (length-prefixed tag plus ciphertext) followed by
            // the length-prefixed encrypted seed.
            var pair=Pack(Pack(outer).Concat(encrypted).ToArray());
            var key=Pack(protectedSeed);
            return pair.Concat(key).ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(seed);
            CryptographicOperations.ZeroMemory(storage);
            CryptographicOperations.ZeroMemory(hmac);
        }
    }
    /// <summary>
    /// Single-counter HMAC-SHA256 derivation over counter 1, label, a zero byte, context and the
    /// output size in bits; the 32-byte result is cut to bits/8, so bits must not exceed 256.
    /// </summary>
    private static byte[] Derive(byte[] key,string label,byte[] context,int bits)
    {
        var count=new byte[4];BinaryPrimitives.WriteInt32BigEndian(count,1);
        var size=new byte[4];BinaryPrimitives.WriteInt32BigEndian(size,bits);
        var message=new List<byte>();
        message.AddRange(count);message.AddRange(Encoding.ASCII.GetBytes(label));message.Add(0);
        message.AddRange(context);message.AddRange(size);
        return HMACSHA256.HashData(key,message.ToArray())[..(bits/8)];
    }
    private static byte[] Oaep(RSAParameters key,byte[] message)
    {
        // Builds the data block hash(label), zeros, 0x01, message; for a 256-byte modulus it is
        // 223 bytes, so a 16-byte seed lands at offset 207 after the 0x01 at 206.
        int size=key.Modulus!.Length,hashLength=32,pad=size-hashLength-1;
        var data=new byte[pad];SHA256.HashData("IDENTITY\0"u8).CopyTo(data,0);
        data[data.Length-message.Length-1]=1;message.CopyTo(data,data.Length-message.Length);
        var seed=RandomNumberGenerator.GetBytes(hashLength);
        try
        {
            // Data is masked with the random seed first, then the seed with the masked data;
            // swapping the order would make the block undecodable.
            XorMask(data,seed);XorMask(seed,data);
            // The leading zero byte keeps the encoded value below the modulus before raw RSA with
            // the public exponent.
            var value=new BigInteger(new[]{(byte)0}.Concat(seed).Concat(data).ToArray(),true,true);
            var protectedKey=BigInteger.ModPow(value,new BigInteger(key.Exponent!,true,true),
                new BigInteger(key.Modulus!,true,true)).ToByteArray(true,true);
            // The ModPow result drops leading zero bytes, so it is right-aligned into a
            // modulus-sized buffer.
            var padded=new byte[size];protectedKey.CopyTo(padded,size-protectedKey.Length);return padded;
        }
        finally{CryptographicOperations.ZeroMemory(seed);CryptographicOperations.ZeroMemory(data);}
    }
    private static void XorMask(byte[] target,byte[] seed)
    {
        var counter=new byte[4];
        for(int offset=0;offset<target.Length;offset+=32)
        {
            // Counter is the chunk index from 0; a 223-byte target uses counters 0 to 6, the last
            // chunk being 31 bytes.
            BinaryPrimitives.WriteInt32BigEndian(counter,offset/32);
            var mask=SHA256.HashData(seed.Concat(counter).ToArray());
            for(int i=0;i<Math.Min(32,target.Length-offset);i++)target[offset+i]^=mask[i];
        }
    }
    private static byte[] Pack(byte[] bytes)
    {
        // Prefix is a two-byte big-endian length; the checked cast throws for inputs over 65535
        // bytes.
        var packed=new byte[bytes.Length+2];BinaryPrimitives.WriteUInt16BigEndian(packed,checked((ushort)bytes.Length));
        bytes.CopyTo(packed,2);return packed;
    }
}
