using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SignatureAudit.Core;

namespace SignatureAudit.Updates;

/// <summary>
/// The outcome of an update check. Error is not empty only when the check failed; the other
/// members then keep their defaults.
/// </summary>
public sealed class UpdateInfo
{
    public string Error { get; init; } = "";

    public bool UpdateAvailable { get; init; }

    public string LatestVersion { get; init; } = "";

    public string ReleaseNotes { get; init; } = "";

    public string DownloadUrl { get; init; } = "";

    public string Sha256 { get; init; } = "";
}

/// <summary>The endpoint's JSON answer.</summary>
internal sealed class UpdateAnswer
{
    public string? Version { get; set; }

    public string? Url { get; set; }

    public string? Sha256 { get; set; }

    public string? Notes { get; set; }
}

/// <summary>The record of a started update, kept beside its download until it is applied.</summary>
internal sealed class PendingUpdate
{
    public string Version { get; set; } = "";

    public string File { get; set; } = "";
}

public sealed class UpdateService
{
    private static readonly HttpClient Http = new();

    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _endpoint;

    public UpdateService(string endpoint) => _endpoint = endpoint;

    /// <summary>The version of this program, which the endpoint's version is compared with.</summary>
    internal static Version RunningVersion => typeof(UpdateService).Assembly.GetName().Version!;

    internal static string PendingFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SignatureAudit", "PendingUpdate");

    internal static string PendingRecordPath => Path.Combine(PendingFolder, "pending.json");

    /// <summary>
    /// Asks the endpoint for the latest release. Network, HTTP and JSON failures come back as
    /// Error and are not thrown.
    /// </summary>
    public async Task<UpdateInfo> CheckAsync(IProgress<string>? progress)
    {
        progress?.Report("Zjišťuji nejnovější verzi…");
        try
        {
            var json = await Http.GetStringAsync(_endpoint + "?version=" + RunningVersion.ToString(3)).ConfigureAwait(false);
            var answer = JsonSerializer.Deserialize<UpdateAnswer>(json, JsonOptions)!;
            return new UpdateInfo
            {
                UpdateAvailable = Version.Parse(answer.Version!) > RunningVersion,
                LatestVersion = answer.Version!,
                ReleaseNotes = answer.Notes ?? "",
                DownloadUrl = answer.Url ?? "",
                Sha256 = answer.Sha256 ?? ""
            };
        }
        catch (Exception ex)
        {
            return new UpdateInfo { Error = "Kontrola aktualizací se nezdařila: " + ex.Message };
        }
    }

    /// <summary>
    /// Downloads the release into the pending folder, checks its SHA-256, its signature and, when
    /// this program is signed, that the same certificate signs it; then records it as pending and
    /// starts it. A failed check deletes the download and throws with the reason.
    /// </summary>
    public async Task<bool> DownloadAndStartUpdaterAsync(UpdateInfo info, IProgress<string>? progress)
    {
        progress?.Report("Stahuji aktualizaci…");
        var bytes = await Http.GetByteArrayAsync(info.DownloadUrl).ConfigureAwait(false);
        Directory.CreateDirectory(PendingFolder);
        var file = Path.Combine(PendingFolder, Path.GetFileName(new Uri(info.DownloadUrl).LocalPath));
        File.WriteAllBytes(file, bytes);

        try
        {
            progress?.Report("Ověřuji kontrolní součet…");
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), info.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Kontrolní součet SHA-256 stažené aktualizace nesouhlasí.");

            progress?.Report("Ověřuji podpis aktualizace…");
            var signature = SignatureVerifier.Verify(file);
            if (signature.State != SignatureState.Valid)
                throw new InvalidOperationException("Podpis stažené aktualizace není platný. " + signature.Detail);

            using var running = ReadRunningCertificate();
            if (running is not null)
            {
                using var downloaded = SignatureVerifier.ReadSigningCertificate(file);
                if (downloaded.Thumbprint != running.Thumbprint)
                    throw new InvalidOperationException("Aktualizace je podepsána jiným certifikátem než spuštěný program.");
            }
        }
        catch
        {
            File.Delete(file);
            throw;
        }

        File.WriteAllText(PendingRecordPath,
            JsonSerializer.Serialize(new PendingUpdate { Version = info.LatestVersion, File = file }, JsonOptions));
        progress?.Report("Spouštím instalaci aktualizace…");
        Process.Start(file);
        return true;
    }

    /// <summary>
    /// The certificate signing this program's file (the one RunningVersion is read from), or
    /// null when it is not signed.
    /// </summary>
    internal static X509Certificate2? ReadRunningCertificate()
    {
        try
        {
            return SignatureVerifier.ReadSigningCertificate(typeof(UpdateService).Assembly.Location);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
