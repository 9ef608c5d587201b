/*
 * Handles the profile flyout commands (start-page navigation, presence, profile editing, logout)
 * and the whole Ultra onboarding flow. CheckUltraTourAsync reads the saved settings and decides
 * whether to show the welcome overlay, start the Ultra tour, run a one-time cloud reconcile, or
 * show a short release tour. For a master who still needs setup, continuing from the welcome
 * overlay first copies local data to the server, then runs profile setup, then restarts the
 * process. Tour navigation moves UltraTourIndex through ActiveSteps; ShowTourStep pushes each step
 * to the bound properties and to UltraTourStepChanged, and EndUltraTourAsync records which kind of
 * tour finished.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Velopack;
using PraxismanagerV2.Core;
using PraxismanagerV2.Views.Windows;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Navigation is queued at ApplicationIdle priority, so it runs only after the dispatcher has
    /// finished its pending work. It never navigates synchronously inside this method.
    /// </summary>
    private void NavigateToStartPage()
    {
        var user = AppSession.CurrentUser;
        if (!ShowUltraProfile || user == null)
        {
            // Ohne Profil-Startseite: Dashboard anzeigen.
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => _nav.Navigate(typeof(DashboardPage))),
                DispatcherPriority.ApplicationIdle);
            return;
        }

        // Matching is exact and case-sensitive, so an unknown or differently cased value such as
        // "kalender" falls back to the dashboard. Example: "Kalender" maps to AppointmentsPage.
        Type target = user.StartPage switch
        {
            "Dashboard" => typeof(DashboardPage),
            "Kalender" => typeof(AppointmentsPage),
            "Patienten" => typeof(PatientsPage),
            "Buchhaltung" => typeof(AccountingPage),
            "Chat" => typeof(ChatPage),
            "Aufgaben" => typeof(TodosPage),
            _ => typeof(DashboardPage)
        };

        // A mapped page the user may not open is replaced with the dashboard rather than left
        // blank. For example, "Buchhaltung" without access ends on DashboardPage.
        if (!CanOpenPage(target))
        {
            target = typeof(DashboardPage);
        }

        Application.Current.Dispatcher.BeginInvoke(
            new Action(() => _nav.Navigate(target)),
            DispatcherPriority.ApplicationIdle);
    }

    [RelayCommand]
    private void ToggleProfileFlyout()
    {
        // Opening the profile flyout closes the notification panel, so only one of the two is open
        // at a time. Closing it leaves the panel as it was.
        IsProfileFlyoutOpen = !IsProfileFlyoutOpen;
        if (IsProfileFlyoutOpen) IsNotificationPanelOpen = false;
    }

    [RelayCommand]
    private async Task SetPresenceAsync(string status)
    {
        var user = AppSession.CurrentUser;
        // Nothing changes for a missing user or an empty status.
        if (user == null || string.IsNullOrEmpty(status)) return;
        // The in-memory user and the display are updated before the database write, so the UI
        // reflects the new status immediately. Listeners are notified only after the write
        // finishes. A null StatusText is stored as an empty string.
        user.PresenceStatus = status;
        user.LastSeenAt = DateTime.Now;
        RefreshCurrentUserDisplay();
        await _db.UpdateUserPresenceAsync(user.Id, status, user.StatusText ?? string.Empty);
        AppSession.RaiseCurrentUserChanged();
    }

    [RelayCommand]
    private void OpenProfileEditor()
    {
        IsProfileFlyoutOpen = false;
        var win = new Views.Windows.ProfileWindow
        {
            Owner = Application.Current.MainWindow
        };
        // The display is refreshed after the modal dialog closes, whether or not anything was
        // saved.
        win.ShowDialog();
        RefreshCurrentUserDisplay();
    }

    [RelayCommand]
    private void LogoutFromFlyout()
    {
        IsProfileFlyoutOpen = false;
        // Only an explicit Yes proceeds. No, or closing the dialog, cancels the logout with the
        // flyout already closed.
        if (Views.Windows.AppDialog.Show("Möchtest du dich wirklich abmelden?", "Abmelden",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;

        PerformLogoutWithoutPrompt();
    }

    // ==================== Ultra-Tour ====================

    /// <summary>Meldet den aktuell angezeigten Tour-Schritt (null, wenn die Tour endet).</summary>
    public event Action<UltraTourStep?>? UltraTourStepChanged;

    /// <summary>Aktuelle (Sub-)Tour; ohne Einweisung gelten die Ultra-Tour-Schritte.</summary>
    private List<UltraTourStep> ActiveSteps => _tutorialSteps ?? _tourSteps;

    /// <summary>
    /// Both tiers are trimmed and upper-cased, with null becoming "", so " ultra " compares equal
    /// to "ULTRA". Any exception ends the whole check without a message.
    /// </summary>
    private async Task CheckUltraTourAsync()
    {
        try
        {
            var settings = await _settingsService.LoadSettingsAsync();
            var tier = settings.Praxis.LicenseTier?.Trim().ToUpper() ?? "";
            var lastTier = settings.Praxis.LastKnownTier?.Trim().ToUpper() ?? "";

            // ==================== Neue Ultra-Nutzer ====================
            if (tier == "ULTRA" && AppSession.IsUltra && !settings.Praxis.UltraTourCompleted)
            {
                var user = AppSession.CurrentUser;
                // Only a user with a stored password hash counts as a real user here.
                bool realUser = user != null && !string.IsNullOrEmpty(user.PasswordHash);

                // A real user who already has a display name skips the setup step. The flag is
                // saved immediately, so the next branch treats setup as done.
                if (!settings.Praxis.UltraProfileSetupCompleted && realUser && !string.IsNullOrWhiteSpace(user!.DisplayName))
                {
                    settings.Praxis.UltraProfileSetupCompleted = true;
                    await _settingsService.SaveSettingsAsync(settings);
                }

                bool isMaster = user != null && user.Role == "Master";
                // Only a master gets the welcome overlay while setup is pending; other users see
                // nothing in this case.
                if (!settings.Praxis.UltraProfileSetupCompleted)
                {
                    if (isMaster)
                    {
                        // The subtitle depends on the previous tier. For example, "PREMIUM" gives
                        // "…von Premium auf Ultra…", "BASIC" or "BASIS" gives "…von Basis…", and
                        // any other value gives the generic greeting.
                        UltraWelcomeSubtitle = lastTier is "BASIC" or "BASIS" or "PREMIUM"
                            ? "Du hast von " + (lastTier == "PREMIUM" ? "Premium" : "Basis") + " auf Ultra gewechselt – das ist jetzt neu für dich:"
                            : "Schön, dass du da bist! Das alles steckt in deiner Ultra-Lizenz:";
                        UltraWelcomeNeedsSetup = true;
                        UltraWelcomePrimaryText = "Weiter";
                        UltraWelcomeHint = "Als Nächstes kopieren wir – falls vorhanden – deine bisherigen Daten und Dokumente auf den sicheren Server. "
                            + "Danach richtest du dein Profil ein, SolreTo startet neu und du meldest dich mit deinem Profilnamen an.";
                        await Task.Delay(900);
                        IsUltraWelcomeVisible = true;
                    }
                }
                else if (realUser)
                {
                    UltraWelcomeNeedsSetup = false;
                    // After the delay, the state is checked again, because a tour or the overlay
                    // may have started in the meantime, or the licence may have changed.
                    await Task.Delay(1400);
                    if (!IsUltraTourActive && !IsUltraWelcomeVisible && AppSession.IsUltra)
                        StartUltraTour();
                }
            }

            // ==================== Rückkehr von Basis/Premium auf Ultra (Cloud-Abgleich einmalig) ====================
            bool returnedToUltra = tier == "ULTRA"
                && (lastTier is "BASE" or "BASIC" or "BASIS" or "PREM" or "PREMIUM"
                    || (!IsUltraWelcomeVisible && !settings.Praxis.UltraCloudMigrationDone))
                && settings.Praxis.UseCloudDatabase && AppSession.IsMaster
                && !IsUltraWelcomeVisible;
            // The migration flag is written at most once. returnedToUltra stays true for the rest
            // of this run, so the reconcile below still runs.
            if (returnedToUltra && !settings.Praxis.UltraCloudMigrationDone)
            {
                settings.Praxis.UltraCloudMigrationDone = true;
                await _settingsService.SaveSettingsAsync(settings);
            }
            // LastKnownTier is updated only after returnedToUltra has been computed from the old
            // value. On the next start, lastTier equals tier, so a tier change triggers the
            // reconcile only once.
            if (lastTier != tier)
            {
                settings.Praxis.LastKnownTier = tier;
                await _settingsService.SaveSettingsAsync(settings);
            }

            if (returnedToUltra)
            {
                // The reconcile runs three seconds later without blocking this method. InvokeAsync
                // returns the reconcile's own task on the UI thread, and Unwrap waits for that
                // inner task to complete.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(3000);
                    await Application.Current.Dispatcher.InvokeAsync(() => CloudReconcileHelper.RunAsync(_db, showWhenComplete: false)).Task.Unwrap();
                });
            }

            // ==================== Regelmäßige, kurze Tour zu einer neuen Version ====================
            if (!IsUltraTourActive && !IsUltraWelcomeVisible
                && settings.Praxis.LastSeenReleaseTourVersion != CurrentReleaseTourVersion)
            {
                // After the delay, the state is re-checked so that the release tour does not
                // overlap an Ultra tour or the welcome overlay.
                await Task.Delay(1100);
                if (!IsUltraTourActive && !IsUltraWelcomeVisible)
                {
                    // The version is marked as seen before the tour starts, so closing the app
                    // mid-tour does not show it again.
                    await MarkReleaseNotesTourCompletedAsync();
                    StartReleaseNotesTour();
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Saves only when the stored version differs; any load or save error is ignored.
    /// </summary>
    private async Task MarkReleaseNotesTourCompletedAsync()
    {
        try
        {
            var settings = await _settingsService.LoadSettingsAsync();
            if (settings.Praxis.LastSeenReleaseTourVersion != CurrentReleaseTourVersion)
            {
                settings.Praxis.LastSeenReleaseTourVersion = CurrentReleaseTourVersion;
                await _settingsService.SaveSettingsAsync(settings);
            }
        }
        catch { }
    }

    /// <summary>
    /// Sets the completion flag only once; any load or save error is ignored.
    /// </summary>
    private async Task MarkUltraTourCompletedAsync()
    {
        try
        {
            var settings = await _settingsService.LoadSettingsAsync();
            if (!settings.Praxis.UltraTourCompleted)
            {
                settings.Praxis.UltraTourCompleted = true;
                await _settingsService.SaveSettingsAsync(settings);
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task DismissUltraWelcomeAsync()
    {
        IsUltraWelcomeVisible = false;
        // When setup is still pending, dismissing only hides the overlay. Because
        // UltraProfileSetupCompleted stays false, the master sees the welcome again on the next
        // start.
        if (!UltraWelcomeNeedsSetup)
            await MarkUltraTourCompletedAsync();
    }

    [RelayCommand]
    private async Task UltraWelcomeContinueAsync()
    {
        // Without pending setup, Continue simply starts the tour. Otherwise the cloud copy must
        // succeed, or be unnecessary, before profile setup begins.
        if (!UltraWelcomeNeedsSetup)
        {
            StartUltraTour();
            return;
        }

        if (!await RunUltraCloudCopyStepAsync())
            return;

        await BeginUltraProfileSetupAsync();
    }

    /// <summary>
    /// Kopiert die lokalen Daten auf den sicheren Ultra-Server.
    /// Gibt true zurück, wenn alles erledigt ist (oder nicht nötig war).
    /// </summary>
    private async Task<bool> RunUltraCloudCopyStepAsync()
    {
        try
        {
            var settings = await _settingsService.LoadSettingsAsync();
            // Returns true without copying when the copy was already done or no cloud database is
            // in use.
            if (settings.Praxis.UltraCloudMigrationDone || !settings.Praxis.UseCloudDatabase)
                return true;

            // Gets the database key from the crypto service resolved from the service container;
            // the preview and the migration both use this key.
            var crypto = App.Services.GetRequiredService<Core.Interfaces.ICryptoService>();
            string dbKey = crypto.RetrieveAndUnprotectDbKey();

            (int Patients, int Docs, int CloudUsersCount) preview = await _db.GetLocalToCloudPreviewAsync(dbKey);
            // Bereits Daten auf dem Server vorhanden oder nichts Lokales? Dann nichts zu tun.
            if (preview.CloudUsersCount > 0 || (preview.Patients == 0 && preview.Docs == 0))
            {
                // A server that already has users, or a local store with zero patients and zero
                // documents, needs no copy. For example, a preview of (0, 0, 0) is marked done and
                // returns true.
                settings.Praxis.UltraCloudMigrationDone = true;
                await _settingsService.SaveSettingsAsync(settings);
                return true;
            }

            // The overlay is hidden while dialogs are shown, and every path that returns false
            // shows it again.
            IsUltraWelcomeVisible = false;
            bool go = Views.Windows.AppDialog.Show(
                $"Wir kopieren jetzt deine Dokumente und Daten auf den sicheren SolreTo-Server.\n\n" +
                $"• {preview.Patients} Patienten (inkl. Akten, Rechnungen, Termine)\n" +
                $"• {preview.Docs} Dokumente\n\n" +
                "Das kann je nach Datenmenge einige Minuten dauern. Bitte beende SolreTo währenddessen nicht.\n\n" +
                "Möchtest du jetzt starten?",
                "Daten auf den Server kopieren", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            if (!go)
            {
                IsUltraWelcomeVisible = true;
                return false;
            }

            var progressWin = new Views.Windows.CloudProgressWindow(
                "Daten auf den Server kopieren", "Verbindung wird vorbereitet...")
            {
                Owner = Application.Current.MainWindow
            };
            progressWin.Show();
            // Progress<T> is created on the UI thread, so its callbacks are posted back there and
            // SetProgress updates the window safely.
            var progress = new Progress<(string Status, int Percent)>(r => progressWin.SetProgress(r.Percent, r.Status));
            (bool Success, string Result) result;
            try
            {
                result = await _db.MigrateLocalToActiveCloudAsync(dbKey, progress);
            }
            finally
            {
                // The progress window closes even if the migration throws; the exception then
                // reaches the outer catch.
                progressWin.Close();
            }

            if (!result.Success)
            {
                Views.Windows.AppDialog.Show(result.Result + "\n\nDeine lokalen Daten sind unverändert. Du kannst es erneut versuchen.",
                    "Kopieren fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
                IsUltraWelcomeVisible = true;
                return false;
            }

            // The flag is set on a freshly loaded settings object rather than the one read before
            // the long migration.
            settings = await _settingsService.LoadSettingsAsync();
            settings.Praxis.UltraCloudMigrationDone = true;
            await _settingsService.SaveSettingsAsync(settings);
            Views.Windows.AppDialog.Show(result.Result + "\n\nAls Nächstes richtest du dein Profil ein.",
                "Daten kopiert", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex)
        {
            Views.Windows.AppDialog.Show(
                "Das Kopieren der Daten ist fehlgeschlagen: " + ex.Message,
                "SolreTo Ultra", MessageBoxButton.OK, MessageBoxImage.Warning);
            IsUltraWelcomeVisible = true;
            return false;
        }
    }

    /// <summary>
    /// Richtet nach der Begrüßung das Master-Profil ein. Nach dem Speichern startet SolreTo neu,
    /// danach erfolgt die Anmeldung mit dem Profilnamen.
    /// </summary>
    private async Task BeginUltraProfileSetupAsync()
    {
        try
        {
            // A logged-in master with a password is looked up again by Id from the user list.
            // Otherwise the first active master is used; OrderByDescending on the Admin match puts
            // a user named Admin (in any case) first.
            var users = await _db.GetAllUsersAsync();
            var current = AppSession.CurrentUser;
            var master = (current != null && !string.IsNullOrEmpty(current.PasswordHash) && current.Role == "Master")
                ? users.FirstOrDefault(u => u.Id == current.Id)
                : null;

            if (master == null)
            {
                // Kein angemeldeter Master: ersten aktiven Master verwenden, "Admin" bevorzugt.
                master = users.Where(u => u.Role == "Master" && u.IsActive)
                    .OrderByDescending(u => string.Equals(u.Username, "Admin", StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
            }

            var settings = await _settingsService.LoadSettingsAsync();
            // With no master at all, setup is marked done and the tour starts directly, without a
            // profile window or restart.
            if (master == null)
            {
                settings.Praxis.UltraProfileSetupCompleted = true;
                await _settingsService.SaveSettingsAsync(settings);
                UltraWelcomeNeedsSetup = false;
                StartUltraTour();
                return;
            }

            // The chosen master becomes the session user before the profile window opens in
            // first-setup mode.
            AppSession.CurrentUser = master;
            RefreshCurrentUserDisplay();
            IsUltraWelcomeVisible = false;
            var win = new Views.Windows.ProfileWindow(firstSetup: true)
            {
                Owner = Application.Current.MainWindow
            };
            // ShowDialog returns bool?, so only true counts as saved. Cancelling brings the
            // welcome overlay back, and the setup can be repeated.
            var saved = win.ShowDialog() == true;
            if (!saved)
            {
                IsUltraWelcomeVisible = true;
                return;
            }

            // The session user is preferred, in case the dialog replaced it with the saved
            // profile. The master found above is used as a fallback.
            var profile = AppSession.CurrentUser ?? master;
            settings = await _settingsService.LoadSettingsAsync();
            settings.Praxis.UltraProfileSetupCompleted = true;
            // LastKnownTier is set to ULTRA, so the next start does not treat this as a tier
            // change, and the last user is stored for the next login.
            settings.Praxis.LastKnownTier = "ULTRA";
            settings.LastLoggedInUser = profile.Username;
            await _settingsService.SaveSettingsAsync(settings);

            Views.Windows.AppDialog.Show(
                $"Dein Profil wurde gespeichert.\n\n" +
                $"SolreTo startet jetzt neu. Melde dich anschließend mit dem Profilnamen „{profile.Username}“ " +
                "und deinem bisherigen Master-Passwort an – danach beginnt die Tour.",
                "SolreTo Ultra", MessageBoxButton.OK, MessageBoxImage.Information);

            // A failure to mark the user as logged out is ignored, so the restart still happens.
            try { await _db.MarkUserLoggedOutAsync(profile.Id); } catch { }

            // The restart starts a new process from the same executable and then shuts down. If
            // the path is unknown, the app only shuts down.
            string? exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(exePath))
                System.Diagnostics.Process.Start(exePath);

            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Views.Windows.AppDialog.Show(
                "Die Profil-Einrichtung ist fehlgeschlagen: " + ex.Message,
                "SolreTo Ultra", MessageBoxButton.OK, MessageBoxImage.Warning);
            IsUltraWelcomeVisible = true;
        }
    }

    [RelayCommand]
    public void StartUltraTour()
    {
        // Without Ultra, the command does nothing.
        if (!AppSession.IsUltra) return;
        IsUltraWelcomeVisible = false;
        IsProfileFlyoutOpen = false;
        IsNotificationPanelOpen = false;
        // Clearing the tutorial steps makes ActiveSteps fall back to the Ultra tour steps. The
        // index is reset before ShowTourStep reads it.
        _tutorialSteps = null;
        _isReleaseNotesTour = false;
        UltraTourIndex = 0;
        IsUltraTourActive = true;
        ShowTourStep();
    }

    [RelayCommand]
    private async Task NextUltraTourStepAsync()
    {
        // On the last index the tour ends instead of advancing. For example, with 5 steps, index 4
        // ends the tour.
        if (UltraTourIndex >= ActiveSteps.Count - 1)
        {
            await EndUltraTourAsync();
            return;
        }
        UltraTourIndex++;
        ShowTourStep();
    }

    [RelayCommand]
    private void PreviousUltraTourStep()
    {
        // The first step has no predecessor, so the index never goes below 0.
        if (UltraTourIndex <= 0) return;
        UltraTourIndex--;
        ShowTourStep();
    }

    [RelayCommand]
    private async Task EndUltraTourAsync()
    {
        IsUltraTourActive = false;
        CurrentTourStep = null;
        // Listeners receive null to remove the current highlight.
        UltraTourStepChanged?.Invoke(null);

        // The tour type is captured before the fields are reset. A release tour marks its version
        // as seen, the Ultra tour marks UltraTourCompleted, and a tutorial sub-tour records
        // nothing.
        bool wasTutorial = _tutorialSteps != null;
        bool wasReleaseNotes = _isReleaseNotesTour;
        _tutorialSteps = null;
        _isReleaseNotesTour = false;

        if (wasReleaseNotes)
            await MarkReleaseNotesTourCompletedAsync();
        else if (!wasTutorial)
            await MarkUltraTourCompletedAsync();
    }

    private void ShowTourStep()
    {
        // UltraTourIndex must be within ActiveSteps. For example, index 2 of 5 shows "3 / 5",
        // enables going back and shows "Weiter", while index 4 shows "Los geht's!".
        CurrentTourStep = ActiveSteps[UltraTourIndex];
        UltraTourProgressText = $"{UltraTourIndex + 1} / {ActiveSteps.Count}";
        CanGoBackInTour = UltraTourIndex > 0;
        UltraTourNextText = UltraTourIndex == ActiveSteps.Count - 1 ? "Los geht's!" : "Weiter";
        UltraTourStepChanged?.Invoke(CurrentTourStep);
    }
}
