using Velopack;

namespace PraxismanagerV2.Services;

/// <summary>
/// Velopack-Updates. Eine nicht installierte App (z. B. aus der Entwicklungsumgebung gestartet)
/// sucht nicht nach Updates.
/// </summary>
public static class UpdateHelper
{
    public const string UpdateUrl = "https://desktop.vendor.example/updates";

    public static UpdateManager CreateManager(bool useBetaChannel = false) =>
        new UpdateManager(UpdateUrl, new UpdateOptions { ExplicitChannel = useBetaChannel ? "beta" : null });

    /// <summary>Sucht ein Update und lädt es herunter; null, wenn keins vorliegt.</summary>
    public static async Task<UpdateInfo?> CheckAndDownloadUpdateAsync(bool useBetaChannel, Action<int>? progress = null)
    {
        var mgr = CreateManager(useBetaChannel);
        if (!mgr.IsInstalled) return null;
        var update = await mgr.CheckForUpdatesAsync();
        if (update == null) return null;
        await mgr.DownloadUpdatesAsync(update, progress);
        return update;
    }

    public static void UpdateAndRestart(UpdateInfo update) =>
        CreateManager().WaitExitThenApplyUpdates(update.TargetFullRelease, false, true);
}
