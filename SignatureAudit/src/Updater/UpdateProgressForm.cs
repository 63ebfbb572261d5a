/*
 * Shows a fixed, centred progress window while an update installs: a bold title, a status line and
 * a marquee bar that signals activity rather than real progress. Callers send text through Report,
 * which repaints at once and pumps pending messages, so the window stays live even while blocking
 * work runs on the UI thread. Closing is refused until AllowClose sets a dialog result, so the
 * user cannot dismiss the window partway through an update.
 */
using System.Formats.Asn1;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace SignatureAudit.Updater
{
    internal sealed class UpdateProgressForm : Form
    {
        private readonly Label _titleLabel;
        private readonly Label _statusLabel;
        private readonly ProgressBar _progressBar;

        public UpdateProgressForm()
        {
            Text = "Aktualizace Ověření podpisu a razítka";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(460, 154);
            BackColor = Color.FromArgb(247, 249, 252);
            Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);

            _titleLabel = new Label
            {
                AutoSize = false,
                Text = "Instaluji aktualizaci",
                Font = new Font(Font, FontStyle.Bold),
                ForeColor = Color.FromArgb(22, 33, 55),
                Location = new Point(24, 22),
                Size = new Size(412, 28)
            };

            _statusLabel = new Label
            {
                AutoSize = false,
                Text = "Připravuji aktualizaci…",
                ForeColor = Color.FromArgb(91, 105, 129),
                Location = new Point(24, 58),
                Size = new Size(412, 24)
            };

            // Marquee style only animates, so no Value is ever set on this bar.
            _progressBar = new ProgressBar
            {
                Location = new Point(24, 98),
                Size = new Size(412, 22),
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 32
            };

            Controls.Add(_titleLabel);
            Controls.Add(_statusLabel);
            Controls.Add(_progressBar);
        }

        public void Report(string status)
        {
            // Returns silently once the form is disposed, so status calls that arrive after
            // teardown do nothing.
            if (IsDisposed)
            {
                return;
            }

            _statusLabel.Text = status;
            _statusLabel.Refresh();
            _progressBar.Refresh();
            // Lets queued paint and input messages run, so the new text and the marquee animation
            // appear while the caller is still busy on the UI thread.
            Application.DoEvents();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While no result is set, every close attempt is cancelled, including the title-bar
            // close button.
            if (DialogResult == DialogResult.None)
            {
                e.Cancel = true;
            }

            base.OnFormClosing(e);
        }

        public void AllowClose()
        {
            // Once the result is not None, OnFormClosing stops cancelling, and a form shown with
            // ShowDialog closes as soon as this is set.
            DialogResult = DialogResult.OK;
        }
    }
}
