/*
 * Builds a window where the user collects file and folder paths through dialogs or drag and drop,
 * runs an asynchronous audit over them, and shows the resulting items in a grid that can be
 * filtered, searched and sorted. The path list feeds AuditEngine.RunAsync, and the returned report
 * is kept in _report. PopulateResults rebuilds the visible list from that report whenever a
 * filter, the search text, the uniqueness toggle or a column header changes. One
 * CancellationTokenSource per run is cancelled by the Cancel button or by closing the form. Export
 * writes either the whole report or only the currently shown, sorted rows through ReportWriter,
 * and is enabled only after a run succeeds.
 */
using System.ComponentModel;
using System.Windows.Forms;
using SignatureAudit.Core;

namespace SignatureAudit.Msi.UI;

/// <summary>
/// Windows Forms GUI: DataGridView, drag and drop, cancellable async analysis and data export.
/// </summary>
public sealed class MsiAuditForm : Form
{
    /// <summary>
    /// Backing list for the file list box, holding full paths that AddPaths has already
    /// de-duplicated ignoring case; a snapshot of it is what each run analyses.
    /// </summary>
    private readonly BindingList<string> _paths = new();
    private readonly ListBox _fileList = new() { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended };
    private readonly DataGridView _grid = new()
    { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoGenerateColumns = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false, BackgroundColor = SystemColors.Window, AllowUserToOrderColumns = true, ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText };
    private readonly TextBox _log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly Label _summary = new() { Dock = DockStyle.Fill, AutoSize = false, Text = "Přidejte MSI a CAB soubory, potom spusťte kontrolu." };
    /// <summary>
    /// Cancel and both export buttons start disabled; ExecuteAuditAsync switches them on and off
    /// around each run.
    /// </summary>
    private readonly Button _run = new() { Text = "Spustit kontrolu", AutoSize = true }, _cancel = new() { Text = "Zrušit", AutoSize = true, Enabled = false }, _saveCsv = new() { Text = "Export CSV", AutoSize = true, Enabled = false }, _saveJson = new() { Text = "Export JSON", AutoSize = true, Enabled = false };
    private readonly CheckBox _revocation = new() { Text = "Kontrola odvolání online", AutoSize = true, Checked = true };
    private readonly CheckBox _unique = new() { Text = "Skrýt identické soubory", AutoSize = true };
    private readonly CheckBox _filteredExport = new() { Text = "Export jen zobrazených", AutoSize = true, Checked = true };
    /// <summary>
    /// PopulateResults casts each combo's SelectedIndex straight to an AuditFilters enum, so the
    /// position of every entry must match that enum's numeric values; inserting or reordering
    /// entries changes which filter is applied.
    /// </summary>
    private readonly ComboBox _type = CreateCombo("Všechny typy", "Jen DLL", "Jen EXE", "Ostatní PE", "Jen MSI", "Chyby analýzy");
    private readonly ComboBox _signature = CreateCombo("Všechny podpisy", "Platně podepsané", "Nepodepsané", "Neplatné podpisy", "Nelze ověřit", "Podepsané bez razítka", "Podepsané s razítkem", "Nezkontrolované", "Vše mimo Valid");
    private readonly ComboBox _expiry = CreateCombo("Platnost certifikátu: vše", "Expirované", "Expirace do 30 dnů", "Expirace do 90 dnů", "Neznámá expirace");
    private readonly ComboBox _severity = CreateCombo("Všechny závažnosti", "Varování a chyby", "Jen chyby");
    private readonly TextBox _search = new() { Width = 320 };
    /// <summary>
    /// A new source is created for every run; it stays null until the first run starts.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// _report is reset to null at the start of each run and set only when a run completes, so
    /// PopulateResults and SaveReportAsync do nothing until then; _visible is the filtered, sorted
    /// list bound to the grid and used for filtered export; sorting starts on Severity, descending.
    /// </summary>
    private AuditReport? _report; private List<AuditItem> _visible = new(); private string _sortColumn = "Severity"; private bool _sortDescending = true;
    /// <summary>
    /// DropDownList style limits each combo to its listed entries, and selecting index 0 makes
    /// every filter start at its first, unrestricted entry.
    /// </summary>
    private static ComboBox CreateCombo(params string[] values)
    { var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 173, FlatStyle = FlatStyle.Standard }; c.Items.AddRange(values); c.SelectedIndex = 0; return c; }

    public MsiAuditForm()
    {
        Text = "SignatureAudit — analýza MSI / CAB / archivů"; Width = 1580; Height = 900; MinimumSize = new(1000, 650); AllowDrop = true;
        // Cancels any running audit so the engine sees cancellation once the window starts to
        // close.
        FormClosing += (_, _) => _cts?.Cancel();
        // Offers a copy effect only when the dragged data contains dropped files; anything else is
        // refused.
        DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths) AddPaths(paths); };
        var tip = new ToolTip { AutoPopDelay = 9000, InitialDelay = 300 };
        tip.SetToolTip(_expiry, "Expirace podpisového certifikátu není expirací časového razítka. Platně orazítkovaný podpis může fungovat i po expiraci certifikátu.");
        tip.SetToolTip(_unique, "Skryje opakované výskyty se shodným SHA-256; při vypnutí uvidíte každý výskyt a jeho původ.");
        tip.SetToolTip(_filteredExport, "Zaškrtnuto: CSV/JSON obsahuje jen řádky aktuálně zobrazené po filtrování.");
        tip.SetToolTip(_revocation, "Online vyžaduje přístup k CRL/OCSP. Offline režim nekontroluje odvolání certifikátu.");
        // The theme is chosen before the AppTheme colours are read at the end of the constructor.
        AppTheme.SetCurrentTheme("light");
        // Five rows: toolbar, file list, summary, filter panel, and a last row that takes all
        // remaining height for the grid and log.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(6, 5, 6, 0) };
        var add = new Button { Text = "Přidat soubory…", AutoSize = true }; var addFolder = new Button { Text = "Přidat adresář…", AutoSize = true };
        var remove = new Button { Text = "Odebrat vybrané", AutoSize = true }; var clear = new Button { Text = "Vyčistit", AutoSize = true };
        var help = new Button { Text = "Co znamená PE?", AutoSize = true };
        top.Controls.AddRange(new Control[] { add, addFolder, remove, clear, _run, _cancel, _saveCsv, _saveJson, _revocation, help });
        root.Controls.Add(top, 0, 0);
        root.Controls.Add(_fileList, 0, 1);
        root.Controls.Add(_summary, 0, 2);
        _summary.Padding = new(10, 7, 2, 2);
        // Binding to the BindingList lets Add, Remove and Clear on _paths refresh the list box
        // without manual updates.
        _fileList.DataSource = _paths;

        var filters = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new(5, 0, 5, 0) };
        filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        var filterLeft = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
        filterLeft.Controls.AddRange(new Control[] { new Label { Text = "Typ:", AutoSize = true, Padding = new(0, 5, 0, 0) }, _type, new Label { Text = "Podpis:", AutoSize = true, Padding = new(10, 5, 0, 0) }, _signature, new Label { Text = "Certifikát:", AutoSize = true, Padding = new(10, 5, 0, 0) }, _expiry, new Label { Text = "Závažnost:", AutoSize = true, Padding = new(10, 5, 0, 0) }, _severity });
        var filterRight = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
        filterRight.Controls.AddRange(new Control[] { new Label { Text = "Hledat:", AutoSize = true, Padding = new(0, 5, 0, 0) }, _search, _unique, _filteredExport });
        filters.Controls.Add(filterLeft, 0, 0); filters.Controls.Add(filterRight, 0, 1);
        root.Controls.Add(filters, 0, 3);

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 420 };
        root.Controls.Add(split, 0, 4);
        split.Panel1.Controls.Add(_grid); split.Panel2.Controls.Add(_log);
        // Each property name serves as the column's binding path, its Name and the key SortValue
        // switches on, so it must equal an AuditItem property name.
        AddColumn("Severity", "Závažnost", 94); AddColumn("Name", "Soubor", 200); AddColumn("FileVersion", "Verze DLL/EXE", 140);
        AddColumn("Signature", "Podpis", 112); AddColumn("Signer", "Podepsal", 230); AddColumn("TimestampUtc", "Časové razítko (UTC)", 178);
        AddColumn("CertificateExpiresUtc", "Certifikát platný do (UTC)", 184); AddColumn("CertificateNotBeforeUtc", "Certifikát platný od (UTC)", 184);
        AddColumn("Kind", "Typ", 105); AddColumn("ProductVersion", "Verze produktu", 135);
        AddColumn("Origin", "Původ", 280); AddColumn("Issuer", "Certifikační autorita", 220); AddColumn("TimestampAuthority", "Autorita časového razítka", 190);
        AddColumn("Detail", "Podrobnosti", 500); AddColumn("Sha256", "SHA-256", 280);
        // Freezing the first two columns keeps severity and file name visible while scrolling
        // horizontally.
        _grid.Columns[0].Frozen = true; _grid.Columns[1].Frozen = true;
        _grid.Columns[1].DefaultCellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
        // Colours only the Severity column, using the bound item rather than the cell text: Error
        // is dark red, Warning dark orange, any other level dark green.
        _grid.CellFormatting += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == 0 && e.CellStyle is { } style && _grid.Rows[e.RowIndex].DataBoundItem is AuditItem item) style.ForeColor = item.Severity == Severity.Error ? Color.DarkRed : item.Severity == Severity.Warning ? Color.DarkOrange : Color.DarkGreen; };
        // Clicking the current sort column flips direction; clicking another column sorts it
        // ascending. Starting from Severity descending, a click on Severity gives ascending, then
        // a click on Name gives Name ascending. Columns use programmatic sort mode, so
        // PopulateResults does the actual reordering.
        _grid.ColumnHeaderMouseClick += (_, e) => { if (e.ColumnIndex < 0) return; var property = _grid.Columns[e.ColumnIndex].DataPropertyName; if (_sortColumn == property) _sortDescending = !_sortDescending; else { _sortColumn = property; _sortDescending = false; } PopulateResults(); };
        // Gives the grid an empty source before the first run.
        _grid.DataSource = new BindingList<AuditItem>();

        add.Click += (_, _) => { using var dialog = new OpenFileDialog { Title = "Vyberte MSI, CAB a další soubory", Filter = "Instalační soubory|*.msi;*.cab;*.msp;*.msm;*.exe;*.dll;*.zip;*.war;*.jar|Všechny soubory|*.*", Multiselect = true }; if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths(dialog.FileNames); };
        // The selected folder is added as a single path entry, the same way a file path is.
        addFolder.Click += (_, _) => { using var dialog = new FolderBrowserDialog { Description = "Vyberte adresář s MSI a CAB" }; if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths([dialog.SelectedPath]); };
        // Selected items are copied to an array first, because removing from _paths changes
        // SelectedItems while it is being enumerated.
        remove.Click += (_, _) => { foreach (var item in _fileList.SelectedItems.Cast<string>().ToArray()) _paths.Remove(item); };
        clear.Click += (_, _) => _paths.Clear();
        help.Click += (_, _) => MessageBox.Show(this, "PE = Portable Executable, formát spustitelných souborů ve Windows.\n\n" +
            "PE DLL = dynamická knihovna Windows (.dll), včetně knihoven .NET; lze ji digitálně podepsat.\n" +
            "PE EXE = spustitelný program Windows (.exe); lze ho digitálně podepsat.\n" +
            "PE SYS = ovladač Windows (.sys).\nMSI = instalační databáze Windows Installer.\n\n" +
            "Časové razítko je okamžik podepsání (nemá datum expirace).\n" +
            "'Certifikát platný do' je datum expirace podpisového certifikátu.\n" +
            "Platně časově orazítkovaný podpis může zůstat důvěryhodný i po tomto datu.\n\n" +
            "SmartScreen může varovat i u platně podepsaného souboru kvůli reputaci.",
            "Typy souborů a platnost podpisu",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        // ExecuteAuditAsync catches its own exceptions, so these async event handlers do not
        // rethrow into the message loop.
        _run.Click += async (_, _) => await ExecuteAuditAsync();
        _cancel.Click += (_, _) => _cts?.Cancel();
        _saveCsv.Click += async (_, _) => await SaveReportAsync("csv");
        _saveJson.Click += async (_, _) => await SaveReportAsync("json");
        // Every filter combo, each keystroke in the search box and the uniqueness toggle re-filter
        // immediately; the filtered-export checkbox is read only at export time.
        foreach (var control in new[] { _type, _signature, _expiry, _severity }) control.SelectedIndexChanged += (_, _) => PopulateResults();
        _search.TextChanged += (_, _) => PopulateResults(); _unique.CheckedChanged += (_, _) => PopulateResults();
        BackColor = AppTheme.Surface; _grid.BackgroundColor = AppTheme.Surface; _grid.BorderStyle = BorderStyle.None;
        _grid.GridColor = AppTheme.Border; _grid.EnableHeadersVisualStyles = false; _grid.ColumnHeadersDefaultCellStyle.BackColor = AppTheme.AccentSoft;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = AppTheme.Text; _grid.DefaultCellStyle.SelectionBackColor = AppTheme.AccentSoft; _grid.DefaultCellStyle.SelectionForeColor = AppTheme.Text;
        _fileList.BorderStyle = BorderStyle.FixedSingle; _log.BackColor = AppTheme.Surface; _run.BackColor = AppTheme.Accent; _run.ForeColor = Color.White; _run.FlatStyle = FlatStyle.Flat;
    }

    /// <summary>
    /// Programmatic sort mode means the grid only shows sort glyphs and never sorts rows on its
    /// own.
    /// </summary>
    private void AddColumn(string property, string title, int width)
        => _grid.Columns.Add(new DataGridViewTextBoxColumn
        { DataPropertyName = property, Name = property, HeaderText = title, Width = width, SortMode = DataGridViewColumnSortMode.Programmatic });

    /// <summary>
    /// Normalises each path to a full path and adds it unless an equal path, ignoring case, is
    /// already listed. A bad path shows a warning and the loop continues with the rest; exceptions
    /// other than the three caught types propagate.
    /// </summary>
    private void AddPaths(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            try { var normalized = Path.GetFullPath(path); if (!_paths.Any(p => p.Equals(normalized, StringComparison.OrdinalIgnoreCase))) _paths.Add(normalized); }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
            { MessageBox.Show(this, $"Neplatná cesta: {path}\n{ex.Message}", "Vstup", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }

    private async Task ExecuteAuditAsync()
    {
        if (_paths.Count == 0) { MessageBox.Show(this, "Nejprve přidejte MSI/CAB nebo adresář.", "Chybí vstupy"); return; }
        // The previous source is disposed before being replaced; it is idle because Run stays
        // disabled while a run is in progress.
        _cts?.Dispose(); _cts = new CancellationTokenSource();
        // Disabling Run prevents overlapping runs, and disabling export stops an older report from
        // being saved mid-run.
        _run.Enabled = false; _cancel.Enabled = true; _saveCsv.Enabled = _saveJson.Enabled = false;
        _report = null; _visible.Clear(); _grid.DataSource = new BindingList<AuditItem>(); _log.Clear();
        _summary.Text = "Probíhá analýza. Soubory se nespouštějí ani neinstalují.";
        // Progress created on the UI thread posts callbacks back to it, so the log box can be
        // updated directly. Once the log exceeds 70,000 characters only its last 45,000 are kept
        // before appending; a 70,010-character log is cut to 45,000 and then the new line is
        // added.
        var progress = new Progress<string>(line => { if (_log.TextLength > 70_000) _log.Text = _log.Text[^45_000..]; _log.AppendText(line + Environment.NewLine); });
        try
        {
            // ToArray passes a snapshot, so adding or removing paths during the run does not
            // affect the engine.
            _report = await new AuditEngine().RunAsync(_paths.ToArray(), progress, _cts.Token, _revocation.Checked);
            // Export is re-enabled only here, so a cancelled or failed run leaves it disabled.
            PopulateResults(); _saveCsv.Enabled = _saveJson.Enabled = true;
        }
        catch (OperationCanceledException) { _summary.Text = "Kontrola byla zrušena. Report není úplný."; }
        catch (Exception ex) { _summary.Text = "Došlo k chybě při kontrole."; MessageBox.Show(this, ex.ToString(), "Chyba analýzy", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { _run.Enabled = true; _cancel.Enabled = false; }
    }

    /// <summary>
    /// Applies the filters to the report, sorts the result, rebinds the grid, updates the header
    /// glyphs and rewrites the summary line.
    /// </summary>
    private void PopulateResults()
    {
        if (_report is null) return;
        var visible = AuditFilters.Apply(_report.Items, new(
            (AuditFilters.KindFilter)_type.SelectedIndex,
            (AuditFilters.SigningFilter)_signature.SelectedIndex,
            (AuditFilters.ExpiryFilter)_expiry.SelectedIndex,
            (AuditFilters.LevelFilter)_severity.SelectedIndex,
            _search.Text,
            _unique.Checked));
        // Each column's SortValue returns a single key type, so the default comparer can order the
        // objects. Ties are broken by name ascending, ignoring case, whichever direction is
        // chosen.
        var ordered = _sortDescending ? visible.OrderByDescending(SortValue) : visible.OrderBy(SortValue);
        _visible = ordered.ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Wrapping _visible in a new BindingList replaces the grid rows in one step.
        _grid.DataSource = new BindingList<AuditItem>(_visible);
        foreach (DataGridViewColumn column in _grid.Columns) column.HeaderCell.SortGlyphDirection =
            column.DataPropertyName != _sortColumn ? SortOrder.None : _sortDescending ? SortOrder.Descending : SortOrder.Ascending;
        // These counts cover all report items regardless of the filters; only the shown count
        // reflects the current filtering.
        var signed = _report.Items.Count(i => i.Signature == SignatureState.Valid);
        var unsigned = _report.Items.Count(i => i.Signature == SignatureState.Unsigned);
        var invalid = _report.Items.Count(i => i.Signature == SignatureState.Invalid);
        var unknown = _report.Items.Count(i => i.Signature == SignatureState.Unverifiable);
        var errors = _report.Items.Count(i => i.Severity == Severity.Error);
        _summary.Text = $"Prohledáno {_report.ScannedFiles:N0} souborů | Relevantních {_report.Items.Count:N0} | " +
            $"Zobrazeno {_visible.Count:N0} | Podepsané {signed} | Nepodepsané {unsigned} | " +
            $"Neplatné {invalid} | Neověřitelné {unknown} | Chyby {errors} | " +
            $"{(_report.Incomplete ? "POZOR: analýza není úplná" : "Hotovo")}";
    }

    /// <summary>
    /// Text keys are upper-cased invariantly for case-insensitive order, Severity sorts by its
    /// numeric enum value, and Signature sorts by its name text rather than its number. Any
    /// unmatched column name falls back to Name.
    /// </summary>
    private object SortValue(AuditItem i) => _sortColumn switch
    { "Severity" => (int)i.Severity, "Signature" => i.Signature.ToString(), "SizeBytes" => i.SizeBytes, "Name" => i.Name.ToUpperInvariant(),
      "FileVersion" => i.FileVersion, "ProductVersion" => i.ProductVersion, "TimestampUtc" => i.TimestampUtc, "CertificateExpiresUtc" => i.CertificateExpiresUtc,
      "CertificateNotBeforeUtc" => i.CertificateNotBeforeUtc, "Signer" => i.Signer.ToUpperInvariant(), "Issuer" => i.Issuer.ToUpperInvariant(), "Origin" => i.Origin.ToUpperInvariant(),
      "Kind" => i.Kind, "Detail" => i.Detail, "Sha256" => i.Sha256, _ => i.Name };

    /// <summary>
    /// Does nothing before a completed run. The extension chosen here sets the dialog's default
    /// name and filter, and a cancelled dialog saves nothing.
    /// </summary>
    private async Task SaveReportAsync(string extension)
    {
        if (_report is null) return;
        using var dialog = new SaveFileDialog { FileName = $"audit-podpisu.{extension}", DefaultExt = extension, Filter = extension == "csv" ? "CSV soubor|*.csv" : "JSON soubor|*.json" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // With filtered export checked, a copy of the visible rows is passed; otherwise null is
        // passed, and the success message then counts all report items. Write failures are shown
        // as a message rather than thrown.
        try { await ReportWriter.SaveAsync(dialog.FileName, _report, _filteredExport.Checked ? _visible.ToArray() : null);
            MessageBox.Show(this, $"Report uložen: {dialog.FileName}\nPočet exportovaných řádků: {(_filteredExport.Checked ? _visible.Count : _report.Items.Count)}", "Export dokončen"); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Export selhal", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
