using System.Collections.Specialized;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels;

/// <summary>
/// Dienste, Timer und Sitzung des Hauptfensters: Anmelden/Abmelden, Rechte je Seite, Glocke,
/// Chat- und Cloud-Anzeige sowie der Start der Touren und Tutorials.
/// </summary>
public partial class MainViewModel
{
    private readonly IDatabaseService _db;
    private readonly INavigationService _nav;
    private readonly ISnackbarService _snackbarService;
    private readonly ISettingsService _settingsService;

    private readonly DispatcherTimer _newsCheckTimer;
    private readonly DispatcherTimer _cloudPingTimer;
    private readonly DispatcherTimer _chatPollTimer;

    /// <summary>Bricht eine laufende globale Suche ab, sobald weiter getippt wird.</summary>
    private CancellationTokenSource? _searchCts;

    /// <summary>True, während die Liste aus Code geleert/neu gefüllt wird (keine Desktop-Toasts).</summary>
    private bool _isMutatingNotifications;

    /// <summary>Schritte eines Tutorials oder einer Release-Tour; null = Ultra-Tour.</summary>
    private List<UltraTourStep>? _tutorialSteps;
    private bool _isReleaseNotesTour;

    /// <summary>Version, deren Release-Tour einmal nach dem Update gezeigt wird.</summary>
    private const string CurrentReleaseTourVersion = "9.3.23";

    [ObservableProperty] private bool _isDeferredUpdateAvailable;
    [ObservableProperty] private bool _isUpdateBannerVisible;
    [ObservableProperty] private bool _isGlobalSearchVisible;
    [ObservableProperty] private bool _isClosingOverlayVisible;
    [ObservableProperty] private double _closingProgress;

    /// <summary>
    /// Darf der angemeldete Benutzer die Seite öffnen? Außerhalb von Ultra sind alle Rechte
    /// gesetzt (AppSession.Permissions).
    /// </summary>
    public static bool CanOpenPage(Type pageType)
    {
        var p = AppSession.Permissions;
        if (pageType == typeof(AppointmentsPage)) return p.ViewCalendar;
        if (pageType == typeof(PatientsPage)) return p.ViewPatients;
        if (pageType == typeof(InvoicesPage)) return p.CreateInvoices;
        if (pageType == typeof(AccountingPage) || pageType == typeof(CommissionsPage)) return p.ViewAccounting;
        if (pageType == typeof(StatisticsPage)) return p.ViewStatistics;
        if (pageType == typeof(AnamneseInboxPage) || pageType == typeof(HoliPage)) return p.UseAddons;
        if (pageType == typeof(ChatPage)) return p.UseTeamChat;
        if (pageType == typeof(SettingsPage)) return p.ManageSettings;
        return true;
    }

    private object CreateChatNavItem() =>
        new NavigationViewItem("Team-Chat", SymbolRegular.Chat24, typeof(ChatPage)) { ToolTip = "Praxis-Chat & Direktnachrichten" };

    /// <summary>Neue Einträge der Glocke erscheinen auch als Windows-Benachrichtigung.</summary>
    private void DesktopNotifier_Hook()
    {
        DesktopNotifier.Initialize(this);
        Notifications.CollectionChanged += (s, e) =>
        {
            if (_isMutatingNotifications || e.Action != NotifyCollectionChangedAction.Add || e.NewItems == null) return;
            foreach (NotificationItem item in e.NewItems) DesktopNotifier.TryShow(item);
        };
    }

    /// <summary>Ungelesen = weder gelesen noch beim Öffnen des Panels als gesehen gemerkt.</summary>
    private void RecalculateUnreadNotifications()
    {
        UnreadNotificationCount = Notifications.Count(n => !n.IsRead && !NotificationStateStore.IsSeen(n.Key));
        HasUnreadNotifications = UnreadNotificationCount > 0;
        NotificationStateStore.SaveRecentNotifications(Notifications);
    }

    public void AddAnamneseNotification(string anamneseId, string patientName)
    {
        var key = "anamnese:" + anamneseId;
        Application.Current?.Dispatcher.Invoke(() =>
        {
            if (NotificationStateStore.IsSeen(key) || Notifications.Any(n => n.Key == key)) return;
            Notifications.Insert(0, new NotificationItem
            {
                PersistKey = key,
                Title = "Neuer Anamnesebogen",
                Message = $"{patientName} hat einen Anamnesebogen ausgefüllt.",
                Type = "info",
                TargetType = NotificationTarget.Anamnese,
                TargetId = anamneseId
            });
            RecalculateUnreadNotifications();
        });
    }

    private void OpenChatFromNotification(NotificationItem item)
    {
        item.IsRead = true;
        _nav.Navigate(typeof(ChatPage));
    }

    /// <summary>Katalog-Freigabe eines Kollegen annehmen oder ablehnen.</summary>
    private async Task HandleCatalogShareNotificationAsync(NotificationItem item)
    {
        var request = await CatalogShareService.GetRequestByIdAsync(item.TargetId);
        if (request == null) return;
        var answer = AppDialog.Show($"{request.SenderName} möchte „{request.Title}“ mit dir teilen.\n\nÜbernehmen?",
            "Katalog-Freigabe", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer == System.Windows.MessageBoxResult.Yes)
            await CatalogShareService.AcceptShareRequestAsync(request);
        else
            await CatalogShareService.DeclineShareRequestAsync(request.Id);
        RemoveNotification(item);
    }

    /// <summary>Zählt ungelesene Chat-Nachrichten an mich (Team-Chat oder direkt) und meldet neue in der Glocke.</summary>
    private async Task CheckUnreadChatMessagesAsync()
    {
        var me = AppSession.CurrentUser;
        if (!AppSession.IsUltra || me == null || !AppSession.Permissions.UseTeamChat) return;
        try
        {
            var since = NotificationStateStore.GetChatSeen("*") ?? AppSession.LastSeenChatTimestamp;
            var unread = (await _db.GetChatMessagesAsync())
                .Where(m => m.SenderId != me.Id && (!m.IsDirectMessage || m.RecipientId == me.Id) && m.CreatedAt > since)
                .ToList();
            UnreadChatMessagesCount = unread.Count;
            HasUnreadChatMessages = unread.Count > 0;
            foreach (var m in unread.Where(m => _notifiedChatMessageIds.Add(m.Id)))
            {
                Notifications.Insert(0, new NotificationItem
                {
                    Id = "chat:" + m.Id,
                    Title = "Nachricht von " + m.SenderName,
                    Message = m.MainText,
                    Type = "chat",
                    TargetType = NotificationTarget.Chat,
                    TargetId = m.Id,
                    Timestamp = m.CreatedAt
                });
            }
            if (unread.Count > 0) RecalculateUnreadNotifications();
        }
        catch { /* Chat vorübergehend nicht erreichbar */ }
    }

    private async Task UpdateCloudStorageAsync() => await UpdateCloudStorageCoreAsync(force: false);

    public Task RefreshCloudStorageNowAsync() => UpdateCloudStorageCoreAsync(force: true);

    /// <summary>Belegter Cloud-Speicher; ohne force höchstens alle 10 Minuten.</summary>
    private async Task UpdateCloudStorageCoreAsync(bool force)
    {
        if (!force && (DateTime.Now - _lastStorageCheck).TotalMinutes < 10) return;
        _lastStorageCheck = DateTime.Now;
        var (used, quota) = await _db.GetCloudStorageUsageAsync();
        if (used < 0 || quota <= 0)
        {
            CloudStorageText = "Speicherverbrauch unbekannt";
            return;
        }
        CloudStoragePercent = Math.Min(100, used * 100.0 / quota);
        CloudStorageText = $"{used / 1048576.0:N0} MB von {quota / 1048576.0:N0} MB belegt";
        CloudStorageColor = CloudStoragePercent >= 90 ? "#F44336" : CloudStoragePercent >= 75 ? "#FFC107" : "#4CAF50";
    }

    /// <summary>SMS-Kontingent; höchstens alle 10 Minuten.</summary>
    private async Task UpdateSmsQuotaAsync()
    {
        if ((DateTime.Now - _lastSmsCheck).TotalMinutes < 10) return;
        _lastSmsCheck = DateTime.Now;
        var sms = App.Services.GetService<ISmsService>();
        if (sms == null) return;
        var q = await sms.GetSmsQuotaAsync();
        if (!q.Success || q.Limit <= 0)
        {
            SmsQuotaText = "SMS-Verbrauch unbekannt";
            return;
        }
        SmsQuotaPercent = Math.Min(100, q.Used * 100.0 / q.Limit);
        SmsQuotaText = $"{q.Used} von {q.Limit} SMS verbraucht";
        SmsQuotaColor = SmsQuotaPercent >= 90 ? "#F44336" : SmsQuotaPercent >= 75 ? "#FFC107" : "#4CAF50";
    }

    /// <summary>Name, Farbe, Bild und Status des angemeldeten Benutzers für Kopfzeile und Profil.</summary>
    private void RefreshCurrentUserDisplay()
    {
        var u = AppSession.CurrentUser;
        ShowUltraProfile = AppSession.IsUltra && u != null;
        ShowLegacyLogout = !ShowUltraProfile;
        if (u == null) return;
        CurrentUserName = u.ShownName;
        CurrentUserJobTitle = u.JobTitle;
        CurrentUserInitials = u.Initials;
        CurrentUserColor = u.ColorHex;
        CurrentUserAvatar = u.AvatarBase64;
        CurrentUserHasAvatar = u.HasAvatar;
        CurrentUserPresence = u.EffectivePresence;
        CurrentUserPresenceColor = u.PresenceColor;
        CurrentUserPresenceLabel = u.PresenceLabel;
        CurrentUserStatusText = u.StatusText;
    }

    /// <summary>
    /// Beginn einer Sitzung, sobald das Hauptfenster nach der Anmeldung sichtbar wird: Benutzer,
    /// Glocke, Startseite, Start-Prüfungen und Begrüßung/Tour.
    /// </summary>
    public async Task StartSessionAsync()
    {
        RefreshCurrentUserDisplay();
        _isMutatingNotifications = true;
        try
        {
            Notifications.Clear();
            foreach (var n in NotificationStateStore.GetRecentNotifications()) Notifications.Add(n);
        }
        finally
        {
            _isMutatingNotifications = false;
        }
        RecalculateUnreadNotifications();
        NavigateToStartPage();
        _ = CheckNotificationsOnStartupAsync();
        // Dunning assistant, once per session: remind-only mode reports through the bell.
        _ = App.Services.GetService<DunningAssistantService>()?.RunAtStartupAsync(RemindOverdueDunning);
        await CheckUltraTourAsync();
    }

    [RelayCommand]
    private void Logout() => PerformLogoutWithoutPrompt();

    /// <summary>Abmelden ohne Rückfrage: Hauptfenster ausblenden und die Anmeldung zeigen.</summary>
    public void PerformLogoutWithoutPrompt()
    {
        IsProfileFlyoutOpen = false;
        IsNotificationPanelOpen = false;
        var user = AppSession.CurrentUser;
        if (user != null) _ = _db.MarkUserLoggedOutAsync(user.Id);
        AppSession.CurrentUser = null;
        Application.Current?.MainWindow?.Hide();
        App.ShowLoginWindow();
    }

    private void StartTutorialSteps(List<UltraTourStep> steps, bool releaseNotes)
    {
        IsUltraWelcomeVisible = false;
        IsProfileFlyoutOpen = false;
        IsNotificationPanelOpen = false;
        _tutorialSteps = steps;
        _isReleaseNotesTour = releaseNotes;
        UltraTourIndex = 0;
        IsUltraTourActive = true;
        ShowTourStep();
    }

    /// <summary>Tutorial nach Namen: Courses, OnlineBooking, Anamnese oder Invoice.</summary>
    public void StartTutorial(string name)
    {
        var steps = name?.Trim().ToLowerInvariant() switch
        {
            "courses" => BuildCoursesTutorial(AppSession.IsUltra),
            "onlinebooking" => BuildOnlineBookingTutorial(),
            "anamnese" => BuildAnamneseTutorial(),
            "invoice" => BuildInvoiceTutorial(),
            _ => null
        };
        if (steps != null) StartTutorialSteps(steps, releaseNotes: false);
    }

    public void StartCoursesTour() => StartTutorial("courses");

    private void StartReleaseNotesTour() => StartReleaseNotesTourByVersion(CurrentReleaseTourVersion);

    public void StartReleaseNotesTourByVersion(string version)
    {
        var steps = version switch
        {
            CurrentReleaseTourVersion => BuildReleaseNotesTour(AppSession.IsUltra),
            "9.3.12" => BuildReleaseNotesTour_9_3_12(AppSession.IsUltra),
            "9.3.3" => BuildReleaseNotesTour_9_3_3(AppSession.IsUltra),
            "9.2.5" => BuildReleaseNotesTour_9_2_5(AppSession.IsUltra),
            _ => null
        };
        if (steps != null) StartTutorialSteps(steps, releaseNotes: true);
    }
}
