namespace SignatureAudit;

/// <summary>
/// Walks a folder tree on a worker thread and checks the signature of every EXE and DLL in it.
/// </summary>
public sealed class FileScanner
{
    private readonly SignatureInspector _inspector;

    public FileScanner(SignatureInspector inspector)
    {
        _inspector = inspector;
    }

    /// <summary>
    /// Each folder is reported before its files and subfolders, so a parent always arrives
    /// before its children. Each file is reported once when found and once more after its
    /// signature check. A folder that cannot be listed is reported as a warning and skipped.
    /// Files and subfolders go in name order.
    /// </summary>
    public Task ScanAsync(
        string rootDirectory,
        Action<string> onDirectory,
        Action<FileScanResult> onFileAdded,
        Action<FileScanResult> onFileUpdated,
        Action<string> onWarning,
        CancellationToken cancellationToken)
    {
        return Task.Run(
            () => ScanDirectoryAsync(rootDirectory, onDirectory, onFileAdded, onFileUpdated, onWarning, cancellationToken),
            cancellationToken);
    }

    private async Task ScanDirectoryAsync(
        string directory,
        Action<string> onDirectory,
        Action<FileScanResult> onFileAdded,
        Action<FileScanResult> onFileUpdated,
        Action<string> onWarning,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        onDirectory(directory);

        string[] files;
        string[] subdirectories;
        try
        {
            files = Directory.GetFiles(directory);
            subdirectories = Directory.GetDirectories(directory);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            onWarning($"Složku {directory} nelze přečíst: {ex.Message}");
            return;
        }

        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        Array.Sort(subdirectories, StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            var extension = Path.GetExtension(file);
            if (!extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".dll", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            cancellationToken.ThrowIfCancellationRequested();
            var result = new FileScanResult(file);
            onFileAdded(result);
            await _inspector.InspectAsync(result, cancellationToken).ConfigureAwait(false);
            onFileUpdated(result);
        }

        foreach (var subdirectory in subdirectories)
        {
            await ScanDirectoryAsync(subdirectory, onDirectory, onFileAdded, onFileUpdated, onWarning, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
