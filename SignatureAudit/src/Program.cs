/*
 * Runs a command-line audit when arguments are given and otherwise starts the Windows Forms
 * interface. The audit path returns the exit code from AuditCommand, the GUI path returns 0, and a
 * failure on either path returns 2.
 */
using SignatureAudit.Core;

namespace SignatureAudit;

internal static class Program
{
    /// <summary>
    ///  The main entry point for the application.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length > 0)
        {
            try
            {
                // Main is not async, so it waits on the command synchronously. GetResult rethrows
                // the original exception rather than an aggregate one, and the catch turns it into
                // exit code 2.
                return AuditCommand.RunAsync(
                    args,
                    Console.Out,
                    Console.Error).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("AUDIT ERROR: " + ex);
                return 2;
            }
        }

            try
            {
                ApplicationConfiguration.Initialize();
                Updates.UpdateFinalizer.ApplyPendingUpdaterUpdate();
                Application.Run(new MainForm());
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.ToString(),
                    "SignatureAudit",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 2;
            }
    }
}
