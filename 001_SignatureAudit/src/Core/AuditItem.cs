namespace SignatureAudit.Core;

/// <summary>
/// One report row per file; strings default to empty so absent values serialise as blank rather
/// than null.
/// </summary>
public sealed class AuditItem
{
    public Severity Severity { get; set; }
    public long SizeBytes { get; set; }
    public string Name { get; set; } = "";
    public string Origin { get; set; } = "";
    public string Kind { get; set; } = "";
    public SignatureState Signature { get; set; } = SignatureState.NotChecked;
    public string Signer { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string FileVersion { get; set; } = "";
    public string ProductVersion { get; set; } = "";
    public string TimestampUtc { get; set; } = "";
    public string TimestampAuthority { get; set; } = "";
    public string CertificateNotBeforeUtc { get; set; } = "";
    public string CertificateExpiresUtc { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Detail { get; set; } = "";
}
