/*
 * Handles online bookings and the calendar refresh that follows them. A booking can be deleted,
 * turned into a new patient built from its notes, or given to an existing patient; afterwards any
 * questionnaire link in the notes is attached and the view is refreshed. Appointments can also be
 * resized live, stamped on a pass card, and shown on calendar tabs that are rebuilt only when
 * flagged dirty. Each refresh goes through RefreshCalendarsAsync: it loads appointments from the
 * local database, normalises them, draws them, and then may start an external calendar sync. State
 * shared here includes Patients, _allAppointmentEntities, the dirty flags, _cloudSyncLock and
 * _lastCloudSyncUtc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui.Controls;

using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;


namespace PraxismanagerV2.ViewModels.Pages;

public partial class AppointmentsViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates AssignOnlineBookingCommand from this method, dropping the Async
    /// suffix, and passes the command parameter in as model.
    /// </summary>
    [RelayCommand]
    private async Task AssignOnlineBookingAsync(AppointmentDisplayModel? model)
    {
        if (model == null) return;

        // Patientenliste sicherstellen, falls LoadPatientsAsync noch nicht lief
        if (Patients.Count == 0)
        {
            var all = await _db.GetAllPatientsAsync();
            // A null result leaves Patients empty, and the dialog still opens with an empty list.
            if (all != null) foreach (var p in all) Patients.Add(p);
        }

        var win = new BookingAssignWindow(model, Patients);
        // ShowDialog returns bool?, so a cancelled or closed dialog (false or null) leaves the
        // booking untouched and skips the refresh.
        if (win.ShowDialog() != true) return;

        // A failed database or service call below is only reported as a snackbar. Steps that
        // already ran, such as a saved patient, stay in place.
        try
        {
            switch (win.Result)
            {
                case BookingAssignWindow.BookingAssignResult.Delete:
                    // The stored patient email wins. The address parsed from the booking notes is
                    // used only when that email is blank.
                    string? cancelEmail = !string.IsNullOrWhiteSpace(model.PatientEmail)
                        ? model.PatientEmail
                        : ExtractBookingEmailFromNotes(model.Appointment.Notizen);
                    bool sendCancelEmail = false;
                    // The user is asked only when an address exists, so sendCancelEmail stays
                    // false for bookings without any email.
                    if (!string.IsNullOrWhiteSpace(cancelEmail))
                    {
                        var cancelAsk = AppDialog.Show(
                            "Möchtest du dem Patienten eine Terminabsage per E-Mail senden?",
                            "Stornierungs-E-Mail", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        sendCancelEmail = cancelAsk == MessageBoxResult.Yes;
                    }

                    if (!string.IsNullOrEmpty(model.Appointment.GoogleEventId))
                    {
                        // Imported events carry an "IMPORT_" prefix that is stripped to get the
                        // remote id. Any failure is swallowed, so the local delete still runs.
                        try { await _googleCalendar.DeleteEventAsync(model.Appointment.GoogleEventId.Replace("IMPORT_", "")); }
                        catch { /* Offline-Fallback: lokales Loeschen gilt als Erfolg */ }
                    }
                    await DeleteStaffGoogleEventAsync(model.Appointment);
                    await _db.DeleteAppointmentAsync(model.Appointment);
                    // Dropping the entity from the in-memory list keeps it in step with the
                    // database before the refresh at the end.
                    _allAppointmentEntities.RemoveAll(a => a.Id == model.Appointment.Id);
                    _snackbar.Show("Gelöscht", "Die Buchung wurde entfernt.", ControlAppearance.Caution,
                        new SymbolIcon(SymbolRegular.Delete24, 14), TimeSpan.FromSeconds(3));
                    // The draft opens only after the delete succeeded. The null-forgiving operator
                    // holds because sendCancelEmail can only be true when cancelEmail was
                    // non-blank.
                    if (sendCancelEmail) await OpenCancellationEmailDraftAsync(model.Appointment, cancelEmail!);
                    break;

                case BookingAssignWindow.BookingAssignResult.CreateNew:
                    // Each field stays empty unless a note line starts with the matching label,
                    // and a later line with the same label overwrites an earlier one.
                    string vorname = "", nachname = "", email = "", phone = "", birthStr = "", adrStr = "";
                    if (!string.IsNullOrEmpty(model.Appointment.Notizen))
                    {
                        var nLines = model.Appointment.Notizen.Split('\n');
                        foreach (var n in nLines)
                        {
                            // Example: "Patient: Anna Maria Muster" gives vorname "Anna" and
                            // nachname "Maria Muster". Trim also removes a trailing '\r' left by
                            // splitting only on '\n'.
                            if (n.StartsWith("Patient:")) { var parts = n.Substring(8).Trim().Split(' '); vorname = parts.Length > 0 ? parts[0] : ""; nachname = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : ""; }
                            else if (n.StartsWith("E-Mail:")) email = n.Substring(7).Trim();
                            else if (n.StartsWith("Tel:")) phone = n.Substring(4).Trim();
                            else if (n.StartsWith("Geburtsdatum:")) birthStr = n.Substring(13).Trim();
                            else if (n.StartsWith("Adresse:")) adrStr = n.Substring(8).Trim();
                        }
                    }

                    // The next customer number is the highest existing number plus one, with 10000
                    // as the floor. A maximum of 10042 gives 10043, while 857 or no patients at
                    // all gives 10000.
                    int nextKn = 10000;
                    var allP = await _db.SearchPatientsAsync("", int.MaxValue);
                    if (allP != null && allP.Any()) { int maxKn = allP.Max(p => p.Kundennummer); nextKn = maxKn >= 10000 ? maxKn + 1 : 10000; }

                    var newPat = new PatientEntity
                    {
                        Vorname = vorname,
                        Nachname = nachname,
                        Email = email,
                        Mobiltelefon = phone,
                        Kundennummer = nextKn,
                        HasEmailConsent = !string.IsNullOrEmpty(email)
                    };
                    // TryParse uses the current culture. An empty or unreadable date leaves
                    // Geburtstag unset instead of failing.
                    if (DateTime.TryParse(birthStr, out DateTime bd)) newPat.Geburtstag = bd;
                    if (!string.IsNullOrWhiteSpace(adrStr))
                    {
                        // Splitting into at most two parts keeps later commas in the second part.
                        // Example: "Hauptstr. 5, 12345 Berlin" gives Strasse "Hauptstr. 5", PLZ
                        // "12345" and Ort "Berlin".
                        var adrParts = adrStr.Split(new[] { ',' }, 2);
                        newPat.Strasse = adrParts[0].Trim();
                        if (adrParts.Length > 1)
                        {
                            var lastPart = adrParts[1].Trim();
                            var spaceIdx = lastPart.IndexOf(' ');
                            if (spaceIdx > 0) { newPat.PLZ = lastPart.Substring(0, spaceIdx).Trim(); newPat.Ort = lastPart.Substring(spaceIdx + 1).Trim(); }
                            else newPat.Ort = lastPart;
                        }
                    }

                    // The patient is saved first, and newPat.Id is read afterwards to link the
                    // appointment.
                    await _db.SavePatientAsync(newPat);

                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // The Id check keeps the observable list free of duplicates. Patients is
                        // changed on the UI dispatcher because it feeds bound controls.
                        if (!Patients.Any(p => p.Id == newPat.Id))
                        {
                            Patients.Add(newPat);
                        }
                    });

                    // "'"-Platzhalter als Besitzer leeren, dann speichern
                    if (model.Appointment.OwnerUserId is not null && model.Appointment.OwnerUserId.Trim() == "'")
                        model.Appointment.OwnerUserId = string.Empty;
                    // As in the delete branch, the change is saved to the database; the refresh at
                    // the end reloads it.
                    model.Appointment.PatientId = newPat.Id;
                    await _db.SaveAppointmentAsync(model.Appointment);
                    _snackbar.Show("Neuer Patient", $"{vorname} {nachname} wurde angelegt und der Termin zugeordnet.", ControlAppearance.Success,
                        new SymbolIcon(SymbolRegular.PersonAdd24, 14), TimeSpan.FromSeconds(4));
                    break;

                case BookingAssignWindow.BookingAssignResult.AssignExisting:
                    // Without a selected patient the method returns early, skipping the save, the
                    // anamnesis step and the refresh.
                    if (win.SelectedPatient is null) return;
                    if (model.Appointment.OwnerUserId is not null && model.Appointment.OwnerUserId.Trim() == "'")
                        model.Appointment.OwnerUserId = string.Empty;
                    model.Appointment.PatientId = win.SelectedPatient.Id;
                    await _db.SaveAppointmentAsync(model.Appointment);
                    _snackbar.Show("Zugeordnet", $"Termin wurde {win.SelectedPatient.DisplayName} zugeordnet.", ControlAppearance.Success,
                        new SymbolIcon(SymbolRegular.PersonCheckmark24, 14), TimeSpan.FromSeconds(3));
                    break;
            }

            // Für zugeordnete Buchungen den bei der Online-Buchung hinterlegten
            // Anamnesebogen dem Patienten zuordnen und offene Verträge prüfen.
            if (win.Result != BookingAssignWindow.BookingAssignResult.Delete
                && !string.IsNullOrEmpty(model.Appointment.PatientId))
            {
                // The anamnesis link is attached before the contract check. Both run only for
                // outcomes that leave a patient Id on the appointment.
                await AttachBookingAnamneseAsync(model.Appointment.Notizen, model.Appointment.PatientId);

                try
                {
                    // The contract service is optional. If it is not registered, the check is
                    // skipped, and any failure from it is swallowed.
                    if (App.Services?.GetService(typeof(PraxismanagerV2.Services.ContractRemoteService))
                        is PraxismanagerV2.Services.ContractRemoteService remote)
                        await remote.CheckPendingAsync();
                }
                catch { /* nur Komfort */ }
            }

            // InvokeAsync with an async lambda yields a DispatcherOperation whose result is the
            // lambda's Task. Awaiting it does not await that inner Task, so the method can return
            // before the refresh has finished.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () => await RefreshViewAsync());
        }
        catch (Exception ex)
        {
            // Only the exception message is shown. The dialog choice is not retried.
            _snackbar.Show("Fehler", ex.Message, ControlAppearance.Danger,
                new SymbolIcon(SymbolRegular.ErrorCircle24, 14), TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// Ordnet den bei der Online-Buchung versendeten Anamnesebogen (Link in den Notizen)
    /// über den Anamnese-Eingang dem zugewiesenen Patienten zu.
    /// </summary>
    private async Task AttachBookingAnamneseAsync(string? notizen, string patientId)
    {
        try
        {
            // The pattern looks for a token of the form [ANAMNESE:http or https URL]. The URL ends
            // at the first ']' or whitespace, and only the first match is used.
            var m = System.Text.RegularExpressions.Regex.Match(
                notizen ?? "", @"\[ANAMNESE:(https?://[^\]\s]+)\]");
            if (!m.Success) return; // kein Fragebogen beim Buchungstool hinterlegt

            var patient = await _db.GetPatientAsync(patientId);
            if (patient == null) return;

            // The inbox view model is resolved at run time. If it is not registered, the link is
            // dropped quietly.
            var anamneseVm = App.Services?.GetService(typeof(AnamneseInboxViewModel))
                as AnamneseInboxViewModel;
            if (anamneseVm == null) return;

            // true means a new open request was created for the patient. false means a completed
            // form for this patient is already in the inbox, and the snackbar text changes to
            // match.
            bool imported = anamneseVm.AttachBookingAnamnese(patient, m.Groups[1].Value);
            _snackbar.Show(
                imported ? "Anamnese zugeordnet" : "Anamnese bereits eingegangen",
                imported
                    ? $"Der bei der Buchung versendete Anamnesebogen steht für {patient.DisplayName} unter Addons > Anamnese bei den offenen Anfragen."
                    : $"Für {patient.DisplayName} liegt der ausgefüllte Bogen schon im Anamnese-Eingang.",
                ControlAppearance.Info,
                new SymbolIcon(SymbolRegular.ClipboardText24, 14), TimeSpan.FromSeconds(5));
        }
        catch
        {
            // Komfortfunktion: Netzwerk-/Pluginfehler duerfen die Terminzuordnung nicht blockieren
        }
    }

    /// <summary>
    /// The new end time is changed only in memory and is not saved here. External appointments and
    /// appointments the user may not edit are ignored.
    /// </summary>
    public void ResizeAppointmentLive(AppointmentDisplayModel model, int addedMinutes, double hourHeight)
    {
        if (model.IsExternal) return;

        // Nur Termine mit Bearbeitungsrecht dürfen in der Länge geändert werden
        if (!PraxismanagerV2.Core.AppSession.CanEditAppointmentOf(model.Appointment.OwnerUserId)) return;

        var newEnd = model.Appointment.EndTime.AddMinutes(addedMinutes);
        // Appointments can't be shorter than 15 minutes. A 30-minute appointment dragged by -20
        // would become 10 minutes, so the change is rejected.
        if ((newEnd - model.Appointment.StartTime).TotalMinutes < 15) return;

        model.Appointment.EndTime = newEnd;
        // Height is duration times pixels per hour. For example, 45 minutes at an hourHeight of 60
        // gives 0.75 × 60 = 45.
        model.WeekViewHeight = (model.Appointment.EndTime - model.Appointment.StartTime).TotalHours * hourHeight;
        model.RefreshUI();
    }

    /// <summary>
    /// Einen Behandlungstermin direkt vom Kalender auf der einzigen aktiven Patientenkarte abstempeln.
    /// Hat der Patient keine oder mehrere aktive Karten, wird die Karten-Verwaltung geöffnet.
    /// </summary>
    [RelayCommand]
    public async Task RedeemAppointmentOnPassCardAsync(AppointmentDisplayModel? model)
    {
        if (model?.Appointment == null) return;
        if (model.IsExternal) return; // Fremd-Kalender hat keine Abrechnung

        var praxis = GetPraxisSettings();
        // Only the three tier strings shown here count as premium. Any other value, including
        // null, shows the upsell snackbar.
        bool isPremium = praxis.LicenseTier == "PREM" || praxis.LicenseTier == "PREMIUM" || praxis.LicenseTier == "ULTRA";
        if (!isPremium)
        {
            _snackbar.Show("Premium-Funktion", "5er-/10er-Karten & Behandlungsserien sind ab der Premium-Edition verfügbar.",
                ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Ticket24, 14), TimeSpan.FromSeconds(4));
            return;
        }

        if (string.IsNullOrWhiteSpace(model.Appointment.PatientId))
        {
            _snackbar.Show("Kein Patient zugeordnet", "Bitte ordne diesem Termin zuerst einen Patienten zu.",
                ControlAppearance.Caution, new SymbolIcon(SymbolRegular.PersonAlert24, 14), TimeSpan.FromSeconds(3));
            return;
        }

        // The cached Patients list is tried first, and the database is asked only on a miss.
        var patient = Patients.FirstOrDefault(p => p.Id == model.Appointment.PatientId)
                      ?? await _db.GetPatientAsync(model.Appointment.PatientId);
        if (patient == null) return;

        var cards = (await PraxismanagerV2.Core.Models.PassCardService.GetPassCardsForPatientAsync(_db, patient!.Id))
            .Where(c => c.IsActive).ToList();

        // Exactly one active card is stamped directly. Zero or several cards open the card dialog,
        // where the user chooses.
        if (cards.Count == 1)
        {
            var card = cards[0];
            // A redemption already linked to this appointment Id blocks a second stamp on the same
            // card.
            if (card.Redemptions.Any(r => r.AppointmentId == model.Appointment.Id))
            {
                _snackbar.Show("Bereits abgestempelt", "Dieser Termin wurde bereits auf der Karte abgestempelt.",
                    ControlAppearance.Info, new SymbolIcon(SymbolRegular.CheckmarkCircle24, 14), TimeSpan.FromSeconds(3));
                return;
            }

            var (_, draft) = await PraxismanagerV2.Core.Models.PassCardService.RedeemSessionAsync(
                _db, patient!, card, model.Appointment.StartTime, model.Appointment, model.Appointment.Titel ?? "", praxis);

            // IsAbgerechnet is set on the in-memory appointment, and the tile is redrawn without a
            // full reload.
            model.Appointment.IsAbgerechnet = true;
            model.RefreshUI();
            var draftInfo = draft != null ? " + Entwurf hinterlegt" : "";
            _snackbar.Show("Auf Karte abgestempelt",
                $"{patient!.Vorname} {patient.Nachname} – {card.Title}: {card.ProgressText} Sitzungen eingelöst{draftInfo}.",
                ControlAppearance.Success, new SymbolIcon(SymbolRegular.Ticket24, 14), TimeSpan.FromSeconds(4));
        }
        else
        {
            // Keine oder mehrere Karten → an die Karten-Verwaltung des Patienten übergeben
            var win = new PatientPassCardWindow(patient!, _db, model.Appointment);
            // The main window becomes the dialog's owner only when it exists and is not the dialog
            // itself.
            if (System.Windows.Application.Current?.MainWindow is Window mainWin && mainWin != win)
                win.Owner = mainWin;
            win.ShowDialog();
            // The calendar is refreshed after the dialog closes, whatever the user did there.
            await RefreshViewAsync();

            // GetRequiredService throws if the navigation service is not registered.
            var nav = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Wpf.Ui.INavigationService>(App.Services);
            // A requested prepaid invoice for a newly created card takes precedence over the
            // collective-invoice request.
            if (win.OpenPrepaidInvoiceRequested && win.CreatedCardForInvoice != null)
            {
                var invoicesVm = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<InvoicesViewModel>(App.Services);
                await invoicesVm.PrepareForPrepaidPassCardAsync(patient!, win.CreatedCardForInvoice);
                nav.Navigate(typeof(PraxismanagerV2.Views.Pages.InvoicesPage));
            }
            else if (win.OpenSammelrechnungRequested)
            {
                var patientsVm = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<PatientsViewModel>(App.Services);
                patientsVm.OpenPatientDirectly(patient!, 0);
                nav.Navigate(typeof(PraxismanagerV2.Views.Pages.PatientsPage));
            }
        }
    }

    /// <summary>
    /// Decides whether an appointment belongs to the current user for external sync. Outside ULTRA,
    /// or with no logged-in user, every appointment counts. An empty owner, or one consisting only
    /// of "'", belongs only to the master user. Any other owner must match the user Id exactly,
    /// case-sensitively.
    /// </summary>
    private static bool BelongsToCurrentUserExternalSync(AppointmentEntity a)
    {
        if (a == null) return false;
        if (!AppSession.IsUltra || AppSession.CurrentUser is null) return true;

        var owner = (a.OwnerUserId ?? string.Empty).Trim();
        if (owner == "'") owner = string.Empty;

        if (string.IsNullOrEmpty(owner))
            return AppSession.CurrentUser.IsMaster;

        return string.Equals(owner, AppSession.CurrentUser.Id, StringComparison.Ordinal);
    }

    /// <summary>
    /// Index 0 is the week view, 1 the month view and 2 the list view. Selecting the same tab
    /// again, or an index not handled here, does nothing.
    /// </summary>
    public void SetActiveCalendarTab(int tabIndex)
    {
        if (_activeCalendarTabIndex == tabIndex) return;
        _activeCalendarTabIndex = tabIndex;
        // Render the view that just became active if it hasn't been built yet
        if (tabIndex == 0 && _weekViewDirty)
        {
            // The dirty flag is cleared before the build. The build relies on
            // _lastFilteredAppointments having been set whenever a dirty flag is true.
            _weekViewDirty = false;
            BuildWeekView(_lastFilteredAppointments!);
        }
        else if (tabIndex == 1 && _monthViewDirty)
        {
            _monthViewDirty = false;
            BuildMonthView(_lastFilteredAppointments!);
        }
        else if (tabIndex == 2 && _listViewDirty)
        {
            _listViewDirty = false;
            BuildUpcomingListView(_lastFilteredAppointments!);
        }
    }

    /// <summary>
    /// The toolkit generates TriggerBackgroundCloudSyncIfNeededCommand from this method.
    /// </summary>
    [RelayCommand]
    public void TriggerBackgroundCloudSyncIfNeeded()
    {
        // A sync is skipped while the appointment popup is open. It is also skipped while
        // _cloudSyncLock is held, which a CurrentCount of 0 shows.
        if (IsAppointmentPopupOpen || _cloudSyncLock.CurrentCount == 0) return;
        // Calls within 20 seconds of _lastCloudSyncUtc are ignored, which throttles repeated
        // triggers.
        if ((DateTime.UtcNow - _lastCloudSyncUtc).TotalSeconds < 20) return;

        var settings = GetCachedAppSettings(); // Disk-I/O nicht wiederholen
        var praxis = settings.Praxis ?? new PracticeSettingsModel();
        bool isPremium = praxis.LicenseTier == "PREM" || praxis.LicenseTier == "PREMIUM" || praxis.LicenseTier == "ULTRA";
        string activeGoogleAuthDir = GoogleCalendarService.GetCurrentUserAuthDir();
        bool hasActiveConnection = GoogleCalendarService.HasActiveConnectionForCurrentUser();
        var allTags = settings.PatientTags ?? new List<TagItem>();
        List<GoogleCalendarConfig> calConfigs = new();
        if (isPremium && hasActiveConnection)
        {
            // Calendar configurations are read only for premium users with an active connection.
            // Otherwise, or on failure, an empty list is passed on.
            try { calConfigs = _googleCalendar.GetCalendarConfigs(); } catch { /* Offline: keine Konfigurationen */ }
        }

        // The sync is started without being awaited, so the caller is not blocked. Errors are not
        // observed here.
        _ = SyncExternalCalendarsCoreAsync(praxis, isPremium, hasActiveConnection, activeGoogleAuthDir, allTags, calConfigs, forceCloudSync: false);
    }

    [RelayCommand]
    private async Task RefreshViewAsync()
    {
        // Unlike the background trigger, a manual refresh forces the cloud sync and waits for it
        // to finish.
        _snackbar.Show("Aktualisiere...", "Lade Daten und synchronisiere Cloud-Kalender...", ControlAppearance.Info, new SymbolIcon(SymbolRegular.ArrowSync24, 14), TimeSpan.FromSeconds(2));
        await RefreshCalendarsAsync(forceCloudSync: true, waitForCloudSync: true);
    }

    /// <summary>
    /// Lädt den Kalender nach Änderungen aus dem Online-Portal stillschweigend neu, ohne Cloud-Sync.
    /// </summary>
    public Task ReloadOnlinePortalChangesAsync()
    {
        // With no patients loaded yet, the full initial load runs instead of the lighter local
        // reload.
        if (Patients.Count == 0)
            return LoadDataAsync();
        return RefreshCalendarsAsync(
            forceCloudSync: false,
            waitForCloudSync: false,
            runCloudSync: false,
            preloadedAppointments: null);
    }

    /// <summary>runCloudSync=false: nur lokale Datenbank, ohne Cloud-Kalender.</summary>
    private async Task RefreshCalendarsAsync(
        bool forceCloudSync = false,
        bool waitForCloudSync = false,
        bool runCloudSync = true,
        List<AppointmentEntity>? preloadedAppointments = null)
    {
        var settings = GetCachedAppSettings();
        var praxis = settings.Praxis ?? new PracticeSettingsModel();

        ShowWeekends = praxis.ShowWeekends;
        RefreshRoomsFromSettings(praxis);
        RefreshLocationOptions(praxis);
        WeekendColumnWidth = ShowWeekends ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0);

        bool isPremium = praxis.LicenseTier == "PREM" || praxis.LicenseTier == "PREMIUM" || praxis.LicenseTier == "ULTRA";
        // The grid starts one hour before KalenderStart, clamped at 0, and ends one hour after
        // KalenderEnde, clamped at 24. "08:00" to "18:00" gives 7 to 19, which is 12 hours. If a
        // value fails to parse, the previous hour is kept.
        System.TimeSpan st; if (System.TimeSpan.TryParse(praxis.KalenderStart, out st)) StartHour = Math.Max(0, st.Hours - 1);
        System.TimeSpan en; if (System.TimeSpan.TryParse(praxis.KalenderEnde, out en)) EndHour = Math.Min(24, en.Hours + 1);
        int hoursCount = EndHour - StartHour;
        // A non-positive span falls back to 12 hours. This affects only the grid height and the
        // label count check.
        if (hoursCount <= 0) hoursCount = 12;

        // For example, 12 hours × 60 × a zoom of 1.5 gives 1080.
        TimeGridHeight = hoursCount * 60 * CalendarZoom;

        // Hour labels are rebuilt only when their count or first label changes, so unchanged
        // refreshes keep the same collection.
        if (Hours.Count != hoursCount || (Hours.Count > 0 && Hours[0] != $"{StartHour:00}:00"))
        {
            Hours.Clear();
            for (int i = StartHour; i < EndHour; i++) Hours.Add($"{i:00}:00");
        }

        var allTags = settings.PatientTags ?? new List<TagItem>();
        string activeGoogleAuthDir = GoogleCalendarService.GetCurrentUserAuthDir();
        bool hasActiveConnection = GoogleCalendarService.HasActiveConnectionForCurrentUser();

        List<GoogleCalendarConfig> calConfigs = new();
        if (isPremium && hasActiveConnection)
        {
            try { calConfigs = _googleCalendar.GetCalendarConfigs(); } catch { /* Offline: keine Konfigurationen */ }
        }

        RebuildCalendarFilterChips(
            isPremium && hasActiveConnection,
            calConfigs);

        // A preloaded list from the caller saves a database round trip. Otherwise all appointments
        // are read fresh.
        var initialAppointments =
            preloadedAppointments
            ?? await _db.GetAllAppointmentsAsync();

        // Order matters here. Blockers are merged and multi-day course sessions repaired first, so
        // the caches, patient loading and view all work on the normalised list.
        initialAppointments = await MergeLegacyBlockersAsync(initialAppointments);
        initialAppointments = await RepairMultiDayCourseSessionsIfNeededAsync(initialAppointments);
        await RefreshCourseStatusCachesAsync(initialAppointments);
        await EnsureAppointmentPatientsLoadedAsync(initialAppointments);

        // The local data is drawn before any cloud work. The calendar updates immediately, using
        // the previously cached Apple events.
        ApplyLocalAppointmentsToView(
            initialAppointments,
            allTags,
            calConfigs,
            _cachedAppleEvents,
            isPremium && hasActiveConnection);

        // When runCloudSync is false, the method stops after the local database view.
        if (!runCloudSync)
            return;

        var cloudTask = SyncExternalCalendarsCoreAsync(
            praxis, isPremium, hasActiveConnection, activeGoogleAuthDir,
            allTags, calConfigs,
            forceCloudSync: forceCloudSync,
            initialAppointments: initialAppointments);

        // Without waitForCloudSync, the sync keeps running in the background after this method
        // returns.
        if (waitForCloudSync)
            await cloudTask;
    }

}
