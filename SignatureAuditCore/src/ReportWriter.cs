/*
 * Writes an AuditReport to disk as indented JSON or as semicolon-separated CSV, chosen by the
 * target's extension. When filtered items are given, a copy of the report holding only those items
 * is written, with every other property carried over unchanged. Each CSV cell passes through
 * EncodeCsv, which turns line breaks into spaces, puts an apostrophe before a leading =, +, -, @
 * or tab, doubles inner quotes and wraps the field in quotes.
 */
using System.Text;
using System.Text.Json;
namespace SignatureAudit.Core;

public static class ReportWriter
{
 /// <summary>
 /// The extension check ignores case, so ".CSV" is accepted. Any other extension throws before a
 /// directory is created. The parent directory is created when it is missing.
 /// </summary>
 public static async Task SaveAsync(string filePath,AuditReport report,IEnumerable<AuditItem>? filteredItems=null)
 {string ext=Path.GetExtension(filePath).ToLowerInvariant();if(ext is not(".json" or ".csv"))throw new NotSupportedException("Report musí mít příponu .json nebo .csv.");var directory=Path.GetDirectoryName(Path.GetFullPath(filePath));if(directory!=null)Directory.CreateDirectory(directory);
  // Export musí odpovídat tomu, co je v UI právě zobrazeno/filtrováno.
  if(filteredItems!=null)report=new AuditReport{Version=report.Version,CreatedUtc=report.CreatedUtc,Inputs=report.Inputs,Items=filteredItems.ToList(),Diagnostics=report.Diagnostics,Incomplete=report.Incomplete,Caveat=report.Caveat,Passed=report.Passed,ExitCode=report.ExitCode,ScannedFiles=report.ScannedFiles,SkippedNonExecutable=report.SkippedNonExecutable};
  // JSON is written without a BOM and CSV with a UTF-8 BOM. Each row has 16 cells in header order,
  // and SizeBytes is formatted with the invariant culture. A Detail of =SUM(A1) is written as
  // "'=SUM(A1)".
  if(ext==".json"){var options=new JsonSerializerOptions{WriteIndented=true};await File.WriteAllTextAsync(filePath,JsonSerializer.Serialize(report,options),new UTF8Encoding(false));return;}var sb=new StringBuilder();sb.AppendLine("Závažnost;Soubor;Verze souboru;Verze produktu;Původ;Typ;Stav podpisu;Podepsal;Vydavatel CA;Časové razítko UTC;TSA;Certifikát od UTC;Certifikát do UTC;Velikost B;SHA-256;Podrobnosti");foreach(var item in report.Items)sb.AppendLine(string.Join(';',new[]{item.Severity.ToString(),item.Name,item.FileVersion,item.ProductVersion,item.Origin,item.Kind,item.Signature.ToString(),item.Signer,item.Issuer,item.TimestampUtc,item.TimestampAuthority,item.CertificateNotBeforeUtc,item.CertificateExpiresUtc,item.SizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture),item.Sha256,item.Detail}.Select(EncodeCsv)));await File.WriteAllTextAsync(filePath,sb.ToString(),new UTF8Encoding(true));}
 // CSV není DTO dump: excel by z podsazených hodnot udělal funkci.
 private static string EncodeCsv(string value){var sanitized=value.Replace("\r"," ").Replace("\n"," ");if(sanitized.Length>0&&"=+-@\t".Contains(sanitized[0]))sanitized="'"+sanitized;return "\""+sanitized.Replace("\"","\"\"")+"\"";}
}
