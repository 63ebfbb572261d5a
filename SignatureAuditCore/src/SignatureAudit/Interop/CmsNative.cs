/*
 * Managed mirrors of the native CMS signer-info structures, used by TimestampReader to read a
 * signer's unauthenticated attributes through Marshal.PtrToStructure. Sequential layout keeps the
 * declared field order, and pointer fields use nint so their width follows the process, 32 or 64
 * bit.
 */
using System.Runtime.InteropServices;
namespace SignatureAudit.Interop;

internal static class CmsNative
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct Blob { public uint cbData; public nint pbData; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct Attribute
    {
        public nint pszObjId;
        public uint cValue;
        public nint rgValue;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct Attributes
    {
        public uint cAttr;
        public nint rgAttr;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct Algorithm
    {
        public nint pszObjId;
        public Blob Parameters;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct SignerInfo
    {
        public uint dwVersion;
        public Blob Issuer;
        public Blob SerialNumber;
        public Algorithm HashAlgorithm;
        public Algorithm HashEncryptionAlgorithm;
        public Blob EncryptedHash;
        public Attributes AuthAttrs;
        public Attributes UnauthAttrs;
    }
}
