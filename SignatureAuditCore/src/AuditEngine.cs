/*
 * Audits every executable reachable from the given files and folders, including binaries nested
 * inside MSI databases, CAB and ZIP archives, and CABs carved out of PE files. RunAsync seeds a
 * breadth-first queue from the inputs and then drains it. Each dequeued file goes through
 * InspectFileAsync, which hashes it, verifies its signature, records an AuditItem, and enqueues
 * any children it unpacks into per-run temp folders. ExtractMsi fills lookup tables that later
 * items use to show their MSI file names and CustomAction entries. All of this state lives on the
 * instance and is reset at the start of each run, so runs on one instance must not overlap.
 */
using System.Security.Cryptography;

namespace SignatureAudit.Core;

/// <summary>
/// Analyzes supplied installers, MSI-contained binaries, CAB/ZIP payloads, MSI Binary streams,
/// embedded CABs carved from bootstrapper EXE files, and externally-referenced CABs.
/// Every inspected executable is hashed and Authenticode-audited.
/// </summary>
public sealed class AuditEngine
{
    /// <summary>
    /// Maps an MSI File-table key to the long file name taken from the FileName column. Entries are
    /// added with TryAdd and are never cleared during a run, so when several MSIs share a key, the
    /// first one read wins.
    /// </summary>
    private readonly Dictionary<string, string> _msiFiles =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a CustomAction Source value to a text naming the action, its Type and its Target. PE
    /// items whose display name equals that Source value get this text appended to their Detail.
    /// </summary>
    private readonly Dictionary<string, string> _customActions =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds every full path ever enqueued in this run, compared case-insensitively. It stops a
    /// file from being scanned twice, and FindExternalCab also searches it for CABs.
    /// </summary>
    private readonly HashSet<string> _queued =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Work queue in first-in, first-out order, so containers are expanded level by level.
    /// </summary>
    private readonly Queue<FileSource> _queue = new();

    private IProgress<string>? _progress;
    private string _temp = "";
    private string[] _inputs = [];
    private AuditReport _report = new();
    /// <summary>
    /// Counter that gives each temp folder a unique, increasing prefix.
    /// </summary>
    private int _sequence;
    private bool _onlineRevocation = true;
    /// <summary>
    /// Stream names seen in the MSI currently being extracted, compared case-sensitively.
    /// ExtractMsi uses it to check that its '#'-prefixed Media cabinets resolve.
    /// </summary>
    private readonly HashSet<string> _embeddedStreamNames =
        new(StringComparer.Ordinal);

    public Task<AuditReport> RunAsync(
        IEnumerable<string> paths,
        IProgress<string>? progress,
        CancellationToken token,
        bool onlineRevocation = true)
    => Task.Run(async () =>
    {
        // Every per-run field is reset here, because the engine instance can be reused across
        // runs.
        _report = new AuditReport();
        _onlineRevocation = onlineRevocation;
        // The revocation note is put in front of whatever caveat the new report already carries.
        _report.Caveat = (onlineRevocation
                          ? "Ověřování odvolání CRL/OCSP zapnuto; vyžaduje připojení k internetu. "
                          : "Ověřování odvolání CRL/OCSP vypnuto (offline); výsledek nemusí odhalit odvolaný certifikát. ")
                         + _report.Caveat;
        _queued.Clear();
        _queue.Clear();
        _embeddedStreamNames.Clear();
        _msiFiles.Clear();
        _customActions.Clear();
        _sequence = 0;
        _progress = progress;
        // Inputs are made absolute and de-duplicated before the empty check, so a list such as
        // "a.msi" and "A.MSI" counts as one input.
        _inputs = paths
                  .Select(Path.GetFullPath)
                  .Distinct(StringComparer.OrdinalIgnoreCase)
                  .ToArray();
        _report.Inputs = _inputs.ToList();
        // This throw happens before the temp folder is created, so the finally block never runs
        // without a folder to delete.
        if (_inputs.Length == 0)
            throw new ArgumentException("Nebyl zadán žádný soubor ani adresář.", nameof(paths));

        _temp = Path.Combine(Path.GetTempPath(),
                             "MsiSignatureAuditor_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_temp);
        try
        {
            foreach (var input in _inputs)
            {
                token.ThrowIfCancellationRequested();
                if (Directory.Exists(input))
                {
                    foreach (var file in InputFiles.Discover(input))
                        Enqueue(new FileSource(file, "Vstupní adresář",
                                              Path.GetFileName(file), 0));
                }
                else if (File.Exists(input))
                {
                    Enqueue(new FileSource(input, "Vstupní soubor",
                                          Path.GetFileName(input), 0));
                }
                else
                {
                    // A missing input does not stop the run; it becomes an Error item and the
                    // report is marked incomplete.
                    Problem(Path.GetFileName(input), input, "Vstup",
                            Severity.Error,
                            "Zadaný soubor/adresář neexistuje.");
                }
            }

            while (_queue.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                // The cap counts dequeued files, not only the relevant ones. After 50000 files the
                // loop stops and leaves the rest of the queue unscanned.
                if (_report.ScannedFiles >= 50000)
                {
                    Problem("Limit počtu položek", "Analýza", "Bezpečnost",
                            Severity.Error,
                            $"Překročen limit {50000} záznamů. "
                            + "Kontrola není úplná.");
                    break;
                }
                var source = _queue.Dequeue();
                _report.ScannedFiles++;
                // Progress is reported every 1000th file, for example at 1000 and 2000, so large
                // folders don't flood the callback.
                if (_report.ScannedFiles % 1000 == 0)
                    _progress?.Report(
                        $"Prohledáno {_report.ScannedFiles:N0} souborů; "
                        + $"relevantních {_report.Items.Count:N0}.");

                // Cancellation is rethrown so the whole run is aborted. Any other failure becomes
                // an Error item for that file, and the loop carries on with the next one.
                try { await InspectFileAsync(source, token); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    Problem(source.DisplayName, source.Origin, "Chyba", Severity.Error,
                            "Soubor se nepodařilo zkontrolovat: "
                            + e.GetType().Name + ": " + e.Message);
                }
            }
            _progress?.Report(
                $"Kontrola dokončena: {_report.Items.Count} relevantních "
                + $"souborů/chyb; přeskočeno {_report.SkippedNonExecutable} "
                + $"ostatních dat; upozornění/chyb: "
                + $"{_report.Items.Count(i => i.Severity != Severity.Info)}.");
            return _report;
        }
        finally
        {
            // Recursive delete removes every extracted payload. A failure here is only noted in
            // Diagnostics, and the report that was already returned still shows it.
            try { Directory.Delete(_temp, true); }
            catch (Exception e)
            { _report.Diagnostics.Add("Nebylo možné odstranit dočasné soubory: " + e.Message); }
        }
    }, token);

    private async Task InspectFileAsync(FileSource source, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The classification decides both whether the file is audited as an executable and which
        // kind of container it gets expanded as further down.
        var info = FileInspector.Inspect(source.Path, source.DisplayName);
        if (info.IsExecutable)
        {
            _progress?.Report($"Ověřuji podpis: {source.DisplayName} "
                              + $"[{_report.Items.Count + 1}]");
            // WinTrust needs the .exe/.dll extension; carved PE files have an
            // extensionless engine name. Rename the (disposable) temp copy.
            if (info.IsPe
                && source.Path.StartsWith(_temp + Path.DirectorySeparatorChar,
                                          StringComparison.OrdinalIgnoreCase)
                && !Path.GetExtension(source.Path)
                        .Equals(".dll", StringComparison.OrdinalIgnoreCase)
                && !Path.GetExtension(source.Path)
                        .Equals(".exe", StringComparison.OrdinalIgnoreCase)
                && !Path.GetExtension(source.Path)
                        .Equals(".sys", StringComparison.OrdinalIgnoreCase)
                && !Path.GetExtension(source.Path)
                        .Equals(".ocx", StringComparison.OrdinalIgnoreCase))
            {
                // Only copies inside the run's temp folder are renamed, so user input files are
                // never moved. The source record is replaced so that later hashing and expansion
                // use the new path.
                var renamed = source.Path + (info.IsDll ? ".dll" : ".exe");
                File.Move(source.Path, renamed);
                source = source with { Path = renamed };
            }
            // Items unpacked from an MSI are shown by their long File-table name when their
            // display name matches a File key; otherwise the display name is kept.
            var displayName = _msiFiles.TryGetValue(source.DisplayName, out var resolved)
                              ? resolved : source.DisplayName;
            var item = new AuditItem
            {
                Name = displayName,
                Origin = source.Origin,
                Kind = info.Kind,
                SizeBytes = new FileInfo(source.Path).Length,
                Sha256 = await HashAsync(source.Path, ct),
                Signature = SignatureState.NotChecked
            };
            if (info.IsPe)
            {
                try
                {
                    var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(source.Path);
                    item.FileVersion = version.FileVersion ?? "";
                    item.ProductVersion = version.ProductVersion ?? "";
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                          or ArgumentException
                                          or System.ComponentModel.Win32Exception)
                {
                    // A failure to read version info is kept at the start of Detail, and the
                    // signature result is appended after it.
                    item.Detail = "Verzi souboru nelze načíst: " + e.Message + ". ";
                }
            }
            // Scripts go to the script verifier and everything else to WinTrust. Only the WinTrust
            // path takes the online-revocation switch.
            var result = info.IsScript
                         ? ScriptSignatureVerifier.Verify(source.Path)
                         : SignatureVerifier.Verify(source.Path, _onlineRevocation);
            item.Signature = result.State;
            item.Signer = result.Signer;
            item.Issuer = result.Issuer;
            item.TimestampUtc = result.Timestamp?.ToUniversalTime()
                                .ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? "";
            item.TimestampAuthority = result.TimestampAuthority;
            item.CertificateNotBeforeUtc = result.CertNotBefore?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? "";
            item.CertificateExpiresUtc = result.CertExpires?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? "";
            item.Detail += result.Detail;
            // The signature state sets the severity. An unverifiable result also marks the whole
            // report incomplete, and a valid one gets a warning if no signer name came back.
            switch (result.State)
            {
                case SignatureState.Unsigned:
                    item.Severity = Severity.Warning;
                    item.Detail += " Nepodepsaný spustitelný/instalační soubor.";
                    break;
                case SignatureState.Invalid:
                    item.Severity = Severity.Error;
                    break;
                case SignatureState.Unverifiable:
                    item.Severity = Severity.Warning;
                    _report.Incomplete = true;
                    break;
                case SignatureState.Valid:
                    if (string.IsNullOrWhiteSpace(result.Signer))
                    {
                        item.Severity = Severity.Warning;
                        item.Detail += " Platný podpis, ale WinTrust nevrátil jméno podepisujícího.";
                    }
                    if (result.Timestamp is null)
                        item.Detail += " Časové razítko nelze doložit (nemusí znamenat, že chybí).";
                    break;
            }
            // The CustomAction text is added only for PE items, using the Source-to-action map
            // that ExtractMsi filled earlier.
            if (info.IsPe && _customActions.TryGetValue(source.DisplayName, out var action))
                item.Detail += " Instalační CustomAction: " + action + ".";
            _report.Items.Add(item);
        }
        else
        {
            _report.SkippedNonExecutable++;
        }

        // At depth 8 and beyond nothing more is expanded. For a container this is reported as an
        // Error; for a PE file, embedded CABs are carved only to count them, and they are not
        // enqueued.
        if (source.Depth >= 8)
        {
            if (info.IsMsi || info.IsCab || info.IsZip)
                Problem(source.DisplayName, source.Origin, "Hloubka",
                        Severity.Error,
                        $"Dosažena maximální hloubka {8}; obsah kontejneru nebyl zkontrolován.");
            else if (info.IsPe)
            {
                var deferred = ArchiveExpander.CarveEmbeddedCab(source, NewFolder("depth-probe"));
                if (deferred.Count > 0)
                    Problem(source.DisplayName, source.Origin, "Hloubka",
                            Severity.Error,
                            $"PE obsahuje {deferred.Count} další CAB; dosažen limit vnoření {8}.");
            }
            return;
        }

        // MSIs return straight after extraction, so they are never carved as PE files. CAB and ZIP
        // results fall through to the PE check below.
        if (info.IsMsi)
        {
            ExtractMsi(source, ct);
            return;
        }
        else if (info.IsCab)
        {
            foreach (var child in await ArchiveExpander.ExpandCabAsync(source, NewFolder("cab"), ct))
                Enqueue(child);
        }
        else if (info.IsZip)
        {
            foreach (var child in await ArchiveExpander.ExpandZipAsync(source, NewFolder("zip"), ct))
                Enqueue(child);
        }
        if (info.IsPe)
        {
            // Some bootstrappers carry their real payload CABs in the EXE overlay.
            foreach (var child in ArchiveExpander.CarveEmbeddedCab(source,
                                                                   NewFolder("sfxca")))
                Enqueue(child);
        }
    }

    private void ExtractMsi(FileSource source, CancellationToken ct)
    {
        using var db = new MsiDatabaseReader(source.Path);
        try
        {
            // The FileName column may hold "SHORT~1.EXE|LongName.exe"; taking the last part after
            // the pipe gives "LongName.exe", and a value with no pipe is kept whole.
            foreach (var row in db.Query(
                "SELECT `File`, `FileName` FROM `File`", 2))
            {
                var displayName = row[1].Split('|').Last();
                _msiFiles.TryAdd(row[0], displayName);
            }
        }
        catch (Exception e)
        {
            // Failing to read the File or CustomAction table only costs friendlier names and
            // action notes, so it is logged to Diagnostics rather than reported as a problem.
            _report.Diagnostics.Add("Nelze číst tabulku File: " + e.Message);
        }
        try
        {
            // Rows with an empty Source are skipped because they have no key to match against an
            // item name.
            foreach (var row in db.Query(
                "SELECT `Action`, `Source`, `Target`, `Type` FROM `CustomAction`", 4))
                if (!string.IsNullOrWhiteSpace(row[1]))
                    _customActions.TryAdd(row[1], $"{row[0]} (Type={row[3]}, Target={row[2]})");
        }
        catch (Exception e)
        {
            _report.Diagnostics.Add("Nelze číst tabulku CustomAction: " + e.Message);
        }
        // Without the Media table the CABs holding the MSI's files can't be found, so that failure
        // is reported as an Error item.
        var cabinets = new List<string>();
        try
        {
            foreach (var row in db.Query(
                "SELECT `Cabinet` FROM `Media`", 1))
                if (!string.IsNullOrEmpty(row[0])) cabinets.Add(row[0]);
        }
        catch (Exception e)
        {
            Problem(source.DisplayName, source.Origin, "MSI Media",
                    Severity.Error, "Nelze zjistit požadované CAB soubory: " + e.Message);
        }

        var binaryDir = NewFolder("binary-streams");
        var streamsDir = NewFolder("ole-streams");
        var contentHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Binary stream hashes are recorded first, so that the _Streams export that follows
            // can drop byte-identical copies.
            db.ExportStreams("SELECT `Name`, `Data` FROM `Binary`", (name, path) =>
            {
                ct.ThrowIfCancellationRequested();
                using (var stream = File.OpenRead(path))
                    contentHashes.Add(Convert.ToHexString(SHA256.HashData(stream)));
                QueueStream(source, name, path, "Binary");
            }, binaryDir, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Problem(source.DisplayName, source.Origin, "MSI Binary", Severity.Error,
                    "Nelze exportovat celou tabulku Binary: " + e.Message);
        }
        try
        {
            db.ExportStreams("SELECT `Name`, `Data` FROM `_Streams`", (name, path) =>
            {
                ct.ThrowIfCancellationRequested();
                // The name is recorded before the duplicate check, so a '#' cabinet reference
                // still resolves even when its bytes were already queued from the Binary table.
                _embeddedStreamNames.Add(name);
                string hash;
                using (var stream = File.OpenRead(path))
                    hash = Convert.ToHexString(SHA256.HashData(stream));
                // Binary is a subset of the same OLE storage, not separate bytes.
                if (!contentHashes.Add(hash)) { File.Delete(path); return; }
                QueueStream(source, name, path, "_Streams");
            }, streamsDir, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Problem(source.DisplayName, source.Origin, "MSI _Streams", Severity.Error,
                    "Nelze exportovat veškeré OLE streamy: " + e.Message);
        }

        // A '#' prefix means the cabinet is a stream inside the MSI. For example, "#Data1.cab" is
        // checked against the stream name "Data1.cab" and is not looked up on disk.
        foreach (var cabinetRaw in cabinets.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            if (cabinetRaw.StartsWith('#'))
            {
                // Embedded CAB streams are intentionally internal to the MSI's
                // OLE storage; they must not also appear as loose root files.
                var embeddedName = cabinetRaw[1..];
                if (!_embeddedStreamNames.Contains(embeddedName))
                    Problem(cabinetRaw, source.DisplayName, "Media", Severity.Error,
                            "MSI odkazuje na vložený CAB, ale odpovídající stream nebyl nalezen.");
                continue;
            }
            // Any other cabinet name must be an external file. One that is found is enqueued one
            // level deeper, with the MSI named in its origin.
            var cabPath = FindExternalCab(cabinetRaw, source.Path);
            if (cabPath is null)
                Problem(cabinetRaw, source.DisplayName, "Media", Severity.Error,
                        "Chybí externí CAB uvedený v tabulce Media. Přidejte jej do vstupů.");
            else
                Enqueue(new FileSource(cabPath,
                                       "MSI Media:" + source.DisplayName, cabinetRaw,
                                       source.Depth + 1));
        }
        // Cleared so the next MSI's '#' references can't match streams from this one.
        _embeddedStreamNames.Clear();
    }

    private void QueueStream(FileSource msi, string streamName, string saved, string table)
    {
        _embeddedStreamNames.Add(streamName);
        var info = FileInspector.Inspect(saved, streamName);
        // The temp copy gets an extension that matches its content. A stream "Icon" that is
        // neither PE nor CAB has no extension and becomes ".bin", and so does any extension longer
        // than 10 characters.
        var extension = info.IsPe
                        ? (info.IsDll ? ".dll" : ".exe")
                        : info.IsCab ? ".cab"
                        : Path.GetExtension(streamName);
        if (string.IsNullOrEmpty(extension) || extension.Length > 10)
            extension = ".bin";
        var dest = Path.ChangeExtension(saved, extension);
        // The file is moved only when the extension actually changed, which avoids moving a file
        // onto itself.
        if (!dest.Equals(saved, StringComparison.OrdinalIgnoreCase))
            File.Move(saved, dest);
        // The origin chains onto the MSI's own origin, giving for example "<input origin> >
        // MSI:setup.msi > Binary", and the depth grows by one.
        Enqueue(new FileSource(dest,
                               msi.Origin + " > MSI:" + msi.DisplayName + " > " + table,
                               streamName, msi.Depth + 1));
    }

    private string? FindExternalCab(string cabinet, string msiPath)
    {
        // Only the file-name part of the cabinet value is used. The MSI's own folder is searched
        // first, then any file already queued in this run with the same name, taking the first
        // match the set enumerates.
        var name = Path.GetFileName(cabinet);
        var beside = Path.Combine(Path.GetDirectoryName(msiPath) ?? "", name);
        if (File.Exists(beside))
            return beside;
        return _queued.FirstOrDefault(p => File.Exists(p) &&
               string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
    }

    private void Enqueue(FileSource source)
    {
        // Normalizing before the duplicate check means relative, absolute and differently cased
        // spellings of one path are scanned only once; the queued record carries the normalized
        // path.
        var normalized = Path.GetFullPath(source.Path);
        if (!_queued.Add(normalized))
            return;
        _queue.Enqueue(source with { Path = normalized });
    }

    private string NewFolder(string kind)
    {
        // D6 zero-pads the counter, so the third "cab" folder is named "000003_cab", and names
        // stay unique inside the run's temp folder.
        var folder = Path.Combine(_temp, $"{++_sequence:D6}_{kind}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    private void Problem(string name, string source, string kind,
                         Severity severity, string detail)
    {
        // Every problem, including a missing input or a depth-limit stop, marks the report as
        // incomplete.
        _report.Incomplete = true;
        _report.Items.Add(new AuditItem
        {
            Name = name, Origin = source, Kind = kind,
            Severity = severity, Signature = SignatureState.NotChecked, Detail = detail
        });
        _progress?.Report("PROBLÉM: " + name + ": " + detail);
    }

    private static async Task<string> HashAsync(string path, CancellationToken token)
    {
        // Hashes the file as a stream, can be cancelled, and returns uppercase hex.
        using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(hash);
    }
}
