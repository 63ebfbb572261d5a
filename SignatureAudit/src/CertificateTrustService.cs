/*
 * Registers the running program's signing certificate in the current user's Trusted Publishers
 * store and returns a result record instead of throwing. The certificate is read through
 * UpdateService. A thumbprint already in the store counts as success without a second add, and a
 * store failure comes back with Success false and the exception message.
 */
using System.Security.Cryptography.X509Certificates;
using SignatureAudit.Updates;

namespace SignatureAudit;

/// <summary>
/// CertificateThumbprint is null only when the program has no signing certificate.
/// </summary>
public sealed record CertificateTrustResult(bool Success, string Message, string? CertificateThumbprint);

public sealed class CertificateTrustService
{
    /// <summary>
    /// Adds the certificate that signs this program's file to the current user's Trusted
    /// Publishers store. An unsigned program or a store error gives Success false.
    /// </summary>
    public CertificateTrustResult RegisterCurrentApplicationCertificate()
    {
        var certificate = UpdateService.ReadRunningCertificate();
        if (certificate is null)
            return new CertificateTrustResult(false, "Program není podepsán, není co registrovat.", null);

        // Disposes the certificate on every return path, including the catch.
        using (certificate)
        {
            try
            {
                using var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                // validOnly false makes an expired or untrusted copy count as already present, so
                // it is not added twice.
                if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0)
                    return new CertificateTrustResult(true, "Certifikát programu už je mezi důvěryhodnými vydavateli.", certificate.Thumbprint);

                store.Add(certificate);
                return new CertificateTrustResult(true, "Certifikát programu byl přidán mezi důvěryhodné vydavatele.", certificate.Thumbprint);
            }
            catch (Exception ex)
            {
                // The thumbprint is still returned so the failed result names the certificate.
                return new CertificateTrustResult(false, "Certifikát se nepodařilo přidat mezi důvěryhodné vydavatele: " + ex.Message, certificate.Thumbprint);
            }
        }
    }
}
