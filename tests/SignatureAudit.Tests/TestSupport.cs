/*
 * Test helpers that give each test its own scratch folder, run outside programs and the
 * command-line audit, and build a throwaway certificate tree. TempFolder is used per test, while
 * TestPki is shared: the first read of Folder, including the one inside Sign, runs Create once and
 * later calls reuse its keys. Create also sets WINTRUST_CA_FILE, so signature checks run after
 * that point see the test root.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using SignatureAudit.Core;

namespace SignatureAudit.Tests;

/// <summary>A folder under the temp path, removed with its contents on dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The folder exists as soon as the instance is built, and its random GUID name keeps tests
    /// that run in parallel apart.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sa-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // Deletion is recursive, and an IOException, such as one from a file still held open, is
        // swallowed so that dispose does not fail the test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

internal static class Tool
{
    /// <summary>Runs a program to the end and returns its output; a non-zero exit throws.</summary>
    public static string Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is drained asynchronously while standard output is read to its end, so
        // neither pipe can fill and stall the child while the other is being read.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The exception message names the command and its arguments, then the error text followed
        // by the output.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{file} {string.Join(' ', args)}: {error.Result}{output}");
        return output;
    }

    /// <summary>The command-line audit as the program runs it.</summary>
    public static async Task<(int Code, string Output, string Error)> AuditAsync(params string[] args)
    {
        using var output = new StringWriter();
        using var error = new StringWriter();
        // The audit writes to these writers rather than to the console, so a test can check the
        // exit code and both texts.
        var code = await AuditCommand.RunAsync(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    /// <summary>A PE file: the built Core library.</summary>
    public static string CopyPe(string target)
    {
        // File.Copy throws if target already exists, so callers pass a fresh path.
        System.IO.File.Copy(typeof(AuditCommand).Assembly.Location, target);
        return target;
    }
}

/// <summary>
/// A test root CA with a code-signing and a TSA certificate, and a second root that the
/// verification does not trust, made once per run with openssl. WINTRUST_CA_FILE points the
/// stand-ins at the test root.
/// </summary>
internal static class TestPki
{
    /// <summary>
    /// Lazy's default mode runs Create only once even when tests touch Folder from several threads
    /// at a time.
    /// </summary>
    private static readonly Lazy<string> Created = new(Create);

    public static string Folder => Created.Value;
    public static string RootCertificate => Path.Combine(Folder, "root.crt");

    /// <summary>Signs input into output with osslsigncode, timestamped by the test TSA.</summary>
    public static void Sign(string input, string output, bool timestamp = true, bool unknownRoot = false)
    {
        // The other signer chains to other-root, and WINTRUST_CA_FILE never names that root.
        var signer = unknownRoot ? "other-signer" : "signer";
        var args = new List<string>
        {
            "sign", "-h", "sha256", "-certs", Path.Combine(Folder, signer + ".crt"),
            "-key", Path.Combine(Folder, signer + ".key"), "-in", input, "-out", output
        };
        // With timestamp false, osslsigncode is given no TSA options.
        if (timestamp)
            args.AddRange(["-TSA-certs", Path.Combine(Folder, "tsa.crt"), "-TSA-key", Path.Combine(Folder, "tsa.key")]);
        Tool.Run("osslsigncode", [.. args]);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    private static string Create()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sa-pki-" + Guid.NewGuid().ToString("N"))).FullName;
        string F(string name) => Path.Combine(folder, name);
        void Root(string name, string subject) => Tool.Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes",
            "-keyout", F(name + ".key"), "-out", F(name + ".crt"), "-days", "3650", "-subj", subject,
            "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign,cRLSign");
        void Leaf(string name, string root, string subject, string usage)
        {
            // Every leaf is a non-CA certificate limited to digitalSignature, with usage as its
            // extended key usage.
            File.WriteAllText(F(name + ".ext"), $"basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature\nextendedKeyUsage={usage}\n");
            Tool.Run("openssl", "req", "-newkey", "rsa:2048", "-nodes", "-keyout", F(name + ".key"), "-out", F(name + ".csr"), "-subj", subject);
            // CAcreateserial writes the root's serial file on first use, so later leaves get their
            // own serials.
            Tool.Run("openssl", "x509", "-req", "-in", F(name + ".csr"), "-CA", F(root + ".crt"), "-CAkey", F(root + ".key"),
                "-CAcreateserial", "-days", "365", "-extfile", F(name + ".ext"), "-out", F(name + ".crt"));
        }
        // Roots come first because each Leaf call signs with its root's key and certificate.
        Root("root", "/CN=SignatureAudit Test Root");
        Root("other-root", "/CN=SignatureAudit Unknown Root");
        Leaf("signer", "root", "/CN=SignatureAudit Test Signer/O=Test", "codeSigning");
        Leaf("tsa", "root", "/CN=SignatureAudit Test TSA", "critical,timeStamping");
        Leaf("other-signer", "other-root", "/CN=SignatureAudit Other Signer", "codeSigning");
        Environment.SetEnvironmentVariable("WINTRUST_CA_FILE", F("root.crt"));
        // Setenv also places the variable in the native process environment, where native code
        // reads it through getenv.
        setenv("WINTRUST_CA_FILE", F("root.crt"), 1);
        return folder;
    }
}
