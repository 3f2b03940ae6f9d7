/*
 * Parses and checks a TPM 2.0 key binding and the quotes that key later signs. Read splits an
 * envelope into the key's public area, bound data, an attestation and its RSA signature, and
 * accepts the key only if the attestation names this exact key, covers the bound data's hash and
 * verifies under the key itself. TpmQuote builds the nonce, frames the quote command and checks
 * the signed quote. TpmReader is the shared cursor whose reads consume bytes strictly in order.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;

namespace DalbeLor.LicenseServer;

public sealed record TpmIdentity(byte[] Name,string KeyId,byte[] PublicKey)
{
    public static TpmIdentity Read(byte[] binding)
    {
        // Field order in the envelope is fixed, the two 16-bit values between the attestation and
        // the signature must equal exact constants, and End makes any trailing byte fail.
        var outer=new TpmReader(binding); var publicBlob=outer.Blob(); var boundData=outer.Blob(); var attestation=outer.Blob(); Require(outer.U16()==0x14 && outer.U16()==0xB); var signature=outer.Blob(); outer.End();
        var pub=new TpmReader(publicBlob); Require(pub.U16()==1 && pub.U16()==0xB); var attrs=pub.U32();
        // The attribute word must have every bit of the first mask set and both bits of the second
        // mask clear; any other combination is rejected.
        Require((attrs&(0x2|0x10|0x20|0x10000|0x40000))==(0x2|0x10|0x20|0x10000|0x40000) && (attrs&(0x800|0x20000))==0);
        pub.Blob();
        Require(pub.U16()==0x10); var sym=pub.U16(); Require(sym==0x10 || (sym==0x14 && pub.U16()==0xB)); Require(pub.U16()==2048); var exponent=pub.U32(); Require(exponent is 0 or 65537); var modulus=pub.Blob(); Require(modulus.Length==256 && (modulus[0]&0x80)!=0); pub.End();
        // The name is 34 bytes: the two prefix bytes followed by the 32-byte SHA-256 of the whole
        // public blob, and it must match the name carried inside the attestation.
        var name=new byte[] { 0,0x0B }.Concat(SHA256.HashData(publicBlob)).ToArray();
        var a=new TpmReader(attestation); Require(a.U32()==0xFF544347 && a.U16()==0x801A); a.Blob(); a.Blob(); a.Skip(25); Require(a.Blob().AsSpan().SequenceEqual(name)); Require(a.Blob().AsSpan().SequenceEqual(SHA256.HashData(boundData))); a.End();
        // The key verifies its own attestation, and the exponent is always imported as 65537
        // whichever of the two accepted values was read.
        using var key=RSA.Create(); key.ImportParameters(new RSAParameters { Modulus=modulus, Exponent=new byte[] { 1,0,1 } }); Require(key.VerifyData(attestation,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1));
        return new(name, Convert.ToHexString(SHA256.HashData(publicBlob)),key.ExportSubjectPublicKeyInfo());
    }
    private static void Require(bool value) { if(!value) throw new CryptographicException("Ungültige TPM-2.0-Schlüsselattestierung."); }
}
internal ref struct TpmReader
{
    private ReadOnlySpan<byte> _remaining; public TpmReader(ReadOnlySpan<byte> data)=>_remaining=data;
    internal byte Byte()=>Take(1)[0];
    internal ushort U16()=>System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(Take(2));
    internal uint U32()=>System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(Take(4));
    internal byte[] Blob()=>Take(U16()).ToArray();
    internal void Skip(int size)=>Take(size);
    /// <summary>
    /// Negative or oversized lengths throw instead of slicing, so a bad length prefix cannot read
    /// past the data.
    /// </summary>
    private ReadOnlySpan<byte> Take(int size){ if(size<0 || size>_remaining.Length) throw new CryptographicException("Abgeschnittener TPM-Nachweis."); var item=_remaining[..size]; _remaining=_remaining[size..]; return item; }
    internal void End() { if(!_remaining.IsEmpty) throw new CryptographicException("Unerwartete TPM-Zusatzdaten."); }
}
public static class TpmQuote
{
    public static byte[] Nonce(ValidationRequest request)
    {
        ReadOnlySpan<byte> label="AlriVan.TpmQuote.v1\0"u8;
        var proof=Protocol.DeviceProofData(request);
        // The hashed input is the label, including its trailing zero byte, followed directly by
        // the device proof bytes, giving a 32-byte digest.
        int offset=0; var data=new byte[label.Length+proof.Length]; label.CopyTo(data.AsSpan(offset,label.Length)); offset+=label.Length;
        new ReadOnlySpan<byte>(proof).CopyTo(data.AsSpan(offset,proof.Length)); offset+=proof.Length;
        return SHA256.HashData(data);
    }
    public static void Verify(TpmIdentity identity,string encoded,byte[] nonce)
    {
        var reader=new TpmReader(TpmBinding.Decode(encoded,2048)); var message=reader.Blob(); Require(reader.U16()==0x14 && reader.U16()==0xB); var signature=reader.Blob(); reader.End();
        // The signature is checked with the enrolled key before any field of the message is
        // parsed.
        using var key=RSA.Create(); key.ImportSubjectPublicKeyInfo(identity.PublicKey,out _); Require(key.VerifyData(message,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1));
        var a=new TpmReader(message); Require(a.U32()==0xFF544347 && a.U16()==0x8018); a.Blob(); Require(a.Blob().AsSpan().SequenceEqual(nonce)); a.Skip(25);
        Require(a.U32()==1 && a.U16()==0xB); Require(a.Byte()==0x03 && a.Byte()==0x80 && a.Byte()==0 && a.Byte()==0); Require(a.Blob().Length==32); a.End();
    }
    public static byte[] Command(uint keyHandle,byte[] nonce)
    {
        if(nonce.Length!=32) throw new CryptographicException("Ungültige TPM-Quote-Nonce.");
        var result=new List<byte>{0x80,0x02,0,0,0,0,0,0,0x01,0x58,0,0,0,0,0,0,0,0x09,0x40,0,0,0x09,0,0,0,0,0,0,0x20}; result.AddRange(nonce);
        result.Add(0); result.Add(0x10); result.Add(0);result.Add(0);result.Add(0);result.Add(1);result.Add(0);result.Add(0xB);result.Add(3);result.Add(0x80);result.Add(0);result.Add(0);
        // With a 32-byte nonce the command is 29+32+12=73 bytes, so 73 is written into the size
        // field at offset 2, and the key handle overwrites the four bytes at offset 10.
        var command=result.ToArray(); System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(command.AsSpan(2),(uint)command.Length);System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(command.AsSpan(10),keyHandle); return command;
    }
    public static byte[] Response(byte[] response,int length)
    {
        Require(length>=10 && length<=response.Length); var span=response.AsSpan(0,length);
        Require(System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(span[2..])==length);
        // A nonzero response code at offset 6 is reported in hex before the tag is even checked.
        uint code=System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(span[6..]); if(code!=0) throw new CryptographicException($"TPM-Quote abgewiesen: 0x{code:X8}.");
        Require(length>=14 && System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(span)==0x8002);
        // For a 100-byte response the returned slice starts at offset 14 and may be at most 86
        // bytes long.
        uint sigLength=System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(span[10..]); Require(sigLength>0 && sigLength<=(uint)length-14);
        return span.Slice(14,(int)sigLength).ToArray();
    }
    private static void Require(bool ok) { if(!ok) throw new CryptographicException("Ungültiger TPM-Quote-Nachweis."); }
}
