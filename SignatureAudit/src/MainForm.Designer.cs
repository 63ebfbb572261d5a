namespace SignatureAudit;

partial class MainForm
{
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.TableLayoutPanel rootLayout;
    private System.Windows.Forms.Label lblDescription;
    private System.Windows.Forms.TableLayoutPanel toolbarLayout;
    private AppButton btnSelectDirectory;
    private System.Windows.Forms.TextBox txtDirectory;
    private AppButton btnMsiAudit;
    private AppButton btnScan;
    private AppButton btnCancel;
    private AppButton btnAbout;
    private System.Windows.Forms.SplitContainer splitContainer;
    private System.Windows.Forms.TreeView treeFolders;
    private System.Windows.Forms.DataGridView gridFiles;
    private System.Windows.Forms.DataGridViewTextBoxColumn colStatus;
    private System.Windows.Forms.DataGridViewTextBoxColumn colFile;
    private System.Windows.Forms.DataGridViewTextBoxColumn colType;
    private System.Windows.Forms.DataGridViewTextBoxColumn colSignature;
    private System.Windows.Forms.DataGridViewTextBoxColumn colTimestamp;
    private System.Windows.Forms.DataGridViewTextBoxColumn colDetail;
    private System.Windows.Forms.Label lblStatus;
    private System.Windows.Forms.ContextMenuStrip gridContextMenu;
    private System.Windows.Forms.ToolStripMenuItem copyDirectoryMenuItem;
    private System.Windows.Forms.ToolStripMenuItem copyFileNameMenuItem;
    private System.Windows.Forms.ToolStripMenuItem copyFullPathMenuItem;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
            _statusFont?.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.rootLayout = new System.Windows.Forms.TableLayoutPanel();
        this.lblDescription = new System.Windows.Forms.Label();
        this.toolbarLayout = new System.Windows.Forms.TableLayoutPanel();
        this.btnSelectDirectory = new SignatureAudit.AppButton();
        this.txtDirectory = new System.Windows.Forms.TextBox();
        this.btnMsiAudit = new SignatureAudit.AppButton();
        this.btnScan = new SignatureAudit.AppButton();
        this.btnCancel = new SignatureAudit.AppButton();
        this.btnAbout = new SignatureAudit.AppButton();
        this.splitContainer = new System.Windows.Forms.SplitContainer();
        this.treeFolders = new System.Windows.Forms.TreeView();
        this.gridFiles = new SignatureAudit.BufferedDataGridView();
        this.lblStatus = new System.Windows.Forms.Label();
        this.gridContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
        this.copyDirectoryMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.copyFileNameMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.copyFullPathMenuItem = new System.Windows.Forms.ToolStripMenuItem();

        this.rootLayout.SuspendLayout();
        this.toolbarLayout.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).BeginInit();
        this.splitContainer.Panel1.SuspendLayout();
        this.splitContainer.Panel2.SuspendLayout();
        this.splitContainer.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.gridFiles)).BeginInit();
        this.gridContextMenu.SuspendLayout();
        this.SuspendLayout();

        // rootLayout
        this.rootLayout.ColumnCount = 1;
        this.rootLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.rootLayout.Controls.Add(this.lblDescription, 0, 0);
        this.rootLayout.Controls.Add(this.toolbarLayout, 0, 1);
        this.rootLayout.Controls.Add(this.splitContainer, 0, 2);
        this.rootLayout.Controls.Add(this.lblStatus, 0, 3);
        this.rootLayout.Dock = System.Windows.Forms.DockStyle.Fill;
        this.rootLayout.Location = new System.Drawing.Point(0, 0);
        this.rootLayout.Name = "rootLayout";
        this.rootLayout.Padding = new System.Windows.Forms.Padding(18);
        this.rootLayout.RowCount = 4;
        this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 58F));
        this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 48F));
        this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
        this.rootLayout.Size = new System.Drawing.Size(1280, 760);
        this.rootLayout.TabIndex = 0;

        // lblDescription
        this.lblDescription.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblDescription.Location = new System.Drawing.Point(13, 10);
        this.lblDescription.Name = "lblDescription";
        this.lblDescription.Size = new System.Drawing.Size(1254, 48);
        this.lblDescription.TabIndex = 0;
        this.lblDescription.Text = "Kontrola podpisů EXE/DLL ve složce. Přepínačem ‚Audit MSI / CAB‘ otevřete rozbor instalačních balíčků včetně vnořených souborů. Výsledky lze filtrovat i napříč všemi podsložkami.";
        this.lblDescription.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        // toolbarLayout
        this.toolbarLayout.ColumnCount = 6;
        this.toolbarLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 140F));
        this.toolbarLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.toolbarLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
        this.toolbarLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100F));
        this.toolbarLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100F));
        this.toolbarLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 120F));
        this.toolbarLayout.Controls.Add(this.btnSelectDirectory, 0, 0);
        this.toolbarLayout.Controls.Add(this.txtDirectory, 1, 0);
        this.toolbarLayout.Controls.Add(this.btnMsiAudit, 2, 0);
        this.toolbarLayout.Controls.Add(this.btnScan, 3, 0);
        this.toolbarLayout.Controls.Add(this.btnCancel, 4, 0);
        this.toolbarLayout.Controls.Add(this.btnAbout, 5, 0);
        this.toolbarLayout.Dock = System.Windows.Forms.DockStyle.Fill;
        this.toolbarLayout.Location = new System.Drawing.Point(13, 61);
        this.toolbarLayout.Name = "toolbarLayout";
        this.toolbarLayout.RowCount = 1;
        this.toolbarLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.toolbarLayout.Size = new System.Drawing.Size(1254, 36);
        this.toolbarLayout.TabIndex = 1;

        // btnSelectDirectory
        this.btnSelectDirectory.Dock = System.Windows.Forms.DockStyle.Fill;
        this.btnSelectDirectory.Location = new System.Drawing.Point(3, 3);
        this.btnSelectDirectory.Kind = SignatureAudit.AppButtonKind.Secondary;
        this.btnSelectDirectory.Name = "btnSelectDirectory";
        this.btnSelectDirectory.Size = new System.Drawing.Size(134, 30);
        this.btnSelectDirectory.TabIndex = 0;
        this.btnSelectDirectory.Text = "Vybrat složku";
        this.btnSelectDirectory.UseVisualStyleBackColor = false;
        this.btnSelectDirectory.Click += new System.EventHandler(this.BtnSelectDirectory_Click);

        // txtDirectory
        this.txtDirectory.Dock = System.Windows.Forms.DockStyle.Fill;
        this.txtDirectory.Location = new System.Drawing.Point(143, 7);
        this.txtDirectory.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
        this.txtDirectory.Name = "txtDirectory";
        this.txtDirectory.ReadOnly = true;
        this.txtDirectory.Size = new System.Drawing.Size(788, 23);
        this.txtDirectory.TabIndex = 1;

        // btnMsiAudit
        this.btnMsiAudit.Dock = System.Windows.Forms.DockStyle.Fill;
        this.btnMsiAudit.Kind = SignatureAudit.AppButtonKind.Secondary;
        this.btnMsiAudit.Name = "btnMsiAudit";
        this.btnMsiAudit.Text = "Audit MSI / CAB";
        this.btnMsiAudit.UseVisualStyleBackColor = false;
        this.btnMsiAudit.Click += new System.EventHandler(this.BtnMsiAudit_Click);

        // btnScan
        this.btnScan.Dock = System.Windows.Forms.DockStyle.Fill;
        this.btnScan.Location = new System.Drawing.Point(937, 3);
        this.btnScan.Kind = SignatureAudit.AppButtonKind.Primary;
        this.btnScan.Name = "btnScan";
        this.btnScan.Size = new System.Drawing.Size(94, 30);
        this.btnScan.TabIndex = 2;
        this.btnScan.Text = "Skenovat";
        this.btnScan.UseVisualStyleBackColor = false;
        this.btnScan.Click += new System.EventHandler(this.BtnScan_Click);

        // btnCancel
        this.btnCancel.Dock = System.Windows.Forms.DockStyle.Fill;
        this.btnCancel.Location = new System.Drawing.Point(1037, 3);
        this.btnCancel.Kind = SignatureAudit.AppButtonKind.Danger;
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new System.Drawing.Size(94, 30);
        this.btnCancel.TabIndex = 3;
        this.btnCancel.Text = "Zrušit";
        this.btnCancel.UseVisualStyleBackColor = false;
        this.btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);

        // btnAbout
        this.btnAbout.Dock = System.Windows.Forms.DockStyle.Fill;
        this.btnAbout.Location = new System.Drawing.Point(1137, 3);
        this.btnAbout.Kind = SignatureAudit.AppButtonKind.Secondary;
        this.btnAbout.Name = "btnAbout";
        this.btnAbout.Size = new System.Drawing.Size(114, 30);
        this.btnAbout.TabIndex = 4;
        this.btnAbout.Text = "O programu";
        this.btnAbout.UseVisualStyleBackColor = false;
        this.btnAbout.Click += new System.EventHandler(this.BtnAbout_Click);

        // splitContainer
        this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
        this.splitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
        this.splitContainer.Location = new System.Drawing.Point(13, 103);
        this.splitContainer.Name = "splitContainer";

        // splitContainer.Panel1 - treeFolders
        this.splitContainer.Panel1.Controls.Add(this.treeFolders);
        this.splitContainer.Panel1MinSize = 120;
        
        // splitContainer.Panel2 - gridFiles
        this.splitContainer.Panel2.Controls.Add(this.gridFiles);
        this.splitContainer.Panel2MinSize = 300;

        this.splitContainer.Size = new System.Drawing.Size(1254, 616);
        this.splitContainer.SplitterDistance = 150;
        this.splitContainer.TabIndex = 2;

        // treeFolders
        this.treeFolders.Dock = System.Windows.Forms.DockStyle.Fill;
        this.treeFolders.HideSelection = false;
        this.treeFolders.Location = new System.Drawing.Point(0, 0);
        this.treeFolders.Name = "treeFolders";
        this.treeFolders.Size = new System.Drawing.Size(150, 616);
        this.treeFolders.TabIndex = 0;
        this.treeFolders.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.TreeFolders_AfterSelect);

        // gridFiles
        this.gridFiles.AllowUserToAddRows = false;
        this.gridFiles.AllowUserToDeleteRows = false;
        this.gridFiles.AllowUserToResizeRows = false;
        this.gridFiles.AutoGenerateColumns = false;
        this.gridFiles.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
        this.gridFiles.BackgroundColor = System.Drawing.SystemColors.Window;
        this.gridFiles.BorderStyle = System.Windows.Forms.BorderStyle.None;
        this.gridFiles.ColumnHeadersHeight = 34;
        this.gridFiles.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        this.gridFiles.ContextMenuStrip = this.gridContextMenu;
        this.gridFiles.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gridFiles.Location = new System.Drawing.Point(0, 0);
        this.gridFiles.MultiSelect = false;
        this.gridFiles.Name = "gridFiles";
        this.gridFiles.ReadOnly = true;
        this.gridFiles.RowHeadersVisible = false;
        this.gridFiles.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        this.gridFiles.Size = new System.Drawing.Size(1100, 616);
        this.gridFiles.TabIndex = 0;
        this.gridFiles.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.GridFiles_CellFormatting);
        this.gridFiles.MouseDown += new System.Windows.Forms.MouseEventHandler(this.GridFiles_MouseDown);

        // lblStatus
        this.lblStatus.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblStatus.Location = new System.Drawing.Point(13, 722);
        this.lblStatus.Name = "lblStatus";
        this.lblStatus.Size = new System.Drawing.Size(1254, 28);
        this.lblStatus.TabIndex = 3;
        this.lblStatus.Text = "Připraveno.";
        this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        // gridContextMenu
        this.gridContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.copyDirectoryMenuItem,
            this.copyFileNameMenuItem,
            this.copyFullPathMenuItem});
        this.gridContextMenu.Name = "gridContextMenu";
        this.gridContextMenu.Size = new System.Drawing.Size(211, 70);

        this.copyDirectoryMenuItem.Name = "copyDirectoryMenuItem";
        this.copyDirectoryMenuItem.Size = new System.Drawing.Size(210, 22);
        this.copyDirectoryMenuItem.Text = "Kopírovat cestu";
        this.copyDirectoryMenuItem.Click += new System.EventHandler(this.CopyDirectoryMenuItem_Click);

        this.copyFileNameMenuItem.Name = "copyFileNameMenuItem";
        this.copyFileNameMenuItem.Size = new System.Drawing.Size(210, 22);
        this.copyFileNameMenuItem.Text = "Kopírovat název souboru";
        this.copyFileNameMenuItem.Click += new System.EventHandler(this.CopyFileNameMenuItem_Click);

        this.copyFullPathMenuItem.Name = "copyFullPathMenuItem";
        this.copyFullPathMenuItem.Size = new System.Drawing.Size(210, 22);
        this.copyFullPathMenuItem.Text = "Kopírovat cestu + název";
        this.copyFullPathMenuItem.Click += new System.EventHandler(this.CopyFullPathMenuItem_Click);

        // MainForm
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.Color.FromArgb(247, 249, 252);
        this.ClientSize = new System.Drawing.Size(1280, 760);
        this.Controls.Add(this.rootLayout);
        this.MinimumSize = new System.Drawing.Size(1100, 650);
        this.Name = "MainForm";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Ověření podpisu a razítka souborů";

        this.rootLayout.ResumeLayout(false);
        this.toolbarLayout.ResumeLayout(false);
        this.toolbarLayout.PerformLayout();
        this.splitContainer.Panel1.ResumeLayout(false);
        this.splitContainer.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).EndInit();
        this.splitContainer.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.gridFiles)).EndInit();
        this.gridContextMenu.ResumeLayout(false);
        this.ResumeLayout(false);
    }
}
