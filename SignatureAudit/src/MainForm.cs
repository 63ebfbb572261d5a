/*
 * Scans a chosen folder tree for file signature results and shows them as a folder tree and a
 * filtered grid; it also runs update checks and opens the MSI/CAB audit and About dialogs.
 * SelectDirectory stores the root, and StartScanAsync resets all state before handing four
 * callbacks to FileScanner.ScanAsync. Ui runs each callback on the UI thread, where
 * AddDirectoryNode, AddFileResult and UpdateFileResult keep a list of results per directory, the
 * running counters and the bound _filteredFiles list up to date. Changing either filter or the
 * selected tree node rebuilds _filteredFiles from every per-directory list. CheckForUpdatesAsync
 * runs once when the window is first shown and again on request from the About form.
 */
using System.ComponentModel;
using System.Data;
using System.Threading;
using System.Linq;
using System.Security.Cryptography;
using SignatureAudit.Updates;
using SignatureAudit.Updater;

namespace SignatureAudit;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// One scanner instance is reused for every scan.
    /// </summary>
    private readonly FileScanner _scanner = new(new SignatureInspector());
    /// <summary>
    /// Keys are directory paths compared case-insensitively; AddDirectoryNode fills this map and
    /// _directoryFiles together, so both always hold the same keys.
    /// </summary>
    private readonly Dictionary<string, TreeNode> _directoryNodes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BindingList<FileScanResult>> _directoryFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly BindingList<FileScanResult> _emptyList = new();
    /// <summary>
    /// This is the grid's current data source. RefreshGridFilter and ResetResults replace the
    /// instance rather than clear it, so never keep a reference to it across those calls.
    /// </summary>
    private BindingList<FileScanResult> _filteredFiles = new();
    /// <summary>
    /// Built in code rather than the designer; ConfigureFolderFilters places it in the filter bar.
    /// </summary>
    private readonly ComboBox _signatureFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    private readonly CheckBox _allFolders = new() { Text = "Všechny podsložky", Checked = true, AutoSize = true, Padding = new Padding(14, 3, 0, 0) };
    /// <summary>
    /// Non-null only while a scan runs; the finally block of CheckForUpdatesAsync treats null as
    /// "no scan running" when it re-enables About.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private string? _selectedRootDirectory;
    /// <summary>
    /// _fileCount grows in AddFileResult, but signed and unsigned counts grow only in
    /// UpdateFileResult, so a file counts toward the total before it counts as signed or unsigned.
    /// </summary>
    private int _fileCount;
    private int _signedCount;
    private int _unsignedCount;
    private int _warningCount;
    private bool _automaticUpdateChecked;
    /// <summary>
    /// Set once the updater has been launched; BtnAbout_Click then closes this window after the
    /// About dialog returns.
    /// </summary>
    private bool _updaterStarted;
    /// <summary>
    /// Re-entrancy guard for ConfigureGridColumns.
    /// </summary>
    private bool _configuringGridColumns;
    /// <summary>
    /// Created lazily in GridFiles_CellFormatting and disposed in Dispose.
    /// </summary>
    private Font? _statusFont;

    public MainForm()
    {
        // Designer controls must exist first, because every later step uses them.
        InitializeComponent();
        ConfigureFolderFilters();
        // Replaces the designer's columns with the code-built set before any data is bound.
        ConfigureGridColumns();
        ApplyMailDeskHelperLook();
        SetGridDataSource(_emptyList);
        // Leaves Cancel disabled until a scan starts.
        SetScanState(false);
        Shown += MainForm_Shown;
    }

    private void ConfigureFolderFilters()
    {
        // Filter bar placed above the grid in the right-hand split panel.
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 42,
            Padding = new Padding(12, 7, 5, 4),
            BackColor = AppTheme.Surface,
            WrapContents = false
        };
        bar.AutoScroll = true;

        // MatchesCurrentFilter depends on these indices: 0 shows everything, 1 hides "Valid", 2
        // shows only "Valid". Reordering the items changes the filter.
        _signatureFilter.Items.AddRange(new object[] { "Všechny stavy", "Vše mimo Valid", "Pouze Valid" });
        _signatureFilter.SelectedIndex = 0;
        // Either change triggers a full rebuild of the visible list.
        _signatureFilter.SelectedIndexChanged += (_, _) => RefreshGridFilter();
        _allFolders.CheckedChanged += (_, _) => RefreshGridFilter();

        bar.Controls.Add(new Label { Text = "Filtr podpisu:", AutoSize = true, Padding = new Padding(0, 5, 0, 0) });
        bar.Controls.Add(_signatureFilter);
        bar.Controls.Add(_allFolders);
        splitContainer.Panel2.Controls.Add(bar);
        // Docking is applied from the back of the z-order forward, so sending the bar to the back
        // lets it claim the top strip before the Fill-docked grid takes the rest.
        bar.SendToBack();
    }

    private void BtnMsiAudit_Click(object? sender, EventArgs e)
    {
        // Any exception from building or showing the audit dialog is reported in a message box
        // instead of escaping the click handler.
        try
        {
            using var form = new SignatureAudit.Msi.UI.MsiAuditForm();
            form.ShowDialog(this);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Audit MSI / CAB", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Rebuilds the six bound columns from scratch. GridFiles_CellFormatting styles column index 0,
    /// so colStatus has to stay first.
    /// </summary>
    private void ConfigureGridColumns()
    {
        if (_configuringGridColumns)
            return;

        _configuringGridColumns = true;
        gridFiles.SuspendLayout();
        try
        {
            gridFiles.AutoGenerateColumns = false;
            gridFiles.Dock = DockStyle.Fill;
            gridFiles.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gridFiles.Columns.Clear();

            // Status keeps a fixed 55 px width; the other columns share the remaining space by
            // fill weight, for example 28 for Podpis against 7 for Typ.
            colStatus = CreateTextColumn("colStatus", "SignatureIcon", "Stav", 55, 6, DataGridViewAutoSizeColumnMode.None);
            colStatus.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            colStatus.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            colFile = CreateTextColumn("colFile", "FileName", "Soubor", 230, 18);
            colType = CreateTextColumn("colType", "Extension", "Typ", 65, 7, DataGridViewAutoSizeColumnMode.None);
            colSignature = CreateTextColumn("colSignature", "SignatureText", "Podpis", 360, 28);
            colTimestamp = CreateTextColumn("colTimestamp", "TimestampText", "Razítko", 320, 25);
            colDetail = CreateTextColumn("colDetail", "StatusText", "Detail", 280, 22);

            gridFiles.Columns.AddRange(new DataGridViewColumn[]
            {
                colStatus, colFile, colType, colSignature, colTimestamp, colDetail
            });
        }
        finally
        {
            gridFiles.ResumeLayout();
            _configuringGridColumns = false;
        }
    }

    /// <summary>
    /// MinimumWidth is capped at 180, so width 360 gives a minimum of 180 while width 55 keeps 55.
    /// </summary>
    private static DataGridViewTextBoxColumn CreateTextColumn(
        string name,
        string dataPropertyName,
        string headerText,
        int width,
        float fillWeight,
        DataGridViewAutoSizeColumnMode autoSizeMode = DataGridViewAutoSizeColumnMode.Fill)
    {
        return new DataGridViewTextBoxColumn
        {
            Name = name,
            DataPropertyName = dataPropertyName,
            HeaderText = headerText,
            ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            Width = width,
            MinimumWidth = Math.Min(width, 180),
            FillWeight = fillWeight,
            AutoSizeMode = autoSizeMode
        };
    }

    /// <summary>
    /// Columns are ensured before binding, and AutoGenerateColumns stays off so that binding adds
    /// no column for each public property of FileScanResult.
    /// </summary>
    private void SetGridDataSource(object dataSource)
    {
        if (gridFiles.Columns.Count == 0)
            ConfigureGridColumns();

        gridFiles.AutoGenerateColumns = false;
        gridFiles.DataSource = dataSource;
    }

    /// <summary>
    /// Shown can fire more than once, and the flag keeps the automatic check to a single run; with
    /// false, results go to the status label instead of dialogs.
    /// </summary>
    private async void MainForm_Shown(object? sender, EventArgs e)
    {
        if (_automaticUpdateChecked) return;
        _automaticUpdateChecked = true;
        await CheckForUpdatesAsync(false);
    }

    private void BtnSelectDirectory_Click(object? sender, EventArgs e) => SelectDirectory();
    private async void BtnScan_Click(object? sender, EventArgs e) => await StartScanAsync();
    /// <summary>
    /// Cancellation only signals the token handed to the scanner in StartScanAsync; clean-up
    /// happens there.
    /// </summary>
    private void BtnCancel_Click(object? sender, EventArgs e) => _scanCts?.Cancel();
    private void BtnAbout_Click(object? sender, EventArgs e)
    { using (var form = new AboutForm(this)) form.ShowDialog(this); if (_updaterStarted) Close(); }

    internal async Task CheckForUpdatesFromAboutAsync() => await CheckForUpdatesAsync(true);

    /// <summary>
    /// Called from the About form: registers the running application's certificate, reports the
    /// outcome (with the thumbprint on success) and returns the result to the caller.
    /// </summary>
    internal CertificateTrustResult RegisterApplicationCertificate()
    { var service = new CertificateTrustService();
        var result = service.RegisterCurrentApplicationCertificate();
        var icon = result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning;
        string message = result.Message;
        if (result.Success && !string.IsNullOrWhiteSpace(result.CertificateThumbprint))
            message += "\n\nOtisk: " + result.CertificateThumbprint;
        ShowForegroundMessage(message, "Certifikáty", MessageBoxButtons.OK, icon);
        return result; }
    private void TreeFolders_AfterSelect(object? sender, TreeViewEventArgs e) => RefreshGridFilter();
    private void CopyDirectoryMenuItem_Click(object? sender, EventArgs e) => CopySelected(FileCopyMode.Directory);
    private void CopyFileNameMenuItem_Click(object? sender, EventArgs e) => CopySelected(FileCopyMode.FileName);
    private void CopyFullPathMenuItem_Click(object? sender, EventArgs e) => CopySelected(FileCopyMode.FullPath);

    /// <summary>
    /// userInitiated chooses the UI: a progress window and message boxes when true, the status
    /// label alone when false. It has three outcomes: an error, an up-to-date result, or an
    /// available update that the user may accept for download and install.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool userInitiated)
    {
        UpdateProgressForm? progressForm = userInitiated ? new UpdateProgressForm() : null;
        IProgress<string>? progress = progressForm is null ? null : new Progress<string>(progressForm.Report);

        try
        {
            // About stays disabled during the check; the finally block re-enables it only when no
            // scan is running.
            btnAbout.Enabled = false;
            if (progressForm is not null)
                progressForm.Show(this);
            else
                lblStatus.Text = "Kontroluji aktualizace…";

            // The SIGNATUREAUDIT_UPDATE_URL environment variable, when set, overrides the
            // configured endpoint.
            var updateService = new UpdateService(Environment.GetEnvironmentVariable("SIGNATUREAUDIT_UPDATE_URL") ?? UpdateConfiguration.UpdateEndpointUrl);
            var info = await updateService.CheckAsync(progress);

            // The service reports some failures through Error rather than by throwing; those are
            // handled here.
            if (!string.IsNullOrWhiteSpace(info.Error))
            {
                CloseAndDisposeProgressForm(ref progressForm);

                if (userInitiated)
                {
                    ShowForegroundMessage(info.Error, "Aktualizace", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                lblStatus.Text = info.Error;
                return;
            }

            if (!info.UpdateAvailable)
            {
                CloseAndDisposeProgressForm(ref progressForm);

                if (userInitiated)
                {
                    ShowForegroundMessage("Používáte aktuální verzi.", "Aktualizace", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                lblStatus.Text = "Připraveno. Používáte aktuální verzi.";
                return;
            }

            // The check's progress window is closed before the question appears, so it cannot
            // cover the prompt.
            CloseAndDisposeProgressForm(ref progressForm);

            string message = $"Je dostupná nová verze {info.LatestVersion}.";
            if (!string.IsNullOrWhiteSpace(info.ReleaseNotes))
                message += $"\n\nPoznámky k verzi:\n{info.ReleaseNotes}";

            message += "\n\nStáhnout a nainstalovat aktualizaci?";

            var answer = ShowForegroundMessage(message, "Aktualizace", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;

            // A separate progress window for the download phase; using disposes it after
            // CloseProgressForm has closed it.
            using var installProgressForm = new UpdateProgressForm();
            var installProgress = new Progress<string>(installProgressForm.Report);

            installProgressForm.Show(this);

            bool didLaunchInstaller = await updateService.DownloadAndStartUpdaterAsync(info, installProgress);

            CloseProgressForm(installProgressForm);

            // The application closes only after the updater has been started. Mono closes no form
            // behind an open modal window and loses the quit request when Close runs inside a
            // nested loop (a modal window, or DoEvents in UpdateProgressForm.Report). So an open
            // "O programu" is closed and BtnAbout_Click then closes this window; otherwise it
            // closes once the main loop is idle.
            if (didLaunchInstaller)
            {
                _updaterStarted = true;
                var about = Application.OpenForms.OfType<AboutForm>().FirstOrDefault();
                if (about is null) Application.Idle += (_, _) => Close(); else about.Close();
            }
        }
        catch (Exception ex)
        {
            // The progress window is closed before the error is shown, so the message is not
            // hidden behind it.
            CloseAndDisposeProgressForm(ref progressForm);

            if (userInitiated)
            {
                ShowForegroundMessage(
                    "Aktualizace se nepodařila zkontrolovat nebo spustit.\n\n" + ex.Message,
                    "Aktualizace",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            else
            {
                lblStatus.Text = "Automatická kontrola aktualizací selhala: " + ex.Message;
            }
        }
        finally
        {
            // The form may already be disposed here, for example if it was closed while the update
            // was running.
            if (!IsDisposed)
                btnAbout.Enabled = _scanCts is null;

            // A fallback only: on most paths CloseAndDisposeProgressForm has already set the
            // variable to null.
            progressForm?.Dispose();
        }
    }


    /// <summary>
    /// Tolerates null or an already disposed form, so it can be called from any exit path;
    /// AllowClose runs before Close.
    /// </summary>
    private static void CloseProgressForm(UpdateProgressForm form)
    {
        if (form is null || form.IsDisposed)
            return;

        form.AllowClose();
        form.Close();
    }

    /// <summary>
    /// Takes the variable by ref and sets it to null, so the later Dispose in the finally block
    /// does nothing.
    /// </summary>
    private static void CloseAndDisposeProgressForm(ref UpdateProgressForm? form)
    {
        if (form is null)
            return;

        CloseProgressForm(form);
        form.Dispose();
        form = null;
    }

    /// <summary>
    /// Safe to call from any thread: off-thread calls re-enter through Invoke, and a disposed
    /// window yields DialogResult.None. The box is owned by a hidden topmost form so it appears in
    /// front, and the main window is restored and activated again afterwards.
    /// </summary>
    private DialogResult ShowForegroundMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        if (InvokeRequired)
            return (DialogResult)Invoke(new Func<DialogResult>(() => ShowForegroundMessage(text, caption, buttons, icon)))!;

        if (IsDisposed)
            return DialogResult.None;

        RestoreAndActivateMainForm();

        using var messageOwner = CreateForegroundMessageOwner();

        try
        {
            messageOwner.Show(this);
            messageOwner.BringToFront();
            messageOwner.Activate();
            return MessageBox.Show(messageOwner, text, caption, buttons, icon);
        }
        finally
        {
            messageOwner.Close();
            RestoreAndActivateMainForm();
        }
    }

    private void RestoreAndActivateMainForm()
    {
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;

        Show();
        BringToFront();
        Activate();
    }

    /// <summary>
    /// An invisible 1×1 topmost owner placed at the window's centre; for bounds at (100, 50) with
    /// size 1280×760 it lands at (740, 430).
    /// </summary>
    private Form CreateForegroundMessageOwner()
    {
        var bounds = Bounds;
        var centerPoint = new Point(
            bounds.Left + Math.Max(0, bounds.Width / 2),
            bounds.Top + Math.Max(0, bounds.Height / 2));

        return new Form
        {
            StartPosition = FormStartPosition.Manual,
            Location = centerPoint,
            Size = new Size(1, 1),
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            TopMost = true,
            Opacity = 0,
            Text = string.Empty
        };
    }

    private void SelectDirectory()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Vyberte adresář ke kontrole podpisů",
            ShowNewFolderButton = false
        };

        // Cancelling the dialog keeps the previous selection.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _selectedRootDirectory = dialog.SelectedPath;
        txtDirectory.Text = _selectedRootDirectory;
        lblStatus.Text = "Složka vybrána. Spusťte skenování.";
    }

    /// <summary>
    /// Refuses to start without an existing directory. Each scanner callback is wrapped in Ui so
    /// list and tree updates happen on the UI thread, and the finally block clears _scanCts and
    /// re-enables the controls whatever the outcome.
    /// </summary>
    private async Task StartScanAsync()
    {
        if (string.IsNullOrWhiteSpace(_selectedRootDirectory) || !Directory.Exists(_selectedRootDirectory))
        {
            MessageBox.Show(this, "Nejprve vyberte existující adresář.", "Adresář není vybraný", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ResetResults();
        SetScanState(true);
        _scanCts = new CancellationTokenSource();

        try
        {
            await _scanner.ScanAsync(_selectedRootDirectory,
                directory => Ui(() => AddDirectoryNode(directory)),
                file => Ui(() => AddFileResult(file)),
                file => Ui(() => UpdateFileResult(file)),
                warning => Ui(() => AddWarning(warning)),
                _scanCts.Token);

            lblStatus.Text = $"Hotovo. Soubory: {_fileCount}, platné: {_signedCount}, neplatné/nepodepsané: {_unsignedCount}, varování: {_warningCount}.";
        }
        catch (OperationCanceledException)
        {
            lblStatus.Text = $"Skenování zrušeno. Zpracováno souborů: {_fileCount}.";
        }
        catch (Exception ex)
        {
            lblStatus.Text = "Skenování skončilo chybou.";
            MessageBox.Show(this, ex.Message, "Chyba skenování", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _scanCts?.Dispose();
            _scanCts = null;
            SetScanState(false);
        }
    }

    /// <summary>
    /// Swaps in a new bound list instead of clearing the old one, then zeroes all counters before
    /// the next scan.
    /// </summary>
    private void ResetResults()
    {
        treeFolders.Nodes.Clear();
        _directoryNodes.Clear();
        _directoryFiles.Clear();
        _filteredFiles = new BindingList<FileScanResult>();
        SetGridDataSource(_filteredFiles);
        _fileCount = 0;
        _signedCount = 0;
        _unsignedCount = 0;
        _warningCount = 0;
    }

    /// <summary>
    /// Duplicate paths are ignored. The node text is the last segment after separators are trimmed,
    /// so "C:\Data\Sub\" shows "Sub"; a drive root such as "C:\" has an empty file name and falls
    /// back to the full path.
    /// </summary>
    private void AddDirectoryNode(string directory)
    {
        if (_directoryNodes.ContainsKey(directory)) return;
        var node = new TreeNode(Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
        if (string.IsNullOrWhiteSpace(node.Text)) node.Text = directory;
        node.Tag = directory;
        _directoryNodes[directory] = node;
        _directoryFiles[directory] = new BindingList<FileScanResult>();

        // The node nests only if its parent was reported earlier under a key that matches
        // GetDirectoryName's form; otherwise it becomes a top-level node and is selected.
        string? parentDirectory = Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (!string.IsNullOrWhiteSpace(parentDirectory) && _directoryNodes.TryGetValue(parentDirectory, out var parent))
        {
            parent.Nodes.Add(node);
            parent.Expand();
        }
        else
        {
            treeFolders.Nodes.Add(node);
            treeFolders.SelectedNode = node;
            RefreshGridFilter();
        }
    }

    private void AddFileResult(FileScanResult result)
    {
        // A file may arrive before its directory; in that case the directory entry is created on
        // the spot.
        if (!_directoryFiles.TryGetValue(result.DirectoryPath, out var directoryList))
        {
            AddDirectoryNode(result.DirectoryPath);
            directoryList = _directoryFiles[result.DirectoryPath];
        }

        directoryList.Add(result);
        _fileCount++;
        if (MatchesCurrentFilter(result)) _filteredFiles.Add(result);
        UpdateStatusDuringScan();
    }

    /// <summary>
    /// Visibility is decided again because the updated signature status can change whether the file
    /// passes the filter. The three cases remove the row, add it, or just repaint it.
    /// </summary>
    private void UpdateFileResult(FileScanResult result)
    {
        if (result.IsSigned) _signedCount++; else _unsignedCount++;
        bool wasVisible = _filteredFiles.Contains(result);
        bool shouldBeVisible = MatchesCurrentFilter(result);
        if (wasVisible && !shouldBeVisible) _filteredFiles.Remove(result);
        else if (!wasVisible && shouldBeVisible) _filteredFiles.Add(result);
        else if (wasVisible) InvalidateGridRow(result);
        UpdateStatusDuringScan();
    }

    private void AddWarning(string warning)
    {
        _warningCount++;
        lblStatus.Text = warning;
    }

    /// <summary>
    /// Bound-list index equals grid row index because the grid is bound to this list and its
    /// columns are not sortable; the bounds check covers a grid that has not caught up yet.
    /// </summary>
    private void InvalidateGridRow(FileScanResult result)
    {
        int index = _filteredFiles.IndexOf(result);
        if (index >= 0 && index < gridFiles.Rows.Count)
            gridFiles.InvalidateRow(index);
    }

    private bool MatchesCurrentFilter(FileScanResult result)
    {
        // With "all subfolders" off, only files of the selected node's directory pass; if no node
        // is selected the Tag is null and nothing passes.
        if (!_allFolders.Checked && !string.Equals(treeFolders.SelectedNode?.Tag as string, result.DirectoryPath, StringComparison.OrdinalIgnoreCase))
            return false;

        return _signatureFilter.SelectedIndex switch
        {
            1 => !string.Equals(result.SignatureStatus, "Valid", StringComparison.OrdinalIgnoreCase),
            2 => string.Equals(result.SignatureStatus, "Valid", StringComparison.OrdinalIgnoreCase),
            _ => true
        };
    }

    private void RefreshGridFilter()
    {
        // Flattens every directory's results into a new list, so this costs time in proportion to
        // all results scanned so far.
        _filteredFiles = new BindingList<FileScanResult>(_directoryFiles.Values.SelectMany(list => list).Where(MatchesCurrentFilter).ToList());
        SetGridDataSource(_filteredFiles);
    }

    private void BindGridToDirectory(string directory) => RefreshGridFilter();

    private void UpdateStatusDuringScan() =>
        lblStatus.Text = $"Skenuji… Soubory: {_fileCount}, platné: {_signedCount}, neplatné/nepodepsané: {_unsignedCount}, varování: {_warningCount}.";

    /// <summary>
    /// Cancel is the only button enabled during a scan, and the others only outside one.
    /// </summary>
    private void SetScanState(bool isScanning)
    {
        btnSelectDirectory.Enabled = !isScanning;
        btnScan.Enabled = !isScanning;
        btnCancel.Enabled = isScanning;
        btnAbout.Enabled = !isScanning;
        btnMsiAudit.Enabled = !isScanning;
        txtDirectory.Enabled = !isScanning;
    }

    private void GridFiles_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Only the status column (index 0) of data rows gets custom styling.
        if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
        if (gridFiles.Rows[e.RowIndex].DataBoundItem is not FileScanResult result) return;
        var style = e.CellStyle;
        style.Font = _statusFont ??= new Font(gridFiles.Font, FontStyle.Bold);
        style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        // Green when IsSigned, red otherwise, regardless of the status text.
        style.ForeColor = result.IsSigned ? Color.ForestGreen : Color.Firebrick;
    }

    /// <summary>
    /// A right click selects the row under the cursor, so the context menu acts on that row;
    /// ColumnIndex is -1 outside the cells and is clamped to 0.
    /// </summary>
    private void GridFiles_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        var hit = gridFiles.HitTest(e.X, e.Y);
        if (hit.RowIndex >= 0)
        {
            gridFiles.ClearSelection();
            gridFiles.Rows[hit.RowIndex].Selected = true;
            gridFiles.CurrentCell = gridFiles.Rows[hit.RowIndex].Cells[Math.Max(0, hit.ColumnIndex)];
        }
    }

    private void CopySelected(FileCopyMode mode)
    {
        var result = GetSelectedFile();
        if (result is null) return;
        // Unknown modes fall back to the full path.
        string text = mode switch
        {
            FileCopyMode.Directory => result.DirectoryPath,
            FileCopyMode.FileName => result.FileName,
            FileCopyMode.FullPath => result.FullPath,
            _ => result.FullPath
        };
        Clipboard.SetText(text);
        lblStatus.Text = "Zkopírováno: " + text;
    }

    /// <summary>
    /// Prefers the current row and falls back to the first selected row; null means the copy does
    /// nothing.
    /// </summary>
    private FileScanResult? GetSelectedFile()
    {
        if (gridFiles.CurrentRow?.DataBoundItem is FileScanResult fromCurrentRow)
            return fromCurrentRow;

        if (gridFiles.SelectedRows.Count > 0 && gridFiles.SelectedRows[0].DataBoundItem is FileScanResult result)
                return result;

        return null;
    }

    /// <summary>
    /// Drops the action when the window is gone or has no handle yet. Invoke blocks the scanner
    /// thread until the UI has applied the change, so callbacks are handled in the order the
    /// scanner raised them.
    /// </summary>
    private void Ui(Action action)
    {
        if (IsDisposed || !IsHandleCreated)
            return;

        if (InvokeRequired)
        {
            try
            {
                Invoke(action);
            }
            catch (ObjectDisposedException)
            {
                // Okno může být zavřeno těsně během dokončování asynchronního skenu. Takový poslední callback není nutné doručit.
            }
            catch (InvalidOperationException)
            {
                // Handle okna může být uvolněn těsně po kontrole IsHandleCreated.
            }
            return;
        }

        action();
    }

    /// <summary>
    /// Sets the light theme and reapplies the button kinds over the designer's values; it also
    /// overwrites the designer's window title.
    /// </summary>
    private void ApplyMailDeskHelperLook()
    {
        AppTheme.SetCurrentTheme("light");
        AppTheme.ApplyVisuals(this);
        Text = "SignatureAudit — Ověření podpisu a časového razítka";

        lblDescription.Font = AppTheme.CreateFont(AppTheme.FontSizeMedium);
        lblDescription.ForeColor = AppTheme.Muted;
        lblStatus.ForeColor = AppTheme.Muted;

        btnSelectDirectory.Kind = AppButtonKind.Secondary;
        btnScan.Kind = AppButtonKind.Primary;
        btnCancel.Kind = AppButtonKind.Danger;
        btnAbout.Kind = AppButtonKind.Secondary;
        btnMsiAudit.Kind = AppButtonKind.Secondary;

        StyleTreeView();
        StyleGrid();
    }

    private void StyleTreeView()
    {
        treeFolders.BackColor = AppTheme.Surface;
        treeFolders.ForeColor = AppTheme.Text;
        treeFolders.BorderStyle = BorderStyle.None;
        treeFolders.Font = AppTheme.DefaultFont;
    }

    private void StyleGrid()
    {
        // Header colours set below only take effect with header visual styles turned off.
        gridFiles.EnableHeadersVisualStyles = false;
        gridFiles.BackgroundColor = AppTheme.Surface;
        gridFiles.GridColor = AppTheme.Border;
        gridFiles.BorderStyle = BorderStyle.None;
        gridFiles.Font = AppTheme.DefaultFont;
        gridFiles.DefaultCellStyle.BackColor = AppTheme.Surface;
        gridFiles.DefaultCellStyle.ForeColor = AppTheme.Text;
        gridFiles.DefaultCellStyle.SelectionBackColor = AppTheme.AccentSoft;
        gridFiles.DefaultCellStyle.SelectionForeColor = AppTheme.Current.SidebarSelectedTextColor;
        gridFiles.DefaultCellStyle.Padding = new Padding(4, 2, 4, 2);
        gridFiles.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 252, 255);
        gridFiles.AlternatingRowsDefaultCellStyle.ForeColor = AppTheme.Text;
        gridFiles.AlternatingRowsDefaultCellStyle.SelectionBackColor = AppTheme.AccentSoft;
        gridFiles.AlternatingRowsDefaultCellStyle.SelectionForeColor = AppTheme.Current.SidebarSelectedTextColor;
        gridFiles.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);
        gridFiles.ColumnHeadersDefaultCellStyle.ForeColor = AppTheme.Text;
        gridFiles.ColumnHeadersDefaultCellStyle.Font = AppTheme.CreateFont(AppTheme.FontSizeDefault, FontStyle.Bold);
        gridFiles.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        gridFiles.RowTemplate.Height = 30;
    }

    private enum FileCopyMode
    {
        Directory,
        FileName,
        FullPath
    }
}
