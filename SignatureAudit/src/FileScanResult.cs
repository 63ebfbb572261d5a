namespace SignatureAudit;

/// <summary>
/// One EXE or DLL found by FileScanner. The signature fields stay null until
/// SignatureInspector fills them.
/// </summary>
public sealed class FileScanResult
{
    public FileScanResult(string fullPath)
    {
        FullPath = fullPath;
        DirectoryPath = Path.GetDirectoryName(fullPath) ?? string.Empty;
        FileName = Path.GetFileName(fullPath);
        Extension = Path.GetExtension(fullPath).TrimStart('.').ToUpperInvariant();
    }

    public string FullPath { get; }

    public string DirectoryPath { get; }

    public string FileName { get; }

    /// <summary>
    /// Upper case without the dot, for example "DLL".
    /// </summary>
    public string Extension { get; }

    /// <summary>
    /// The mark in the Stav column: an ellipsis until the signature is known, then a tick or a
    /// cross.
    /// </summary>
    public string SignatureIcon => SignatureStatus is null ? "…" : IsSigned ? "✓" : "✗";

    public bool IsSigned { get; set; }

    public string? SignatureStatus { get; set; }

    public string SignatureText { get; set; } = "Kontroluji…";

    public string TimestampText { get; set; } = string.Empty;

    public string StatusText { get; set; } = string.Empty;
}
