namespace SignatureAudit;

/// <summary>
/// What .NET's Windows Forms SDK generates for a project; net48 has no generator, so it is
/// written here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
