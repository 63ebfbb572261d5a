/*
 * Integration tests that build real MSI packages with the wixl tool and run the audit command-line
 * tool on them offline with a JSON report. They check which embedded files the audit reaches and
 * the origin it gives each one. BuildMsi and Audit are shared by the tests, and each call to Audit
 * overwrites the same report.json in the test folder. The last test opens a package directly
 * through MsiDatabaseReader to check its error text.
 */
using System.Text.Json;
using SignatureAudit.Core;
using Xunit;

namespace SignatureAudit.Tests;

public class MsiStandInTests
{
    /// <summary>
    /// An MSI made with wixl: a PE under a long name in the cabinet of the Media row, and the same
    /// PE as a Binary row that a CustomAction calls.
    /// </summary>
    private static string BuildMsi(TempFolder temp, string media)
    {
        // Both the File element and the Binary element read tool.dll, so the package holds the
        // same PE twice.
        Tool.CopyPe(temp.File("tool.dll"));
        File.WriteAllText(temp.File("setup.wxs"), $"""
            <Wix xmlns="http://schemas.microsoft.com/wix/2006/wi">
              <Product Id="*" Name="Test" Language="1033" Version="1.0.0" Manufacturer="Test" UpgradeCode="9b2f6c1e-0d5a-4a57-9c43-2f4c1b7e6a10">
                <Package Compressed="yes"/>
                <Media Id="1" {media}/>
                <Directory Id="TARGETDIR" Name="SourceDir">
                  <Component Id="Main" Guid="9b2f6c1e-0d5a-4a57-9c43-2f4c1b7e6a11">
                    <File Id="ToolFile" Name="Long Tool Name.dll" Source="tool.dll"/>
                  </Component>
                </Directory>
                <Feature Id="All" Level="1"><ComponentRef Id="Main"/></Feature>
                <Binary Id="HelperBin" SourceFile="tool.dll"/>
                <CustomAction Id="RunHelper" BinaryKey="HelperBin" DllEntry="Run"/>
              </Product>
            </Wix>
            """);
        // wixl must be available to Tool.Run; the package is written beside its source in the test
        // folder.
        Tool.Run("wixl", "-o", temp.File("setup.msi"), temp.File("setup.wxs"));
        return temp.File("setup.msi");
    }

    private static async Task<(int Code, List<AuditItem> Items)> Audit(TempFolder temp, string msi)
    {
        // The exit code is kept, and the items are read back from the report file rather than from
        // the tool's output.
        var (code, _, _) = await Tool.AuditAsync("--offline", "--report", temp.File("report.json"), msi);
        return (code, JsonSerializer.Deserialize<AuditReport>(File.ReadAllText(temp.File("report.json")))!.Items);
    }

    [Fact]
    public async Task AuditReachesFilesBinaryStreamsAndCabinetsOfMsi()
    {
        using var temp = new TempFolder();
        var (_, items) = await Audit(temp, BuildMsi(temp, "Cabinet=\"data.cab\" EmbedCab=\"yes\""));

        // The origin lists each container from the input file down to the cabinet stored in the
        // _Streams table.
        Assert.Equal("Vstupní soubor > MSI:setup.msi > _Streams > CAB:data.cab",
                     Assert.Single(items, i => i.Name == "Long Tool Name.dll").Origin);
        // _Streams holds the Binary row again as "Binary.HelperBin"; the same bytes are queued once.
        var helper = Assert.Single(items, i => i.Name.Contains("HelperBin"));
        Assert.Equal("Vstupní soubor > MSI:setup.msi > Binary", helper.Origin);
        // The Detail text is expected to name the CustomAction that calls the Binary row, together
        // with its type.
        Assert.Contains("Instalační CustomAction: RunHelper (Type=", helper.Detail);
    }

    [Fact]
    public async Task ExternalCabinetIsMissingUntilPlacedBesideMsi()
    {
        using var temp = new TempFolder();
        var msi = BuildMsi(temp, "Cabinet=\"ext.cab\" EmbedCab=\"no\"");

        var (code, items) = await Audit(temp, msi);

        // A cabinet that is neither embedded nor present yields an Error item named after it and
        // exit code 2, and the file it should hold is absent from the report.
        Assert.Equal(2, code);
        Assert.Equal(Severity.Error, Assert.Single(items, i => i.Name == "ext.cab").Severity);
        Assert.DoesNotContain(items, i => i.Name == "Long Tool Name.dll");

        // Cabinet entries are named by the File key.
        Tool.CopyPe(temp.File("ToolFile"));
        // gcab must be installed. The cabinet is written beside setup.msi, where the second audit
        // is expected to find it.
        Tool.Run("gcab", "-c", "-n", temp.File("ext.cab"), temp.File("ToolFile"));
        (_, items) = await Audit(temp, msi);

        // A file from an external cabinet gets an origin that starts at the package's Media table
        // instead of the input-file chain.
        Assert.Equal("MSI Media:setup.msi > CAB:ext.cab", Assert.Single(items, i => i.Name == "Long Tool Name.dll").Origin);
        Assert.DoesNotContain(items, i => i.Severity == Severity.Error);
    }

    [Fact]
    public void QueryOfMissingTableNamesTheFailedFunction()
    {
        using var temp = new TempFolder();
        using var db = new MsiDatabaseReader(BuildMsi(temp, "Cabinet=\"data.cab\" EmbedCab=\"yes\""));

        // A query on a table the package lacks is expected to throw InvalidOperationException,
        // with a message naming the MSI call that failed.
        var error = Assert.Throws<InvalidOperationException>(() => db.Query("SELECT `Name` FROM `Missing`", 1));

        Assert.Contains("MsiDatabaseOpenView", error.Message);
    }
}
