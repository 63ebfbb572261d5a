/*
 * Checks PE signature verification end to end. The audit tool runs offline on signed, unsigned,
 * altered and untrusted DLLs, and the JSON report gives each one's state, severity and certificate
 * details. SignatureVerifier.ReadSigningCertificate is also called directly. The Audit helper keys
 * items by name, so each audited file needs a distinct name.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SignatureAudit.Core;
using Xunit;

namespace SignatureAudit.Tests;

public class WinTrustStandInTests
{
    private static async Task<(int Code, Dictionary<string, AuditItem> Items)> Audit(TempFolder temp, params string[] files)
    {
        var (code, _, _) = await Tool.AuditAsync(["--offline", "--report", temp.File("report.json"), .. files]);
        var report = JsonSerializer.Deserialize<AuditReport>(File.ReadAllText(temp.File("report.json")))!;
        return (code, report.Items.ToDictionary(i => i.Name));
    }

    [Fact]
    public async Task AuditReportsSignedUnsignedChangedAndUntrustedPe()
    {
        using var temp = new TempFolder();
        // The same plain.dll stays unsigned and is also signed into signed.dll.
        TestPki.Sign(Tool.CopyPe(temp.File("plain.dll")), temp.File("signed.dll"));
        var bytes = File.ReadAllBytes(temp.File("signed.dll"));
        // Flipping one bit at offset 1024 changes the signed bytes, so verification of changed.dll
        // is expected to fail.
        bytes[1024] ^= 1;
        File.WriteAllBytes(temp.File("changed.dll"), bytes);
        // Signing under the unknown root gives a well-formed signature whose chain does not reach
        // the test root.
        TestPki.Sign(temp.File("plain.dll"), temp.File("untrusted.dll"), unknownRoot: true);
        using var signer = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(TestPki.Folder, "signer.crt"));
        // Produces the report's UTC text format, so certificate dates can be compared as strings.
        string Utc(DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'");

        var (code, items) = await Audit(temp, temp.File("signed.dll"), temp.File("plain.dll"), temp.File("changed.dll"));

        var signed = items["signed.dll"];
        Assert.Equal((SignatureState.Valid, Severity.Info), (signed.Signature, signed.Severity));
        Assert.Equal(("SignatureAudit Test Signer", "CN=SignatureAudit Test Root", "SignatureAudit Test TSA"),
                     (signed.Signer, signed.Issuer, signed.TimestampAuthority));
        Assert.Equal((Utc(signer.NotBefore), Utc(signer.NotAfter)), (signed.CertificateNotBeforeUtc, signed.CertificateExpiresUtc));
        var stamped = DateTime.ParseExact(signed.TimestampUtc, "yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
        // The timestamp was taken when the file was signed during this test. It must lie within
        // the last ten minutes, with one minute allowed for clock differences.
        Assert.InRange(stamped, DateTime.UtcNow.AddMinutes(-10), DateTime.UtcNow.AddMinutes(1));
        Assert.Equal((SignatureState.Unsigned, Severity.Warning), (items["plain.dll"].Signature, items["plain.dll"].Severity));
        Assert.Equal((SignatureState.Invalid, Severity.Error), (items["changed.dll"].Signature, items["changed.dll"].Severity));
        Assert.Equal(1, code);

        (code, items) = await Audit(temp, temp.File("untrusted.dll"));

        // Audited alone in a second run, the untrusted file is expected to be Unverifiable and to
        // yield exit code 2.
        Assert.Equal(SignatureState.Unverifiable, items["untrusted.dll"].Signature);
        Assert.Equal(2, code);
    }

    [Fact]
    public void ReadSigningCertificateReturnsSignerAndThrowsForUnsignedFile()
    {
        using var temp = new TempFolder();
        TestPki.Sign(Tool.CopyPe(temp.File("plain.dll")), temp.File("signed.dll"));
        using var expected = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(TestPki.Folder, "signer.crt"));

        using var certificate = SignatureVerifier.ReadSigningCertificate(temp.File("signed.dll"));

        Assert.Equal(expected.Thumbprint, certificate.Thumbprint);
        // A file without a signature is expected to make the call throw rather than return a
        // certificate.
        Assert.Throws<CryptographicException>(() => SignatureVerifier.ReadSigningCertificate(temp.File("plain.dll")));
    }
}
