/*
 * Checks a file's Authenticode signature by running Get-AuthenticodeSignature in a hidden
 * PowerShell process and copying the outcome into a FileScanResult. InspectAsync calls
 * ReadAuthenticodeSignatureAsync, which passes the path through an environment variable, reads the
 * compact JSON the script prints and deserializes it into PowerShellSignatureDto. Every failure
 * except cancellation, including timeouts and non-zero exit codes, is caught in InspectAsync and
 * recorded as NotChecked. Certificate subjects and issuers are shortened to their CN value for
 * display.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SignatureAudit;

/// <summary>
/// The property names match the keys of the script's PSCustomObject, which the default
/// case-sensitive JsonSerializer depends on. Dates arrive as preformatted strings or as null.
/// </summary>
internal sealed class PowerShellSignatureDto
{
    public string? Status { get; set; }

    public string? StatusMessage { get; set; }

    public string? SignerSubject { get; set; }

    public string? SignerIssuer { get; set; }

    public string? SignerNotBefore { get; set; }

    public string? SignerNotAfter { get; set; }

    public string? TimestampSubject { get; set; }

    public string? TimestampIssuer { get; set; }

    public string? TimestampNotBefore { get; set; }

    public string? TimestampNotAfter { get; set; }
}

public sealed class SignatureInspector
{
    /// <summary>
    /// The limit covers the whole PowerShell run, from start until exit.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

    public async Task InspectAsync(FileScanResult result, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(result);

        PowerShellSignatureDto? dto;
        try
        {
            dto = await ReadAuthenticodeSignatureAsync(result.FullPath, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            result.IsSigned = false;
            result.SignatureStatus = "NotChecked";
            result.SignatureText = "Nepodařilo se načíst podpis";
            result.TimestampText = "Nezjištěno";
            result.StatusText = ex.Message;
            return;
        }

        // A null here comes from empty output or from the JSON literal null.
        if (dto is null)
        {
            result.IsSigned = false;
            result.SignatureStatus = "NotChecked";
            result.SignatureText = "Nepodařilo se načíst podpis";
            result.TimestampText = "Nezjištěno";
            result.StatusText = "PowerShell nevrátil čitelný výsledek.";
            return;
        }

        result.SignatureStatus = string.IsNullOrWhiteSpace(dto.Status)
            ? "NotChecked"
            : dto.Status;
        var hasSignerCertificate = !string.IsNullOrWhiteSpace(dto.SignerSubject);

        // A file counts as signed only when a signer certificate exists and Status is Valid,
        // ignoring case. A present but invalid signature still gets its certificate text below.
        result.IsSigned = hasSignerCertificate && string.Equals(
            dto.Status,
            "Valid",
            StringComparison.OrdinalIgnoreCase);
        result.SignatureText = hasSignerCertificate
            ? FormatCertificate(
                dto.SignerSubject,
                dto.SignerIssuer,
                dto.SignerNotBefore,
                dto.SignerNotAfter)
            : "Nepodepsáno";
        result.TimestampText = string.IsNullOrWhiteSpace(dto.TimestampSubject)
            ? "Razítko nenalezeno"
            : FormatCertificate(
                dto.TimestampSubject,
                dto.TimestampIssuer,
                dto.TimestampNotBefore,
                dto.TimestampNotAfter);
        // When a message is present this becomes "Status: message"; otherwise it is the bare
        // status, or a fallback when Status is null.
        result.StatusText = string.IsNullOrWhiteSpace(dto.StatusMessage)
            ? dto.Status ?? "Neznámý stav"
            : dto.Status + ": " + dto.StatusMessage;
    }

    private static async Task<PowerShellSignatureDto?> ReadAuthenticodeSignatureAsync(
        string filePath,
        CancellationToken cancellationToken)
    {
        // The script writes UTF-8 without a BOM to match StandardOutputEncoding. It reads the path
        // from SIGCHECK_PATH through -LiteralPath, so wildcard characters in file names are not
        // expanded.
        const string Script = """
$utf8NoBom = [System.Text.UTF8Encoding]::new($false)
[Console]::OutputEncoding = $utf8NoBom
$OutputEncoding = $utf8NoBom
$sig = Get-AuthenticodeSignature -LiteralPath $env:SIGCHECK_PATH
$result = [PSCustomObject]@{
    Status = if ($null -ne $sig.Status) { $sig.Status.ToString() } else { $null }
    StatusMessage = $sig.StatusMessage
    SignerSubject = if ($null -ne $sig.SignerCertificate) { $sig.SignerCertificate.Subject } else { $null }
    SignerIssuer = if ($null -ne $sig.SignerCertificate) { $sig.SignerCertificate.Issuer } else { $null }
    SignerNotBefore = if ($null -ne $sig.SignerCertificate) { $sig.SignerCertificate.NotBefore.ToString('yyyy-MM-dd HH:mm:ss') } else { $null }
    SignerNotAfter = if ($null -ne $sig.SignerCertificate) { $sig.SignerCertificate.NotAfter.ToString('yyyy-MM-dd HH:mm:ss') } else { $null }
    TimestampSubject = if ($null -ne $sig.TimeStamperCertificate) { $sig.TimeStamperCertificate.Subject } else { $null }
    TimestampIssuer = if ($null -ne $sig.TimeStamperCertificate) { $sig.TimeStamperCertificate.Issuer } else { $null }
    TimestampNotBefore = if ($null -ne $sig.TimeStamperCertificate) { $sig.TimeStamperCertificate.NotBefore.ToString('yyyy-MM-dd HH:mm:ss') } else { $null }
    TimestampNotAfter = if ($null -ne $sig.TimeStamperCertificate) { $sig.TimeStamperCertificate.NotAfter.ToString('yyyy-MM-dd HH:mm:ss') } else { $null }
}
$json = $result | ConvertTo-Json -Compress
[Console]::Out.Write($json)
""";

        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script never needs quoting on the command line.
        var encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes(Script));

        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
                    + encodedCommand,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            }
        };

        // Passing the path through the environment keeps it out of both the command line and the
        // script text, so it needs no escaping.
        process.StartInfo.Environment["SIGCHECK_PATH"] = filePath;
        cancellationToken.ThrowIfCancellationRequested();
        process.Start();

        // Both pipes start reading before the wait, so a full stdout or stderr buffer cannot block
        // the child process and stall its exit.
        var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        var waitTask = process.WaitForExitAsync(cancellationToken);
        var timeoutTask = Task.Delay(DefaultTimeout, cancellationToken);

        var completed = await Task.WhenAny(waitTask, timeoutTask).ConfigureAwait(false);

        // On timeout the whole process tree is killed and the exception is recorded by
        // InspectAsync as NotChecked. A cancellation, whichever task it ends first, kills the tree
        // too and is rethrown as such.
        if (completed != waitTask || waitTask.IsCanceled)
        {
            TryKill(process);
            cancellationToken.ThrowIfCancellationRequested();
            throw new TimeoutException("Kontrola podpisu překročila časový limit.");
        }

        var output = await outputTask.ConfigureAwait(false);
        var error = await errorTask.ConfigureAwait(false);
        await waitTask.ConfigureAwait(false);

        // A non-zero exit becomes an exception carrying the trimmed stderr text, which
        // InspectAsync then shows as StatusText.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(error)
                    ? "PowerShell skončil chybou."
                    : error.Trim());
        }

        output = output.Trim();

        if (string.IsNullOrWhiteSpace(output))
        {
            return null;
        }

        return JsonSerializer.Deserialize<PowerShellSignatureDto>(output);
    }

    /// <summary>
    /// Joins the parts that are present with "; ". For subject "CN=Foo, O=Bar", issuer "CN=Root"
    /// and both dates, the result is "Foo; vydal: Root; platnost: from – to". A null date shows as
    /// "?" when the other date is set.
    /// </summary>
    private static string FormatCertificate(
        string? subject,
        string? issuer,
        string? validFrom,
        string? validTo)
    {
        var shortSubject = ShortenDistinguishedName(subject);
        var shortIssuer = ShortenDistinguishedName(issuer);

        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(shortSubject))
        {
            parts.Add(shortSubject);
        }

        if (!string.IsNullOrWhiteSpace(shortIssuer))
        {
            parts.Add("vydal: " + shortIssuer);
        }

        if (!string.IsNullOrWhiteSpace(validFrom) || !string.IsNullOrWhiteSpace(validTo))
        {
            parts.Add(
                "platnost: "
                + (validFrom ?? "?")
                + " – "
                + (validTo ?? "?"));
        }

        return parts.Count == 0
            ? "Certifikát bez detailu"
            : string.Join("; ", parts);
    }

    private static string ShortenDistinguishedName(string? distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return string.Empty;
        }

        // Takes the first comma-separated component that starts with CN= and drops that prefix.
        // "O=Org, CN=Name" gives "Name", and a string with no CN= component is returned unchanged.
        var commonName = distinguishedName
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .FirstOrDefault(part => part.StartsWith("CN=", StringComparison.OrdinalIgnoreCase));

        return commonName is null
            ? distinguishedName
            : commonName[3..];
    }

    /// <summary>
    /// Errors are ignored, for example when the process exits between the HasExited check and Kill.
    /// Killing the whole tree also ends any child processes PowerShell started.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }
    }
}
