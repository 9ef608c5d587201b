using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages;

/// <summary>
/// AppointmentsViewModel – Räume, die zuständige Person je Termin sowie die Berechtigungen dafür.<para/>
/// Räume liegen in AppSettingsModel.Praxis.Rooms (IsActive = abschaltbar).
/// Termine ohne Raum = "kein Raum". Termine ohne zuständige Person (leer) = Praxis allgemein.
/// Ohne Ultra (AppSession.IsUltra == false) bleiben Raum und Zuständigkeit leer.<para/>
/// Ultra-Regeln: Anlegen/Bearbeiten fremder Termine ist gesperrt (EnsureCanEdit / CanEditAppointmentOf).
/// </summary>
public partial class AppointmentsViewModel : ObservableObject
{
    // ============================
    // MODELS
    // ============================

    /// <summary>Ein Eintrag in der Auswahlliste "Zuständig".</summary>
    public sealed class OwnerOption
    {
        /// <summary>
        /// An empty Id means no one is responsible ("practice general").
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string ColorHex { get; set; } = "#9CA3AF";
    }

    // ============================
    // DATEN LADEN
    // ============================

    /// <summary>
    /// Lädt die Team-Nutzer (für Filter + Zuständigkeitsauswahl) und aktualisiert
    /// die Raumliste aus den gespeicherten Einstellungen.<para/>
    /// Ohne Ultra werden nur die Räume aktualisiert.
    /// </summary>
    public async Task LoadRoomsAndTeamAsync(bool forceUsers = false)
    {
        // Räume: immer aktualisieren
        RefreshRoomsFromSettings();
        // Without Ultra, owner options are not rebuilt and RoomsCalendarDataChanged is not raised
        // here.
        if (!IsUltra) return;

        // Cache: gleicher Team-Stand (TeamUsersVersion) und höchstens 5 min alt → nicht neu laden
        var needServer = forceUsers
            || _loadedTeamUsersVersion != _teamUsersVersion
            || _allActiveTeamUsers.Count == 0
            || (DateTime.Now - _teamLoadedAt).TotalMinutes > 5;
        if (needServer)
        {
            try
            {
                var raw = await _db.GetAllUsersAsync() ?? new List<UserEntity>();
                // The timestamp and version are set only after a successful fetch, so a failed
                // call leaves the cache stale and the next call retries.
                _teamLoadedAt = DateTime.Now;
                _loadedTeamUsersVersion = _teamUsersVersion;
                // Masters are listed first, then everyone else by shown name.
                _allActiveTeamUsers = raw.Where(u => u.IsActive)
                    .OrderByDescending(u => u.IsMaster)
                    .ThenBy(u => u.ShownName)
                    .ToList();

                // Im Kalender nur Nutzer, die dort angezeigt werden sollen
                TeamUsers.Clear();
                // TeamUsers holds only users shown in the calendar. FindTeamUser falls back to all
                // active users for the rest.
                foreach (UserEntity teamUser in _allActiveTeamUsers.Where(u => u.IsShownInCalendar)) TeamUsers.Add(teamUser);
            }
            catch { /* Team-Filter ist optional */ }
        }

        RebuildOwnerOptions();
        RoomsCalendarDataChanged?.Invoke();
    }

    /// <summary>Füllt die Auswahlliste "Zuständig" im Bearbeiten-Popup.</summary>
    private void RebuildOwnerOptions()
    {
            var user = AppSession.CurrentUser;
            // With no current user, a master, or a user hidden from the calendar who may edit
            // others' appointments, the "practice general" entry is offered.
            var canSeeAll = user == null || user.IsMaster || (user.IsShownInCalendar == false && user.GetPermissions().EditOthersAppointments);

            var list = new List<OwnerOption>();
            if (canSeeAll)
            {
                // "— Praxis allgemein —" nur anbieten, wenn der User fremde Termine bearbeiten darf
                list.Add(new OwnerOption { Id = string.Empty, Name = "— Praxis (allgemein) —", ColorHex = "#9CA3AF" });
            }

            foreach (var u in TeamUsers)
            {
                list.Add(new OwnerOption { Id = u.Id, Name = u.ShownName, ColorHex = u.ColorHex });
            }

            // Nur neu aufbauen, wenn sich die Liste tatsächlich geändert hat
            var signature = string.Join("|", list.Select(o => o.Id + ":" + o.Name));
            // The signature covers only Id and Name, so a colour change alone does not rebuild the
            // list. An empty list is always rebuilt.
            if (signature == _ownerOptionsSignature && OwnerOptions.Count > 0) return;
            _ownerOptionsSignature = signature;

            // Vorwahl vor dem Leeren merken: das Leeren kann NewApptOwnerUserId zurücksetzen
            var prevOwnerId = NewApptOwnerUserId;

            OwnerOptions.Clear();
            foreach (var o in list) OwnerOptions.Add(o);

            // Vorwahl wiederherstellen
            NewApptOwnerUserId = (prevOwnerId ?? string.Empty);
    }

    /// <summary>Merkt sich die geladenen Termine für die Raum-/Kalenderansichten und meldet die Änderung.</summary>
    private void PublishRoomsCalendarData(List<AppointmentDisplayModel> displayAppts, List<AppointmentEntity> allEntities)
    {
            _lastDisplayAppointments = displayAppts;
            _allAppointmentEntities = allEntities;
            RoomsCalendarDataChanged?.Invoke();
    }

    /// <summary>
    /// Wochenansicht neu aus dem Cache aufbauen (ohne Neuladen).
    /// </summary>
    public void RebuildWeekViewFromCache()
    {
        try { BuildWeekView(_lastDisplayAppointments); }
        catch { }
    }

    /// <summary>
    /// Team-Nutzer zur ID finden (Kalender-Nutzer, sonst alle aktiven Nutzer).
    /// </summary>
    public UserEntity? FindTeamUser(string? id)
        => string.IsNullOrEmpty(id) ? null : TeamUsers.FirstOrDefault(u => u.Id == id) ?? _allActiveTeamUsers.FirstOrDefault(u => u.Id == id);

    /// <summary>Raum zur ID finden.</summary>
    public RoomItem? FindRoom(string? id)
        => string.IsNullOrEmpty(id) ? null : Rooms.FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// Zentrale Berechtigung: darf der aktuelle User diesen Termin ändern?
    /// Zeigt einen Hinweis, wenn nicht erlaubt.
    /// </summary>
    public bool EnsureCanEdit(AppointmentDisplayModel? model, bool showInfo = true)
    {
        if (model == null) return false;
        // When editing is allowed, true is returned without any message.
        if (AppSession.CanEditAppointmentOf(model.Appointment.OwnerUserId)) return true;

        if (showInfo)
        {
            // Fremder Termin: nur ansehen
            var owner = FindTeamUser(model.Appointment.OwnerUserId);
            var room = FindRoom(model.Appointment.RoomId);
            // With an empty or unknown owner, the message names the practice instead of a person.
            var ownerName = owner?.ShownName ?? "der Praxis";
            var roomPart = room != null ? " · " + room.Name : "";
            _snackbar.Show("Nur ansehen",
                $"{model.Appointment.StartTime:dd.MM. HH:mm}–{model.Appointment.EndTime:HH:mm} · {model.Appointment.Titel}{roomPart}\nTermin von {ownerName} – du hast keine Berechtigung, ihn zu bearbeiten.",
                ControlAppearance.Info, new SymbolIcon(SymbolRegular.ErrorCircle24, 14), TimeSpan.FromSeconds(4));
        }
        return false;
    }

    /// <summary>
    /// Normalisiert die ID der zuständigen Person: leer, nur Leerzeichen oder "'" = niemand zugewiesen ("Praxis allgemein").
    /// </summary>
    private static string NormalizeOwnerId(string? ownerUserId)
    {
        if (string.IsNullOrWhiteSpace(ownerUserId)) return string.Empty;
        var trimmed = ownerUserId.Trim();
        // A lone "'" is treated like an empty ID. Any other value is returned trimmed, so " u1 "
        // becomes "u1".
        return trimmed == "'" ? string.Empty : trimmed;
    }

    /// <summary>Raum / Zuständigkeit aus den Formularfeldern auf den Termin anwenden (Ultra); false = fehlende Berechtigung.</summary>
    private bool ApplyRoomAndOwner(AppointmentEntity? appt, bool isEdit)
    {
            // Normalization runs before the Ultra check, so a stored "'" or whitespace owner
            // becomes empty even without Ultra.
            if (appt != null) appt.OwnerUserId = NormalizeOwnerId(appt.OwnerUserId);

            if (!IsUltra) return true; // ohne Ultra: Felder nicht im UI, nichts ändern

            // Kein Bearbeiten fremder Termine
            if (isEdit && !AppSession.CanEditAppointmentOf(appt.OwnerUserId)) { _snackbar.Show("Keine Berechtigung", "Du darfst Termine von Kollegen nicht bearbeiten.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.ErrorCircle24, 14), TimeSpan.FromSeconds(4)); return false; }

            // Kein Zuweisen an Kollegen ohne Berechtigung
            var newOwner = NormalizeOwnerId(NewApptOwnerUserId);
            // This applies to new and edited appointments alike. Assigning an owner the user may
            // not edit is refused, and the appointment is left unchanged.
            if (!AppSession.CanEditAppointmentOf(newOwner)) { _snackbar.Show("Keine Berechtigung", "Du darfst keine Termine für Kollegen anlegen. Bitte dich selbst als zuständig wählen.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.ErrorCircle24, 14), TimeSpan.FromSeconds(4)); return false; }

            appt.RoomId = NewApptRoomId ?? string.Empty; // "kein Raum"
            appt.OwnerUserId = newOwner;
            return true;
    }

    /// <summary>
    /// Bereitet das Neu-Anlegen vor, vorbelegt mit dem angeklickten Datum/Zeit, dem angeklickten Raum und der zuständigen Person.
    /// </summary>
    public void PrepareNewAppointmentAt(DateTime date, TimeSpan time, string? roomId, string? ownerUserId)
    {
            NewApptDate = date.Date;
            NewApptStartTime = $"{time.Hours:00}:{time.Minutes:00}";
            var end = time.Add(TimeSpan.FromMinutes(60)); // Standard: 60 min
            // If the 60 minutes cross midnight, the end is clamped to the same day. For example, a
            // start of 23:30 gives 1.00:30, so the end becomes 23:59.
            if (end.Days > 0) end = new TimeSpan(23, 59, 0);
            NewApptEndTime = $"{end.Hours:00}:{end.Minutes:00}";
            NewApptTitle = string.Empty;
            NewApptNotes = string.Empty;
            NewApptIsProposal = false;          // Standard: fester Termin
            SelectedPatient = null;
            SearchPatientText = string.Empty;   // keinen alten Patientennamen behalten
            EditingAppointmentId = null;              // Neuanlage, kein Bearbeiten
            IsPatientSelectionEnabled = true;
            var user = AppSession.CurrentUser;

            // Raum: angeklickter Raum > Standardraum des Users > kein Raum
            NewApptRoomId = roomId ?? user?.DefaultRoomId ?? string.Empty;
            // Zuständigkeit: angeklickter Nutzer; sonst der aktuelle User, wenn er im Kalender angezeigt wird,
            // ansonsten der erste Kalender-Nutzer
            NewApptOwnerUserId = ownerUserId ?? ((user != null && user.IsShownInCalendar) ? user.Id : TeamUsers.FirstOrDefault()?.Id ?? string.Empty);

            // Vorbelegung beim Öffnen des Popups nicht überschreiben
            _roomPrefillPending = true;
    }

    /// <summary>
    /// Füllt die Google-Zielkalender (nur schreibbare Kalender) für das Termin-Popup.
    /// </summary>
    private void RefreshGoogleCalendarPopupOptions()
    {
            var hasActive = GoogleCalendarService.HasActiveConnectionForCurrentUser();
            WritableGoogleCalendarOptions.Clear();

            // Termin für einen anderen Behandler: dessen Kalender wird automatisch gewählt
            var me = AppSession.CurrentUser;
            // An appointment counts as for a colleague only under Ultra, with a non-blank owner
            // that differs ordinally from the current user's ID.
            var isForColleague = IsUltra && me != null && !string.IsNullOrWhiteSpace(NewApptOwnerUserId)
                && !string.Equals(NewApptOwnerUserId, me.Id, StringComparison.Ordinal);

            // With no connection and no colleague, the list stays empty and
            // HasWritableGoogleCalendars is false.
            if (!hasActive || isForColleague)
            {
                if (isForColleague)
                {
                    // An empty Id stands for the automatic choice of the other practitioner's
                    // calendar.
                    WritableGoogleCalendarOptions.Add(new GoogleCalendarOptionModel
                    {
                        Id = string.Empty,
                        Name = "Automatisch (Kalender des Behandlers, falls verbunden)",
                        ColorHex = "#10B981",
                        DefaultRoomId = string.Empty,
                        DefaultOwnerUserId = string.Empty
                    });
                    WritableGoogleCalendarOptions.Add(new GoogleCalendarOptionModel
                    {
                        Id = "__NONE__",
                        Name = "— Nur lokal (nicht extern synchronisieren) —",
                        ColorHex = "#9CA3AF",
                        DefaultRoomId = string.Empty,
                        DefaultOwnerUserId = string.Empty
                    });
                    // The choice is offered even when the current user has no Google connection of
                    // their own.
                    HasWritableGoogleCalendars = true;
                    return;
                }
                HasWritableGoogleCalendars = false;
                return;
            }

            List<GoogleCalendarConfig> all = _googleCalendar.GetCalendarConfigs();
            string defWrite = _googleCalendar.GetWriteCalendar();

            // Nur schreibbare Kalender, die ausgewählt, primär oder Standard-Schreibkalender sind
            var userCals = all.Where(c => c.IsWritable && (c.IsSelected || c.IsPrimary || c.Id == defWrite)).ToList();
            foreach (var c in userCals)
            {
                WritableGoogleCalendarOptions.Add(new GoogleCalendarOptionModel
                {
                    Id = c.Id,
                    // Hauptkalender kenntlich machen
                    Name = c.IsPrimary && !c.Name.Contains("Hauptkalender", StringComparison.OrdinalIgnoreCase) ? c.Name + " (Hauptkalender)" : c.Name,
                    ColorHex = string.IsNullOrWhiteSpace(c.ColorHex) ? "#4285F4" : c.ColorHex,
                    DefaultRoomId = IsUltra ? (c.DefaultRoomId ?? string.Empty) : string.Empty,
                    DefaultOwnerUserId = IsUltra ? (c.DefaultOwnerUserId ?? string.Empty) : string.Empty
                });
            }
            WritableGoogleCalendarOptions.Add(new GoogleCalendarOptionModel
            {
                Id = "__NONE__",
                Name = "— Nur lokal (nicht zu Google) —",
                ColorHex = "#9CA3AF",
                DefaultRoomId = string.Empty,
                DefaultOwnerUserId = string.Empty
            });
            // "__NONE__" is always listed, but it does not count as a real calendar. Only real
            // calendars make this true.
            HasWritableGoogleCalendars = userCals.Count > 0;
    }

    /// <summary>Beim Öffnen des Popups: Raum, Zuständigkeit und Zielkalender vorbelegen und den Raumkonflikt prüfen (Ultra).</summary>
    private void OnAppointmentPopupOpening()
    {
            IsPatientPopupOpen = false;
            IsTitleSuggestionPopupOpen = false;
            // This must run first, because the branches below read HasWritableGoogleCalendars and
            // the option list it sets.
            RefreshGoogleCalendarPopupOptions();

            // Raum-/Zuständigkeits-Vorbelegung aus der Kalenderwahl während des Vorbelegens unterdrücken
            _suppressGoogleCalendarRoomPrefill = true;
            try
            {
                if (!string.IsNullOrEmpty(EditingAppointmentId))
                {
                    // Bearbeiten: Werte des bestehenden Termins übernehmen
                    var apptEditing = _allAppointmentEntities.FirstOrDefault(a => a.Id == EditingAppointmentId);
                    if (IsUltra)
                    {
                        NewApptRoomId = apptEditing?.RoomId ?? string.Empty;
                        NewApptOwnerUserId = NormalizeOwnerId(apptEditing?.OwnerUserId);
                    }
                    else
                    {
                        NewApptRoomId = string.Empty;
                        NewApptOwnerUserId = string.Empty;
                    }
                    if (HasWritableGoogleCalendars && apptEditing != null)
                    {
                        // Kalender des Termins ermitteln: gespeicherte Kalender-ID, sonst über das Google-Ereignis,
                        // sonst Standard-Schreibkalender (bei Google-/Online-Terminen) bzw. nur lokal
                        string calId = apptEditing.GoogleCalendarId;
                        if (string.IsNullOrEmpty(calId) && !string.IsNullOrEmpty(apptEditing.GoogleEventId))
                        {
                            // The "IMPORT_" prefix is seven characters long, so Substring(7) turns
                            // "IMPORT_abc" into "abc" before the calendar lookup.
                            string baseGoogleId = apptEditing.GoogleEventId.StartsWith("IMPORT_") ? apptEditing.GoogleEventId.Substring(7) : apptEditing.GoogleEventId;
                            calId = _googleCalendar.GetEventCalendarId(baseGoogleId);
                        }
                        if (string.IsNullOrEmpty(calId))
                        {
                            // A title containing "] Online:" marks the appointment as synced even
                            // without an event ID, so it gets the default write calendar instead
                            // of "__NONE__".
                            bool isOnlineAppt = apptEditing.Titel != null && apptEditing.Titel.Contains("] Online:");
                            calId = (!string.IsNullOrEmpty(apptEditing.GoogleEventId) || isOnlineAppt) ? _googleCalendar.GetWriteCalendar() : "__NONE__";
                        }
                        if (WritableGoogleCalendarOptions.Any(o => o.Id == calId)) SelectedGoogleCalendarId = calId;
                        else SelectedGoogleCalendarId = WritableGoogleCalendarOptions.FirstOrDefault()?.Id ?? "__NONE__";
                    }
                }
                else
                {
                    // Neuanlage ohne Vorbelegung: Raum = Standardraum des Users, Zuständig = aktueller User
                    if (IsUltra && !_roomPrefillPending)
                    {
                        var me = AppSession.CurrentUser;
                        var defRoom = me?.DefaultRoomId ?? string.Empty;
                        // A default room that is missing or inactive is dropped, so no inactive
                        // room is preselected.
                        if (!string.IsNullOrEmpty(defRoom) && !Rooms.Any(r => r.Id == defRoom && r.IsActive)) defRoom = string.Empty;
                        NewApptRoomId = defRoom;
                        // Wird der User nicht im Kalender angezeigt, den ersten Kalender-Nutzer wählen
                        NewApptOwnerUserId = (me != null && me.IsShownInCalendar) ? me.Id : (TeamUsers.FirstOrDefault()?.Id ?? string.Empty);
                    }
                    else if (!IsUltra)
                    {
                        NewApptRoomId = string.Empty;       // ohne Ultra: kein Raum
                        NewApptOwnerUserId = string.Empty;  // ohne Ultra: keine Zuständigkeit

                    }

                    // Kalender-Auswahl: Standard-Schreibkalender
                    if (HasWritableGoogleCalendars)
                    {
                        var defCal = _googleCalendar.GetWriteCalendar();
                        if (!WritableGoogleCalendarOptions.Any(o => o.Id == defCal))
                            defCal = WritableGoogleCalendarOptions.FirstOrDefault()?.Id ?? "__NONE__";
                        SelectedGoogleCalendarId = defCal;

                        // Standardraum / Zuständigkeit des Kalenders: nur wenn nicht schon vorbelegt
                        if (IsUltra && !_roomPrefillPending)
                        {
                            var cal = WritableGoogleCalendarOptions.FirstOrDefault(o => o.Id == defCal);
                            if (cal != null)
                            {
                                if (!string.IsNullOrEmpty(cal.DefaultRoomId)) NewApptRoomId = cal.DefaultRoomId;
                                if (!string.IsNullOrEmpty(cal.DefaultOwnerUserId) && AppSession.CanEditAppointmentOf(cal.DefaultOwnerUserId)) NewApptOwnerUserId = cal.DefaultOwnerUserId;
                            }
                        }
                    }

                }
            }
            finally { _suppressGoogleCalendarRoomPrefill = false; }

            // This is reset only after the whole prefill, so the next open without
            // PrepareNewAppointmentAt uses the defaults again.
            _roomPrefillPending = false;

            if (IsUltra)
            {
                UpdateRoomConflict();
            }
            else
            {
                RoomConflictText = string.Empty; // ohne Ultra: keine Konfliktanzeige
            }
    }

    /// <summary>Prüft, ob der gewählte Raum im gewählten Zeitraum schon belegt ist, und setzt den Hinweistext (Ultra).</summary>
    private void UpdateRoomConflict()
    {
            if (!IsUltra || string.IsNullOrEmpty(NewApptRoomId)) { RoomConflictText = string.Empty; return; }
            // An unparseable time or a zero or negative length clears the warning instead of
            // reporting a clash.
            if (!ClockTimeHelper.TryParseClockTime(NewApptStartTime, out var s) || !ClockTimeHelper.TryParseClockTime(NewApptEndTime, out var e) || e <= s) { RoomConflictText = string.Empty; return; }
            // For example, a date of 12.03., a start of 09:30 and an end of 10:15 give the span
            // 12.03. 09:30–10:15.
            var start = NewApptDate.Date + s;
            var end = NewApptDate.Date + e;

            // Entries lasting 20 hours or more are never reported as clashes. The appointment
            // being edited is excluded so it cannot clash with itself.
            var clash = _allAppointmentEntities
                .Where(a => a.RoomId == NewApptRoomId && a.Id != EditingAppointmentId && (a.EndTime - a.StartTime).TotalHours < 20)
                .Where(a => a.StartTime < end && a.EndTime > start)
                .OrderBy(a => a.StartTime)
                .FirstOrDefault();

            if (clash == null) { RoomConflictText = string.Empty; return; }

            var roomName = FindRoom(NewApptRoomId)?.Name ?? "Raum";
            // The clashing title is shown only if the current user may see that appointment.
            // Otherwise only its times appear.
            var vis = AppSession.CanSeeAppointment(clash) ? " (" + clash.Titel + ")" : "";
            RoomConflictText = $"⚠ {roomName} ist in dieser Zeit schon belegt: {clash.StartTime:HH:mm}–{clash.EndTime:HH:mm}{vis}";
    }

    // ============================
    // RÄUME speichern
    // ============================

    /// <summary>Praxis-Räume in den Einstellungen speichern (nur Master).</summary>
    public async Task<bool> SaveRoomsAsync(List<RoomItem> rooms)
    {
            // Non-masters get false without any message.
            if (!AppSession.IsMaster) return false;
            try
            {
                var settingsService = App.Services.GetRequiredService<ISettingsService>();
                var settings = await settingsService.LoadSettingsAsync();
                settings.Praxis ??= new PracticeSettingsModel();
                settings.Praxis.Rooms = rooms;
                await settingsService.SaveSettingsAsync(settings);

                // Räume in der Einstellungsseite nachziehen
                try
                {
                    var settingsVm = App.Services.GetService<SettingsViewModel>();
                    if (settingsVm != null)
                    {
                        // Fresh RoomItem instances are handed over, so the settings page edits its
                        // own copies, not the list saved here.
                        settingsVm.Praxis.Rooms = rooms.Select(r => new RoomItem { Id = r.Id, Name = r.Name, ColorHex = r.ColorHex, IsActive = r.IsActive }).ToList();
                        settingsVm.RefreshRoomOptions();
                    }
                }
                catch { }

                // Einstellungen in der Datenbank sichern
                try
                {
                    if (_db is DatabaseService databaseService)
                        await databaseService.HealAndBackupSettingsInternalAsync(false, false);
                }
                catch { }

                // Bei Cloud-Datenbank: Praxisdaten in die Cloud schieben
                try
                {
                    if (settings.Praxis.UseCloudDatabase)
                        await PraxismanagerV2.Helpers.PracticeSyncService.PushAsync(settings.Praxis);
                }
                catch { }

                // Lokale Ansicht aktualisieren
                RefreshRoomsFromSettings(settings.Praxis);
                RoomsCalendarDataChanged?.Invoke();
                _snackbar.Show("Räume gespeichert", "Die Räume wurden übernommen.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Checkmark24, 14), TimeSpan.FromSeconds(2));
                return true;
            }
            catch (Exception ex)
            {
                _snackbar.Show("Fehler", "Räume konnten nicht gespeichert werden: " + ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.DismissCircle24, 14), TimeSpan.FromSeconds(5));
                return false;
            }
    }

    // =========================================================
    // TOUR DEMO: Neuer Termin bearbeiten öffnen (Demo)
    // Nur für die Steuerungs-Tour "Termin anlegen (Neuer UI-Dialog)"
    // =========================================================
    public void OpenTourDemoPopup()
    {
            // The flag lets CloseTourDemoPopup act only after this method has run.
            _isTourDemoPopupActive = true;
            IsUltra = AppSession.IsUltra;

            // Demo-Modus
            EditingAppointmentId = null;
            SelectedPatient = null;
            SearchPatientText = "Max Mustermann (Beispiel)";
            IsPatientPopupOpen = false;

            // Beispiel-Daten
            NewApptDate = DateTime.Today;
            NewApptStartTime = "10:00";
            NewApptEndTime = "11:00";
            NewApptTitle = "Vitamin-C-Infusion (Beispiel)";
            NewApptNotes = "Beispiel-Termin in der neuen Termin-bearbeiten-Ansicht.";

            // Popup sichtbar machen
            IsAppointmentPopupOpen = true;
            // Patienten-Popup geschlossen halten
            IsPatientPopupOpen = false;

            // Ohne verbundenen Kalender: Beispiel-Kalender für die Tour anbieten
            if (!HasWritableGoogleCalendars)
            {
                WritableGoogleCalendarOptions.Clear();
                WritableGoogleCalendarOptions.Add(new GoogleCalendarOptionModel
                {
                    Id = "tour_demo_primary",
                    Name = "Praxis Hauptkalender (Beispiel)",
                    ColorHex = "#2563EB"
                });
                WritableGoogleCalendarOptions.Add(new GoogleCalendarOptionModel
                {
                    Id = "tour_demo_sub",
                    Name = "Infusionsraum / Abonnierter Kalender (Beispiel)",
                    ColorHex = "#16A34A"
                });
                WritableGoogleCalendarOptions.Add(new GoogleCalendarOptionModel
                {
                    Id = "__NONE__",
                    Name = "— Nicht mit Google synchronisieren —",
                    ColorHex = "#9CA3AF"
                });
                HasWritableGoogleCalendars = true;
                SelectedGoogleCalendarId = "tour_demo_primary";
            }
    }

    public void CloseTourDemoPopup()
    {
            // Repeated calls after the first do nothing.
            if (!_isTourDemoPopupActive) return;
            _isTourDemoPopupActive = false;

            // Popup schließen und Demo-Daten aufräumen
            IsAppointmentPopupOpen = false;
            IsPatientPopupOpen = false;
            SearchPatientText = string.Empty;
            NewApptTitle = string.Empty;
            NewApptNotes = string.Empty;

            // Kalender-Auswahl wieder echt von Google abholen (falls noch verbunden)
            RefreshGoogleCalendarPopupOptions();
    }
}
