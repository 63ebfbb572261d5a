/*
 * Unit tests for the core rules: the audit filters, the report writer and the file classifier.
 * Each is called directly through its static API, without running the command-line tool. The
 * filter test builds five items and checks one option at a time against a fixed clock. The writer
 * and classifier tests work on files in a TempFolder that is removed when disposed.
 */
using System.Text.Json;
using SignatureAudit.Core;
using Xunit;

namespace SignatureAudit.Tests;

public class CoreRulesTests
{
    /// <summary>
    /// Builds an item with only the fields the filters and the writer read; the expiry, timestamp
    /// and hash are left empty unless given, and dates use the report's UTC text format.
    /// </summary>
    private static AuditItem Item(string name, SignatureState state, Severity severity = Severity.Info,
        string kind = "PE DLL", string expires = "", string timestamp = "", string sha = "")
        => new() { Name = name, Signature = state, Severity = severity, Kind = kind,
                   CertificateExpiresUtc = expires, TimestampUtc = timestamp, Sha256 = sha, Origin = "o" };

    [Fact]
    public void AuditFiltersApplyKindSigningExpiryLevelSearchAndDuplicates()
    {
        // A fixed clock keeps the expiry cases stable: a.dll expires 19 days after it, b.exe
        // expired 31 days before it and d.msi expires 73 days after it.
        var now = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var items = new List<AuditItem>
        {
            Item("a.dll", SignatureState.Valid, expires: "2026-01-20 00:00:00 UTC", timestamp: "2025-01-01 00:00:00 UTC", sha: "AA"),
            Item("b.exe", SignatureState.Valid, Severity.Warning, "PE EXE", "2025-12-01 00:00:00 UTC", sha: "AA"),
            Item("c.sys", SignatureState.Unsigned, Severity.Warning, "PE SYS", sha: "BB"),
            Item("d.msi", SignatureState.Invalid, Severity.Error, "MSI/MSP databáze", "2026-03-15 00:00:00 UTC"),
            Item("Media", SignatureState.NotChecked, Severity.Error, "Media"),
        };
        // Joins the names in result order, so each assertion also checks that the filters keep the
        // input order.
        string Names(AuditFilters.Options o) => string.Join(",", AuditFilters.Apply(items, o, now).Select(i => i.Name));

        // Of the three PE kinds, only the one that is neither DLL nor EXE is expected under
        // OtherPe.
        Assert.Equal("c.sys", Names(new(Kind: AuditFilters.KindFilter.OtherPe)));
        // Media is the NotChecked item and the only one expected among analysis errors.
        Assert.Equal("Media", Names(new(Kind: AuditFilters.KindFilter.AnalysisErrors)));
        // a.dll is valid but has a timestamp. The unsigned and invalid items also lack one yet are
        // not listed, so only a valid signature without a timestamp counts here.
        Assert.Equal("b.exe", Names(new(Signing: AuditFilters.SigningFilter.WithoutTimestamp)));
        // Every state other than Valid is expected here, NotChecked included.
        Assert.Equal("c.sys,d.msi,Media", Names(new(Signing: AuditFilters.SigningFilter.NotValid)));
        Assert.Equal("b.exe", Names(new(Expiry: AuditFilters.ExpiryFilter.Expired)));
        // With 19 days left, a.dll falls within 30 days; d.msi at 73 days does not, and the
        // already expired b.exe is not counted as expiring.
        Assert.Equal("a.dll", Names(new(Expiry: AuditFilters.ExpiryFilter.Within30Days)));
        // Widening to 90 days adds d.msi; items with no expiry date are not expected to match.
        Assert.Equal("a.dll,d.msi", Names(new(Expiry: AuditFilters.ExpiryFilter.Within90Days)));
        // Level Errors keeps the items of Error severity, whatever their signature state.
        Assert.Equal("d.msi,Media", Names(new(Level: AuditFilters.LevelFilter.Errors)));
        // The search text is expected to match despite its surrounding spaces and different case,
        // here through the kind of d.msi rather than its name.
        Assert.Equal("d.msi", Names(new(Search: "  MSI/msp ")));
        // Identical hashes collapse to the most severe item; unhashed items never merge.
        Assert.Equal("b.exe,c.sys,d.msi,Media", Names(new(HideIdentical: true)));
    }

    [Fact]
    public async Task ReportWriterRefusesOtherExtensionsWritesFilteredItemsAndNeutralisesFormulas()
    {
        using var temp = new TempFolder();
        var report = new AuditReport { Items = [Item("a", SignatureState.Valid), Item("b", SignatureState.Valid)], ExitCode = 1 };
        // The first item carries a value beginning with each of =, +, - and @ in a different
        // field, so the CSV check covers all four leading characters.
        report.Items[0].Detail = "=cmd|' /C calc'!A0";
        report.Items[0].Signer = "+x";
        report.Items[0].Issuer = "-y";
        report.Items[0].Origin = "@z";

        // An unsupported extension is expected to be refused with NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => ReportWriter.SaveAsync(temp.File("r.xml"), report));
        // Passing an item sequence writes only those items, while other report fields such as
        // ExitCode are kept.
        await ReportWriter.SaveAsync(temp.File("r.json"), report, report.Items.Take(1));
        // The sub folder does not exist yet, so the writer is expected to create it.
        await ReportWriter.SaveAsync(temp.File("sub/r.csv"), report);

        var json = JsonSerializer.Deserialize<AuditReport>(File.ReadAllText(temp.File("r.json")))!;
        Assert.Single(json.Items);
        Assert.Equal(1, json.ExitCode);
        // Index 1 is the first data row, after the header line.
        var row = File.ReadAllLines(temp.File("sub/r.csv"))[1];
        // Each leading formula character is expected to get an apostrophe in front, inside a
        // quoted field, so spreadsheets show the text instead of evaluating it.
        Assert.Contains("\"'=cmd|' /C calc'!A0\"", row);
        Assert.Contains("\"'+x\"", row);
        Assert.Contains("\"'-y\"", row);
        Assert.Contains("\"'@z\"", row);
    }

    [Fact]
    public void FileInspectorClassifiesByContentAndExtension()
    {
        using var temp = new TempFolder();
        // Tool.CopyPe writes a real PE image to the path and returns it; the other files are built
        // so that name and content disagree.
        var pe = Tool.CopyPe(temp.File("lib.dll"));
        File.WriteAllText(temp.File("run.ps1"), "Write-Output 1");
        File.WriteAllBytes(temp.File("fake.exe"), new byte[100]);
        var ole = new byte[64];
        // The same header bytes go into an .msi and a .doc file, so only the extension can tell
        // them apart.
        new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(ole, 0);
        File.WriteAllBytes(temp.File("setup.msi"), ole);
        File.WriteAllBytes(temp.File("doc.doc"), ole);

        var dll = FileInspector.Inspect(pe, "lib.dll");
        Assert.True(dll.IsPe && dll.IsDll && dll.IsExecutable);
        Assert.Equal("PE DLL", dll.Kind);
        // The same PE content under a .sys name is still reported as a DLL, so content outweighs
        // the extension.
        Assert.Equal("PE DLL", FileInspector.Inspect(pe, "driver.sys").Kind);
        var script = FileInspector.Inspect(temp.File("run.ps1"), "run.ps1");
        Assert.True(script.IsScript && script.IsExecutable && !script.IsPe);
        // An .exe name over 100 zero bytes is not a PE image, so it gets the generic kind.
        Assert.Equal("Ostatní", FileInspector.Inspect(temp.File("fake.exe"), "fake.exe").Kind);
        Assert.True(FileInspector.Inspect(temp.File("setup.msi"), "setup.msi").IsMsi);
        // With the same header as setup.msi, the .doc file is expected not to count as executable,
        // so the extension also decides MSI handling.
        Assert.False(FileInspector.Inspect(temp.File("doc.doc"), "doc.doc").IsExecutable);
    }
}
