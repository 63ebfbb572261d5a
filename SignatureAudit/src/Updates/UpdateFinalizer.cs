using System.Text.Json;

namespace SignatureAudit.Updates;

public static class UpdateFinalizer
{
    /// <summary>
    /// Called before the main window opens. A pending update whose version is not newer than
    /// this program has been applied, so its download and record are deleted; a newer one is
    /// left for a later start. Any failure is ignored so that start-up goes on.
    /// </summary>
    public static void ApplyPendingUpdaterUpdate()
    {
        try
        {
            if (!File.Exists(UpdateService.PendingRecordPath))
                return;

            var pending = JsonSerializer.Deserialize<PendingUpdate>(
                File.ReadAllText(UpdateService.PendingRecordPath), UpdateService.JsonOptions)!;
            if (Version.Parse(pending.Version) > UpdateService.RunningVersion)
                return;

            File.Delete(pending.File);
            File.Delete(UpdateService.PendingRecordPath);
        }
        catch (Exception)
        {
        }
    }
}
