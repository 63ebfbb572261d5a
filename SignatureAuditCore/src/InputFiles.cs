/*
 * Lists, lazily and recursively, the files under a directory whose extension is in a fixed,
 * case-insensitive supported set.
 */
namespace SignatureAudit.Core;

public static class InputFiles
{
    private static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase)
    { ".msi", ".msp", ".msm", ".cab", ".exe", ".dll", ".sys", ".ocx", ".zip", ".war", ".jar", ".nupkg",
      ".ps1", ".psm1", ".vbs", ".js", ".cmd", ".bat" };

    public static IEnumerable<string> Discover(string directory)
    {
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException(directory);
        // Reparse points and system files are skipped; with IgnoreInaccessible off, an unreadable
        // folder throws during enumeration rather than being passed over.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System
        };
        return Directory.EnumerateFiles(directory, "*", options)
            .Where(p => Supported.Contains(Path.GetExtension(p)));
    }
}
