using System;
using System.Threading.Tasks;
using System.Windows;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Views.Windows;
using Velopack;

namespace PraxismanagerV2.Services;

/// <summary>
/// Program updates through Velopack: looks for a newer release on the update server, downloads it
/// and installs it now or, when the user defers, on the next call of InstallPendingUpdateAsync.
/// Outside an installed copy (e.g. a development build) nothing happens.
/// </summary>
public class UpdateService : IUpdateService
{
    private const string UpdateUrl = "https://update-server.example/updates";
    private readonly UpdateManager _manager = new(UpdateUrl);
    private UpdateInfo? _pending;

    public async Task CheckAndPrepareUpdateAsync()
    {
        if (!_manager.IsInstalled) return;
        var info = await _manager.CheckForUpdatesAsync();
        if (info == null) return;
        await _manager.DownloadUpdatesAsync(info);
        _pending = info;

        var answer = AppDialog.Show(
            $"Die Version {info.TargetFullRelease.Version} ist bereit. Jetzt installieren und das Programm neu starten?",
            "Update bereit", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Yes)
            _manager.ApplyUpdatesAndRestart(info);
    }

    public async Task InstallPendingUpdateAsync()
    {
        if (!_manager.IsInstalled) return;
        if (_pending == null)
        {
            var info = await _manager.CheckForUpdatesAsync();
            if (info == null) return;
            await _manager.DownloadUpdatesAsync(info);
            _pending = info;
        }
        _manager.ApplyUpdatesAndRestart(_pending);
    }
}
