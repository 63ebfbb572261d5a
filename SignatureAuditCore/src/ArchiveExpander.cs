using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;

namespace SignatureAudit.Core;

/// <summary>
/// Expands CAB and ZIP containers and carves cabinets stored inside other files. Every extracted
/// file is one level deeper than its container.
/// </summary>
public static class ArchiveExpander
{
    /// <summary>
    /// A cabinet is an "MSCF" header with reserved field 0, version 1.3 and a cbCabinet that fits in
    /// the rest of the file; the search goes on after each cabinet found.
    /// </summary>
    public static List<FileSource> CarveEmbeddedCab(FileSource source, string folder)
    {
        var bytes = File.ReadAllBytes(source.Path);
        var found = new List<FileSource>();
        for (var offset = 0; ; offset++)
        {
            var at = bytes.AsSpan(offset).IndexOf("MSCF"u8);
            if (at < 0)
                break;
            offset += at;
            var header = bytes.AsSpan(offset);
            if (header.Length < 36
                || BinaryPrimitives.ReadUInt32LittleEndian(header[4..8]) != 0
                || header[24] != 3 || header[25] != 1)
                continue;
            var size = BinaryPrimitives.ReadUInt32LittleEndian(header[8..12]);
            if (size < 36 || size > header.Length)
                continue;
            var target = Path.Combine(folder, $"embedded_{found.Count + 1:D5}.cab");
            File.WriteAllBytes(target, header[..(int)size].ToArray());
            found.Add(new FileSource(target, source.Origin + " > PE:" + source.DisplayName,
                                     Path.GetFileName(target), source.Depth + 1));
            offset += (int)size - 1;
        }
        return found;
    }

    /// <summary>
    /// Runs expand.exe from the System folder, or from PATH where the System folder has none.
    /// </summary>
    public static async Task<List<FileSource>> ExpandCabAsync(
        FileSource source, string folder, CancellationToken token)
    {
        var expand = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "expand.exe");
        if (!File.Exists(expand))
            expand = "expand.exe";
        using var process = Process.Start(new ProcessStartInfo(expand)
        {
            ArgumentList = { "-F:*", source.Path, folder },
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        }) ?? throw new InvalidOperationException("Nelze spustit expand.exe.");
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(token);
        }
        catch (OperationCanceledException)
        {
            if (!process.HasExited)
                process.Kill(true);
            throw;
        }
        if (process.ExitCode != 0)
            throw new InvalidOperationException(
                $"expand.exe skončil s kódem {process.ExitCode}: {((await stderr) + (await stdout)).Trim()}");
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(file => new FileSource(file, source.Origin + " > CAB:" + source.DisplayName,
                                           Path.GetFileName(file), source.Depth + 1))
            .ToList();
    }

    /// <summary>
    /// Each entry goes to its own counter subfolder under its bare file name, so no entry name can
    /// reach outside folder.
    /// </summary>
    public static async Task<List<FileSource>> ExpandZipAsync(
        FileSource source, string folder, CancellationToken token)
    {
        var files = new List<FileSource>();
        using var archive = ZipFile.OpenRead(source.Path);
        foreach (var entry in archive.Entries)
        {
            token.ThrowIfCancellationRequested();
            var name = Path.GetFileName(entry.Name);
            if (name.Length == 0)
                continue;
            var target = Path.Combine(folder, $"{files.Count + 1:D5}", name);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var input = entry.Open())
            using (var output = File.Create(target))
                await input.CopyToAsync(output, 81920, token);
            files.Add(new FileSource(target, source.Origin + " > ZIP:" + source.DisplayName,
                                     entry.FullName, source.Depth + 1));
        }
        return files;
    }
}
