/*
 * Main application window: it connects the navigation, snackbar and content-dialog services to
 * their host controls, applies theme and UI scale from the settings file, and starts the
 * background services once the window has loaded. Most of its code drives the feature tour. Each
 * step change from MainViewModel goes through ShowTourStepCoreAsync, which removes demo data left
 * over from earlier steps, navigates to the right page or opens a demo window, and waits for the
 * target element. PositionTour then cuts a hole into the dim overlay around that element and
 * places the tip bubble beside it. The window also handles discretion-mode blur, a 15-second
 * inactivity timer that combines OS idle time with its own activity clock, the close-or-logout
 * flow with a final backup, and the lab scan banner.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Controls;
using PraxismanagerV2.Views.Controls.Settings;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public partial class MainWindow : FluentWindow
    {
        // ★ Ultra-Feature-Tour: Demo-Behandlungsfenster, sobald der Tour-Schritt ein Behandlungsfenster-Ziel hat.
        private TreatmentSessionWindow? _tourTreatmentWindow;

        // ★ Ultra-Tour: Demo-Pass-Card-Fenster (analog Behandlungsfenster).
        private PatientPassCardWindow? _tourPassCardWindow;

        // ★ Ultra-Tour: Demo-Kursportal-Fenster (Kurs-/Termindetails-Fenster, analog Pass-Card-Tour).
        private CoursePortalDetailsWindow? _tourCoursePortalWindow;

        // ★ Ultra-Tour: Demo-Teilnehmerliste-Fenster (Kurs-Teilnehmer-Fenster).
        private CourseParticipantsWindow? _tourCourseParticipantsWindow;

        // Schließt das Demo-Behandlungsfenster (synchron, kein vorheriger Hide – so entsteht kein Fenster-Hopping beim nächsten Schritt).
        private void CloseTourTreatmentWindow()
        {
            // The field is cleared before Close is called, so any code that runs during the close
            // already sees no tour window and opens a new one if needed. IsClosingFromTourManager
            // is set before Close so the window can read it while it closes. Exceptions from Close
            // are swallowed.
            var win = _tourTreatmentWindow;
            _tourTreatmentWindow = null;
            if (win != null)
            {
                try { win.IsClosingFromTourManager = true; win.Close(); } catch { /* ignore */ }
            }
        }

        // ★ Ultra-Tour: schließt das Demo-Pass-Card-Fenster (synchron, analog zum Behandlungsfenster).
        private void CloseTourPassCardWindow()
        {
            // Same order as the treatment window: take the reference, null the field, flag the
            // window, then close it.
            var win = _tourPassCardWindow;
            _tourPassCardWindow = null;
            if (win != null)
            {
                try { win.IsClosingFromTourManager = true; win.Close(); } catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Closes the demo course-portal details window in the same order as the other tour
        /// windows: clear the field first, then flag and close, swallowing exceptions.
        /// </summary>
        private void CloseTourCoursePortalWindow()
        {
            var win = _tourCoursePortalWindow;
            _tourCoursePortalWindow = null;
            if (win != null)
            {
                try { win.IsClosingFromTourManager = true; win.Close(); } catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Closes the demo participants window the same way; calling it when no window is open does
        /// nothing.
        /// </summary>
        private void CloseTourCourseParticipantsWindow()
        {
            var win = _tourCourseParticipantsWindow;
            _tourCourseParticipantsWindow = null;
            if (win != null)
            {
                try { win.IsClosingFromTourManager = true; win.Close(); } catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Guard so AttachUltraHooks subscribes its handlers once; a second call would add every
        /// navigation, visibility and resize handler again.
        /// </summary>
        private bool _ultraHooksAttached;
        /// <summary>
        /// The step most recently requested by the view model. Async step code compares its own
        /// step against this after awaits and stops if a newer step has replaced it.
        /// </summary>
        private UltraTourStep? _activeTourStep;

        // Tour overlay state - dim-with-hole + animated highlight ring + positioned bubble
        private Rect _tourHoleRect = Rect.Empty;
        /// <summary>
        /// True while the highlight ring is on screen; PositionTour animates the ring only from a
        /// position it already showed, otherwise it jumps straight there.
        /// </summary>
        private bool _tourRingShown;
        /// <summary>
        /// False until MoveTour has placed the bubble once, so the first placement of a tour is a
        /// jump rather than a slide from the canvas origin.
        /// </summary>
        private bool _tourBubblePlaced;
        /// <summary>
        /// MainWindow_Closing cancels every close request while this is false; it becomes true just
        /// before Application.Shutdown.
        /// </summary>
        private bool _isSafeToClose = false;
        /// <summary>
        /// Set once the user chose to quit, so further close requests during the backup are
        /// cancelled without showing the dialog again.
        /// </summary>
        private bool _isClosingInProgress = false;
        private readonly IBackupService _backupService;
        /// <summary>
        /// Scale factor derived from UiFontScale. Sizes given to ScaleWrapperGrid are divided by it
        /// so the grid fills MainContentGrid after its ScaleTransform enlarges it.
        /// </summary>
        private double _currentUiScale = 1.0;

        // ★ Bildschirmschutz / automatische Abmeldung: basiert auf dem echten OS-Leerlauf
        // (GetLastInputInfo) plus der zuletzt erkannten Aktivität im Fenster.
        private DispatcherTimer? _inactivityTimer;
        /// <summary>
        /// The window's own activity clock; CheckInactivityAutoLogout compares it with OS idle time
        /// and uses whichever idle span is larger.
        /// </summary>
        private DateTime _lastUserActivityUtc = DateTime.UtcNow;
        /// <summary>
        /// MinValue means the 15-second grace period after a dismissal never blocks the first
        /// shield of a session.
        /// </summary>
        private DateTime _lastShieldDismissUtc = DateTime.MinValue;
        /// <summary>
        /// The page that currently carries the discretion blur, kept so the effect can be removed
        /// before another page is blurred.
        /// </summary>
        private FrameworkElement? _blurredPageElement;
        /// <summary>
        /// Callbacks passed to ShowLabScanBanner; when they are null, the banner handlers fall back
        /// to LabImportPreviewWindow.ActiveInstance.
        /// </summary>
        private Action? _labScanBannerOpenAction;
        private Action? _labScanBannerCancelAction;

        /// <summary>
        /// Win32 GetLastInputInfo fills LASTINPUTINFO with the tick count of the last mouse,
        /// keyboard or touch input in the session, not only input aimed at this window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        /// <summary>
        /// Receives its services from DI. Field setup, event subscriptions and the inactivity timer
        /// all start here, before the window is shown.
        /// </summary>
        public MainWindow(
            MainViewModel viewModel,
            INavigationService navigationService,
            ISnackbarService snackbarService,
            IContentDialogService dialogService,
            IBackupService backupService)
        {
            // Must run first, because the named controls used below (RootNavigation, RootSnackbar,
            // MainContentGrid and others) exist only after the XAML is loaded.
            InitializeComponent();
            _backupService = backupService;
            DataContext = viewModel;
            AttachUltraHooks(viewModel);
            // Hands the window's own controls to the shared services, so navigation, snackbars and
            // dialogs raised elsewhere in the app appear inside this window.
            navigationService.SetNavigationControl(RootNavigation);
            snackbarService.SetSnackbarPresenter(RootSnackbar);
            dialogService.SetContentPresenter(RootContentDialog);

            // Theme & Kontrast direkt aus der Einstellungsdatei übernehmen.
            try
            {
                // Resolves to the PraxismanagerV2 folder under the roaming AppData directory. The
                // theme is read straight from this file here, before any page or settings service
                // has run.
                string settingsFile = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PraxismanagerV2", AppSession.SettingsFileName);
                bool isDarkMode = false;
                bool useSystemTheme = false;
                bool highContrast = false;
                bool calmMode = false;
                string colorTheme = "Green";
                if (System.IO.File.Exists(settingsFile))
                {
                    string json = System.IO.File.ReadAllText(settingsFile);
                    // The flags come from plain text matching: only the exact spellings with zero
                    // or one space after the colon count as true; other formatting leaves the flag
                    // false.
                    isDarkMode = json.Contains("\"IsDarkMode\": true") || json.Contains("\"IsDarkMode\":true");
                    useSystemTheme = json.Contains("\"UseSystemThemeAuto\": true") || json.Contains("\"UseSystemThemeAuto\":true");
                    highContrast = json.Contains("\"HighContrastText\": true") || json.Contains("\"HighContrastText\":true");
                    calmMode = json.Contains("\"CalmModeEnabled\": true") || json.Contains("\"CalmModeEnabled\":true");
                    colorTheme = App.ExtractUiColorThemeFromJson(json);
                }
                // If reading the file throws, the catch below skips this call, so no theme is
                // applied here; without a file the defaults (light, Green, no contrast, no calm
                // mode) are applied.
                App.ApplyThemeAndContrast(App.ResolveEffectiveDarkMode(isDarkMode, useSystemTheme), highContrast, colorTheme, calmMode);
            }
            catch { /* ignore */ }

            // Discretion mode is app-wide; this subscription is removed again in
            // MainWindow_Closing.
            App.DiscretionModeChanged += OnDiscretionModeChanged;
            RootNavigation.Navigated += RootNavigation_Navigated;

            // Keeps the scaled content the size of its host. Example: host 1200 by 848 at scale
            // 1.25 gives a wrapper of 960 by 640, because 848 minus the 48 reserved pixels is 800
            // and 800 divided by 1.25 is 640. The guard prevents a division by zero.
            MainContentGrid.SizeChanged += (s, e) =>
            {
                if (_currentUiScale > 0)
                {
                    ScaleWrapperGrid.Width = e.NewSize.Width / _currentUiScale;
                    ScaleWrapperGrid.Height = Math.Max(0, e.NewSize.Height - 48) / _currentUiScale;
                }
            };

            // Runs once the visual tree exists: density and discretion visuals first, then the
            // dashboard, then the background services. The silent backup is awaited last, so it
            // never delays the first page.
            Loaded += async (s, e) =>
            {
                UpdateUiDensity();
                UpdateDiscretionVisuals(App.IsDiscretionModeActive);
                navigationService.Navigate(typeof(DashboardPage));
                // GetRequiredService throws when a type is not registered; here that would happen
                // inside the Loaded handler.
                App.Services!.GetRequiredService<AnamneseInboxViewModel>().StartBackgroundSync();
                App.Services!.GetRequiredService<ContractRemoteService>().Start();
                App.Services!.GetRequiredService<AppointmentReminderService>().Start();
                OfflineNoteQueue.Start();
                await _backupService.ExecuteSilentBackupAsync();
            };

            Closing += MainWindow_Closing;
            // SystemEvents are static and outlive the window, so these three subscriptions are
            // removed explicitly in the closing flow.
            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            Microsoft.Win32.SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
            // Starts the 15-second idle timer already in the constructor;
            // CheckInactivityAutoLogout itself ignores ticks while the window is hidden or nobody
            // is logged in.
            StartInactivityMonitor();
        }

        /// <summary>
        /// Erneuter Berechtigungs-Check auf der gerade angezeigten Seite.
        /// Blockierte Seite wird zur Startseite.
        /// </summary>
        public void EnforceCurrentPagePermission()
        {
            // Exceptions are swallowed, so a failing permission check leaves the current page in
            // place.
            try
            {
                // The selected sidebar item gives the page type; when nothing is selected the code
                // checks the SettingsPage permission instead and falls back to the dashboard if
                // that is denied.
                var currentType = (RootNavigation.SelectedItem as NavigationViewItem)?.TargetPageType;
                if (currentType != null)
                {
                    if (!MainViewModel.CanOpenPage(currentType))
                        RootNavigation.Navigate(typeof(DashboardPage));
                }
                else if (!MainViewModel.CanOpenPage(typeof(SettingsPage)))
                {
                    RootNavigation.Navigate(typeof(DashboardPage));
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Wires the permission guard, the session start on visibility and the tour handlers to the
        /// given view model; the guard flag makes repeated calls do nothing.
        /// </summary>
        private void AttachUltraHooks(MainViewModel vm)
        {
            if (_ultraHooksAttached) return;
            _ultraHooksAttached = true;

            // ★ Seiten-Guard bleibt als Netz — die Sidebar filtert eh schon.
            RootNavigation.Navigating += (sender, e) =>
            {
                // Navigating can report either a page Type or a page instance; both are reduced to
                // a Type before the permission check.
                var page = e.Page;
                var pageType = page as Type ?? page?.GetType();
                // The guard only acts when AppSession.IsUltra is set; otherwise every navigation
                // passes here.
                if (pageType != null && AppSession.IsUltra && !MainViewModel.CanOpenPage(pageType))
                {
                    // Cancelling stops the page change before it happens, and a 4-second caution
                    // snackbar explains why.
                    e.Cancel = true;
                    App.Services?.GetService<ISnackbarService>()?.Show(
                        "Kein Zugriff",
                        "Für diesen Bereich hast du keine Berechtigung.",
                        ControlAppearance.Caution,
                        new SymbolIcon(SymbolRegular.ShieldError24, 14),
                        TimeSpan.FromSeconds(4));
                }
            };

            // Ultra-Tour: wenn das Fenster (wieder) sichtbar wird, die Sitzung starten.
            IsVisibleChanged += async (_, e) =>
            {
                // Becoming visible waits 50 ms and starts the session, swallowing its errors.
                // Becoming hidden ends a running tour, which in turn clears the demo windows and
                // data through a null step.
                if (e.NewValue is true)
                {
                    await Task.Delay(50);
                    try { await vm.StartSessionAsync(); } catch { /* ignore */ }
                }
                else
                {
                    // Fenster wird ausgeblendet → laufende Tour beenden, damit keine Demoreste hängen bleiben.
                    if (vm.IsUltraTourActive)
                    {
                        vm.EndUltraTourCommand.Execute(null);
                    }
                }
            };
            // The returned task is discarded; ShowTourStepAsync catches its own exceptions, so
            // none go unobserved.
            vm.UltraTourStepChanged += step => _ = ShowTourStepAsync(step);

            // Tour rects track window resize / maximize
            SizeChanged += (_, _) =>
            {
                // Resizing or maximizing re-places ring and bubble without animation, because
                // PositionTour's animate flag defaults to false.
                if (_activeTourStep != null) PositionTour(_activeTourStep);
            };
        }

        /// <summary>
        /// The popup opens before the refresh, so it shows at once with the old values; if the
        /// refresh fails the exception is swallowed and the popup stays open.
        /// </summary>
        private async void CloudIndicator_Click(object sender, MouseButtonEventArgs e)
        {
            CloudStoragePopup.IsOpen = true;
            try
            {
                if (DataContext is MainViewModel vm)
                    await vm.RefreshCloudStorageNowAsync();
            }
            catch { }
        }

        // ── ★ Feature-Tour (Ultra): Abblend-Ausschnitt + animierter Glow-Ring + platzierte Tipp-Bubble ──────────

        private async Task ShowTourStepAsync(UltraTourStep? step)
        {
            // Any failure in the step logic falls back to positioning the overlay at Loaded
            // priority, so the bubble and its buttons stay reachable even when navigation or a
            // demo setup threw.
            try { await ShowTourStepCoreAsync(step); }
            catch (Exception ex)
            {
                _ = ex;
                // Make sure the bubble ends up somewhere sensible so the tour never gets stuck.
                try { if (step != null) await Dispatcher.InvokeAsync(() => PositionTour(step), DispatcherPriority.Loaded); }
                catch { /* ignore */ }
            }
        }

        private async Task ShowTourStepCoreAsync(UltraTourStep? step)
        {
            // Stored first, before any await, so every later stale check compares against the
            // newest request.
            _activeTourStep = step;

            // ★ Räumt Tour-Demoreste auf, die nicht mehr zum aktuellen (oder gar keinem)
            //   Schritt gehören – etwa nach Tour-Abbruch mitten im Schritt.
            if (step == null || !step.Target.StartsWith("med:"))
            {
                // Each cleanup below runs unless the new step belongs to that demo's prefix; a
                // null step means the tour ended and removes all of them. Example: a step
                // "treat:x" removes medication demo items and closes the pass-card window but
                // keeps the demo patient.
                try { (App.Services?.GetService(typeof(MedicationsViewModel)) as MedicationsViewModel)?.RemoveTourDemoItems(); } catch { /* ignore */ }
            }
            // ★ Patienten-Demo-Reste räumen, sobald kein Patient-Tour-Schritt mehr aktiv ist
            //   (Maria Muster etc. dürfen nach Tour-Ende nicht mehr sichtbar bleiben).
            if (step == null || (!step.Target.StartsWith("pt:") && !step.Target.StartsWith("treat:") && !step.Target.StartsWith("passcard:")))
            {
                // The demo patient is shared by the "pt:", "treat:" and "passcard:" prefixes, so
                // moving between these steps keeps it loaded.
                try { (App.Services?.GetService(typeof(PatientsViewModel)) as PatientsViewModel)?.CleanupTourPatientDemo(); } catch { /* ignore */ }
            }
            // ★ Ultra-Tour: Behandlungsfenster schließen, sobald ein Nicht-Behandlungs-Schritt anfängt.
            if (step == null || !step.Target.StartsWith("treat:"))
            {
                // Closing here before the branches below means a step outside the treatment prefix
                // never shows a leftover demo window over the main window.
                CloseTourTreatmentWindow();
            }
            // ★ Ultra-Tour: Demo-Pass-Card-Fenster schließen, sobald ein Nicht-Pass-Card-Schritt anfängt.
            if (step == null || !step.Target.StartsWith("passcard:"))
            {
                CloseTourPassCardWindow();
            }
            // ★ Ultra-Tour: Demo-Pass-Card-Vorlage entfernen, sobald kein Pass-Card-Template-Schritt mehr anfällt.
            if (step == null || step.Target != "settings-passcards")
            {
                // The demo pass-card template exists only for the single "settings-passcards"
                // step.
                try { (App.Services?.GetService(typeof(InvoicesViewModel)) as InvoicesViewModel)?.RemoveTourDemoPassCardTemplate(); } catch { /* ignore */ }
            }
            // ★ Ultra-Tour: Demo-Kalender in den Einstellungen entfernen, sobald kein Kalender-Schritt mehr anfällt.
            if (step == null || step.Target != "settings-google-cal")
            {
                // SettingsPage is taken from DI and its visual tree is searched for the
                // email/calendar tab; a null page gives a null tab and nothing happens.
                try { FindVisualChild<SettingsEmailKalenderTab>(App.Services?.GetService(typeof(SettingsPage)) as DependencyObject)?.DisableTourDemoCalendars(); } catch { /* ignore */ }
            }
            // ★ Ultra-Tour: Termin-Popup-Demo schließen, sobald ein Schritt außerhalb des Termin-Popups anfällt.
            if (step == null || step.Target != "appt:popup")
            {
                // The appointment popup demo belongs only to the "appt:popup" step.
                try { (App.Services?.GetService(typeof(AppointmentsViewModel)) as AppointmentsViewModel)?.CloseTourDemoPopup(); } catch { /* ignore */ }
            }
            // ★ Ultra-Tour: Demo-Kursportal-Fenster (Termindetails) schließen, sobald ein Nicht-Kursportal-Schritt anfällt.
            if (step == null || !step.Target.StartsWith("courseportal:"))
            {
                CloseTourCoursePortalWindow();
            }
            // ★ Ultra-Tour: Demo-Teilnehmerliste-Fenster schließen, sobald ein Nicht-Teilnehmerliste-Schritt anfällt.
            if (step == null || !step.Target.StartsWith("coursepart:"))
            {
                CloseTourCourseParticipantsWindow();
            }
            // ★ Kurs-Demo-Reste räumen, sobald kein Kurs-Tour-Schritt mehr aktiv ist.
            if (step == null || (!step.Target.StartsWith("course:") && !step.Target.StartsWith("courseportal:") && !step.Target.StartsWith("coursepart:")))
            {
                // The course demo is shared by the "course:", "courseportal:" and "coursepart:"
                // prefixes.
                try { (App.Services?.GetService(typeof(AppointmentsViewModel)) as AppointmentsViewModel)?.CleanupTourCourseDemo(); } catch { /* ignore */ }
            }

            // End of tour: the overlay disappears and ring, bubble and hole state are reset, so
            // the next tour starts with jumps rather than animating from old positions.
            if (step == null)
            {
                TourOverlay.Visibility = Visibility.Collapsed;
                _tourRingShown = false;
                _tourBubblePlaced = false;
                _tourHoleRect = Rect.Empty;
                return;
            }
            TourOverlay.Visibility = Visibility.Visible;

            // Resolved here rather than kept from the constructor; GetRequiredService throws if it
            // is missing, which ShowTourStepAsync catches.
            var nav = (INavigationService)App.Services!.GetRequiredService(typeof(INavigationService));
            // ★ Für Behandlungsfenster-Ziele muss die Patienten-Seite zuerst navigiert + der Demo-Patient
            //   geladen sein, bevor das eigene Behandlungsfenster geöffnet wird.
            if (step.Target.StartsWith("treat:"))
            {
                // Patients page first, then a 100 ms pause for it to load, before its view model
                // is asked to load the demo patient. The view model comes from the page's
                // DataContext, or from DI when the page has none.
                nav.Navigate(typeof(PatientsPage));
                await Task.Delay(100);
                var pPage = App.Services!.GetService(typeof(PatientsPage)) as PatientsPage;
                var pVm = ((pPage?.DataContext) ?? App.Services!.GetService(typeof(PatientsViewModel))) as PatientsViewModel;
                if (pVm != null)
                {
                    // An empty tab key asks for the demo patient without selecting a particular
                    // patient tab.
                    try { await pVm.EnsureTourPatientAndTabAsync(string.Empty); } catch { /* ignore */ }
                }

                // Eigenes Behandlungsfenster für den Demo-Patienten öffnen, mit IsTourDemo=true zur Dummy-Datenladung.
                PatientEntity? tourPatient = pVm?.SelectedPatient;
                // Used only when the view model has no selected patient, so the treatment window
                // always gets a patient object.
                if (tourPatient == null)
                {
                    tourPatient = new PatientEntity
                    {
                        Id = "TOUR_DEMO_PATIENT",
                        Kundennummer = 1042,
                        Vorname = "Maria",
                        Nachname = "Muster (Beispiel)",
                        Geburtstag = DateTime.Today.AddYears(-42),
                        Beruf = "Architektin",
                        VersicherungsStatus = "Privat / Beihilfe",
                        Hauptbeschwerde = "Chronische Erschöpfung & Verdauungsbeschwerden",
                        Nebenbeschwerde = "Schlafstörungen, Nackenverspannungen",
                        WichtigeInfo = "Penicillin-Allergie · Empfindlicher Magen"
                    };
                }
                // A window that has been closed reports IsLoaded false and is replaced; one still
                // open is reused across consecutive treatment steps.
                if (_tourTreatmentWindow == null || !_tourTreatmentWindow.IsLoaded)
                {
                    var treatDb = App.Services!.GetRequiredService<IDatabaseService>();
                    var treatDict = App.Services?.GetService<IOfflineDictationService>();
                    _tourTreatmentWindow = new TreatmentSessionWindow(tourPatient, treatDb, treatDict, null, isTourDemo: true)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    };
                    _tourTreatmentWindow.Show();
                    await Task.Delay(160);     // let the new window lay out before we measure it
                }

                // Window steps draw their own tour inside the demo window, so the main overlay is
                // hidden and its state reset.
                TourOverlay.Visibility = Visibility.Collapsed;
                _tourRingShown = false;
                _tourBubblePlaced = false;
                _tourHoleRect = Rect.Empty;

                // Fenster-Schritte: das eigene Fenster zeigt den Schritt, kein PositionTour.
                if (_activeTourStep == step && _tourTreatmentWindow != null)
                {
                    // Reached only if no newer step arrived during the awaits above; otherwise
                    // this step's text would be shown over the newer one.
                    try { _tourTreatmentWindow.Activate(); } catch { /* ignore */ }
                    // The demo window handles the rest of the step itself; this method returns
                    // without running WaitForTourTargetAsync or PositionTour.
                    await _tourTreatmentWindow.ShowTourStepAsync(step);
                }
                return;
            }
            // ★ Ultra-Tour: Demo-Pass-Card-Fenster öffnen (analog Behandlungsfenster, mit IsTourDemo=true).
            if (step.Target.StartsWith("passcard:"))
            {
                // Same sequence as the treatment branch, but the view model is asked for its
                // "passcard" tab.
                nav.Navigate(typeof(PatientsPage));
                await Task.Delay(100);
                var pPage = App.Services!.GetService(typeof(PatientsPage)) as PatientsPage;
                var pVm = ((pPage?.DataContext) ?? App.Services!.GetService(typeof(PatientsViewModel))) as PatientsViewModel;
                if (pVm != null)
                {
                    try { await pVm.EnsureTourPatientAndTabAsync("passcard"); } catch { /* ignore */ }
                }

                PatientEntity? tourPatient = pVm?.SelectedPatient;
                if (tourPatient == null)
                {
                    tourPatient = new PatientEntity
                    {
                        Id = "TOUR_DEMO_PATIENT",
                        Kundennummer = 1042,
                        Vorname = "Maria",
                        Nachname = "Muster (Beispiel)",
                        Geburtstag = DateTime.Today.AddYears(-42),
                        Beruf = "Architektin",
                        VersicherungsStatus = "Privat / Beihilfe",
                        Hauptbeschwerde = "Chronische Erschöpfung & Verdauungsbeschwerden",
                        Nebenbeschwerde = "Schlafstörungen, Nackenverspannungen",
                        WichtigeInfo = "Penicillin-Allergie · Empfindlicher Magen",
                    };
                }
                // Reuses an open demo pass-card window; a closed one (IsLoaded false) is replaced.
                if (_tourPassCardWindow == null || !_tourPassCardWindow.IsLoaded)
                {
                    var pcDb = App.Services!.GetRequiredService<IDatabaseService>();
                    _tourPassCardWindow = new PatientPassCardWindow(tourPatient, pcDb, isTourDemo: true)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    };
                    _tourPassCardWindow.Show();
                    await Task.Delay(160);
                }
                // Fenster-Schritte: das eigene Fenster zeigt den Schritt, kein PositionTour.
                TourOverlay.Visibility = Visibility.Collapsed;
                _tourRingShown = false;
                _tourBubblePlaced = false;
                _tourHoleRect = Rect.Empty;
                // Same stale-step check as for the treatment window before handing the step to the
                // pass-card window.
                if (_activeTourStep == step && _tourPassCardWindow != null)
                {
                    try { _tourPassCardWindow.Activate(); } catch { /* ignore */ }
                    await _tourPassCardWindow.ShowTourStepAsync(step);
                }
                return;
            }
            // Settings steps are checked against CanOpenPage first; denied users land on the
            // dashboard, and the later target lookup then finds nothing and centres the bubble.
            if (step.Target == "settings-passcards")
            {
                // ★ Einstellungen öffnen + Pass-Card-Demo-Vorlage für den Template-Manager bereitstellen.
                if (PraxismanagerV2.ViewModels.MainViewModel.CanOpenPage(typeof(SettingsPage)))
                {
                    // The delays give navigation and tab switching time to build the visual tree
                    // before elements are looked up.
                    nav.Navigate(typeof(SettingsPage));
                    await Task.Delay(120);
                    var sPage = App.Services!.GetService(typeof(SettingsPage)) as SettingsPage;
                    try { sPage?.SelectUltraTab("passcards"); } catch { /* ignore */ }
                    var invVm = App.Services!.GetService(typeof(InvoicesViewModel)) as InvoicesViewModel;
                    if (invVm != null)
                    {
                        // Den Vorlagen-Katalog zuerst laden, damit die Demo-Vorlage darin auffindbar ist.
                        try { await invVm.EnsurePassCardCatalogLoadedAsync(); } catch { /* ignore */ }
                        try { invVm.EnsureTourDemoPassCardTemplate(); } catch { /* ignore */ }
                    }
                    await Task.Delay(80);
                    // BringIntoView scrolls the template manager into view inside the settings
                    // page before the wait loop measures it.
                    try { FindTourTarget(step.Target)?.BringIntoView(); } catch { /* ignore */ }
                }
                else
                {
                    // Falls through to WaitForTourTargetAsync, which polls for its full time
                    // without finding the settings element, after which PositionTour centres the
                    // bubble on a fully dimmed window.
                    nav.Navigate(typeof(DashboardPage));
                    await Task.Delay(40);
                }
            }
            else if (step.Target.StartsWith("course:"))
            {
                // Navigation exceptions are swallowed here, and the page is still fetched from DI
                // and asked for its courses tab.
                try { nav.Navigate(typeof(AppointmentsPage)); } catch (Exception) { }
                await Task.Delay(100);
                var aPage = App.Services!.GetService(typeof(AppointmentsPage)) as AppointmentsPage;
                try { aPage?.SelectTab("courses"); } catch { /* ignore */ }

                var apptVm = App.Services!.GetService(typeof(AppointmentsViewModel)) as AppointmentsViewModel;
                // The two list steps need the course list visible; the demo popup is cancelled
                // only when it is open for the demo course id.
                if (step.Target == "course:tab-toolbar" || step.Target == "course:tab-card")
                {
                    // ★ Ein noch offenes Demo-Kurs-Popup zuerst schließen, sonst verdeckt es
                    //   den Tour-Zielbereich in der Kursliste.
                    try
                    {
                        if (apptVm != null && apptVm.IsAppointmentPopupOpen && apptVm.EditingAppointmentId == "TOUR_DEMO_COURSE")
                            apptVm.CancelEdit();
                        apptVm?.EnsureTourCourseTabDemo();
                    }
                    catch { /* ignore */ }
                }
                else
                {
                    // Popup auf dem passenden Reiter öffnen (Einstellungen · Teilnehmerliste · Notizen), damit der Spotlight was findet.
                    var demoTab = step.Target == "course:popup-participants" ? "PARTICIPANTS"
                                : step.Target == "course:popup-notes"         ? "NOTES"
                                : "SETTINGS";
                    // Mapping: "course:popup-participants" opens the PARTICIPANTS tab,
                    // "course:popup-notes" opens NOTES, and any other course target (such as
                    // "course:popup-left") opens SETTINGS.
                    try
                    {
                        apptVm?.EnsureTourCourseTabDemo();
                        apptVm?.OpenTourCoursePopupDemo(demoTab);
                    }
                    catch { /* ignore */ }
                }
                await Task.Delay(110);   // let popup/tab layout update before measuring for Spotlight
                try { FindTourTarget(step.Target)?.BringIntoView(); }
                catch { /* ignore */ }
            }
            // ★ Ultra-Tour: Demo-Kursportal-Fenster (Termindetails).
            else if (step.Target.StartsWith("courseportal:"))
            {
                // The portal window is built only when none is open. Its options are fixed demo
                // values, and practice settings and document templates come from the saved
                // settings, or defaults when no settings service is registered.
                if (_tourCoursePortalWindow == null || !_tourCoursePortalWindow.IsLoaded)
                {
                    var settingsSvc = App.Services!.GetService<ISettingsService>();
                    var demoSettings = settingsSvc != null ? await settingsSvc.LoadSettingsAsync() : new AppSettingsModel();
                    // A settings object without practice data still gets an empty
                    // PracticeSettingsModel, so the window never receives null.
                    var demoPraxis = demoSettings.Praxis ?? new PracticeSettingsModel();
                    var demoOpts = new CoursePortalOptionsModel
                    {
                        AllowWaitlist = true,
                        AllowPassCards = true,
                        PassCardPerSession = true,
                        IsMultiDayCourse = true,
                        AllowPartialCourseCancellation = true,
                        HasDetails = true,
                        DetailsHtml = "<p>Bitte bequeme Kleidung mitbringen. Matten, Kissen &amp; Tee stehen in der Praxis bereit.</p>",
                        ShowPaymentInfo = true,
                        PaymentModeHint = "Vorkasse per Überweisung",
                        PaymentInfoText = "Nach deiner Anmeldung erhältst du die Rechnung bequem per E-Mail.",
                        AutoCreateInvoice = true,
                        OverrideEmailText = true,
                        CustomEmailText = "Wir freuen uns auf deine Teilnahme! Einlass ab 15 Minuten vor Kursbeginn.",
                        AttachDocuments = true,
                        AttachAnamnese = true,
                    };
                    // The demo course costs 120, takes place five days from today and runs
                    // 17:00–18:30, matching the demo course built for the participants window
                    // below.
                    _tourCoursePortalWindow = new CoursePortalDetailsWindow(
                        demoOpts,
                        isOnlineCourse: false,
                        coursePrice: 120m,
                        demoPraxis,
                        demoSettings.DocumentTemplates,
                        primaryDate: DateTime.Today.AddDays(5),
                        defaultStartTime: "17:00",
                        defaultEndTime: "18:30",
                        isTourDemo: true)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    };
                    _tourCoursePortalWindow.Show();
                    await Task.Delay(160);
                }
                // Fenster-Schritte: das eigene Fenster zeigt den Schritt, kein PositionTour.
                TourOverlay.Visibility = Visibility.Collapsed;
                _tourRingShown = false;
                _tourBubblePlaced = false;
                _tourHoleRect = Rect.Empty;
                // Same stale-step check as the other demo windows; a newer step would already have
                // closed or replaced this window.
                if (_activeTourStep == step && _tourCoursePortalWindow != null)
                {
                    try { _tourCoursePortalWindow.Activate(); } catch { /* ignore */ }
                    await _tourCoursePortalWindow.ShowTourStepAsync(step);
                }
                return;
            }
            // ★ Ultra-Tour: Demo-Teilnehmerliste-Fenster.
            else if (step.Target.StartsWith("coursepart:"))
            {
                // The participant window gets a throwaway course entity; its id equals the one the
                // "course:" branch checks when cancelling the demo popup.
                if (_tourCourseParticipantsWindow == null || !_tourCourseParticipantsWindow.IsLoaded)
                {
                    var db = App.Services!.GetRequiredService<IDatabaseService>();
                    var pdf = App.Services!.GetRequiredService<IPdfGenerationService>();
                    var snack = App.Services!.GetRequiredService<ISnackbarService>();

                    var apptVm = App.Services?.GetService(typeof(AppointmentsViewModel)) as AppointmentsViewModel;
                    // Today plus five days at 17:00; with the 90-minute EndTime this gives the
                    // same 17:00–18:30 slot as the portal demo.
                    var tourDate = DateTime.Today.AddDays(5).AddHours(17);
                    var tourCourse = new AppointmentEntity
                    {
                        Id = "TOUR_DEMO_COURSE",
                        Titel = "Stressbewältigung & Achtsamkeit (Beispiel-Kurs)",
                        StartTime = tourDate,
                        EndTime = tourDate.AddMinutes(90),
                        IsGroupCourse = true,
                        MaxParticipants = 8,
                        CoursePrice = 120m,
                        PublishCourseOnline = true,
                        IsOnlineCourse = false,
                    };

                    // Practice settings are passed as a delegate and read when the window needs
                    // them; without an appointments view model, defaults are used.
                    _tourCourseParticipantsWindow = new CourseParticipantsWindow(
                        tourCourse, db, pdf, snack, () => apptVm?.GetPraxisSettings() ?? new PracticeSettingsModel(),
                        location: null, focusedSessionDate: tourDate, isTourDemo: true)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    };
                    _tourCourseParticipantsWindow.Show();
                    // This window gets 180 ms rather than 160 ms before its tour step starts.
                    await Task.Delay(180);
                }
                // Fenster-Schritte: das eigene Fenster zeigt den Schritt, kein PositionTour.
                TourOverlay.Visibility = Visibility.Collapsed;
                _tourRingShown = false;
                _tourBubblePlaced = false;
                _tourHoleRect = Rect.Empty;
                if (_activeTourStep == step && _tourCourseParticipantsWindow != null)
                {
                    try { _tourCourseParticipantsWindow.Activate(); } catch { /* ignore */ }
                    await _tourCourseParticipantsWindow.ShowTourStepAsync(step);
                }
                return;
            }
            else if (step.Target.StartsWith("med:"))
            {
                // Medication steps: "med:1", "med:2" and "med:3" pick demo kind 1 to 3; any other
                // "med:" target, such as "med:nav", passes 0.
                try { nav.Navigate(typeof(MedicationsPage)); } catch (Exception) { }
                await Task.Delay(100);
                var mVm = App.Services!.GetService(typeof(MedicationsViewModel)) as MedicationsViewModel;
                var medKind = step.Target == "med:1" ? 1 : step.Target == "med:2" ? 2 : step.Target == "med:3" ? 3 : 0;
                try { mVm?.EnsureTourDemoItems(medKind); } catch { /* ignore */ }
                await Task.Delay(60);      // let the editor populate before measuring
            }
            else if (step.Target == "appt:popup")
            {
                // Termin-Popup-Demo: der Termin-Editor wird mit Demo-Daten gefüllt und hervorgehoben –
                // ohne dass ein echter Termin gespeichert wird.
                try { nav.Navigate(typeof(AppointmentsPage)); } catch (Exception) { }
                // The appointments page is reached through reflection: when it has no SelectTab
                // method, GetMethod returns null and nothing is selected.
                await Task.Delay(100);
                var aPage = App.Services!.GetService(typeof(AppointmentsPage));
                try { aPage?.GetType().GetMethod("SelectTab")?.Invoke(aPage, new object[] { "calendar" }); } catch { /* ignore */ }
                var apptVm = App.Services!.GetService(typeof(AppointmentsViewModel)) as AppointmentsViewModel;
                // Fills the appointment editor with demo data; CloseTourDemoPopup in the cleanup
                // above closes it when the next step is not "appt:popup".
                try { apptVm?.OpenTourDemoPopup(); } catch { /* ignore */ }
                await Task.Delay(80);
            }
            else if (step.Target == "settings-google-cal")
            {
                // ★ Einstellungen öffnen + Demo-Kalender für den Kalenderintegration-Schritt bereitstellen.
                if (PraxismanagerV2.ViewModels.MainViewModel.CanOpenPage(typeof(SettingsPage)))
                {
                    // The email tab is selected first, then its control is searched in the visual
                    // tree, because the demo calendars have to exist before the card is measured.
                    nav.Navigate(typeof(SettingsPage));
                    await Task.Delay(120);
                    var sPage = App.Services!.GetService(typeof(SettingsPage)) as SettingsPage;
                    try { sPage?.SelectUltraTab("email"); } catch { /* ignore */ }
                    await Task.Delay(80);
                    // Demo-Kalender müssen vor dem Spotlight existieren.
                    var emailTab = FindVisualChild<SettingsEmailKalenderTab>(sPage);
                    try { emailTab?.EnableTourDemoCalendars(); } catch { /* ignore */ }
                    await Task.Delay(60);
                    try { FindTourTarget(step.Target)?.BringIntoView(); } catch { /* ignore */ }
                }
                else
                {
                    nav.Navigate(typeof(DashboardPage));
                    await Task.Delay(40);
                }
            }
            else if (step.Target == "settings-design")
            {
                // Design step: settings page, "design" tab, then the appearance card is scrolled
                // into view.
                if (PraxismanagerV2.ViewModels.MainViewModel.CanOpenPage(typeof(SettingsPage)))
                {
                    nav.Navigate(typeof(SettingsPage));
                    await Task.Delay(120);
                    var sPage = App.Services!.GetService(typeof(SettingsPage)) as SettingsPage;
                    try { sPage?.SelectUltraTab("design"); } catch { /* ignore */ }
                    await Task.Delay(80);
                    try { FindTourTarget(step.Target)?.BringIntoView(); } catch { /* ignore */ }
                }
                else
                {
                    nav.Navigate(typeof(DashboardPage));
                    await Task.Delay(40);
                }
            }
            else if (step.Target == "dashboard-today")
            {
                // Dashboard-Ziel: ohne Umweg über die Einstellungs-Seite.
                nav.Navigate(typeof(DashboardPage));
                // No permission check here; the dashboard is the fallback target of every other
                // branch.
                await Task.Delay(120);
                try { FindTourTarget(step.Target)?.BringIntoView(); } catch { /* ignore */ }
            }
            else if (step.Target == "settings-hilfe-release")
            {
                // Help step: settings page, "hilfe" tab, then the release-notes button is scrolled
                // into view.
                if (PraxismanagerV2.ViewModels.MainViewModel.CanOpenPage(typeof(SettingsPage)))
                {
                    nav.Navigate(typeof(SettingsPage));
                    await Task.Delay(120);
                    var sPage = App.Services!.GetService(typeof(SettingsPage)) as SettingsPage;
                    try { sPage?.SelectUltraTab("hilfe"); } catch { /* ignore */ }
                    await Task.Delay(80);
                    try { FindTourTarget(step.Target)?.BringIntoView(); } catch { /* ignore */ }
                }
                else
                {
                    nav.Navigate(typeof(DashboardPage));
                    await Task.Delay(40);
                }
            }
            else if (step.Target == "rooms" || step.Target == "online")
            {
                // For "rooms" and "online" the target string itself is passed as the tab key to
                // SelectTab.
                try { nav.Navigate(typeof(AppointmentsPage)); } catch (Exception) { }
                await Task.Delay(80);
                var aPage = App.Services!.GetService(typeof(AppointmentsPage));
                try { aPage?.GetType().GetMethod("SelectTab")?.Invoke(aPage, new object[] { step.Target }); } catch { /* ignore */ }
                await Task.Delay(40);
            }
            else if (step.Target == "settings-users" || step.Target == "settings-online" || step.Target == "settings-cloud" || step.Target == "settings-video" || step.Target == "settings-automation")
            {
                // ★ Einstellungen öffnen + den passenden Unter-Tab anzeigen, bevor der Spotlight misst.
                if (PraxismanagerV2.ViewModels.MainViewModel.CanOpenPage(typeof(SettingsPage)))
                {
                    nav.Navigate(typeof(SettingsPage));
                    await Task.Delay(120);
                    // Maps the step to a settings sub-tab: users to "team", online to "online",
                    // video to "microsoft", automation to "automation", and anything else, here
                    // only "settings-cloud", to "cloud".
                    var sTabKey = step.Target == "settings-users" ? "team" : step.Target == "settings-online" ? "online" : step.Target == "settings-video" ? "microsoft" : step.Target == "settings-automation" ? "automation" : "cloud";
                    try { (App.Services.GetService(typeof(SettingsPage)) as SettingsPage)?.SelectUltraTab(sTabKey); } catch { /* ignore */ }
                    await Task.Delay(60);
                    try { FindTourTarget(step.Target)?.BringIntoView(); } catch { /* ignore */ }
                }
                else
                {
                    nav.Navigate(typeof(DashboardPage));
                    await Task.Delay(40);
                }
            }
            // ★ Feature-Tour: Online-Buchung-Unter-Tab (Einstellungen) öffnen. Das Ziel kennt auch
            //    einen Unter-Tab-Bereich ("ob:<SubTab>:<Name>").
            else if (step.Target.StartsWith("ob:"))
            {
                // Target form "ob:X:Y" selects online sub-tab X and scrolls element Y into view.
                // "ob:" alone splits into "ob" and an empty part, so SelectSubTab receives an
                // empty string.
                if (PraxismanagerV2.ViewModels.MainViewModel.CanOpenPage(typeof(SettingsPage)))
                {
                    nav.Navigate(typeof(SettingsPage));
                    await Task.Delay(120);
                    var sPage = App.Services!.GetService(typeof(SettingsPage)) as SettingsPage;
                    try { sPage?.SelectUltraTab("online"); } catch { /* ignore */ }
                    await Task.Delay(60);
                    var obParts = step.Target.Split(':');
                    var onlineTab = sPage == null ? null : FindVisualChild<SettingsOnlineBuchungTab>(sPage);
                    try { onlineTab?.SelectSubTab(obParts.Length > 1 ? obParts[1] : ""); } catch { /* ignore */ }
                    await Task.Delay(80);
                    try
                    {
                        // Only a non-empty third part is looked up; FindName searches the online
                        // tab's own namescope.
                        if (obParts.Length > 2 && !string.IsNullOrEmpty(obParts[2]))
                            (onlineTab?.FindName(obParts[2]) as FrameworkElement)?.BringIntoView();
                    }
                    catch { /* ignore */ }
                    await Task.Delay(40);
                }
                else
                {
                    nav.Navigate(typeof(DashboardPage));
                    await Task.Delay(40);
                }
            }
            else if (step.Target.StartsWith("inv:"))
            {
                // ★ Diese Ziele leben in der Rechnungsverwaltung.
                if (MainViewModel.CanOpenPage(typeof(InvoicesPage)))
                {
                    // Invoice steps wait 150 ms for the page, then scroll the named button into
                    // view before the target wait below.
                    nav.Navigate(typeof(InvoicesPage));
                    await Task.Delay(150);
                    try { FindTourTarget(step.Target)?.BringIntoView(); } catch { /* ignore */ }
                    await Task.Delay(60);
                }
                else
                {
                    nav.Navigate(typeof(DashboardPage));
                    await Task.Delay(40);
                }
            }
            else if (step.Target.StartsWith("acc:"))
            {
                // ★ Buchhaltungs-Ziele leben in der Buchhaltung — dort den passenden Reiter auswählen.
                if (MainViewModel.CanOpenPage(typeof(AccountingPage)))
                {
                    // Accounting tab choice: "acc:out" selects AccTabOutbox, "acc:dunning" selects
                    // AccTabDunning, and any other second part, or none, selects AccTabHeld.
                    nav.Navigate(typeof(AccountingPage));
                    await Task.Delay(150);
                    {
                        var acct = step.Target.Split(':');
                        var accPage = App.Services!.GetService(typeof(AccountingPage)) as AccountingPage;
                        try
                        {
                            var accTabName = acct.Length > 1 && acct[1] == "out" ? "AccTabOutbox"
                                           : acct.Length > 1 && acct[1] == "dunning" ? "AccTabDunning"
                                           : "AccTabHeld";
                            if (accPage?.FindName(accTabName) is System.Windows.Controls.TabItem accTab) accTab.IsSelected = true;
                        }
                        catch { /* ignore */ }
                    }
                    await Task.Delay(100);
                    try { FindTourTarget(step.Target)?.BringIntoView(); } catch { /* ignore */ }
                    await Task.Delay(40);
                }
                else
                {
                    nav.Navigate(typeof(DashboardPage));
                    await Task.Delay(40);
                }
            }
            else if (step.Target.StartsWith("an:"))
            {
                // ★ Reiter-Ziel: die Anamnese-Seite öffnen + den passenden Reiter auswählen.
                if (MainViewModel.CanOpenPage(typeof(AnamneseInboxPage)))
                {
                    // Anamnesis steps: the page opens, the tab named after the second part is
                    // selected, and the element named by the third part is scrolled into view.
                    nav.Navigate(typeof(AnamneseInboxPage));
                    await Task.Delay(120);
                    {
                        var anParts = step.Target.Split(':');
                        var anPage = App.Services!.GetService(typeof(AnamneseInboxPage)) as AnamneseInboxPage;
                        try
                        {
                            if (anParts.Length > 1 && anParts[1].Length > 0)
                            {
                                // The tab name is built from the second part with its first letter
                                // upper-cased: "an:inbox:X" gives "AnamneseTabInbox". The Length
                                // check above keeps the index and range valid.
                                string tabName = "AnamneseTab" + char.ToUpper(anParts[1][0]) + anParts[1][1..];
                                // Hauptthema-Reiter zuerst, falls der Ziel-Reiter dazu gehört.
                                if (tabName == "AnamneseTabInbox" || tabName == "AnamneseTabRequests" || tabName == "AnamneseTabBuilder")
                                {
                                    // Inbox, Requests and Builder sit under the anamnesis topic
                                    // tab, so that outer tab is selected first to make the inner
                                    // tab reachable.
                                    if (anPage?.FindName("AddonTopicAnamnese") is System.Windows.Controls.TabItem topic) topic.IsSelected = true;
                                }
                                if (anPage?.FindName(tabName) is System.Windows.Controls.TabItem targetTab) targetTab.IsSelected = true;
                            }
                        }
                        catch { /* ignore */ }
                        await Task.Delay(80);
                        try { if (anParts.Length > 2 && anParts[2].Length > 0) (anPage?.FindName(anParts[2]) as FrameworkElement)?.BringIntoView(); } catch { /* ignore */ }
                        await Task.Delay(40);
                    }
                }
                else
                {
                    nav.Navigate(typeof(DashboardPage));
                    await Task.Delay(40);
                }
            }
            else if (step.Target.StartsWith("pt:"))
            {
                // Patient steps wait 140 ms, longer than most pages, before the demo patient and
                // its tab are prepared.
                nav.Navigate(typeof(PatientsPage));
                await Task.Delay(140);
                {
                    var pp = step.Target.Split(':');
                    var ptPage = App.Services!.GetService(typeof(PatientsPage)) as PatientsPage;
                    try
                    {
                        var pVm2 = ((ptPage?.DataContext) ?? App.Services!.GetService(typeof(PatientsViewModel))) as PatientsViewModel;
                        if (pVm2 != null)
                        {
                            // "pt:passcard-header" asks the view model for the "passcard" tab;
                            // other second parts are passed unchanged, and a target without one
                            // passes an empty string.
                            var wantTab = pp.Length > 1 ? (pp[1] == "passcard-header" ? "passcard" : pp[1]) : "";
                            await pVm2.EnsureTourPatientAndTabAsync(wantTab);
                        }
                        // UpdateLayout runs layout synchronously, so the tab items and their
                        // content have sizes before they are selected and searched.
                        ptPage?.UpdateLayout();
                        // Second part to tab item: track, med, erstellen, labor and begleiter pick
                        // their own tabs; passcard-header and actions pick the overview tab;
                        // anything else, including no second part, picks the anamnesis tab.
                        var ptTabName = pp.Length > 1 && pp[1] == "track" ? "PatientTimelineTabItem"
                                      : pp.Length > 1 && pp[1] == "med" ? "PatientMedikamenteTabItem"
                                      : pp.Length > 1 && pp[1] == "erstellen" ? "PatientErstellenTabItem"
                                      : pp.Length > 1 && pp[1] == "labor" ? "PatientLaborTabItem"
                                      : pp.Length > 1 && pp[1] == "begleiter" ? "PatientBegleiterTabItem"
                                      : (pp.Length > 1 && (pp[1] == "passcard-header" || pp[1] == "actions") ? "PatientOverviewTabItem" : "PatientAnamneseTabItem");
                        if (ptPage?.FindName(ptTabName) is System.Windows.Controls.TabItem tabItem)
                        {
                            tabItem.IsSelected = true;
                            ptPage?.UpdateLayout();
                        }
                    }
                    catch { }
                    await Task.Delay(100);
                    try
                    {
                        if (pp.Length > 2 && pp[2].Length > 0)
                        {
                            // Only three-part targets name an element inside a tab;
                            // FindPatientTabElement searches the tab control matching the second
                            // part.
                            var target = FindPatientTabElement(ptPage, pp[1], pp[2]);
                            target?.BringIntoView();
                            ptPage?.UpdateLayout();
                        }
                    }
                    catch { }
                    await Task.Delay(40);
                }
            }
            else if (step.Target.StartsWith("nav:") || step.Target == "users" || step.Target == "")
            {
                // Sidebar targets, "users" and the empty target all start from the dashboard;
                // their elements live in the navigation, not in a page.
                nav.Navigate(typeof(DashboardPage));
                await Task.Delay(40);
            }
            // Polls up to about 900 ms for the target to become visible with a size; timing out is
            // silent and positioning goes ahead regardless.
            await WaitForTourTargetAsync(step, 900);
            // A newer step may have arrived during the wait; only the latest step positions the
            // overlay.
            if (_activeTourStep != step) return;
            // Place the ring + bubble only after the layout has settled (WPF has measured the brand-new page)
            await Dispatcher.InvokeAsync(() => PositionTour(step, true), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T; each child is tested
        /// before its own children and before its next sibling. The parent itself is never tested,
        /// and a null parent gives null.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null) return null;
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match) return match;
                var found = FindVisualChild<T>(child);
                if (found != null) return found;
            }
            return null;
        }

        // Sucht im passenden Tab der Patienten-Seite das Element `name`.
        // `kind` ist "track" | "med" | "erstellen" | "labor" | "begleiter"; sonst der Anamnese-Tab.
        private static FrameworkElement? FindPatientTabElement(PatientsPage? page, string kind, string name)
        {
            // Picks the tab control by kind ("track", "med", "erstellen", "labor", "begleiter",
            // otherwise the anamnesis tab) and looks the name up in that control's namescope; a
            // missing page or tab gives null.
            if (page == null) return null;
            FrameworkElement? root = kind switch
            {
                "track"     => FindVisualChild<PatientTimelineTab>(page),
                "med"       => FindVisualChild<PatientMedikamenteTab>(page),
                "erstellen" => FindVisualChild<PatientErstellenTab>(page),
                "labor"     => FindVisualChild<PatientLaborTab>(page),
                "begleiter" => FindVisualChild<PatientBegleiterTab>(page),
                _           => FindVisualChild<PatientAnamneseTab>(page)
            };
            return root?.FindName(name) as FrameworkElement;
        }

        /// <summary>
        /// Maps a target string to an element. Exact strings are tested before the prefix checks on
        /// purpose: "med:nav", "pt:med" and the two "pt:erstellen:" targets would otherwise fall
        /// into the generic prefix rules. A null result makes PositionTour centre the bubble.
        /// </summary>
        private FrameworkElement? FindTourTarget(string target)
        {
            var vm = DataContext as MainViewModel;
            if (target == "course:tab-toolbar")
            {
                var appCourses = App.Services?.GetService(typeof(AppointmentsPage)) as AppointmentsPage;
                return appCourses?.FindName("CoursesFilterToolbar") as FrameworkElement;
            }
            if (target == "course:tab-card")
            {
                // Hervorhebung um die ERSTE Kurs-Card in der Liste; ohne Kurse: die Filterleiste.
                var appCourses = App.Services?.GetService(typeof(AppointmentsPage)) as AppointmentsPage;
                // The first Card found inside the course list; with no courses shown, the filter
                // toolbar is highlighted instead.
                var firstCard = FindVisualChild<Wpf.Ui.Controls.Card>(appCourses?.FindName("CoursesListItemsControl") as DependencyObject);
                return firstCard ?? (appCourses?.FindName("CoursesFilterToolbar") as FrameworkElement);
            }
            if (target == "course:popup-left")
            {
                return (App.Services?.GetService(typeof(AppointmentsPage)) as AppointmentsPage)?.FindName("AppointmentPopupScrollViewer") as FrameworkElement;
            }
            // All three popup tab steps highlight the same right-hand panel; the "course:" branch
            // of ShowTourStepCoreAsync has already switched that panel to the right tab.
            if (target == "course:popup-settings" || target == "course:popup-participants" || target == "course:popup-notes")
            {
                var appCourses = App.Services?.GetService(typeof(AppointmentsPage)) as AppointmentsPage;
                return appCourses?.FindName("CourseRightPanelRoot") as FrameworkElement;
            }
            // Checked before the generic "med:" rule, which would otherwise build the name
            // "MedicationsTabnavEditor".
            if (target == "med:nav")
            {
                var mPage = App.Services?.GetService(typeof(MedicationsPage)) as MedicationsPage;
                return mPage?.FindName("MedicationsNavBorder") as FrameworkElement;
            }
            if (target.StartsWith("med:"))
            {
                var mPage = App.Services?.GetService(typeof(MedicationsPage)) as MedicationsPage;
                // Builds the editor name from the text after "med:": "med:2" looks up
                // "MedicationsTab2Editor".
                return mPage?.FindName("MedicationsTab" + target.Substring(4) + "Editor") as FrameworkElement;
            }
            // "pt:med" has only two parts, so the generic "pt:" rule would return null; this looks
            // for the status card and falls back to the tab header.
            if (target == "pt:med")
            {
                var ptPage = App.Services?.GetService(typeof(PatientsPage)) as PatientsPage;
                return FindPatientTabElement(ptPage, "med", "PatientMedikamenteStatusCard") ?? (ptPage?.FindName("PatientMedikamenteTabItem") as FrameworkElement);
            }
            if (target == "pt:erstellen:rezept")
            {
                var ptPage = App.Services?.GetService(typeof(PatientsPage)) as PatientsPage;
                return FindPatientTabElement(ptPage, "erstellen", "ErstellenRezeptCard") ?? (ptPage?.FindName("PatientErstellenTabItem") as FrameworkElement);
            }
            if (target == "pt:erstellen:plan")
            {
                var ptPage = App.Services?.GetService(typeof(PatientsPage)) as PatientsPage;
                return FindPatientTabElement(ptPage, "erstellen", "ErstellenPlanCard") ?? (ptPage?.FindName("PatientErstellenTabItem") as FrameworkElement);
            }
            if (target == "pt:erstellen")
                return (App.Services?.GetService(typeof(PatientsPage)) as PatientsPage)?.FindName("PatientErstellenTabItem") as FrameworkElement;
            if (target == "pt:labor")
                return (App.Services?.GetService(typeof(PatientsPage)) as PatientsPage)?.FindName("PatientLaborTabItem") as FrameworkElement;
            if (target == "pt:begleiter")
                return (App.Services?.GetService(typeof(PatientsPage)) as PatientsPage)?.FindName("PatientBegleiterButton") as FrameworkElement;
            if (target == "pt:spickzettel")
                return (App.Services?.GetService(typeof(PatientsPage)) as PatientsPage)?.FindName("PatientSpickzettelButton") as FrameworkElement;
            if (target == "pt:actions")
                return (App.Services?.GetService(typeof(PatientsPage)) as PatientsPage)?.FindName("QuickActionToggle") as FrameworkElement;
            if (target == "pt:passcard-header")
                return (App.Services?.GetService(typeof(PatientsPage)) as PatientsPage)?.FindName("PatientPassCardHeaderButton") as FrameworkElement;
            if (target == "settings-passcards")
            {
                // ★ Tour-Schritt: Einstellungen → Pass-Card-Verwaltung (eigener Root im Pass-Card-Tab).
                var sPage = App.Services?.GetService(typeof(SettingsPage)) as SettingsPage;
                var passTab = FindVisualChild<SettingsPassCardsTab>(sPage);
                // Prefers the root inside the pass-card tab and falls back to the page's tab
                // control when that tab is not in the visual tree.
                return (passTab?.FindName("PassCardsSettingsRoot") as FrameworkElement)
                       ?? (sPage?.FindName("PassCardsTabControl") as FrameworkElement);
            }
            if (target == "dashboard-today")
                return (App.Services?.GetService(typeof(DashboardPage)) as DashboardPage)?.FindName("DashboardTodayBriefingButton") as FrameworkElement;
            if (target == "settings-design")
            {
                // Design-Karte in der Einstellungsseite hervorheben.
                var sPage = App.Services?.GetService(typeof(SettingsPage)) as SettingsPage;
                var designTab = FindVisualChild<SettingsDesignTab>(sPage);
                return designTab?.FindName("AppearanceDesignCard") as FrameworkElement;
            }
            if (target == "settings-google-cal")
            {
                // ★ Feature-Tour: Kalenderintegration in den Einstellungen hervorheben.
                var sPage = App.Services?.GetService(typeof(SettingsPage)) as SettingsPage;
                var emailTab = FindVisualChild<SettingsEmailKalenderTab>(sPage);
                return emailTab?.FindName("CalendarIntegrationCard") as FrameworkElement;
            }
            if (target == "appt:popup")
            {
                var aPage = App.Services?.GetService(typeof(AppointmentsPage)) as AppointmentsPage;
                return aPage?.FindName("AppointmentPopupCard") as FrameworkElement;
            }
            if (target == "settings-hilfe-release")
            {
                // ★ Feature-Tour: Release-Hinweise in den Einstellungen.
                var sPage = App.Services?.GetService(typeof(SettingsPage)) as SettingsPage;
                var hilfeTab = FindVisualChild<SettingsHilfeTab>(sPage);
                return hilfeTab?.FindName("ReleaseNotesButton") as FrameworkElement;
            }
            // ★ Feature-Tour: Ziele im Online-Buchung-Tab der Einstellungen.
            //    "ob:<SubTab>:OnlineSubTabStrip" = die Unter-Tab-Leiste, "ob:<SubTab>:<Name>" = eine Karte darin.
            if (target.StartsWith("ob:"))
            {
                var obParts = target.Split(':');
                // Fewer than three parts, or an empty third part, means no element to highlight.
                if (obParts.Length < 3 || string.IsNullOrEmpty(obParts[2])) return null;
                var sPage = App.Services?.GetService(typeof(SettingsPage)) as SettingsPage;
                var onlineTab = FindVisualChild<SettingsOnlineBuchungTab>(sPage);
                // The special name highlights the strip of sub-tab headers: the TabPanel in the
                // TabControl's template, which FindName cannot reach.
                if (obParts[2] == "OnlineSubTabStrip")
                {
                    var subTabs = (onlineTab?.FindName("OnlineSubTabs") as System.Windows.Controls.TabControl);
                    return subTabs == null ? null : FindVisualChild<System.Windows.Controls.Primitives.TabPanel>(subTabs);
                }
                return onlineTab?.FindName(obParts[2]) as FrameworkElement;
            }
            // ★ Navigations-Ziele — je ein einzelner Sidebar-Eintrag (NavigationViewItem).
            if (target == "nav:invoices")
            {
                if (vm == null) return null;
                // Sidebar targets search the view model's NavigationItems for the entry whose
                // TargetPageType matches; without a MainViewModel there is no result.
                return vm.NavigationItems.OfType<NavigationViewItem>()
                         .FirstOrDefault(i => i.TargetPageType == typeof(InvoicesPage));
            }
            if (target == "nav:accounting")
            {
                if (vm == null) return null;
                return vm.NavigationItems.OfType<NavigationViewItem>()
                         .FirstOrDefault(i => i.TargetPageType == typeof(AccountingPage));
            }
            // ★ Ziele innerhalb der Rechnungsverwaltung — einzelne Buttons.
            if (target.StartsWith("inv:"))
            {
                var invPage = App.Services?.GetService(typeof(InvoicesPage)) as InvoicesPage;
                // Everything after "inv:" is the element name: "inv:X" looks up X on the invoices
                // page.
                return invPage?.FindName(target.Substring(4)) as FrameworkElement;
            }
            // ★ Ziele innerhalb der Buchhaltung — Reiter oder Button.
            if (target.StartsWith("acc:"))
            {
                var aparts = target.Split(':');
                // Accounting targets need a third part naming the element; the second part only
                // chooses the tab in ShowTourStepCoreAsync.
                if (aparts.Length < 3 || string.IsNullOrEmpty(aparts[2])) return null;
                var accPage = App.Services?.GetService(typeof(AccountingPage)) as AccountingPage;
                return accPage?.FindName(aparts[2]) as FrameworkElement;
            }
            // ★ Navigations-Ziel (Ultra-Tour): der Sidebar-Eintrag des Anamnese-Cockpits.
            if (target == "nav:anamnese")
            {
                if (vm == null) return null;
                return vm.NavigationItems.OfType<NavigationViewItem>()
                         .FirstOrDefault(i => i.TargetPageType == typeof(AnamneseInboxPage));
            }
            // ★ Ziele innerhalb der Anamnese-Seite.
            if (target.StartsWith("an:"))
            {
                var apartsA = target.Split(':');
                // Same three-part rule as accounting: the third part is the element name on the
                // anamnesis page.
                if (apartsA.Length < 3 || string.IsNullOrEmpty(apartsA[2])) return null;
                var anPage = App.Services?.GetService(typeof(AnamneseInboxPage)) as AnamneseInboxPage;
                return anPage?.FindName(apartsA[2]) as FrameworkElement;
            }
            // Patienten-Seite — Element im gewählten Tab; wird nur aufgelöst, wenn die Seite navigiert + der Tab ausgewählt ist.
            if (target.StartsWith("pt:"))
            {
                var parts = target.Split(':');
                // Generic patient targets need three parts; two-part patient targets are handled
                // by the exact matches earlier in this method.
                if (parts.Length < 3 || string.IsNullOrEmpty(parts[2])) return null;
                var ptPage = App.Services?.GetService(typeof(PatientsPage)) as PatientsPage;
                return FindPatientTabElement(ptPage, parts[1], parts[2]);
            }
            // The rest are fixed names: top-bar elements of this window, sidebar entries and
            // settings or appointment tabs.
            switch (target)
            {
                case "cloud":  return TourCloudIndicator;
                case "avatar": return TourAvatarButton;
                case "bell":   return TourBellButton;
                // ★ Nachrichten-Navigation: den Seiten-Eintrag hervorheben.
                case "chat":
                    if (vm == null) return null;
                    return vm.NavigationItems.OfType<NavigationViewItem>()
                             .FirstOrDefault(i => i.TargetPageType == typeof(ChatPage));
                // ★ Ultra-Einstellungen liegen in Unter-Tabs – den passenden Tab anzielen.
                case "settings-users":
                case "settings-cloud":
                case "settings-video":
                case "settings-online":
                case "settings-automation":
                    var sPage = App.Services?.GetService(typeof(SettingsPage)) as SettingsPage;
                    // Settings targets map to their sub-tab headers; "settings-cloud" reaches
                    // UltraCloudSubTab through the final else branch.
                    var tabName = target == "settings-users" ? "UltraTeamSubTab" : target == "settings-online" ? "UltraOnlineSubTab" : target == "settings-video" ? "UltraMicrosoftSubTab" : target == "settings-automation" ? "UltraAutomationSubTab" : "UltraCloudSubTab";
                    return sPage?.FindName(tabName) as FrameworkElement;
                case "users":
                    if (vm == null) return null;
                    // "users" highlights the settings entry in the footer items, not in the main
                    // navigation list.
                    return vm.FooterNavigationItems.OfType<NavigationViewItem>()
                             .FirstOrDefault(i => i.TargetPageType == typeof(SettingsPage));
                case "rooms":
                case "online":
                    var appP = App.Services?.GetService(typeof(AppointmentsPage)) as AppointmentsPage;
                    return appP?.FindName(target == "rooms" ? "RoomsTabItem" : "OnlinePortalTabItem") as FrameworkElement;
                // Unknown targets, including the empty string, return null and get the centred
                // bubble.
                default: return null;
            }
        }

        /// <summary>
        /// Polls every 40 ms until the target is visible with a non-zero size, then waits another
        /// 30 ms for layout. With maxMs 900 that is at most 23 lookups (waited 0, 40, … 880) before
        /// it gives up without an error.
        /// </summary>
        private async Task WaitForTourTargetAsync(UltraTourStep step, int maxMs)
        {
            int waited = 0;
            while (waited < maxMs)
            {
                var el = FindTourTarget(step.Target);
                if (el != null && el.IsVisible && el.ActualWidth > 0 && el.ActualHeight > 0)
                {
                    await Task.Delay(30);
                    return;
                }
                // catch-all targets ("") : no element to wait for
                if (string.IsNullOrEmpty(step.Target)) { return; }
                await Task.Delay(40);
                waited += 40;
            }
        }

        private void PositionTour(UltraTourStep step, bool animate = false)
        {
            // The overlay size is the coordinate space for the hole and bubble; before the overlay
            // has been measured, the window size is used.
            double w = TourOverlay.ActualWidth;
            double h = TourOverlay.ActualHeight;
            if (w <= 0 || h <= 0) { w = ActualWidth; h = ActualHeight; }
            var fullRect = new RectangleGeometry(new Rect(0, 0, w, h));

            // Measure the bubble the same way it will be rendered.
            TourBubble.Measure(new Size(TourBubble.Width, double.PositiveInfinity));
            // The bubble's width is fixed, and its height is the measured height but at least 160,
            // so placement keeps room for the tallest content.
            double bubbleW = TourBubble.Width;
            double bubbleH = Math.Max(TourBubble.DesiredSize.Height, 160);

            FrameworkElement? el = FindTourTarget(step.Target);
            Rect target = Rect.Empty;
            // Hidden or zero-sized elements count as no target. The corners are transformed into
            // overlay coordinates and the rectangle grows 6 px on each side: an element of 100 by
            // 40 at (200, 50) becomes (194, 44) with size 112 by 52.
            if (el != null && el.IsVisible && el.ActualWidth > 0 && el.ActualHeight > 0)
            {
                try
                {
                    var tl = el.TransformToVisual(TourOverlay).Transform(new Point(0, 0));
                    var br = el.TransformToVisual(TourOverlay).Transform(new Point(el.ActualWidth, el.ActualHeight));
                    target = new Rect(tl, br);
                    target.Inflate(6, 6);          // a little breathing room around the glow
                }
                catch { target = Rect.Empty; }
            }

            // Targetless steps: whole screen dimmed, no ring, bubble centered.
            if (target.IsEmpty)
            {
                TourDimPath.Data = fullRect;       // whole screen dimmed, no cut-out
                TourHighlightRing.Visibility = Visibility.Collapsed;
                _tourRingShown = false;
                // Example for the centred bubble: a 360 by 200 bubble in a 1200 by 800 overlay
                // goes to (420, 300); the top never goes above 20.
                _tourHoleRect = Rect.Empty;
                // Bubble sits dead center.
                MoveTour(TourBubble, (w - bubbleW) / 2.0, Math.Max(20, (h - bubbleH) / 2.0), animate);
                return;
            }

            // When animating from an earlier hole, the new geometry starts at the old rectangle so
            // the animation below can slide it to the new one; otherwise it starts at the target.
            var holeGeo = new RectangleGeometry(animate && !_tourHoleRect.IsEmpty ? _tourHoleRect : target, 12, 12);
            // Dim everything except the rounded hole around the target.
            TourDimPath.Data = new CombinedGeometry(GeometryCombineMode.Exclude, fullRect, holeGeo);
            if (animate && !_tourHoleRect.IsEmpty)
            {
                holeGeo.BeginAnimation(
                    RectangleGeometry.RectProperty,
                    new System.Windows.Media.Animation.RectAnimation(target, TimeSpan.FromMilliseconds(320))
                    {
                        EasingFunction = new System.Windows.Media.Animation.CubicEase
                        {
                            EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                        }
                    });
            }
            // Remembered as the start of the next animated move; it is reset to empty whenever the
            // overlay is hidden or no target is found.
            _tourHoleRect = target;

            // Animation is used only when the caller asked for it and the ring was already
            // visible; a ring appearing for the first time jumps into place.
            bool ringAnim = animate && _tourRingShown;
            TourHighlightRing.Visibility = Visibility.Visible;
            _tourRingShown = true;
            AnimateProp(TourHighlightRing, WidthProperty,  target.Width,  ringAnim);
            AnimateProp(TourHighlightRing, HeightProperty, target.Height, ringAnim);
            AnimateProp(TourHighlightRing, Canvas.LeftProperty, target.X, ringAnim);
            AnimateProp(TourHighlightRing, Canvas.TopProperty,  target.Y, ringAnim);

            // Smart bubble placement - pick the most spacious valid region.
            const double gap = 18, pad = 12;
            // A target counts as a left-panel element when it starts within 360 px of the left
            // edge and is under 400 px wide; such targets get the bubble to their right if it
            // fits.
            bool targetOnLeft = target.X < 360 && target.Width < 400;
            // Each room check adds the 18 px gap and requires 12 px padding to the overlay edge.
            bool roomBelow = target.Bottom + gap + bubbleH <= h - pad;
            bool roomAbove = target.Top - gap - bubbleH >= pad;
            bool roomRight = target.Right + gap + bubbleW <= w - pad;
            bool roomLeft = target.Left - gap - bubbleW >= pad;

            double left, top;
            // Placement order: right of a left-panel target, below, above, either side (preferring
            // the wider side when both fit), and finally the side with the most space even if the
            // bubble does not fit.
            if (targetOnLeft && roomRight)
            {
                // Left-panel element - put the bubble to its right, vertically balanced.
                left = target.Right + gap;
                top = target.Y + target.Height / 2.0 - bubbleH / 2.0;
            }
            else if (roomBelow)
            {
                left = target.X + target.Width / 2.0 - bubbleW / 2.0;
                top = target.Bottom + gap;
            }
            else if (roomAbove)
            {
                left = target.X + target.Width / 2.0 - bubbleW / 2.0;
                top = target.Top - bubbleH - gap;
            }
            else if (roomRight || roomLeft)
            {
                // Side space only.
                left = roomRight ? target.Right + gap : target.Left - bubbleW - gap;
                // if both fit pick the roomier side
                if (roomRight && roomLeft) left = target.Left >= w - target.Right ? target.Left - bubbleW - gap : target.Right + gap;
                // Side placement centres the bubble vertically on the target; the clamp at the end
                // keeps it inside the window.
                top = target.Y + target.Height / 2.0 - bubbleH / 2.0;
            }
            else
            {
                // Not enough space anywhere - put the bubble on the side with the most room.
                double spaceTop = target.Top, spaceBottom = h - target.Bottom, spaceLeft = target.Left, spaceRight = w - target.Right;
                // Fallback compares the larger vertical gap with the larger horizontal gap and
                // puts the bubble next to the target on that axis, on the side with more space.
                double bestVertical = Math.Max(spaceTop, spaceBottom), bestHorizontal = Math.Max(spaceLeft, spaceRight);
                if (bestHorizontal > bestVertical)
                {
                    left = spaceLeft >= spaceRight ? target.Left - bubbleW - gap : target.Right + gap;
                    top = target.Y + target.Height / 2.0 - bubbleH / 2.0;
                }
                else
                {
                    left = target.X + target.Width / 2.0 - bubbleW / 2.0;
                    top = spaceTop >= spaceBottom ? target.Top - bubbleH - gap : target.Bottom + gap;
                }
            }

            // Clamp inside the window.
            left = Math.Max(12, Math.Min(left, w - bubbleW - 12));
            // The clamp overrides every rule above. Example: in a 1200 by 800 overlay with a 360
            // by 200 bubble, a computed left of 1000 becomes 828 (1200 − 360 − 12) and a top of
            // −30 becomes 12.
            top = Math.Max(12, Math.Min(top, h - bubbleH - 12));
            MoveTour(TourBubble, left, top, animate);
        }

        /// <summary>
        /// Moves the bubble through Canvas.Left and Canvas.Top; it animates only after the bubble
        /// has been placed once, and marks it placed afterwards.
        /// </summary>
        private void MoveTour(FrameworkElement el, double left, double top, bool animate)
        {
            bool anim = animate && _tourBubblePlaced;
            AnimateProp(el, Canvas.LeftProperty, left, anim);
            AnimateProp(el, Canvas.TopProperty, top, anim);
            _tourBubblePlaced = true;
        }

        /// <summary>
        /// Without animation, the running animation is removed before SetValue; an animation still
        /// holding the property would otherwise keep overriding the new local value.
        /// </summary>
        private static void AnimateProp(UIElement el, DependencyProperty prop, double to, bool animate)
        {
            if (animate)
            {
                // The animation has no From value, so it starts from the current, possibly still
                // animating, value and eases out over 320 ms.
                el.BeginAnimation(prop, new System.Windows.Media.Animation.DoubleAnimation(to, TimeSpan.FromMilliseconds(320))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                });
            }
            else
            {
                el.BeginAnimation(prop, null);
                el.SetValue(prop, to);
            }
        }

        /// <summary>
        /// Opening the chat page counts as reading: the unread counter and flag are cleared and the
        /// seen time is stored locally and in NotificationStateStore.
        /// </summary>
        private void RootNavigation_SelectionChanged(NavigationView sender, RoutedEventArgs args)
        {
            var selected = sender.SelectedItem as NavigationViewItem;
            if (selected != null && selected.TargetPageType == typeof(ChatPage))
            {
                var vm = DataContext as MainViewModel;
                if (vm != null)
                {
                    vm.UnreadChatMessagesCount = 0;
                    vm.HasUnreadChatMessages = false;
                    AppSession.LastSeenChatTimestamp = DateTime.Now;
                    NotificationStateStore.SetChatDefaultSeen(DateTime.Now);
                }
            }
        }

        private void GlobalSearchOverlayGrid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reads Visibility rather than the event's new value. Focus is deferred to Input
            // priority so it runs after the overlay has been laid out.
            if (GlobalSearchOverlayGrid.Visibility == Visibility.Visible)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    (FindName("TxtGlobalSearch") as Wpf.Ui.Controls.TextBox)?.Focus();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Handled in order: shield dismissal, Alt+D, Ctrl+F, Ctrl+Space, Esc. While the shield is
        /// visible, Esc, Enter and Space only dismiss it and do not reach the shortcuts below.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // Sperrfenster: Enter, Esc oder Leertaste heben es auf.
            if (InactivityShieldOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape || e.Key == Key.Return || e.Key == Key.Space)
                {
                    DismissInactivityShield();
                    e.Handled = true;
                    return;
                }
            }

            // Alt+D schaltet den Diskretionsmodus um.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.D && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                ToggleDiscretionMode();
                e.Handled = true;
                return;
            }

            // Ctrl+F is only marked handled when the DataContext is a MainViewModel; otherwise the
            // key continues to the focused control.
            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (DataContext is MainViewModel vm)
                {
                    vm.OpenGlobalSearchCommand.Execute(null);
                    e.Handled = true;
                    return;
                }
            }
            // ★ Strg+Leertaste öffnet die Favoriten.
            if (e.Key == Key.Space && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (DataContext is MainViewModel vmF)
                {
                    PraxismanagerV2.Views.Windows.FavoritesWindow.ShowFor(this, vmF);
                    e.Handled = true;
                    return;
                }
            }
            // Esc schließt die globale Suche.
            if (e.Key == Key.Escape)
            {
                // Esc is handled only while the global search is open; in every other case it
                // keeps going to the focused control.
                if (DataContext is MainViewModel vm)
                {
                    if (vm.IsGlobalSearchVisible)
                    {
                        vm.CloseGlobalSearchCommand.Execute(null);
                        e.Handled = true;
                    }
                }
            }
        }

        private void BtnDiscretionToggle_Click(object sender, RoutedEventArgs e)
        {
            // Both the toolbar button and the badge flip the app-wide mode; the visuals update
            // through OnDiscretionModeChanged.
            ToggleDiscretionMode();
        }

        private void DiscretionBadge_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Marked handled before toggling so the click does not also reach elements under the
            // badge.
            e.Handled = true;
            ToggleDiscretionMode();
        }

        /// <summary>
        /// Public so other code can switch the mode; it only flips the app-wide flag, and the
        /// window reacts through the DiscretionModeChanged event.
        /// </summary>
        public void ToggleDiscretionMode()
        {
            App.SetDiscretionMode(!App.IsDiscretionModeActive);
        }

        /// <summary>
        /// The event may be raised off the UI thread, so the visual update is queued on this
        /// window's dispatcher.
        /// </summary>
        private void OnDiscretionModeChanged(bool active)
        {
            Dispatcher.InvokeAsync(() => UpdateDiscretionVisuals(active));
        }

        /// <summary>
        /// Each navigation re-applies the blur to the new page, because the blur is set on the page
        /// element and not on the frame.
        /// </summary>
        private void RootNavigation_Navigated(NavigationView sender, NavigatedEventArgs args)
        {
            UpdateDiscretionPageBlur(App.IsDiscretionModeActive, args.Page as FrameworkElement);
        }

        private void UpdateDiscretionVisuals(bool active)
        {
            try
            {
                // Eye-off icon and badge while active; eye icon and no badge otherwise.
                DiscretionToggleIcon.Symbol = active ? SymbolRegular.EyeOff24 : SymbolRegular.Eye24;
                DiscretionActiveBadge.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
                if (active)
                {
                    // Resource references keep the button in step with later theme changes; the
                    // active branch sets a fixed white foreground, which the inactive branch
                    // replaces with a resource reference again.
                    BtnDiscretionToggle.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "NdAccentBrush");
                    BtnDiscretionToggle.Foreground = Brushes.White;
                }
                else
                {
                    BtnDiscretionToggle.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ControlFillColorDefaultBrush");
                    BtnDiscretionToggle.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextFillColorPrimaryBrush");
                }
                // Passing null makes UpdateDiscretionPageBlur search the navigation's visual tree
                // for the page currently shown.
                UpdateDiscretionPageBlur(active, null);
            }
            catch { /* ignore */ }
        }

        // Diskretionsmodus: die aktuelle Seite (außer dem Dashboard) weichzeichnen.
        private void UpdateDiscretionPageBlur(bool active, FrameworkElement? navigatedPage)
        {
            // The old blur is always removed first, so at most one page carries it. When active,
            // the given page, or else the first Page under RootNavigation, is blurred unless it is
            // the dashboard.
            try
            {
                if (_blurredPageElement != null)
                {
                    _blurredPageElement.Effect = null;
                    _blurredPageElement = null;
                }
                if (!active) return;

                var page = navigatedPage ?? FindVisualChild<System.Windows.Controls.Page>(RootNavigation);
                if (page != null && page is not DashboardPage)
                {
                    page.Effect = new BlurEffect { Radius = 14, KernelType = KernelType.Gaussian };
                    _blurredPageElement = page;
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Any click on the overlay dismisses it; marking the event handled keeps the click from
        /// reaching controls underneath.
        /// </summary>
        private void InactivityShieldOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            DismissInactivityShield();
        }

        private void BtnDismissInactivityShield_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            DismissInactivityShield();
        }

        private void ShowInactivityShield()
        {
            // Showing it twice is a no-op, so repeated timer ticks do not replace the blur effect.
            if (InactivityShieldOverlay.Visibility == Visibility.Visible) return;
            InactivityShieldOverlay.Visibility = Visibility.Visible;
            // The blur goes on the whole content grid, not one page, so everything behind the
            // overlay is unreadable.
            MainContentGrid.Effect = new BlurEffect { Radius = 18 };
        }

        private void DismissInactivityShield()
        {
            InactivityShieldOverlay.Visibility = Visibility.Collapsed;
            MainContentGrid.Effect = null;
            // Both clocks restart: activity so idle time counts from now, and dismissal so the
            // shield cannot come back for the next 15 seconds.
            _lastUserActivityUtc = DateTime.UtcNow;
            _lastShieldDismissUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Rechnet UiDensity/UiFontScale — live nach dem Speichern der Einstellungen.
        /// </summary>
        public void UpdateUiDensity()
        {
            // Same settings path as the constructor, but the file is deserialized here; it runs at
            // load, after settings are saved, and on system preference changes.
            string settingsFile = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2", AppSession.SettingsFileName);
            if (System.IO.File.Exists(settingsFile))
            {
                try
                {
                    string json = System.IO.File.ReadAllText(settingsFile);
                    // Case-insensitive matching lets property names differ in case from the model.
                    var jsonOpts = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var settings = System.Text.Json.JsonSerializer.Deserialize<AppSettingsModel>(json, jsonOpts);
                    // Timeouts and theme are only taken over when a Praxis section exists;
                    // otherwise the previous values stay in effect.
                    if (settings?.Praxis != null)
                    {
                        // ★ Auto-Abmeldung und Bildschirmschutz — Werte aus den Einstellungen.
                        AppSession.AutoLogoutMinutes = settings.Praxis.AutoLogoutMinutes;
                        App.InactivityShieldMinutes = settings.Praxis.InactivityShieldMinutes;
                        App.ApplyThemeAndContrast(
                            App.ResolveEffectiveDarkMode(settings.Praxis.IsDarkMode, settings.Praxis.UseSystemThemeAuto),
                            settings.Praxis.HighContrastText,
                            string.IsNullOrWhiteSpace(settings.Praxis.UiColorTheme) ? "Green" : settings.Praxis.UiColorTheme,
                            settings.Praxis.CalmModeEnabled);
                    }
                    // Runs even without a Praxis section; ResolveUiScaleFactor then receives null.
                    _currentUiScale = App.ResolveUiScaleFactor(settings?.Praxis?.UiFontScale);
                    // Compact density is on when the stored density text starts with "Kompakt".
                    PraxismanagerV2.Services.UiDensityService.Apply(settings?.Praxis?.UiDensity?.StartsWith("Kompakt") == true);
                    // Scales within 0.001 of 1.0 use the identity transform instead of a
                    // ScaleTransform.
                    ScaleWrapperGrid.LayoutTransform = Math.Abs(_currentUiScale - 1.0) < 0.001
                        ? Transform.Identity
                        : new ScaleTransform(_currentUiScale, _currentUiScale);

                    // Resizes the wrapper at once with the same formula as the SizeChanged
                    // handler, because a scale change alone does not change the host size and
                    // would not raise that event.
                    if (MainContentGrid.ActualWidth > 0 && MainContentGrid.ActualHeight > 0)
                    {
                        ScaleWrapperGrid.Width = MainContentGrid.ActualWidth / _currentUiScale;
                        ScaleWrapperGrid.Height = Math.Max(0, MainContentGrid.ActualHeight - 48) / _currentUiScale;
                    }
                }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// WPF reads e.Cancel when this async void handler reaches its first await, so Cancel is
        /// set before any await. The real shutdown comes later through Application.Shutdown, whose
        /// close request passes because _isSafeToClose is true by then.
        /// </summary>
        private async void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_isSafeToClose)
            {
                e.Cancel = true;

                // While a shutdown is already running, further close requests are cancelled
                // silently.
                if (!_isClosingInProgress)
                {
                    // Bestätigung: Programm schließen ODER nur abmelden
                    var result = AppDialog.ShowCustomButtons(
                        "Möchtest du SolreTo komplett schließen oder dich nur abmelden?",
                        "SolreTo schließen oder abmelden?",
                        System.Windows.MessageBoxButton.YesNoCancel,
                        System.Windows.MessageBoxImage.Question,
                        "Programm schließen",
                        "Nur abmelden",
                        "Abbrechen",
                        System.Windows.MessageBoxResult.Yes);

                    // Cancel, or closing the dialog without a choice (None), leaves the window as
                    // it is.
                    if (result == System.Windows.MessageBoxResult.Cancel || result == System.Windows.MessageBoxResult.None)
                    {
                        return;
                    }

                    // "No" maps to the logout-only button: the window stays open and the user is
                    // logged out without a second prompt.
                    if (result == System.Windows.MessageBoxResult.No)
                    {
                        // Nur abmelden: das Hauptfenster bleibt offen.
                        if (DataContext is MainViewModel wvm)
                        {
                            wvm.PerformLogoutWithoutPrompt();
                        }
                        return;
                    }

                    _isClosingInProgress = true;

                    // Without a MainViewModel the backup and closing overlay are skipped and the
                    // app shuts down directly.
                    if (DataContext is MainViewModel vm)
                    {
                        // Versteckt die Benutzeroberfläche und zeigt die Abschluss-Anzeige
                        MainContentGrid.Visibility = Visibility.Collapsed;
                        // The content is hidden and the closing overlay shown before the backup
                        // starts, so the user cannot work during the backup.
                        vm.IsClosingOverlayVisible = true;

                        vm.ClosingStatusText = "Beenden wird vorbereitet...";
                        vm.ClosingProgress = 5;
                        await Task.Delay(100);

                        try
                        {
                            // Progress may be reported from another thread; Dispatcher.Invoke
                            // applies each status and percentage to the view model on the UI
                            // thread.
                            await _backupService.ExecuteBackupWithProgressAsync((status, progress) =>
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    vm.ClosingStatusText = status;
                                    vm.ClosingProgress = progress;
                                });
                            });
                        }
                        catch
                        {
                            // Backup-Fehler dürfen das Beenden nicht verhindern
                        }

                        vm.ClosingStatusText = "Abschluss...";
                        // Progress ends at 100 even after a failed backup, and the 200 ms pause
                        // keeps the final state visible.
                        vm.ClosingProgress = 100;

                        await Task.Delay(200);
                    }

                    // Flag freigeben und offiziell herunterfahren
                    _isSafeToClose = true;

                    // ★ System-Hooks / Timer freigeben, damit der Prozess sauber beendet wird.
                    try
                    {
                        // Removes the static subscriptions and stops the timer; SystemEvents would
                        // otherwise keep calling into this window.
                        App.DiscretionModeChanged -= OnDiscretionModeChanged;
                        Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
                        Microsoft.Win32.SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
                        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;
                        _inactivityTimer?.Stop();
                    }
                    catch { /* ignore */ }

                    // Shuts down the whole application, not just this window.
                    System.Windows.Application.Current.Shutdown();
                }
            }
        }

        private void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            // General preference changes (such as a switch of the system light/dark theme) re-run
            // UpdateUiDensity on the UI thread, which re-applies the theme when the system theme
            // is followed.
            if (e.Category == Microsoft.Win32.UserPreferenceCategory.General)
            {
                Dispatcher.InvokeAsync(() =>
                {
                    try { UpdateUiDensity(); } catch { }
                });
            }
        }

        private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            // Only resume from sleep triggers a refresh; suspend and other power-state changes are
            // ignored.
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                ForceWakeupRenderRefresh();
        }

        private void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            // Only unlocking the session triggers a refresh; locking and other session switches
            // are ignored.
            if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock) ForceWakeupRenderRefresh();
        }

        // ★ Nach Aufwachen / Entsperren: alle Fenster neu zeichnen und die Abmelde-Prüfung
        // sofort ausführen, statt auf den nächsten Timer-Takt zu warten.
        private void ForceWakeupRenderRefresh()
        {
            try
            {
                // Queued at Render priority: visuals are refreshed, the idle check runs at once
                // with allowAfterRecentInput, and after 250 ms the visuals are refreshed again.
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(async () =>
                {
                    try
                    {
                        RefreshAllOpenWindowsVisuals();
                        CheckInactivityAutoLogout(allowAfterRecentInput: true);
                        await Task.Delay(250);
                        RefreshAllOpenWindowsVisuals();
                    }
                    catch { /* ignore — nur Sichtbarmachung */ }
                }));
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Forces measure, arrange, redraw and a synchronous layout pass on every visible window of
        /// the application.
        /// </summary>
        private static void RefreshAllOpenWindowsVisuals()
        {
            var app = System.Windows.Application.Current;
            if (app == null) return;
            foreach (Window window in app.Windows)
            {
                if (window != null && window.IsVisible)
                {
                    window.InvalidateMeasure();
                    window.InvalidateArrange();
                    window.InvalidateVisual();
                    window.UpdateLayout();
                }
            }
        }

        // OS-Eingaben innerhalb dieser Spanne gelten als aktive Bedienung.
        private static readonly TimeSpan KeyDebounce = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Sequential layout matches the Win32 structure; cbSize has to hold the struct's size
        /// before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        /// <summary>
        /// Letzter echter OS-Leerlauf in Sekunden (GetLastInputInfo) — Maus, Tastatur,
        /// Berührung; auch außerhalb der App. 0 bei Fehler (sichere Seite).
        /// </summary>
        private static double GetOsIdleSeconds()
        {
            try
            {
                // Marshal.SizeOf gives 8 here, the size of two 32-bit fields.
                var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
                // Both tick values are 32-bit and subtracted unchecked, so the result stays
                // correct after TickCount wraps. Example: current tick 5000 and last input at 2000
                // give 3 seconds.
                if (GetLastInputInfo(ref li))
                    return unchecked((uint)Environment.TickCount - li.dwTime) / 1000.0;
            }
            catch { /* ignore */ }
            // Any failure reports zero idle time, which the idle check treats as input just now.
            return 0;
        }

        /// <summary>
        /// The activity clock starts now. A visibility handler counts showing the window as
        /// activity, and a DispatcherTimer runs the idle check every 15 seconds on the UI thread.
        /// </summary>
        private void StartInactivityMonitor()
        {
            _lastUserActivityUtc = DateTime.UtcNow;

            // Wird das Fenster wieder sichtbar, zählt das als Aktivität.
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible) _lastUserActivityUtc = DateTime.UtcNow;
            };

            // Alle 15 Sekunden Leerlauf prüfen.
            _inactivityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _inactivityTimer.Tick += (s, e) => CheckInactivityAutoLogout(allowAfterRecentInput: false);
            _inactivityTimer.Start();
        }

        // Zeigt nach der eingestellten Frist den Bildschirmschutz und meldet nach der
        // Auto-Abmelde-Frist ab (0 = deaktiviert).
        private void CheckInactivityAutoLogout(bool allowAfterRecentInput)
        {
            try
            {
                // Hidden window or no logged-in user keeps the clock at now, so idle time cannot
                // build up before a login or while the window is hidden.
                if (!IsVisible || AppSession.CurrentUser == null)
                {
                    _lastUserActivityUtc = DateTime.UtcNow;
                    return;
                }

                int autoMin = AppSession.AutoLogoutMinutes;
                int shieldMin = App.InactivityShieldMinutes;
                // With both timeouts at zero or below, nothing is measured and the clock is kept
                // current.
                if (autoMin <= 0 && shieldMin <= 0)
                {
                    _lastUserActivityUtc = DateTime.UtcNow;
                    return;
                }

                double osIdleSec = GetOsIdleSeconds();
                // Input within the last 20 seconds back-dates the activity clock to that input and
                // ends the check. Example: 8 s of OS idle sets the last activity to now minus 8 s.
                // The wake path skips this so a stale session is caught at once.
                if (!allowAfterRecentInput && osIdleSec < KeyDebounce.TotalSeconds)
                {
                    _lastUserActivityUtc = DateTime.UtcNow - TimeSpan.FromSeconds(osIdleSec);
                    return;
                }

                // Der größere der beiden Leerlaufwerte (OS oder eigene Zeitmessung) zählt.
                double rawIdleMin = Math.Max(osIdleSec / 60.0,
                                             (DateTime.UtcNow - _lastUserActivityUtc).TotalMinutes);

                // Uses the larger idle value. Example: OS idle 300 s (5 min) and own clock 7 min
                // ago give 7 min; with a 5-minute shield it is shown, unless it was dismissed less
                // than 0.25 minutes (15 s) ago.
                if (shieldMin > 0
                    && rawIdleMin >= shieldMin
                    && (DateTime.UtcNow - _lastShieldDismissUtc).TotalMinutes >= 0.25)
                {
                    ShowInactivityShield();
                }

                // No logout while auto-logout is off or not yet due. On the wake path the own
                // clock is reset, but only when the shield is not due, so a shown shield stays.
                if (autoMin <= 0 || rawIdleMin < autoMin)
                {
                    if (allowAfterRecentInput && (shieldMin <= 0 || rawIdleMin < shieldMin))
                        _lastUserActivityUtc = DateTime.UtcNow;
                    return;
                }

                // Laufende Befund-Erkennung nicht durch eine Abmeldung unterbrechen.
                if (LabScanSnackbarBanner.Visibility == Visibility.Visible)
                    return;

                // Solange ein anderes Fenster (außer den Favoriten) offen ist, nicht abmelden.
                if (System.Windows.Application.Current is System.Windows.Application app)
                {
                    // Any other visible window except the favourites window blocks the logout
                    // until the next tick.
                    foreach (Window w in app.Windows)
                    {
                        if (w != null && !ReferenceEquals(w, this) && w.IsVisible && w is not FavoritesWindow)
                            return;
                    }
                }

                // The shield is removed and the clock reset before logging out, so the login
                // screen appears without the overlay and a fresh idle period starts.
                DismissInactivityShield();

                _lastUserActivityUtc = DateTime.UtcNow;
                if (DataContext is MainViewModel vm)
                    vm.PerformLogoutWithoutPrompt();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// New callbacks replace any earlier ones. A running scan shows progress; otherwise the
        /// finished state with the number of recognized values is shown.
        /// </summary>
        public void ShowLabScanBanner(
            string patientName,
            bool isScanning,
            int percent,
            string statusText,
            int recognizedCount,
            Action? onOpen,
            Action? onCancel)
        {
            _labScanBannerOpenAction = onOpen;
            _labScanBannerCancelAction = onCancel;
            if (isScanning)
                UpdateLabScanBannerProgress(patientName, percent, statusText);
            else
                SetLabScanBannerCompleted(patientName, recognizedCount);
            LabScanSnackbarBanner.Visibility = Visibility.Visible;
        }
        public void UpdateLabScanBannerProgress(string patientName, int percent, string statusText)
        {
            // The percentage is clamped to 0–100 before display: 130 shows as 100 and −5 as 0.
            var p = Math.Clamp(percent, 0, 100);
            // A blank patient name leaves the title without the bracketed name.
            var initials = string.IsNullOrWhiteSpace(patientName) ? "" : $" ({patientName})";
            LabScanBannerIcon.Symbol = SymbolRegular.DocumentSearch24;
            LabScanBannerTitle.Text = $"Laborbefund{initials} wird erkannt… ({p} %)";
            LabScanBannerSubtitle.Text = !string.IsNullOrWhiteSpace(statusText)
                ? statusText + " · Klicken zum Öffnen"
                : "Texterkennung läuft im Hintergrund · Klicken zum Öffnen";
            LabScanBannerProgressBar.Value = p;
            LabScanBannerProgressBar.Visibility = Visibility.Visible;
            LabScanSnackbarBanner.Visibility = Visibility.Visible;
        }
        public void SetLabScanBannerCompleted(string patientName, int recognizedCount)
        {
            // The finished state hides the progress bar and adds the patient name to the subtitle
            // only when it is not blank.
            var initials = string.IsNullOrWhiteSpace(patientName) ? "" : $" für {patientName}";
            LabScanBannerIcon.Symbol = SymbolRegular.Checkmark20;
            LabScanBannerTitle.Text = $"Befund-Erkennung fertig ({recognizedCount} Werte)";
            LabScanBannerSubtitle.Text = "Laborbefund" + initials + " ist bereit · Hier klicken zum Öffnen & Prüfen";
            LabScanBannerProgressBar.Visibility = Visibility.Collapsed;
            LabScanSnackbarBanner.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// The callbacks are cleared with the banner, so later clicks fall back to
        /// LabImportPreviewWindow.ActiveInstance.
        /// </summary>
        public void HideLabScanBanner()
        {
            LabScanSnackbarBanner.Visibility = Visibility.Collapsed;
            _labScanBannerOpenAction = null;
            _labScanBannerCancelAction = null;
        }
        private void LabScanBanner_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // A stored open callback wins; otherwise the active preview window, if any, is
            // restored from the background.
            if (_labScanBannerOpenAction != null) { _labScanBannerOpenAction(); return; }
            LabImportPreviewWindow.ActiveInstance?.RestoreFromBackground();
        }
        private void LabScanBannerOpen_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Same order as the banner click: stored callback first, then the active preview
            // window.
            if (_labScanBannerOpenAction != null) { _labScanBannerOpenAction(); return; }
            LabImportPreviewWindow.ActiveInstance?.RestoreFromBackground();
        }
        private void LabScanBannerCancel_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // The callback is read before HideLabScanBanner clears it. Without one, the active
            // preview window is asked to cancel.
            var cancel = _labScanBannerCancelAction;
            HideLabScanBanner();
            if (cancel != null) { cancel(); return; }
            LabImportPreviewWindow.ActiveInstance?.CancelFromBackground();
        }
    }
}
