/*
 * Provides one compile-time constant holding the update endpoint URL.
 */
namespace SignatureAudit.Updates;

public static class UpdateConfiguration
{
    /// <summary>
    /// Being const, the value is copied into referencing assemblies when they compile, so changing
    /// it requires rebuilding them.
    /// </summary>
    public const string UpdateEndpointUrl = "https://www.vendor.example/sw/signatureaudit/update.php";
}
