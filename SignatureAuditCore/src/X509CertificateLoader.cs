#if NETFRAMEWORK
using System.Security.Cryptography.X509Certificates;

namespace SignatureAudit.Core;

/// <summary>
/// .NET Framework has no X509CertificateLoader; the certificate constructor does the same work.
/// </summary>
internal static class X509CertificateLoader
{
    internal static X509Certificate2 LoadCertificate(byte[] data) => new(data);
}
#endif
