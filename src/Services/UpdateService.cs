/*
 * Looks for an update while the app runs and asks the user in a modal prompt. Confirming downloads
 * the update, applies it on exit and shuts the app down; declining records the server version as
 * deferred. The found update is kept so that InstallPendingUpdateAsync acts only after a check has
 * found one.
 */
using System.Windows;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Views.Windows;
using Velopack;

namespace PraxismanagerV2.Services;

/// <summary>
/// Update im laufenden Betrieb: fragt per UpdatePromptWindow nach; wer ablehnt, bekommt das
/// Update als zurückgestelltes Update (Banner im Hauptfenster) angeboten.
/// </summary>
public class UpdateService : IUpdateService
{
    /// <summary>
    /// Set by CheckAndPrepareUpdateAsync; InstallPendingUpdateAsync only tests whether it is null.
    /// </summary>
    private UpdateInfo? _pending;

    public async Task CheckAndPrepareUpdateAsync()
    {
        var mgr = UpdateHelper.CreateManager();
        if (!mgr.IsInstalled) return;
        var update = await mgr.CheckForUpdatesAsync();
        if (update == null) return;
        _pending = update;

        string serverVersion = update.TargetFullRelease.Version.ToString();
        var prompt = new UpdatePromptWindow(mgr.CurrentVersion?.ToString() ?? "?", serverVersion)
        {
            Owner = Application.Current?.MainWindow,
            OnUpdateConfirmed = async progress =>
            {
                // Download bis 70 %, danach Entpacken/Anwenden.
                await mgr.DownloadUpdatesAsync(update, p => progress(p * 70 / 100));
                // Download progress is scaled into 0–70, e.g. 50 becomes 35, and 100 is reported
                // once the download finishes.
                progress(100);
                // Called before the shutdown so the exit that hands over to the updater is not
                // held up.
                CloseButler.SkipNextExitPrompt();
                mgr.WaitExitThenApplyUpdates(update.TargetFullRelease, false, true);
                Application.Current?.Shutdown();
            }
        };
        prompt.ShowDialog();
        // Closing the prompt without confirming stores the server version as a deferred update.
        if (!prompt.ShouldUpdate)
            AppSession.SetDeferredUpdate(serverVersion);
    }

    public async Task InstallPendingUpdateAsync()
    {
        if (_pending == null) return;
        // Checks again on the stable channel instead of reusing _pending, so it installs whatever
        // is offered at this moment.
        var update = await UpdateHelper.CheckAndDownloadUpdateAsync(useBetaChannel: false);
        if (update == null) return;
        CloseButler.SkipNextExitPrompt();
        UpdateHelper.UpdateAndRestart(update);
        Application.Current?.Shutdown();
    }
}
