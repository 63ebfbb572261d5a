using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace SignatureAudit.Interop;

internal static class CmsNative
{
    /// <summary>
    /// These structs are laid out sequentially, so field order and types fix their layout; nint
    /// fields make it differ between 32-bit and 64-bit.
    /// </summary>
    internal struct Blob
    {
        /// <summary>
        /// Number of bytes at pbData.
        /// </summary>
        public uint cbData;
        public nint pbData;
    }

    internal struct Algorithm
    {
        public nint pszObjId;
        public Blob Parameters;
    }

    internal struct Attribute
    {
        public nint pszObjId;
        public uint cValue;
        public nint rgValue;
    }

    internal struct Attributes
    {
        /// <summary>
        /// Number of entries at rgAttr.
        /// </summary>
        public uint cAttr;
        public nint rgAttr;
    }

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
