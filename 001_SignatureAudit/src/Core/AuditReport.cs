namespace SignatureAudit.Core;

/// <summary>
/// Aggregate audit result; ExitCode starts at 2 so a run that never sets a verdict does not read as
/// passed.
/// </summary>
public sealed class AuditReport
{
    public int ScannedFiles { get; set; }
    public int SkippedNonExecutable { get; set; }
    public bool Incomplete { get; set; }
    public bool Passed { get; set; }
    /// <summary>
    /// Three-part assembly version, or "unknown" when it has none.
    /// </summary>
    public string Version { get; set; } = typeof(AuditReport).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public List<string> Inputs { get; set; } = new();
    public List<AuditItem> Items { get; set; } = new();
    public List<string> Diagnostics { get; set; } = new();
    public int ExitCode { get; set; } = 2;
    /// <summary>
    /// User-facing limits of what the check covers, shown in Czech.
    /// </summary>
    public string Caveat { get; set; } = "Ověřuje podpisy Authenticode dle zásad Windows Generic Verify V2 (WinVerifyTrust); neověřuje reputaci SmartScreen/Defender ani firemní zásady WDAC/AppLocker. Podpisy pouze v katalogu Windows mohou vyžadovat dodatečné ověření katalogu. Silný název .NET není podpis Authenticode. Není-li zjištěno důvěryhodné časové razítko, datum podpisu se nevymýšlí.";
}
