/*
 * Shows a fixed-size "O programu" dialog with the program name, a one-line description and the
 * assembly version, over a bottom row of three buttons. The dialog does no work of its own: the
 * update and certificate buttons call back into the MainForm passed to the constructor. The theme
 * is applied once, after the whole control tree is built.
 */
namespace SignatureAudit;

/// <summary>
/// "O programu": name and version, the update check and the registration of the program's
/// signing certificate, both run by the main window.
/// </summary>
public sealed class AboutForm : Form
{
    public AboutForm(MainForm owner)
    {
        Text = "O programu";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 230);

        var card = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(20) };
        var lblTitle = new Label
        {
            Name = "lblTitle",
            Text = "SignatureAudit",
            Font = AppTheme.TitleFont,
            AutoSize = true,
            Location = new Point(20, 18)
        };
        var lblInfo = new Label
        {
            Name = "lblInfo",
            Text = "Ověření podpisů Authenticode a časových razítek souborů EXE, DLL, MSI a CAB.",
            AutoSize = true,
            Location = new Point(22, 58)
        };
        var lblVersionInfo = new Label
        {
            Name = "lblVersionInfo",
            Text = "Verze " + typeof(AboutForm).Assembly.GetName().Version!.ToString(3),
            AutoSize = true,
            Location = new Point(22, 84)
        };

        // With RightToLeft the first control added sits at the far right, so the row reads, from
        // the right: Zavřít, Registrovat certifikát, Zkontrolovat aktualizace.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 10, 12, 10)
        };
        var btnClose = new AppButton { Text = "Zavřít", Kind = AppButtonKind.Secondary, Size = new Size(100, 34) };
        var btnCertificate = new AppButton { Text = "Registrovat certifikát", Kind = AppButtonKind.Secondary, Size = new Size(180, 34) };
        var btnUpdates = new AppButton { Text = "Zkontrolovat aktualizace", Kind = AppButtonKind.Primary, Size = new Size(200, 34) };
        btnClose.Click += (_, _) => Close();
        btnCertificate.Click += (_, _) => owner.RegisterApplicationCertificate();
        // The lambda awaits the owner's check, so the click handler returns at once and the dialog
        // keeps handling messages while the check runs.
        btnUpdates.Click += async (_, _) => await owner.CheckForUpdatesFromAboutAsync();
        buttons.Controls.AddRange(new Control[] { btnClose, btnCertificate, btnUpdates });

        card.Controls.AddRange(new Control[] { lblTitle, lblInfo, lblVersionInfo });
        // The card is added before the strip on purpose: Windows Forms lays out docked controls
        // starting from the last in the collection. The bottom strip therefore claims its 56 px
        // first and the Fill card takes the rest; the reverse order would let the card cover the
        // strip.
        Controls.Add(card);
        Controls.Add(buttons);
        // Esc closes the dialog through the Zavřít button.
        CancelButton = btnClose;

        // Runs last, once every label and button has been added.
        AppTheme.ApplyVisuals(this);
    }
}
