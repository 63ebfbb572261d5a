/*
 * Extracts the generation time from an RFC 3161 timestamp token stored as an unauthenticated
 * attribute of a CMS signer. TryReadRfc3161 walks the native attribute array behind a signer-info
 * pointer and passes the first matching value's bytes to DecodeToken. DecodeToken parses the ASN.1
 * down to the TSTInfo genTime. Only the structure is read, and the token's signature is not
 * checked here.
 */
using System.Formats.Asn1;
using System.Runtime.InteropServices;
using SignatureAudit.Interop;

namespace SignatureAudit.Core;

public static class TimestampReader
{
    /// <summary>
    /// These OIDs are compared as dotted strings, the form PtrToStringAnsi returns for the
    /// attribute's OID.
    /// </summary>
    private const string Rfc3161Oid = "1.3.6.1.4.1.311.3.3.1";
    private const string SignedDataOid = "1.2.840.113549.1.7.2";
    private const string TstInfoOid = "1.2.840.113549.1.9.16.1.4";

    /// <summary>
    /// Čas z RFC 3161 tokenu v neautentizovaných atributech podepisujícího; null bez tokenu.
    /// </summary>
    public static DateTimeOffset? TryReadRfc3161(IntPtr psSigner)
    {
        if (psSigner == IntPtr.Zero)
            return null;
        var signer = Marshal.PtrToStructure<CmsNative.SignerInfo>(psSigner);
        var size = Marshal.SizeOf<CmsNative.Attribute>();
        // Attributes are contiguous, so element i sits at rgAttr plus i times the Attribute size;
        // on 64-bit the size is 24, so i = 2 is at offset 48.
        for (var i = 0; i < signer.UnauthAttrs.cAttr; i++)
        {
            var attribute = Marshal.PtrToStructure<CmsNative.Attribute>(signer.UnauthAttrs.rgAttr + i * size);
            if (attribute.cValue == 0 || Marshal.PtrToStringAnsi(attribute.pszObjId) != Rfc3161Oid)
                continue;
            // Only the first value of the matching attribute is decoded, and the first match ends
            // the search even when decoding returns null.
            var value = Marshal.PtrToStructure<CmsNative.Blob>(attribute.rgValue);
            var bytes = new byte[value.cbData];
            Marshal.Copy(value.pbData, bytes, 0, bytes.Length);
            return DecodeToken(bytes);
        }
        return null;
    }

    /// <summary>Čtení genTime z RFC 3161 tokenu.</summary>
    private static DateTimeOffset? DecodeToken(byte[] bytes)
    {
        try
        {
            // Walks ContentInfo, then the explicit [0] SignedData, skipping the version and the
            // digest-algorithm set. eContentType must be TSTInfo, otherwise the result is null.
            var reader = new AsnReader(bytes, AsnEncodingRules.BER);
            var contentInfo = reader.ReadSequence();
            if (contentInfo.ReadObjectIdentifier() != SignedDataOid)
                return null;

            var signedData = contentInfo.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
            var signedContent = signedData.ReadSequence();
            signedContent.ReadInteger();
            signedContent.ReadSetOf();
            var encapContent = signedContent.ReadSequence();
            if (encapContent.ReadObjectIdentifier() != TstInfoOid)
                return null;

            var tagged = encapContent.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
            var content = tagged.ReadOctetString();
            // The octet string holds a separately encoded TSTInfo. Version, policy, messageImprint
            // and serialNumber are skipped to reach genTime.
            var tstInfo = new AsnReader(content, AsnEncodingRules.BER).ReadSequence();
            tstInfo.ReadInteger();
            tstInfo.ReadObjectIdentifier();
            tstInfo.ReadSequence();
            tstInfo.ReadInteger();
            return tstInfo.ReadGeneralizedTime();
        }
        catch (AsnContentException)
        {
            // Malformed or unexpected ASN.1 yields null, which leaves the caller's fallback time
            // in place.
            return null;
        }
    }
}
