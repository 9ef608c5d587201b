/*
 * Keeps the welcome-screen and tour state observable, posts user-display refreshes and
 * overdue-dunning reminders to the UI dispatcher, and debounces global search so that only text
 * left unchanged for 300 ms is searched.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Each annotated field gets a generated property that raises change notifications for
    /// bindings.
    /// </summary>
    [ObservableProperty]
    private bool isUltraWelcomeVisible;

    [ObservableProperty]
    private bool isUltraTourActive;

    [ObservableProperty]
    private int ultraTourIndex;

    [ObservableProperty]
    private bool ultraWelcomeNeedsSetup;

    [ObservableProperty]
    private UltraTourStep? currentTourStep;

    [ObservableProperty]
    private bool canGoBackInTour;

    private void RefreshCurrentUserDisplayOnUiThread()
    {
        // Skipped when no Application exists.
        Application.Current?.Dispatcher.Invoke(RefreshCurrentUserDisplay);
    }

    private void RemindOverdueDunning(int count)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Index 0 shows the newest reminder first; the key repeats for the same day and count.
            Notifications.Insert(0, new NotificationItem
            {
                PersistKey = $"dunning-remind:{DateTime.Today:yyyyMMdd}:{count}",
                Title = "Mahnungen fällig",
                Message = $"{count} überfällige Rechnung(en) – Mahnwesen öffnen",
                Type = "warning",
                TargetType = NotificationTarget.Mahnung,
                Timestamp = DateTime.Now
            });
            HasUnreadNotifications = true;
            UnreadNotificationCount++;
        });
    }

    partial void OnGlobalSearchTextChanged(string value)
    {
        // Cancelling the earlier source makes its pending delay throw, which the empty catch
        // absorbs, so typing "abc" quickly runs one search.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(300, token);
                // Also stops when cancellation arrives just as the delay finishes.
                if (token.IsCancellationRequested) return;
                await PerformGlobalSearchAsync(value, token);
            }
            catch
            {
                // Ignorieren
            }
        });
    }
}
