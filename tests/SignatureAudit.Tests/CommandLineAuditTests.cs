/*
 * Runs the command-line audit end to end through the Tool and TempFolder helpers. The first case
 * uses a folder holding a plain PE, a ZIP with a PE inside, and a PE with a cabinet appended; it
 * checks origins, severities, the exit code, console output and both report files. The other cases
 * check usage errors and a refused report name.
 */
using System.IO.Compression;
using System.Text.Json;
using SignatureAudit.Core;
using Xunit;

namespace SignatureAudit.Tests;

public class CommandLineAuditTests
{
    [Fact]
    public async Task AuditsFolderWithPeZipAndAppendedCabinetAndWritesReports()
    {
        using var temp = new TempFolder();
        var input = Directory.CreateDirectory(temp.File("input")).FullName;
        Tool.CopyPe(Path.Combine(input, "plain.dll"));
        using (var zip = ZipFile.Open(Path.Combine(input, "bundle.zip"), ZipArchiveMode.Create))
            zip.CreateEntryFromFile(typeof(AuditCommand).Assembly.Location, "lib/inner.dll");
        // A bootstrapper: a PE with a cabinet holding another PE appended to it.
        var payload = Directory.CreateDirectory(temp.File("payload")).FullName;
        Tool.CopyPe(Path.Combine(payload, "payload.dll"));
        // Builds the cabinet with the external gcab tool, so the carving meets a cabinet header
        // written by another implementation.
        Tool.Run("gcab", "-c", "-n", temp.File("payload.cab"), Path.Combine(payload, "payload.dll"));
        using (var setup = File.Create(Path.Combine(input, "setup.exe")))
        {
            // setup.exe is the assembly's own bytes followed by the cabinet, so carving finds the
            // cabinet after the PE part. As the first one found, it is written as
            // embedded_00001.cab.
            setup.Write(File.ReadAllBytes(typeof(AuditCommand).Assembly.Location));
            setup.Write(File.ReadAllBytes(temp.File("payload.cab")));
        }
        var json = temp.File("out/report.json");
        var csv = temp.File("out/report.csv");

        // --offline keeps revocation checks off the network; two --report options exercise both
        // formats in one run.
        var (code, output, _) = await Tool.AuditAsync(input, "--offline", "--report", json, "--report", csv);

        var report = JsonSerializer.Deserialize<AuditReport>(File.ReadAllText(json))!;
        var items = report.Items.ToDictionary(i => i.Name);
        Assert.Equal("Vstupní adresář", items["plain.dll"].Origin);
        Assert.Equal("Vstupní adresář > ZIP:bundle.zip", items["lib/inner.dll"].Origin);
        // The origin chain records each step: carved from setup.exe as a PE, then expanded from
        // the carved cabinet.
        Assert.Equal("Vstupní adresář > PE:setup.exe > CAB:embedded_00001.cab", items["payload.dll"].Origin);
        Assert.All(report.Items, i => Assert.Equal(SignatureState.Unsigned, i.Signature));
        // Every item is unsigned, and unsigned is a Warning here, which is why the exit code is 1
        // and Passed is false.
        Assert.All(report.Items, i => Assert.Equal(Severity.Warning, i.Severity));
        Assert.Equal(4, report.Items.Count);
        Assert.Equal(1, code);
        Assert.Equal(1, report.ExitCode);
        Assert.False(report.Passed);
        Assert.Contains("[Warning] payload.dll", output);
        Assert.Contains(report.Caveat, output);
        var lines = File.ReadAllLines(csv);
        // One header line plus one line per item for the four items.
        Assert.Equal(5, lines.Length);
        // Strips a byte order mark, if the writer put one, so the check sees the header text.
        Assert.StartsWith("Závažnost;Soubor", lines[0].TrimStart('\uFEFF'));
    }

    /// <summary>
    /// Covers no arguments and "--offline" alone (no path), and an unknown option ("--verbose");
    /// each must give 2 and print the usage.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("--offline")]
    [InlineData("--verbose", "x")]
    public async Task WrongArgumentsPrintUsage(params string[] args)
    {
        var (code, _, error) = await Tool.AuditAsync(args);

        Assert.Equal(2, code);
        Assert.Contains("Použití:", error);
    }

    [Fact]
    public async Task RefusedReportNameAndMissingInputEndWithExitCode2()
    {
        using var temp = new TempFolder();

        // A missing input and a .txt report name: both must lead to code 2, with the save refused
        // and no file left behind.
        var (code, output, error) = await Tool.AuditAsync(temp.File("missing.exe"), "--report", temp.File("r.txt"));

        Assert.Equal(2, code);
        Assert.Contains("Zadaný soubor/adresář neexistuje.", output);
        Assert.Contains("Report musí mít příponu .json nebo .csv.", error);
        Assert.False(File.Exists(temp.File("r.txt")));
    }
}
