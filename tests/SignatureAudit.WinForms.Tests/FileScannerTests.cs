/*
 * Drives FileScanner over a small folder tree with a real SignatureInspector and records each
 * callback as a line. One assertion then fixes both which events occur and their order. The input
 * for signing lives in a separate TempFolder, so it is not part of the scanned tree.
 */
using SignatureAudit.Tests;
using Xunit;

namespace SignatureAudit.WinForms.Tests;

public class FileScannerTests
{
    [Fact]
    public async Task ScanReportsFoldersBeforeTheirFilesAndChecksEachExeAndDll()
    {
        using var pki = new TempFolder();
        using var temp = new TempFolder();
        var sub = Directory.CreateDirectory(temp.File("b")).FullName;
        var deeper = Directory.CreateDirectory(Path.Combine(sub, "c")).FullName;
        var unsigned = Tool.CopyPe(temp.File("a.exe"));
        var signed = Path.Combine(sub, "signed.dll");
        TestPki.Sign(Tool.CopyPe(pki.File("in.dll")), signed);
        File.WriteAllText(Path.Combine(sub, "notes.txt"), "x");

        var events = new List<string>();
        var results = new Dictionary<string, FileScanResult>();
        var scanner = new FileScanner(new SignatureInspector());
        await scanner.ScanAsync(
            temp.Path,
            directory => events.Add("D " + directory),
            file => events.Add("A " + file.FullPath + " " + file.SignatureIcon),
            file => { events.Add("U " + file.FullPath); results[file.FullPath] = file; },
            warning => events.Add("W " + warning),
            CancellationToken.None);

        // Expected order: each folder before its files, and each file added with the pending icon,
        // then updated once checked, before the next file starts. The text file is skipped, the
        // empty folder c is still reported, and no warning occurs.
        Assert.Equal(
            new[]
            {
                "D " + temp.Path, "A " + unsigned + " …", "U " + unsigned,
                "D " + sub, "A " + signed + " …", "U " + signed, "D " + deeper
            },
            events);
        var good = results[signed];
        Assert.True(good.IsSigned, good.StatusText);
        Assert.Equal(("Valid", "✓", "DLL"), (good.SignatureStatus, good.SignatureIcon, good.Extension));
        Assert.StartsWith("SignatureAudit Test Signer; vydal: SignatureAudit Test Root", good.SignatureText);
        Assert.StartsWith("SignatureAudit Test TSA", good.TimestampText);
        var bad = results[unsigned];
        Assert.False(bad.IsSigned);
        Assert.Equal(("NotSigned", "✗", "Nepodepsáno", "Razítko nenalezeno"), (bad.SignatureStatus, bad.SignatureIcon, bad.SignatureText, bad.TimestampText));

        // An already cancelled token is expected to stop the scan with OperationCanceledException
        // or a type derived from it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scanner.ScanAsync(
            temp.Path, _ => { }, _ => { }, _ => { }, _ => { }, new CancellationToken(true)));
    }
}
