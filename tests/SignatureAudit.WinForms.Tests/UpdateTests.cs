/*
 * Tests the update client against local HTTP servers: an HttpListener with canned answers, and the
 * PHP update server from the stubs folder serving releases from a temporary folder. They cover
 * version checks, rejection of downloads whose hash or signature fails, the pending-update record,
 * the finalizer that removes an applied update, and certificate registration for an unsigned
 * program. Installers are tiny managed programs signed by the test PKI. UpdateService paths are
 * static and lie under XDG_DATA_HOME, so the variable is redirected for the whole test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SignatureAudit.Tests;
using SignatureAudit.Updates;
using Xunit;

namespace SignatureAudit.WinForms.Tests;

/// <summary>Each test keeps the local application data (XDG_DATA_HOME) in a folder of its own.</summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// The value from before the test, possibly null, which Dispose puts back.
    /// </summary>
    private readonly string? _savedData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly TempFolder _data = new();

    public UpdateTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data.Path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedData);
        _data.Dispose();
    }

    [Fact]
    public async Task CheckReportsFailuresAndDownloadRejectsBadHashOrSignature()
    {
        using var temp = new TempFolder();
        var good = Installer(temp.Path, "good.exe");
        var foreign = Installer(temp.Path, "foreign.exe", unknownRoot: true);
        // Requests are answered by URL path; the update answer advertises version 1.0.0 with notes
        // "n".
        var answers = new Dictionary<string, byte[]>
        {
            ["/update"] = Encoding.UTF8.GetBytes("{\"version\":\"1.0.0\",\"url\":\"x\",\"sha256\":\"00\",\"notes\":\"n\"}"),
            ["/good.exe"] = File.ReadAllBytes(good),
            ["/foreign.exe"] = File.ReadAllBytes(foreign)
        };
        // FreePort picks a loopback port that nothing listens on at that moment.
        var prefix = $"http://127.0.0.1:{FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        string? query = null;
        // Answers requests in the background for the rest of the test and records the query string
        // of the update request.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                if (path == "/update") query = context.Request.Url.Query;
                context.Response.OutputStream.Write(answers[path], 0, answers[path].Length);
                context.Response.Close();
            }
        });

        var same = await new UpdateService(prefix + "update").CheckAsync(null);
        // Advertising the same version as the running program gives no update and no error, and
        // the client is expected to send its own version as a query parameter.
        Assert.Equal(("", false, "1.0.0", "n", "?version=1.0.0"), (same.Error, same.UpdateAvailable, same.LatestVersion, same.ReleaseNotes, query));
        // A second free port with no listener makes the check report an error message instead of
        // throwing.
        var unreachable = await new UpdateService($"http://127.0.0.1:{FreePort()}/update").CheckAsync(null);
        Assert.StartsWith("Kontrola aktualizací se nezdařila", unreachable.Error);

        var service = new UpdateService(prefix + "update");
        // The hash 00 cannot match the downloaded file, so the download is expected to be refused.
        var badHash = new UpdateInfo { LatestVersion = "2.0.0", DownloadUrl = prefix + "good.exe", Sha256 = "00" };
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadAndStartUpdaterAsync(badHash, null));
        Assert.Contains("SHA-256", ex.Message);
        // Here the hash matches but the installer is signed under the unknown root, so only the
        // signature check can reject it.
        var badSignature = new UpdateInfo { LatestVersion = "2.0.0", DownloadUrl = prefix + "foreign.exe", Sha256 = Sha256(foreign) };
        ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadAndStartUpdaterAsync(badSignature, null));
        Assert.StartsWith("Podpis stažené aktualizace není platný", ex.Message);
        // Neither rejected download is expected to remain in the pending folder.
        Assert.Empty(Directory.GetFiles(UpdateService.PendingFolder));
    }

    [Fact]
    public async Task UpdateServerStandInOffersTheNewestReleaseWhichIsDownloadedVerifiedAndPending()
    {
        using var releases = new TempFolder();
        Installer(releases.Path, "SignatureAudit-0.9.0.exe");
        var port = FreePort();
        // Starts PHP's built-in web server on the stubs folder; the releases folder is passed to
        // it through the environment.
        var start = new ProcessStartInfo("php", $"-S 127.0.0.1:{port} -t \"{StandInFolder()}\"")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.Environment["SIGNATUREAUDIT_RELEASES"] = releases.Path;
        using var php = Process.Start(start)!;
        try
        {
            var service = new UpdateService($"http://127.0.0.1:{port}/update.php");
            var info = await service.CheckAsync(null);
            // The server needs time to start, so the check is repeated up to 50 times at 100 ms
            // intervals, about five seconds, until it answers without error.
            for (var i = 0; i < 50 && info.Error != ""; i++)
            {
                await Task.Delay(100);
                info = await service.CheckAsync(null);
            }
            // 0.9.0 is the only release and is expected not to be newer than the running program.
            Assert.Equal(("", false, "0.9.0"), (info.Error, info.UpdateAvailable, info.LatestVersion));

            // A newer installer and a text file with the same base name supply the new version and
            // its notes. The notes are expected back without their trailing newline.
            var release = Installer(releases.Path, "SignatureAudit-1.2.0.exe");
            File.WriteAllText(releases.File("SignatureAudit-1.2.0.txt"), "Nové funkce\n");
            info = await service.CheckAsync(null);
            Assert.Equal(("", true, "1.2.0", "Nové funkce"), (info.Error, info.UpdateAvailable, info.LatestVersion, info.ReleaseNotes));

            // A verified download is stored under the redirected data folder with its release file
            // name and is listed in the pending-update record.
            Assert.True(await service.DownloadAndStartUpdaterAsync(info, null));
            var download = Path.Combine(_data.Path, "SignatureAudit", "PendingUpdate", "SignatureAudit-1.2.0.exe");
            Assert.Equal(File.ReadAllBytes(release), File.ReadAllBytes(download));
            var pending = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(UpdateService.PendingRecordPath), UpdateService.JsonOptions)!;
            Assert.Equal(("1.2.0", download), (pending.Version, pending.File));
        }
        finally
        {
            // The server is stopped even when an assertion fails, so it does not outlive the test.
            php.Kill();
            php.WaitForExit();
        }
    }

    [Fact]
    public void FinalizerDeletesAnAppliedUpdateAndKeepsANewerOne()
    {
        // The pending folder may not exist yet in the fresh data folder, so it is created first.
        var installer = Path.Combine(Directory.CreateDirectory(UpdateService.PendingFolder).FullName, "setup.exe");
        // 9.0.0 stands for an update newer than the running program, which must be kept; 1.0.0
        // stands for one already applied, which must be deleted together with its record. Each
        // pass rewrites both files, so the cases do not depend on each other.
        foreach (var (version, applied) in new[] { ("9.0.0", false), ("1.0.0", true) })
        {
            File.WriteAllText(installer, "x");
            File.WriteAllText(UpdateService.PendingRecordPath,
                JsonSerializer.Serialize(new PendingUpdate { Version = version, File = installer }, UpdateService.JsonOptions));
            UpdateFinalizer.ApplyPendingUpdaterUpdate();
            Assert.Equal((!applied, !applied), (File.Exists(installer), File.Exists(UpdateService.PendingRecordPath)));
        }
    }

    [Fact]
    public void RegisteringTheCertificateOfTheUnsignedProgramFails()
    {
        // The program running the tests has no signature, so registration is expected to fail with
        // this message.
        var result = new CertificateTrustService().RegisterCurrentApplicationCertificate();
        Assert.Equal((false, "Program není podepsán, není co registrovat."), (result.Success, result.Message));
    }

    /// <summary>
    /// A managed program that only returns, signed under the test root or the unknown one: the
    /// downloaded "installer", which Mono runs when it is started.
    /// </summary>
    private static string Installer(string folder, string name, bool unknownRoot = false)
    {
        // AssemblyBuilderAccess.Save, the folder and a module file name let the assembly be
        // written to disk as setup.exe in that folder.
        var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Setup"), AssemblyBuilderAccess.Save, folder);
        var type = assembly.DefineDynamicModule("Setup", "setup.exe").DefineType("Setup");
        var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
        main.GetILGenerator().Emit(OpCodes.Ret);
        type.CreateType();
        // Setting the entry point makes the saved file an executable whose Main only returns.
        assembly.SetEntryPoint(main);
        assembly.Save("setup.exe");
        var output = Path.Combine(folder, name);
        // The unsigned setup.exe is signed into the requested name and then deleted, so calls for
        // the same folder must not overlap.
        TestPki.Sign(Path.Combine(folder, "setup.exe"), output, unknownRoot: unknownRoot);
        File.Delete(Path.Combine(folder, "setup.exe"));
        return output;
    }

    /// <summary>
    /// Uppercase hex of the file's SHA-256, the form passed as UpdateInfo.Sha256.
    /// </summary>
    private static string Sha256(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port; the listener is stopped at once so the caller
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// CallerFilePath supplies this source file's path at build time, so the PHP server folder is
    /// found relative to the source tree rather than the output folder.
    /// </summary>
    private static string StandInFolder([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "stubs", "update-server"));
}
