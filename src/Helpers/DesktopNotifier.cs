/*
 * Shows Windows toast notifications for unread NotificationItems while the app is in the
 * background, and only for ULTRA sessions. Each toast passes a per-category switch in the practice
 * settings. Each notification key toasts at most once per process, and nothing is shown during the
 * first 45 seconds after the process starts. Initialize must run first so that a toast click can
 * reach the view model. The click then brings the main window forward and navigates to the
 * matching notification.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Toolkit.Uwp.Notifications;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.ViewModels;
using System.Windows;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.Helpers;

/// <summary>
/// Desktop-Benachrichtigungen (Windows-Toast) fuer ULTRA-Nutzer.
/// Klick auf den Toast oeffnet die App direkt an der verlinkten Stelle.
/// Optionen: ToastChat/ToastBooking/ToastCancel/ToastReschedule/ToastAnamnese/ToastDunning/ToastExpenses/ToastSystem (je Kategorie).
/// </summary>
public static class DesktopNotifier
{
    private static MainViewModel? _vm;
    /// <summary>
    /// Keys are only added and never removed, so this set grows for the lifetime of the process.
    /// </summary>
    private static readonly HashSet<string> _shown = new();
    private static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Keeps the activation handler from being registered twice. Later Initialize calls only
    /// replace _vm.
    /// </summary>
    private static bool _hooked;

    public static void Initialize(MainViewModel vm)
    {
        _vm = vm;
        if (_hooked) return;
        _hooked = true;
        try { ToastNotificationManagerCompat.OnActivated += OnToastActivated; } catch { }
    }

    /// <summary>
    /// The notification Type is checked before TargetType, so a chat item is always "Chat" whatever
    /// its target.
    /// </summary>
    private static string CategoryOf(NotificationItem n)
    {
        if (n.Type == "chat") return "Chat";
        if (n.Type == "booking") return "Booking";
        if (n.Type == "cancel") return "Cancel";
        if (n.Type == "reschedule") return "Reschedule";
        if (n.TargetType == NotificationTarget.Anamnese || n.TargetType == NotificationTarget.Begleiter) return "Anamnese";
        if (n.TargetType == NotificationTarget.Mahnung) return "Dunning";
        if (n.TargetType == NotificationTarget.AccountingExpenses) return "Expenses";
        return "System"; // Verwaltung, Admin, sonstige
    }

    /// <summary>
    /// Unknown categories, including "System", use the ToastSystem switch.
    /// </summary>
    private static bool IsEnabled(PraxismanagerV2.Core.Models.PracticeSettingsModel p, string category) => category switch
    {
        "Chat" => p.ToastChat,
        "Booking" => p.ToastBooking,
        "Cancel" => p.ToastCancel,
        "Reschedule" => p.ToastReschedule,
        "Anamnese" => p.ToastAnamnese,
        "Dunning" => p.ToastDunning,
        "Expenses" => p.ToastExpenses,
        _ => p.ToastSystem
    };

    private static bool AppHasFocus()
    {
        var app = Application.Current;
        if (app is null) return false;
        return app.Windows.OfType<Window>().Any(w => w.IsActive);
    }

    /// <summary>
    /// This method is async void, so callers cannot await it. The catch below therefore swallows
    /// every failure here.
    /// </summary>
    public static async void TryShow(NotificationItem item)
    {
        try
        {
            if (item is null || item.IsRead) return;
            if (!AppSession.IsUltra || AppSession.CurrentUser is null) return;
            if (AppHasFocus()) return;                                  // App im Vordergrund -> kein Toast
            if (DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime < StartupGrace) return; // Startup-Sweep deckt's ab
            // The key is recorded before the settings are loaded. If a category is disabled, that
            // notification will not toast later even after the setting changes.
            if (!_shown.Add(item.Key)) return;

            var settings = await App.Services.GetRequiredService<ISettingsService>().LoadSettingsAsync();
            var p = settings?.Praxis;
            if (p is null || !p.DesktopNotificationsEnabled || !IsEnabled(p, CategoryOf(item))) return;

            // Focus is checked a second time because the window may have been activated during the
            // await.
            if (AppHasFocus()) return;                                  // waehrend async aktiv geworden -> kein Toast
            var body = item.Message ?? string.Empty;
            // Trims long text to 160 characters in total, for example a 200-character message
            // becomes 157 characters plus "...".
            if (body.Length > 160) body = body[..157] + "...";

            new ToastContentBuilder()
                .AddArgument("notifId", item.Id)
                .AddText(item.Title)
                .AddText(body)
                .Show();
        }
        catch { /* Benachrichtigung ist best-effort — nie App-Fehler ausloesen */ }
    }

    private static void OnToastActivated(ToastNotificationActivatedEventArgsCompat e)
    {
        try
        {
            var args = ToastArguments.Parse(e.Argument);
            args.TryGetValue("notifId", out var id);
            // The activation callback is not guaranteed to run on the UI thread, so window and
            // view-model access goes through the dispatcher.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // The MainWindow type is preferred, with Application.MainWindow as the fallback.
                var win = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()
                          ?? Application.Current.MainWindow;
                if (win is not null)
                {
                    if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
                    win.Show();
                    win.Activate();
                    // Windows blockt reines Activate() aus Hintergrundprozess-Kontext, wenn nicht zuvor Foreground-Interaktion war —
                    // Topmost-Wechsel forciert das Fenster sicher nach vorn.
                    win.Topmost = true;
                    win.Topmost = false;
                    win.Focus();
                }
                // If the id is missing, or no loaded notification matches it, only the window is
                // brought forward.
                if (_vm is not null && !string.IsNullOrEmpty(id))
                {
                    var n = _vm.Notifications.FirstOrDefault(x => x.Id == id);
                    if (n is not null) _vm.NavigateNotificationCommand.Execute(n);
                }
            });
        }
        catch { }
    }
}
