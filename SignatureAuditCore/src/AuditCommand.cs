/*
 * Parses the arguments, runs AuditEngine over the paths and prints one line per item to output and
 * each diagnostic to error. It then fixes the exit code and pass flag on the report and saves each
 * requested report file. A failed save returns 2 in place of the audit's own code.
 */
namespace SignatureAudit.Core;

/// <summary>
/// Příkazový řádek auditu: cesty, --offline a --report (opakovatelné). Kód 0 = úplná kontrola bez
/// upozornění a chyb, 1 = úplná kontrola s upozorněními nebo chybami, 2 = neúplná kontrola nebo
/// chybné použití.
/// </summary>
public static class AuditCommand
{
    private const string Usage =
        "Použití: SignatureAuditCli [--offline] [--report SOUBOR.json|SOUBOR.csv]... CESTA...\n"
        + "  CESTA             soubor nebo adresář ke kontrole (lze zadat více)\n"
        + "  --offline         bez online kontroly odvolání (CRL/OCSP)\n"
        + "  --report SOUBOR   uloží report JSON nebo CSV podle přípony (lze opakovat)";

    public static async Task<int> RunAsync(
        string[] args,
        TextWriter output,
        TextWriter error,
        CancellationToken cancellationToken = default)
    {
        var paths = new List<string>();
        var reports = new List<string>();
        var onlineRevocation = true;
        // Options may sit anywhere among the paths. For example, ["--report","a.json","C:\x"]
        // gives reports [a.json] and paths [C:\x]. A trailing "--report" has no value, so it falls
        // to the next branch and exits with 2.
        for (var i = 0; i < args.Length; i++)
        {
            // The match is exact and case-sensitive, so "--OFFLINE" is rejected as unknown.
            if (args[i] == "--offline")
                onlineRevocation = false;
            else if (args[i] == "--report" && i + 1 < args.Length)
                reports.Add(args[++i]);
            else if (args[i].StartsWith("--", StringComparison.Ordinal))
            {
                error.WriteLine("Neznámá nebo neúplná volba: " + args[i]);
                error.WriteLine(Usage);
                return 2;
            }
            else
                paths.Add(args[i]);
        }
        // Parsing finishes first, so "--offline" on its own ends here with code 2.
        if (paths.Count == 0)
        {
            error.WriteLine(Usage);
            return 2;
        }

        var report = await new AuditEngine().RunAsync(
            paths, new LineProgress(output), cancellationToken, onlineRevocation);

        foreach (var item in report.Items)
            output.WriteLine(
                $"[{item.Severity}] {item.Name} ({item.Origin}) | {item.Signature} | "
                + $"{item.Signer} | {item.TimestampUtc} | {item.Detail.Trim()}");
        foreach (var diagnostic in report.Diagnostics)
            error.WriteLine(diagnostic);

        var warnings = report.Items.Count(i => i.Severity == Severity.Warning);
        var errors = report.Items.Count(i => i.Severity == Severity.Error);
        // Incompleteness wins: a run with no findings that is not complete gives 2, and a complete
        // run with three warnings gives 1.
        report.ExitCode = report.Incomplete ? 2 : warnings + errors > 0 ? 1 : 0;
        // Both values are set before saving, so the files carry the same code and verdict as the
        // printed summary.
        report.Passed = report.ExitCode == 0;
        output.WriteLine(
            $"Souhrn: položek {report.Items.Count}, prohledáno souborů {report.ScannedFiles}, "
            + $"přeskočeno {report.SkippedNonExecutable}, upozornění {warnings}, chyb {errors}; "
            + (report.Incomplete ? "kontrola NENÍ úplná." : "kontrola je úplná.")
            + (report.Passed ? " Výsledek: vyhovuje." : " Výsledek: nevyhovuje."));
        output.WriteLine(report.Caveat);

        // Reports are written in the order given. The first failure returns 2 at once: files
        // already saved stay, and later ones are not attempted.
        foreach (var file in reports)
        {
            try
            {
                await ReportWriter.SaveAsync(file, report);
                output.WriteLine("Report uložen: " + Path.GetFullPath(file));
            }
            catch (Exception e) when (e is NotSupportedException or IOException
                                      or UnauthorizedAccessException)
            {
                // Only these three exception types are turned into code 2; any other propagates to
                // the caller.
                error.WriteLine(e.Message);
                return 2;
            }
        }
        return report.ExitCode;
    }

    /// <summary>
    /// Writes each progress line at once, in order; Progress&lt;T&gt; would post them later.
    /// </summary>
    private sealed class LineProgress(TextWriter output) : IProgress<string>
    {
        /// <summary>
        /// The lock on the writer keeps lines from concurrent callers whole and in call order.
        /// </summary>
        public void Report(string value)
        {
            lock (output)
                output.WriteLine(value);
        }
    }
}
