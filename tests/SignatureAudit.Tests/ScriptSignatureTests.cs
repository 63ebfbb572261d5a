/*
 * Runs the audit tool offline on a folder of three PowerShell scripts: one unsigned, one signed by
 * the test PKI and one whose body was edited after signing. It checks the state each script gets
 * in the JSON report, and the exit code.
 */
using System.Text.Json;
using SignatureAudit.Core;
using Xunit;

namespace SignatureAudit.Tests;

public class ScriptSignatureTests
{
    [Fact]
    public async Task AuditReportsUnsignedSignedAndChangedScripts()
    {
        using var temp = new TempFolder();
        var input = Directory.CreateDirectory(temp.File("input")).FullName;
        File.WriteAllText(temp.File("source.ps1"), "Write-Output 'ahoj'\r\n");
        File.Copy(temp.File("source.ps1"), Path.Combine(input, "plain.ps1"));
        TestPki.Sign(temp.File("source.ps1"), Path.Combine(input, "signed.ps1"));
        // The script is signed outside the input folder and only an edited copy is placed there,
        // so the signature block stays but no longer matches the text.
        TestPki.Sign(temp.File("source.ps1"), temp.File("changed.ps1"));
        File.WriteAllText(Path.Combine(input, "changed.ps1"), File.ReadAllText(temp.File("changed.ps1")).Replace("ahoj", "nazdar"));
        var json = temp.File("report.json");

        var (code, _, _) = await Tool.AuditAsync(input, "--offline", "--report", json);

        var items = JsonSerializer.Deserialize<AuditReport>(File.ReadAllText(json))!.Items.ToDictionary(i => i.Name);
        Assert.Equal(SignatureState.Unsigned, items["plain.ps1"].Signature);
        Assert.Equal(Severity.Warning, items["plain.ps1"].Severity);
        Assert.Equal(SignatureState.Valid, items["signed.ps1"].Signature);
        Assert.Contains("CN=SignatureAudit Test Signer", items["signed.ps1"].Signer);
        Assert.Equal(SignatureState.Invalid, items["changed.ps1"].Signature);
        // With a warning and an invalid signature in the report, the tool is expected to exit with
        // 1.
        Assert.Equal(1, code);
    }
}
