/*
 * Data shapes shared by the audit: a file source, one result row per inspected file, and the
 * report that gathers rows with run totals and diagnostics.
 */
namespace SignatureAudit.Core;

public sealed record FileSource(string Path, string Origin, string DisplayName, int Depth);

/// <summary>
/// String properties default to empty rather than null, which the filters rely on when searching
/// and testing for missing timestamps; Signature starts as NotChecked, which the kind filter
/// reports as an analysis error.
/// </summary>
public sealed class AuditItem
{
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
    public Severity Severity { get; set; }
    public long SizeBytes { get; set; }
}

public sealed class AuditReport
{
    /// <summary>
    /// Taken from the assembly version as three components, or "unknown" when none is set.
    /// </summary>
    public string Version { get; set; } = typeof(AuditReport).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public List<string> Inputs { get; set; } = [];
    public int ScannedFiles { get; set; }
    public int SkippedNonExecutable { get; set; }
    public bool Incomplete { get; set; }
    public bool Passed { get; set; }
    /// <summary>
    /// Starts at 2, and CreatedUtc at construction time, so a report whose values are never set
    /// keeps these.
    /// </summary>
    public int ExitCode { get; set; } = 2;
    public List<AuditItem> Items { get; set; } = [];
    public List<string> Diagnostics { get; set; } = [];
    public string Caveat { get; set; } = "Ověřuje podpisy Authenticode dle zásad Windows Generic Verify V2 (WinVerifyTrust); neověřuje reputaci SmartScreen/Defender ani firemní zásady WDAC/AppLocker. Podpisy pouze v katalogu Windows mohou vyžadovat dodatečné ověření katalogu. Silný název .NET není podpis Authenticode. Není-li zjištěno důvěryhodné časové razítko, datum podpisu se nevymýšlí.";
}
