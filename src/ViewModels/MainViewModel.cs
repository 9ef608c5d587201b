/*
 * Main window view model: it holds bindable text, colours and collections for the title bar,
 * navigation, cloud and SMS status, notifications, user profile and the Ultra welcome tour. The
 * constructor takes the database, navigation, snackbar and settings services, builds the main and
 * footer navigation lists, and then starts three DispatcherTimers for remote news (15 min), cloud
 * ping (30 s) and unread chat messages (5 s), each also firing on the UI thread. Most fields are
 * CommunityToolkit [ObservableProperty] backing fields, so the generated public properties raise
 * PropertyChanged when set. The plain fields keep polling state between timer ticks without
 * notifying the UI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Pages;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Chat message ids; as a HashSet each id is stored at most once, and Add returns false for an
    /// id already present.
    /// </summary>
    private readonly HashSet<string> _notifiedChatMessageIds = new();

    /// <summary>
    /// The generator turns this into the public ApplicationTitle property with change notification;
    /// the same holds for every [ObservableProperty] field below.
    /// </summary>
    [ObservableProperty]
    private string _applicationTitle = "SolreTo";

    [ObservableProperty]
    private string _closingStatusText = "Daten werden gesichert...";

    /// <summary>
    /// Typed as object so the collection can hold any item the navigation control accepts; the
    /// constructor replaces both collections, and the generated setter notifies bindings of the new
    /// instance.
    /// </summary>
    [ObservableProperty] private ObservableCollection<object> _navigationItems = new();
    [ObservableProperty] private ObservableCollection<object> _footerNavigationItems = new();

    [ObservableProperty]
    private string _globalSearchText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<GlobalSearchResult> _globalSearchResults = new();

    [ObservableProperty]
    private string _updateBannerMessage = string.Empty;

    /// <summary>
    /// Plain fields, unlike the banner text above, so setting them never raises PropertyChanged and
    /// nothing bound to the UI refreshes from them directly.
    /// </summary>
    private string _pendingUpdateVersion = string.Empty;
    private string _pendingManifestContent = string.Empty;

    // Remote News Banner
    [ObservableProperty]
    private string _remoteBannerTitle = string.Empty;
    /// <summary>
    /// Set together with the title, colour and icon below to make up the remote banner.
    /// </summary>
    [ObservableProperty]
    private string _remoteBannerMessage = string.Empty;
    /// <summary>
    /// Colour values in this class are "#RRGGBB" hex strings, which WPF bindings can convert to
    /// brushes.
    /// </summary>
    [ObservableProperty]
    private string _remoteBannerColor = "#0277BD"; // Info Blau default
    /// <summary>
    /// Fully qualified so it is clearly the WPF UI symbol enum also used by the navigation items.
    /// </summary>
    [ObservableProperty]
    private Wpf.Ui.Controls.SymbolRegular _remoteBannerIcon = Wpf.Ui.Controls.SymbolRegular.Info24;

    /// <summary>
    /// Not observable; it only holds state between news checks.
    /// </summary>
    private string _currentNewsId = string.Empty;

    // Cloud Status & Quota
    [ObservableProperty]
    private string _cloudStatusText = "Prüfe...";

    /// <summary>
    /// Amber together with "Prüfe..." is the state shown before the first ping, which the
    /// constructor starts right away.
    /// </summary>
    [ObservableProperty]
    private string _cloudStatusColor = "#FFC107"; // Amber

    /// <summary>
    /// Starts with a "being determined" text, like the SMS quota below, until a check fills it in.
    /// </summary>
    [ObservableProperty]
    private string _cloudStorageText = "Speicherverbrauch wird ermittelt...";

    /// <summary>
    /// Green default, shown until a storage check sets another colour.
    /// </summary>
    [ObservableProperty]
    private string _cloudStorageColor = "#4CAF50"; // Grün

    /// <summary>Optionaler Badge-Text im Cloud-Button (z.B. Altsystem); leer = kein Badge.</summary>
    [ObservableProperty]
    private string _cloudStorageBadge = string.Empty;

    /// <summary>
    /// DateTime.MinValue makes the time elapsed since the "last" check about two thousand years at
    /// first, so any interval test against it passes.
    /// </summary>
    private DateTime _lastStorageCheck = DateTime.MinValue;

    /// <summary>
    /// Starts with a "being determined" text until the SMS usage is read.
    /// </summary>
    [ObservableProperty]
    private string _smsQuotaText = "SMS-Verbrauch wird ermittelt...";

    /// <summary>
    /// Green default until an SMS check changes it.
    /// </summary>
    [ObservableProperty]
    private string _smsQuotaColor = "#4CAF50"; // Grün

    /// <summary>
    /// Same MinValue start as the storage check timestamp.
    /// </summary>
    private DateTime _lastSmsCheck = DateTime.MinValue;

    // ─── Live Notification Center Properties ──────────────────
    [ObservableProperty]
    private ObservableCollection<NotificationItem> _notifications = new();
    /// <summary>
    /// -1 can never be a real count, so it marks "no count read yet", which differs from a real
    /// zero.
    /// </summary>
    private int _lastOnlineUnassignedCount = -1;
    /// <summary>
    /// Audit log ids, each kept at most once, the same way as the chat id set.
    /// </summary>
    private readonly HashSet<string> _notifiedAuditLogIds = new();
    /// <summary>
    /// Set from DateTime.Now (local time) when the view model is built, so it begins 24 hours
    /// before construction rather than at MinValue; the portal timestamp below does the same.
    /// </summary>
    private DateTime _lastAuditCheckTimestamp = DateTime.Now.AddDays(-1);
    /// <summary>
    /// Evaluated with the same DateTime.Now call pattern, so it also starts one day before
    /// construction.
    /// </summary>
    private DateTime _lastPortalEventTimestamp = DateTime.Now.AddDays(-1);

    // ─── Therapie-Begleiter: Remote-Polling (Smartphone-Einträge) ──
    private DateTime _lastBegleiterPollTimestamp = DateTime.MinValue;

    // ─── Benutzer Profil & Status ──────────────────────────
    [ObservableProperty] private string _currentUserName = string.Empty;
    /// <summary>
    /// Profile fields start empty or with placeholders such as "?" initials until a user's data is
    /// assigned.
    /// </summary>
    [ObservableProperty] private string _currentUserJobTitle = string.Empty;
    /// <summary>
    /// "?" placeholder until the user's initials are known.
    /// </summary>
    [ObservableProperty] private string _currentUserInitials = "?";
    /// <summary>
    /// Same blue as the default remote banner colour.
    /// </summary>
    [ObservableProperty] private string _currentUserColor = "#0277BD";
    /// <summary>
    /// Empty means no avatar has been set yet.
    /// </summary>
    [ObservableProperty] private string _currentUserAvatar = string.Empty;
    /// <summary>
    /// Presence key, its colour and its German label start as a matching trio ("available", green,
    /// "Verfügbar"); changing one without the others would show mismatched values.
    /// </summary>
    [ObservableProperty] private string _currentUserPresence = "available";
    /// <summary>
    /// Green, the colour paired with the "available" presence.
    /// </summary>
    [ObservableProperty] private string _currentUserPresenceColor = "#22C55E";
    /// <summary>
    /// German label matching the "available" key above.
    /// </summary>
    [ObservableProperty] private string _currentUserPresenceLabel = "Verfügbar";
    /// <summary>
    /// Empty until a status text is set.
    /// </summary>
    [ObservableProperty] private string _currentUserStatusText = string.Empty;

    // Full-Ultra: Abmelden-Button (Legacy-Topbar) ausblenden
    [ObservableProperty] private bool _showLegacyLogout = true;

    // Ultra: Willkommen + Feature-Tour (Overlay)
    [ObservableProperty] private string _ultraWelcomeSubtitle = string.Empty;
    /// <summary>
    /// Default button and hint texts for the welcome overlay.
    /// </summary>
    [ObservableProperty] private string _ultraWelcomePrimaryText = "Tour starten";
    /// <summary>
    /// Hint shown in the welcome overlay about restarting the tour later.
    /// </summary>
    [ObservableProperty] private string _ultraWelcomeHint = "Die Tour kannst du jederzeit unter Einstellungen → Hilfe erneut starten.";
    /// <summary>
    /// Empty until a tour step is reached.
    /// </summary>
    [ObservableProperty] private string _ultraTourProgressText = string.Empty;
    /// <summary>
    /// Default caption for the button that moves to the next tour step.
    /// </summary>
    [ObservableProperty] private string _ultraTourNextText = "Weiter";

    /// <summary>
    /// Getter-only, so the collection instance is fixed for the view model's lifetime while its
    /// items can still be added or removed with change notification.
    /// </summary>
    public ObservableCollection<UltraFeatureTile> UltraFeatures { get; } = new()
    {
        new() { Icon = "☁️", Title = "Praxis in der Cloud", Text = "Alle Daten AES-verschlüsselt auf deutschem Server – an jedem PC verfügbar." },
        new() { Icon = "👥", Title = "Mitarbeiter & Rechte", Text = "Eigene Logins für dein Team. Du bestimmst per Häkchen, wer was darf." },
        new() { Icon = "🧑‍⚕️", Title = "Dein Profil", Text = "Profilfoto, Status, Startseite und Arbeitszeiten – ganz persönlich." },
        new() { Icon = "💬", Title = "Team-Chat", Text = "Praxis-Chat und Direktnachrichten, Ende-zu-Ende verschlüsselt." },
        new() { Icon = "🚪", Title = "Räume & Team-Kalender", Text = "Räume anlegen, freie Zeiten schraffiert, Spalten pro Raum oder Kollege." },
        new() { Icon = "🌐", Title = "Online-Buchungsportal", Text = "Patienten buchen und verschieben selbst – mit Bestätigungs-Mail, Verschieben-Link und Schutz vor Doppelbuchungen." },
        new() { Icon = "⏱️", Title = "Vor- & Nachlaufzeiten", Text = "Puffer vor und nach Terminen sind fest mit dem Termin verbunden (grau schraffiert) und wandern beim Verschieben automatisch mit." },
        new() { Icon = "⏰", Title = "Automatische Terminerinnerung", Text = "Patienten bekommen 24 oder 48 Stunden vorher eine E-Mail – vom Server, auch wenn dein Praxis-PC aus ist." },
        new() { Icon = "🎥", Title = "Videosprechstunde", Text = "Teams-Link wird bei Online-Terminen automatisch erstellt und mitverschoben (aktuell nur mit Microsoft-Geschäftskonto; Zoom folgt)." },
        new() { Icon = "⚙️", Title = "Automatisierung", Text = "Mahnwesen-Assistent beim Start, automatische Erinnerungen und Links – weniger Handarbeit im Praxisalltag." },
        new() { Icon = "🔔", Title = "Benachrichtigungen", Text = "Buchungen, Stornos, Mahnungen & Chat – ein Klick führt direkt hin, einzelne Meldungen lassen sich löschen." },
        new() { Icon = "📁", Title = "2 GB Cloud-Dokumente", Text = "Befunde & Dokumente verschlüsselt in der Cloud ablegen." },
        new() { Icon = "🧬", Title = "NaturaTrack Großansicht", Text = "Zeitstrahl und Ereignisliste im großen Fenster: gemeinsam scrollen, filtern, markieren, Beschwerdebeginn setzen, Lebensphasen einblenden und als PDF drucken." },
        new() { Icon = "📱", Title = "Interaktiver Therapie-Begleiter", Text = "Therapieplan per QR-Code & PIN aufs Patienten-Smartphone senden: Einnahme-Checkliste, individuelles Symptom- & Ernährungstagebuch, verschlüsselter Befund-Upload mit OCR und PDF-Auswertung." }
    };

    /// <summary>
    /// Unlike UltraFeatures this is a private List, so changes to it notify nothing; each entry's
    /// Target is a string key, empty for the NaturaTrack and final steps, and the Begleiter steps
    /// use a "pt:begleiter:" prefix followed by a card name.
    /// </summary>
    private readonly List<UltraTourStep> _tourSteps = new()
    {
        new() { Target = "cloud", Icon = "☁️", Title = "Deine Praxis in der Cloud", Text = "Hier siehst du jederzeit, ob du mit deiner Cloud-Datenbank verbunden bist. Alle Daten werden verschlüsselt übertragen (SSL) und gespeichert – du kannst von jedem PC deiner Praxis aus arbeiten." },
        new() { Target = "avatar", Icon = "🧑‍⚕️", Title = "Dein Profil", Text = "Klick auf dein Profilbild: Status setzen (Verfügbar, In Behandlung, Pause oder „Als offline anzeigen“), Profilfoto, Farbe, Startseite und Arbeitszeiten festlegen – und dich abmelden. Die Arbeitszeiten im Profil sind nur für den Team-Kalender (außerhalb wird grau schraffiert). Wann Patienten online buchen können, stellst du separat unter Einstellungen → Onlinebuchung ein." },
        new() { Target = "bell", Icon = "🔔", Title = "Benachrichtigungen", Text = "Neue Online-Buchungen, Stornos, Terminänderungen, fällige Mahnungen und Chat-Nachrichten landen hier. Ein Klick bringt dich direkt an die richtige Stelle." },
        new() { Target = "chat", Icon = "💬", Title = "Team-Chat", Text = "Schreib im Praxis-Chat mit allen oder per Direktnachricht mit einzelnen Kollegen. Du siehst, wer gerade verfügbar ist. Alle Nachrichten sind Ende-zu-Ende verschlüsselt." },
        new() { Target = "rooms", Icon = "🚪", Title = "Räume & Team-Kalender", Text = "Lege Räume an und sieh auf einen Blick, welcher Raum wann belegt ist. Freie Zeiten sind schraffiert. Umschaltbar auf Spalten pro Mitarbeiter – in der Woche wird jeder Tag automatisch geteilt." },
        new() { Target = "online", Icon = "🌐", Title = "Online-Buchungsportal", Text = "Hier landen Buchungen aus deinem Online-Portal. Leistungen lassen sich Räumen zuweisen, Vor- und Nachlaufzeiten werden automatisch berücksichtigt – und Patienten können ihre Termine selbst verschieben." },
        new() { Target = "settings-users", Icon = "👥", Title = "Mitarbeiter & Rechte", Text = "Hier legst du Logins für dein Team an (Einstellungen → Ultra → Team & Rechte, nur für Master-Admins). Ohne starre Rollen: Du vergibst jedes Recht einzeln, z.B. „Darf den Kalender von Kollegen einsehen“." },
        new() { Target = "settings-online", Icon = "🌐", Title = "Online-Buchung einrichten", Text = "Unter Einstellungen → Ultra → Online-Buchung aktivierst du dein Portal und legst Link, Design mit Farbverlauf, Zeiten, Leistungen sowie Regeln & Texte fest. Den Link bindest du auf deiner Website ein oder teilst ihn per QR-Code." },
        new() { Target = "settings-video", Icon = "🎥", Title = "Videosprechstunde", Text = "Unter Einstellungen → Videokonferenz verknüpfst du dein Microsoft-Konto, damit bei Online-Terminen automatisch ein Teams-Link erzeugt und in die Bestätigungs-Mail eingefügt wird. Verschiebt oder storniert der Patient, wird das Meeting automatisch mitgeändert bzw. gelöscht. Aktuell wird nur Microsoft Teams unterstützt – und das nur mit einem Microsoft-Geschäftskonto (Microsoft 365 Business). Zoom folgt demnächst. Pro Leistung wählst du unter Online-Buchung, ob ein Link erstellt werden soll." },
        new() { Target = "settings-automation", Icon = "⚙️", Title = "Automatisierung", Text = "Unter Einstellungen → Automatisierung findest du den Buchhaltungsassistenten: Beim Programmstart prüft er überfällige Rechnungen und erstellt auf Wunsch Zahlungserinnerungen und Mahnungen. Dazu kommen die automatischen Terminerinnerungen (24 oder 48 Std. vorher) sowie automatische Links zur Videosprechstunde." },
        new() { Target = "", Icon = "🧬", Title = "NaturaTrack Großansicht", Text = "Im NaturaTrack eines Patienten öffnest du über „Ereignisse groß anzeigen“ ein eigenes Fenster: links der Zeitstrahl, rechts die Liste aller Ereignisse – beide scrollen gemeinsam mit. Du kannst nach Kategorie, Suche und Altersbereich filtern, Ereignisse mit Stern und Notiz markieren, den Beschwerdebeginn (rote Linie) setzen, Lebensphasen, Häufungen und Behandlungen ein- und ausblenden – und das Ganze gefiltert als PDF drucken." },
        new() { Target = "pt:begleiter:BegleiterHeaderCard", Icon = "📱", Title = "Interaktiver Therapie-Begleiter (Smartphone)", Text = "Über den hervorgehobenen Button „📱 Begleiter“ oben rechts in der Patientenakte steuerst du den persönlichen Smartphone-Begleiter deines Patienten (gesendet aus dem Therapieplan-Generator per QR-Code, Link & PIN). Oben in der festen Steuerleiste teilst du jederzeit erneut die Zugangsdaten, wechselst im „Plan-Verlauf“ zu früheren archivierten Therapieplänen, steuerst die Zugangs-Gültigkeit oder öffnest über „Auswertung / PDF“ (auch direkt aus dem 10-Sekunden-Spickzettel erreichbar) die Gesamtauswertung." },
        new() { Target = "pt:begleiter:BegleiterUploadsCard", Icon = "📄", Title = "Begleiter: Verschlüsselte Befund-Uploads & 1-Klick-OCR", Text = "Dein Patient kann vom Smartphone aus Laborbefunde (PDF/Foto) oder Verlaufsbilder Ende-zu-Ende verschlüsselt an deine Praxis senden. Du siehst sofort eine Miniatur-Vorschau, öffnest die Datei per Klick zur Ansicht, liest Laborwerte mit einem Klick per OCR direkt ins Laborblatt ein oder legst das Dokument verschlüsselt in der Akte ab." },
        new() { Target = "pt:begleiter:BegleiterAdherenceCard", Icon = "📊", Title = "Begleiter: 14-Tage Einnahme-Rückblick, 4-Tageszeit-Felder & „Plan bearbeiten“", Text = "Dein Patient hakt seine Präparate morgens, mittags, abends und nachts auf dem Handy ab. Hier siehst du den 14-Tage-Rückblick immer auf einen Blick, darunter die kompakte Präparate-Auswertung mit 4 selbstfüllenden Tageszeit-Feldern (🌅 Morgens · ☀️ Mittags · 🌙 Abends · 🌌 Nachts) sowie oben rechts den Button „✏️ Plan bearbeiten“ für den Direkt-Sprung in den Therapieplan-Generator bei gleichbleibendem Link & PIN." },
        new() { Target = "pt:begleiter:BegleiterDiaryCard", Icon = "📈", Title = "Begleiter: Symptom-, Ernährungs- & Trink-Tagebuch", Text = "Bestimme individuell pro Patient, welche Symptome oder Kategorien (1–10 Skala) er täglich auf dem Smartphone bewertet – inklusive automatischer Trend-Karten. Darunter siehst du zusätzlich das Ernährungs- und Trink-Tagebuch (Gläser/Liter, Mahlzeiten & Bekömmlichkeit) und übernimmst Einträge mit einem Klick in deine Akten-Dokumentation." },
        new() { Target = "settings-cloud", Icon = "☁️", Title = "Cloud & Datenbank", Text = "Hier verwaltest du deine Cloud-Verbindung und siehst, wie viel Speicher für Dokumente belegt ist." },
        new() { Target = "", Icon = "🎉", Title = "Alles bereit!", Text = "Viel Freude mit SolreTo Ultra! Du kannst diese Tour jederzeit unter Einstellungen → Hilfe erneut starten." },
    };

    /// <summary>
    /// Services are stored first, before the hook, news check and timers below run, since those
    /// calls run on this instance.
    /// </summary>
    public MainViewModel(IDatabaseService db, INavigationService nav, ISnackbarService snackbarService, ISettingsService settingsService)
    {
        _db = db;
        _nav = nav;
        _snackbarService = snackbarService;
        _settingsService = settingsService;

        // Runs before any timer is created, so it takes effect before the first chat poll tick.
        DesktopNotifier_Hook();

        // Navigationselemente initialisieren
        NavigationItems = new ObservableCollection<object>
        {
            new NavigationViewItem("Dashboard", SymbolRegular.Home24, typeof(DashboardPage)) { ToolTip = "Startseite & Übersicht" },
            new NavigationViewItem("Terminkalender", SymbolRegular.CalendarLtr24, typeof(AppointmentsPage)) { ToolTip = "Termine planen & Erinnerungen senden" },
            new NavigationViewItem("Aufgaben & To-Dos", SymbolRegular.TaskListSquareLtr24, typeof(TodosPage)) { ToolTip = "Eigene Aufgaben und Erinnerungen verwalten" },
            CreateChatNavItem(),
            new NavigationViewItem("Patientenkartei", SymbolRegular.PeopleSearch24, typeof(PatientsPage)) { ToolTip = "Patienten & Akten" },
            new NavigationViewItem("Medikamente & Rezepturen", SymbolRegular.Pill24, typeof(MedicationsPage)) { ToolTip = "Medikamenten-Datenbank, eigene Tinkturen & Mischungen" },
            new NavigationViewItem("Rechnung schreiben", SymbolRegular.ReceiptEdit24, typeof(InvoicesPage)) { ToolTip = "Neue Rechnung erfassen" },
            new NavigationViewItem("Buchhaltung", SymbolRegular.Wallet24, typeof(AccountingPage)) { ToolTip = "Rechnungsausgang, Ausgaben & Belege" },
            new NavigationViewItem("Provisionen & Einnahmen", SymbolRegular.BookOpen24, typeof(CommissionsPage)) { ToolTip = "Provisionen von Partnern (z.B. Biogena), sonstige Einnahmen & Übertrag aus Altsystem" },
            new NavigationViewItem("Statistik & Export", SymbolRegular.ChartMultiple24, typeof(StatisticsPage)) { ToolTip = "Jahresabschluss & Excel-Export für Steuerberater" },
            new NavigationViewItem("Addons", SymbolRegular.AppGeneric24, typeof(Views.Pages.AnamneseInboxPage)) { ToolTip = "Optionale Erweiterungen & Online-Anamnese" },
            new NavigationViewItem("HOLI Therapieplan", SymbolRegular.Form24, typeof(Views.Pages.HoliPage)) { ToolTip = "HOLI by Quavonex" }
        };

        // Kept separate from NavigationItems; it holds only the settings entry.
        FooterNavigationItems = new ObservableCollection<object>
        {
            new NavigationViewItem("Einstellungen", SymbolRegular.Settings24, typeof(SettingsPage)) { ToolTip = "System, Backup & Vorlagen" }
        };

        // Remote News & Ankündigungen laden
        CheckForRemoteNewsAsync();
        // The call above is neither awaited nor discarded, because the constructor cannot await;
        // the timer then repeats the check every 15 minutes.
        _newsCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        _newsCheckTimer.Tick += async (s, e) => 
        {
            // The timer is stopped while the request is awaited, so a slow check cannot overlap
            // the next tick, and the 15 minutes count from completion: a check that takes 2
            // minutes puts the next one about 17 minutes after the previous one began.
            _newsCheckTimer.Stop();
            await CheckForRemoteNewsAsync();
            // Restarting here resumes the cycle only after the awaited check has finished.
            _newsCheckTimer.Start();
        };
        // Starts the first 15-minute interval right after the initial check is launched.
        _newsCheckTimer.Start();

        // Kontinuierlicher Cloud-Ping (alle 30s)
        _cloudPingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // This handler does not stop the timer, so ticks keep coming every 30 s even while an
        // earlier ping is still awaited.
        _cloudPingTimer.Tick += async (s, e) => await PingCloudAsync();
        _cloudPingTimer.Start();
        // Discarded rather than awaited so the constructor returns at once; without it the amber
        // "Prüfe..." state would stay for the first 30 s.
        _ = PingCloudAsync(); // Sofortiger Start-Check

        // Live-Chat Polling für ungelesene Nachrichten & Toasts (alle 5s)
        _chatPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Polls every 5 s, the shortest interval of the three timers; the first check comes only
        // after the first tick.
        _chatPollTimer.Tick += async (s, e) => await CheckUnreadChatMessagesAsync();
        _chatPollTimer.Start();

        // Zurückgestellte (Hintergrund-)Updates auf Klick übernehmen
        IsDeferredUpdateAvailable = !string.IsNullOrEmpty(AppSession.DeferredUpdateVersion);
        // The initial value is read directly; later changes arrive through the event and are
        // queued onto the UI dispatcher with BeginInvoke. The value is recomputed from AppSession
        // rather than passed in, and when Application.Current is null the ?. skips the update.
        AppSession.DeferredUpdateChanged += () =>
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                IsDeferredUpdateAvailable = !string.IsNullOrEmpty(AppSession.DeferredUpdateVersion)));
    }
}
