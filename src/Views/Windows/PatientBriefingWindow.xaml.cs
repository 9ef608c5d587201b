using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public partial class PatientBriefingWindow : FluentWindow
    {
        private readonly IDatabaseService _databaseService;
        private PatientEntity? _currentPatient;
        /// <summary>
        /// Companion session of the displayed patient, taken from the newest "BegleiterLink" note
        /// and possibly replaced by a remote sync. It stays null when no such note exists or its
        /// JSON cannot be read.
        /// </summary>
        private CompanionSessionInfo? _currentBegleiterSession;
        private readonly ObservableCollection<BriefingTodoItem> _currentTodos = new();
        /// <summary>
        /// Plain list of switcher pills. Because it raises no change notifications,
        /// SelectSwitcherIndexAsync rebinds it after every selection.
        /// </summary>
        private readonly List<BriefingSwitcherItem> _switcherItems = new();
        /// <summary>
        /// -1 means nothing is selected yet. Valid values run from 0 to _switcherItems.Count - 1
        /// and are enforced by SelectSwitcherIndexAsync.
        /// </summary>
        private int _currentSwitcherIndex = -1;
        /// <summary>
        /// Maps tag names to colour hex strings read from the settings file. The comparer is
        /// case-insensitive, so a patient tag "vip" finds a setting named "VIP".
        /// </summary>
        private Dictionary<string, string> _tagColorMap = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Written at the start of every load, before any await. It lets a finished load, or a
        /// background companion sync, check whether its patient is still the one being shown.
        /// </summary>
        private string _currentPatientId = string.Empty;
        /// <summary>
        /// Starts as true, so the lab card stays unlocked when no settings file exists or the file
        /// cannot be read. Only a readable settings file with a Praxis section can turn it off.
        /// </summary>
        private bool _isLaborUnlocked = true;

        public PatientBriefingWindow(IDatabaseService databaseService)
        {
            // The service must be stored before InitializeComponent, which may already raise
            // events whose handlers reach the database.
            _databaseService = databaseService;
            InitializeComponent();
            PatientTodosItemsControl.ItemsSource = _currentTodos;
            // Runs synchronously in the constructor, so the tag colours and the lab unlock flag
            // are in place before the first briefing is drawn.
            LoadTagColorsFromSettings();
        }

        /// <summary>
        /// Statische Brücke für Dashboard & Patientenakte: Stellt sofort den gesamten Termin-Spickzettel
        /// ALLER HEUTE im Kalender eingetragenen Patienten als globale Übersicht bereit.
        /// </summary>
        public static async Task ShowForTodayAsync()
        {
            // Returns silently when the DI container or the database service is missing, so
            // callers get no window and no message in that case.
            var provider = App.Services;
            var dbService = provider?.GetService<IDatabaseService>();
            if (dbService == null) return;

            var win = new PatientBriefingWindow(dbService);
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != win)
            {
                win.Owner = Application.Current.MainWindow;
            }

            // InitializeQueueAsync returns false only when the switcher ends up empty, i.e. there
            // are no appointments today and none upcoming. Only then is the information dialog
            // shown instead of the window.
            var isLoaded = await win.InitializeQueueAsync();
            if (!isLoaded)
            {
                AppDialog.Show(
                    "Für heute (und die kommenden Tage) sind aktuell keine Patiententermine im Kalender eingetragen.\n\n" +
                    "Tipp: Du kannst den Spickzettel jederzeit auch direkt in jeder Patientenakte über den Button „Spickzettel“ öffnen.",
                    "Heute dran · Keine Termine gefunden",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // Modal: the caller's await completes only after the window has been closed.
            win.ShowDialog();
        }

        public static async Task ShowForPatientAsync(string patientId)
        {
            // A blank id is rejected before touching the DI container.
            if (string.IsNullOrWhiteSpace(patientId)) return;

            var provider = App.Services;
            var dbService = provider?.GetService<IDatabaseService>();
            if (dbService == null) return;

            var win = new PatientBriefingWindow(dbService);
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != win)
            {
                win.Owner = Application.Current.MainWindow;
            }

            // Unlike the today variant, this path shows no message when nothing could be loaded;
            // it just returns.
            var isLoaded = await win.InitializeQueueAsync(patientId);
            if (!isLoaded) return;

            win.ShowDialog();
        }

        private void LoadTagColorsFromSettings()
        {
            try
            {
                // Path: the roaming ApplicationData folder, then the "PraxismanagerV2" subfolder,
                // then the file name given by AppSession.SettingsFileName.
                var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
                var settingsPath = Path.Combine(appDataDir, AppSession.SettingsFileName);

                if (File.Exists(settingsPath))
                {
                    var json = File.ReadAllText(settingsPath);
                    // Case-insensitive property matching lets the JSON keys differ in case from
                    // the model's property names.
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var settings = JsonSerializer.Deserialize<AppSettingsModel>(json, options);
                    if (settings?.Praxis != null)
                    {
                        var tier = settings.Praxis.LicenseTier ?? string.Empty;
                        // Only the exact tier strings "PREM", "PREMIUM" and "ULTRA" unlock the lab
                        // card. The comparison is case-sensitive, and a missing tier becomes the
                        // empty string, which locks it.
                        _isLaborUnlocked = tier == "PREM" || tier == "PREMIUM" || tier == "ULTRA";
                    }

                    if (settings?.PatientTags != null)
                    {
                        foreach (var tag in settings.PatientTags)
                        {
                            // Entries with a blank name or a blank colour are skipped. If two
                            // entries have the same trimmed name, the later one wins because the
                            // indexer overwrites.
                            if (!string.IsNullOrWhiteSpace(tag.Name) && !string.IsNullOrWhiteSpace(tag.ColorHex))
                            {
                                _tagColorMap[tag.Name.Trim()] = tag.ColorHex.Trim();
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Picks which appointments become switcher pills and which pill starts selected, then
        /// loads that patient. Today's appointments take priority. If there are none, up to ten
        /// upcoming ones are used, and an explicitly requested patient is pinned to the front when
        /// not already listed. Returns false only for an empty switcher.
        /// </summary>
        public async Task<bool> InitializeQueueAsync(string? initialPatientId = null)
        {
            var allPatients = await _databaseService.GetAllPatientsAsync();
            // Used both to drop appointments whose patient no longer exists and to look up names.
            // A duplicate patient Id would make ToDictionary throw.
            var patientLookup = allPatients.ToDictionary(p => p.Id, p => p);
            var allAppointments = await _databaseService.GetAllAppointmentsAsync();
            var today = DateTime.Today;

            // An appointment qualifies for the "today" list only if it is not a proposal, names a
            // patient found in the lookup, and starts on today's date. The list is ordered by
            // start time, so the pills read like the day's schedule. A patient with two
            // appointments today gets two pills.
            var todayAppointments = allAppointments
                .Where(a => !a.IsProposal && !string.IsNullOrWhiteSpace(a.PatientId) && patientLookup.ContainsKey(a.PatientId) && a.StartTime.Date == today)
                .OrderBy(a => a.StartTime)
                .ToList();

            List<AppointmentEntity> switcherBase;
            if (todayAppointments.Count > 0)
            {
                switcherBase = todayAppointments;
                SwitcherModeLabel.Text = $"HEUTE DRAN ({todayAppointments.Count})";
            }
            else
            {
                // The fallback keeps appointments whose end has not passed yet, so a session still
                // running counts as upcoming. Ordering by start and taking 10 yields at most ten
                // pills. The label shows "PATIENTEN-SPICKZETTEL" when even this list is empty.
                switcherBase = allAppointments
                    .Where(a => !a.IsProposal && !string.IsNullOrWhiteSpace(a.PatientId) && patientLookup.ContainsKey(a.PatientId) && a.EndTime >= DateTime.Now)
                    .OrderBy(a => a.StartTime)
                    .Take(10)
                    .ToList();
                SwitcherModeLabel.Text = switcherBase.Count > 0 ? "NÄCHSTE TERMINE" : "PATIENTEN-SPICKZETTEL";
            }

            _switcherItems.Clear();
            foreach (var appt in switcherBase)
            {
                // Every base appointment already passed the lookup check in its filter;
                // TryGetValue is used here only to fetch the patient entity.
                if (patientLookup.TryGetValue(appt.PatientId, out var pat))
                {
                    // Pills for today show only the time, e.g. "09:30". Pills from the fallback
                    // list on other days add the date, e.g. "14.03. 09:30".
                    var timeStr = appt.StartTime.Date == today ? appt.StartTime.ToString("HH:mm") : appt.StartTime.ToString("dd.MM. HH:mm");
                    _switcherItems.Add(new BriefingSwitcherItem
                    {
                        PatientId = pat.Id,
                        PatientDisplayName = $"{pat.Vorname} {pat.Nachname}".Trim(),
                        TimeText = timeStr,
                        ShortTitleText = CleanAppointmentTitle(appt.Titel, pat),
                        Appointment = appt
                    });
                }
            }

            if (!string.IsNullOrWhiteSpace(initialPatientId))
            {
                // FindIndex returns the first pill for that patient, which is their earliest
                // listed appointment because the list is sorted by start time.
                var idx = _switcherItems.FindIndex(x => x.PatientId == initialPatientId);
                if (idx >= 0)
                {
                    _currentSwitcherIndex = idx;
                }
                else if (patientLookup.TryGetValue(initialPatientId, out var directPat))
                {
                    // The requested patient has no pill yet, so their next non-proposal
                    // appointment that has not ended is looked up across all appointments, with no
                    // ten-item limit.
                    var nextInitialAppt = allAppointments
                        .Where(a => !a.IsProposal && a.PatientId == initialPatientId && a.EndTime >= DateTime.Now)
                        .OrderBy(a => a.StartTime)
                        .FirstOrDefault();
                    // Time text is "HH:mm" for an appointment today, "dd.MM." for a later day, and
                    // "Direktwahl" when the patient has no upcoming appointment. In that last case
                    // Appointment stays null and the short title is empty.
                    var timeStr = nextInitialAppt != null ? (nextInitialAppt.StartTime.Date == today ? nextInitialAppt.StartTime.ToString("HH:mm") : nextInitialAppt.StartTime.ToString("dd.MM.")) : "Direktwahl";

                    // Inserted at position 0, which shifts every other pill right by one, so the
                    // index is set to 0 afterwards rather than taken from earlier.
                    _switcherItems.Insert(0, new BriefingSwitcherItem
                    {
                        PatientId = directPat.Id,
                        PatientDisplayName = $"{directPat.Vorname} {directPat.Nachname}".Trim(),
                        TimeText = timeStr,
                        ShortTitleText = nextInitialAppt != null ? CleanAppointmentTitle(nextInitialAppt.Titel, directPat) : string.Empty,
                        Appointment = nextInitialAppt
                    });
                    _currentSwitcherIndex = 0;
                }
            }
            else if (_switcherItems.Count > 0)
            {
                // Without a requested patient, the first pill whose appointment has not ended is
                // selected. At 11:00 with pills at 09:00–09:45 and 10:30–11:30, the second pill is
                // chosen. If every appointment is over, the first pill is used.
                var activeIdx = _switcherItems.FindIndex(x => x.Appointment != null && x.Appointment.EndTime >= DateTime.Now);
                _currentSwitcherIndex = activeIdx >= 0 ? activeIdx : 0;
            }

            // When no pill exists, nothing is loaded and the caller decides what to show.
            if (_switcherItems.Count == 0) return false;

            await SelectSwitcherIndexAsync(_currentSwitcherIndex);
            return true;
        }

        /// <summary>
        /// Shortens an appointment title for a switcher pill. Example: Nachname "Müller" and title
        /// "Müller - Erstgespräch" gives "· Erstgespräch". A title equal to "Vorname Nachname" or
        /// "Nachname, Vorname" (case-insensitive) gives an empty string, because the pill already
        /// shows the name.
        /// </summary>
        private static string CleanAppointmentTitle(string? rawTitle, PatientEntity pat)
        {
            if (string.IsNullOrWhiteSpace(rawTitle)) return string.Empty;
            
            var clean = rawTitle.Trim();
            
            var personNameStr = $"{pat.Vorname} {pat.Nachname}".Trim();
            // The trim removes the comma and spaces left over when one name part is empty.
            // "Müller, " becomes "Müller", so it can still match a title that holds only the
            // surname.
            var personNameReverseStr = $"{pat.Nachname}, {pat.Vorname}".Trim(new[] { ',', ' ' });

            if (string.Equals(clean, personNameStr, StringComparison.OrdinalIgnoreCase) || 
                string.Equals(clean, personNameReverseStr, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            var separatorIdx = clean.IndexOf(" - ", StringComparison.Ordinal);
            // Requires text before the first " - " and at least one character after it. A title
            // such as "Müller - " therefore keeps its separator.
            if (separatorIdx > 0 && separatorIdx + 3 < clean.Length)
            {
                var prefix = clean.Substring(0, separatorIdx).Trim();
                // The prefix is dropped only when it contains the last name, case-insensitive. In
                // "Kontrolle - Blutbild" the prefix has no name, so it stays.
                if (prefix.Contains(pat.Nachname ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    clean = clean.Substring(separatorIdx + 3).Trim();
                }
            }

            // Titles longer than 26 characters are cut to 24 characters plus an ellipsis, so any
            // cut title is 25 characters long.
            if (clean.Length > 26)
            {
                clean = clean.Substring(0, 24) + "…";
            }
            
            return "· " + clean;
        }

        /// <summary>
        /// Central selection step used by the initial load, the pill click and the prev/next
        /// buttons. Out-of-range indices are ignored, so -1 leaves both the UI and the current
        /// index unchanged.
        /// </summary>
        private async Task SelectSwitcherIndexAsync(int index)
        {
            if (index < 0 || index >= _switcherItems.Count) return;
            _currentSwitcherIndex = index;

            for (int i = 0; i < _switcherItems.Count; i++)
            {
                // Updates the selection flag on every pill so that exactly one pill is marked as
                // selected.
                _switcherItems[i].SetSelected(i == _currentSwitcherIndex);
            }

            // Setting ItemsSource to the same list would not change the property, so it is cleared
            // first to force the control to rebuild the pills from the plain list.
            TodayPatientsItemsControl.ItemsSource = null;
            TodayPatientsItemsControl.ItemsSource = _switcherItems;

            // Shown as 1-based, e.g. index 2 of 5 pills displays "3 / 5". The prev button is
            // disabled on the first pill and the next button on the last.
            SwitcherCounterText.Text = $"{_currentSwitcherIndex + 1} / {_switcherItems.Count}";
            PrevPatientButton.IsEnabled = _currentSwitcherIndex > 0;
            NextPatientButton.IsEnabled = _currentSwitcherIndex < _switcherItems.Count - 1;

            var current = _switcherItems[_currentSwitcherIndex];
            // The pill's appointment, if any, becomes the highlighted appointment in the header
            // banner. For a "Direktwahl" pill it is null, and the banner falls back to the
            // patient's own appointments.
            await LoadPatientBriefingAsync(current.PatientId, current.Appointment);
        }

        /// <summary>
        /// Fetches all data for one patient, one after another, and fills the five cards.
        /// _currentPatientId is written before the first await so that a newer selection can
        /// invalidate this load. If the patient no longer exists, the method stops after setting
        /// the id, and the previous cards stay on screen.
        /// </summary>
        private async Task LoadPatientBriefingAsync(string patientId, AppointmentEntity? highlightedAppointment)
        {
            _currentPatientId = patientId;
            var patient = await _databaseService.GetPatientAsync(patientId);
            if (patient == null) return;

            var notes = await _databaseService.GetNotesForPatientAsync(patientId);
            var meds = await _databaseService.GetMedicationsForPatientAsync(patientId);
            var invoices = await _databaseService.GetInvoicesForPatientAsync(patientId);
            var appointments = await _databaseService.GetAppointmentsForPatientAsync(patientId);
            var allTodos = await _databaseService.GetAllTodosAsync();
            // A newer selection started while this one was loading; its results take precedence.
            if (_currentPatientId != patientId) return;
            // Must be assigned before the populate calls. PopulateMedicationsAndPlanCard and
            // ApplyBegleiterSummaryToBriefingUi read _currentPatient and would otherwise use the
            // previous patient or none.
            _currentPatient = patient;

            PopulateHeaderBanner(patient, appointments, highlightedAppointment);
            PopulateFocusAndFinanceCard(patient, notes, invoices);
            PopulateTodosAndLastDokuCard(patient, notes, allTodos);
            PopulateAbnormalLabsCard(notes);
            PopulateMedicationsAndPlanCard(meds, notes);
        }

        private void PopulateHeaderBanner(PatientEntity patient, List<AppointmentEntity> appointments, AppointmentEntity? highlightedAppointment)
        {
            // Takes the first letter of the trimmed first name and of the trimmed last name. "anna
            // schmidt" gives "AS". If both names are blank the badge shows "P".
            var first = !string.IsNullOrWhiteSpace(patient.Vorname) ? patient.Vorname.Trim().Substring(0, 1).ToUpperInvariant() : "";
            var last = !string.IsNullOrWhiteSpace(patient.Nachname) ? patient.Nachname.Trim().Substring(0, 1).ToUpperInvariant() : "";
            var inits = (first + last).Trim();
            PatientInitialsText.Text = string.IsNullOrEmpty(inits) ? "P" : inits;

            var fullName = $"{patient.Titel} {patient.Vorname} {patient.Nachname}".Trim();
            // Falls back to DisplayName only when Titel, Vorname and Nachname are all blank.
            if (string.IsNullOrWhiteSpace(fullName)) fullName = patient.DisplayName;
            PatientNameText.Text = fullName;

            // A Kundennummer of zero or less is shown as "KN: -".
            PatientKnText.Text = patient.Kundennummer > 0 ? $"KN: {patient.Kundennummer}" : "KN: -";
            PatientInsuranceText.Text = patient.InsuranceTextDisplay;

            var subParts = new List<string>();
            if (patient.Geburtstag.HasValue)
            {
                var bday = patient.Geburtstag.Value.Date;
                // The age is computed against today and is also passed to the birthday alert. On
                // the birthday itself it already includes the new year of life.
                var age = CalculateAge(bday, DateTime.Today);
                subParts.Add($"* {bday:dd.MM.yyyy} ({age} J.)");
                UpdateBirthdayAlert(bday, age);
            }
            else
            {
                BirthdayAlertBorder.Visibility = Visibility.Collapsed;
            }

            // The mobile number is preferred; KontaktInfo is used only when the mobile field is
            // blank.
            var phoneNr = !string.IsNullOrWhiteSpace(patient.Mobiltelefon) ? patient.Mobiltelefon.Trim() : (patient.KontaktInfo ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(phoneNr)) subParts.Add($"📞 {phoneNr}");
            if (!string.IsNullOrWhiteSpace(patient.Beruf)) subParts.Add($"💼 {patient.Beruf.Trim()}");

            PatientSubInfoText.Text = subParts.Count > 0 ? string.Join("  ·  ", subParts) : "Keine weiteren Kontaktdaten hinterlegt";

            var tagBadges = new List<BriefingTagBadge>();
            if (!string.IsNullOrWhiteSpace(patient.Tags))
            {
                // Tags are stored as one comma-separated string. Empty entries and surrounding
                // spaces are dropped, so "VIP, ,Neu" gives the badges "VIP" and "Neu".
                var splitTags = patient.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var t in splitTags)
                {
                    // Tags with no configured colour get the fixed default hex value.
                    var hex = _tagColorMap.TryGetValue(t, out var h) ? h : "#5A8F69";
                    tagBadges.Add(BriefingTagBadge.Create(t, hex));
                }
            }
            PatientTagsItemsControl.ItemsSource = tagBadges;

            // Which appointment the banner shows: the highlighted switcher appointment first, then
            // the next non-proposal appointment that has not ended, then the most recent past
            // non-proposal appointment. When none of these exists the banner is hidden.
            var apptToShow = highlightedAppointment 
                ?? appointments.Where(a => !a.IsProposal && a.EndTime >= DateTime.Now).OrderBy(a => a.StartTime).FirstOrDefault() 
                ?? appointments.Where(a => !a.IsProposal).OrderByDescending(a => a.StartTime).FirstOrDefault();

            if (apptToShow != null)
            {
                AppointmentBannerBadge.Visibility = Visibility.Visible;
                var isToday = apptToShow.StartTime.Date == DateTime.Today;
                // The title reads "HEUTIGER TERMIN" for today, "NÄCHSTER TERMIN (date)" for a
                // later day, and "LETZTER TERMIN (date)" for an earlier one.
                var isFuture = apptToShow.StartTime.Date > DateTime.Today;

                AppointmentBannerTitle.Text = isToday ? "HEUTIGER TERMIN" : (isFuture ? $"NÄCHSTER TERMIN ({apptToShow.StartTime:dd.MM.yyyy})" : $"LETZTER TERMIN ({apptToShow.StartTime:dd.MM.yyyy})");
                
                var cleanTitle = string.IsNullOrWhiteSpace(apptToShow.Titel) ? "Behandlungstermin" : apptToShow.Titel.Trim();
                AppointmentBannerDetail.Text = $"{apptToShow.StartTime:HH:mm} – {apptToShow.EndTime:HH:mm} Uhr · {cleanTitle}";
                
                // Removes bracketed markers of the form "[G_ID:…]" or "[GCAL:…]". The lazy match
                // stops at the first closing bracket, so "Bitte nüchtern [GCAL:x1]" becomes "Bitte
                // nüchtern". Remaining line breaks are then flattened to spaces for the one-line
                // note.
                var cleanNotes = Regex.Replace(apptToShow.Notizen ?? "", @"\[(G_ID|GCAL):.+?\]", "").Trim();
                if (!string.IsNullOrWhiteSpace(cleanNotes))
                {
                    AppointmentBannerNotes.Text = $"💬 {cleanNotes.Replace("\r\n", " ").Replace("\n", " ")}";
                    AppointmentBannerNotes.Visibility = Visibility.Visible;
                }
                else
                {
                    AppointmentBannerNotes.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                AppointmentBannerBadge.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the birthday alert when the nearest birthday is within 7 days before or after
        /// today, and hides it otherwise. The month and day are placed in the current year, and the
        /// day is clamped to the month's length, so a 29 February birthday falls on 28 February in
        /// a non-leap year.
        /// </summary>
        private void UpdateBirthdayAlert(DateTime birthday, int currentAge)
        {
            var today = DateTime.Today;
            DateTime birthdayThisYear;
            try
            {
                birthdayThisYear = new DateTime(today.Year, birthday.Month, Math.Min(birthday.Day, DateTime.DaysInMonth(today.Year, birthday.Month)));
            }
            catch
            {
                BirthdayAlertBorder.Visibility = Visibility.Collapsed;
                return;
            }
            // Example: birthday 2 January, today 30 December. This year's date lies 362 days back,
            // which is below -7, so next year's date is used instead: 3 days ahead, shown as
            // "Geburtstag in 3 Tagen".
            var daysUntil = (birthdayThisYear - today).Days;
            // Around the turn of the year the nearest birthday lies in the next or the previous year.
            if (daysUntil < -7) daysUntil = (birthdayThisYear.AddYears(1) - today).Days;
            else if (daysUntil > 7) daysUntil = (birthdayThisYear.AddYears(-1) - today).Days;

            if (daysUntil == 0)
            {
                BirthdayAlertText.Text = $"🎂 Heute {currentAge}. Geburtstag!";
                BirthdayAlertBorder.Visibility = Visibility.Visible;
            }
            else if (daysUntil > 0 && daysUntil <= 7)
            {
                // Singular "Tag" for exactly one day, "Tagen" otherwise. Past birthdays get the
                // same wording after "vor" in the branch below.
                BirthdayAlertText.Text = $"🎂 Geburtstag in {daysUntil} {(daysUntil == 1 ? "Tag" : "Tagen")} ({birthday:dd.MM.})";
                BirthdayAlertBorder.Visibility = Visibility.Visible;
            }
            else if (daysUntil < 0 && daysUntil >= -7)
            {
                var ago = Math.Abs(daysUntil);
                BirthdayAlertText.Text = $"🎂 Geburtstag vor {ago} {(ago == 1 ? "Tag" : "Tagen")} ({birthday:dd.MM.})";
                BirthdayAlertBorder.Visibility = Visibility.Visible;
            }
            else
            {
                BirthdayAlertBorder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Subtracts the birth year from the reference year, then takes one off if this year's
        /// birthday has not been reached yet. Born mid-June and checked in March with a year
        /// difference of 24, the result is 23. A birth date after the reference date is clamped to
        /// 0.
        /// </summary>
        private static int CalculateAge(DateTime birthDate, DateTime referenceDate)
        {
            int age = referenceDate.Year - birthDate.Year;
            if (birthDate.Date > referenceDate.AddYears(-age)) age--;
            return Math.Max(0, age);
        }

        /// <summary>
        /// Fills the caution box, the complaints and the finance box. The newest "Anamnesebogen"
        /// note is parsed as JSON. If it is unreadable it is ignored, and only the patient's master
        /// data is used. Invoice rows are listed in this order: open invoices, then one summary row
        /// for held-back drafts, then one row per active pass card. The header badge colour and
        /// text follow the same priority.
        /// </summary>
        private void PopulateFocusAndFinanceCard(PatientEntity patient, List<PatientNoteEntity> notes, List<InvoiceEntity> invoices)
        {
            WebAnamneseDto? anm = null;
            var latestAnm = notes.Where(n => n.Kategorie == "Anamnesebogen").OrderByDescending(n => n.CreatedAt).FirstOrDefault();
            if (latestAnm != null && !string.IsNullOrWhiteSpace(latestAnm.Inhalt))
            {
                try { anm = JsonSerializer.Deserialize<WebAnamneseDto>(latestAnm.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); } catch { }
            }

            var cavList = new List<string>();
            if (!string.IsNullOrWhiteSpace(patient.WichtigeInfo)) cavList.Add(patient.WichtigeInfo.Trim());
            // An allergy entry from the questionnaire is added to the caution box next to the
            // patient's own important-info text, so both appear on separate lines.
            if (!string.IsNullOrWhiteSpace(anm?.StatusQuo?.Nutrition?.Allergies)) cavList.Add($"Allergien/Unverträglichkeiten (Anamnese): {anm.StatusQuo.Nutrition.Allergies.Trim()}");

            if (cavList.Count > 0)
            {
                CaveAlertText.Text = string.Join("\n", cavList);
                CaveAlertBorder.Visibility = Visibility.Visible;
            }
            else
            {
                CaveAlertBorder.Visibility = Visibility.Collapsed;
            }

            // For both the main and the secondary complaint, the master data wins and the
            // questionnaire is only the fallback.
            var mc = !string.IsNullOrWhiteSpace(patient.Hauptbeschwerde) ? patient.Hauptbeschwerde.Trim() : (anm?.StatusQuo?.MainComplaint?.Trim() ?? string.Empty);
            var sc = !string.IsNullOrWhiteSpace(patient.Nebenbeschwerde) ? patient.Nebenbeschwerde.Trim() : (anm?.StatusQuo?.SecComplaint?.Trim() ?? string.Empty);
            
            MainComplaintText.Text = !string.IsNullOrWhiteSpace(mc) ? mc : "Keine Hauptbeschwerde in den Stammdaten eingetragen.";
            if (!string.IsNullOrWhiteSpace(sc))
            {
                SecondaryComplaintText.Text = $"Nebensymptome: {sc}";
                SecondaryComplaintText.Visibility = Visibility.Visible;
            }
            else
            {
                SecondaryComplaintText.Visibility = Visibility.Collapsed;
            }

            // Open invoices are non-held invoices the display model reports as open, oldest
            // invoice date first. Held-back invoices exclude cancelled ones and are ordered by
            // treatment date, newest first.
            var drafts = invoices.Where(i => !i.IsZurueckgehalten && (new PatientInvoiceDisplayModel(i)).IsOffen).OrderBy(i => i.RechnungsDatum).ToList();
            var heldBack = invoices.Where(i => i.IsZurueckgehalten && !i.IsCanceled).OrderByDescending(i => i.BehandlungsDatum).ToList();
            var rows = new List<BriefingInvoiceRow>();
            decimal total = 0;
            bool hasOverdue = false;
            // Read once per fill. The text colours below have a separate variant for the dark and
            // the light theme, while the translucent backgrounds are shared.
            var isDarkTheme = Wpf.Ui.Appearance.ApplicationThemeManager.GetAppTheme() == Wpf.Ui.Appearance.ApplicationTheme.Dark;

            foreach (var i in drafts)
            {
                var disp = new PatientInvoiceDisplayModel(i);
                var val = disp.OffenerBetrag;
                total += val;
                // An invoice counts as overdue if it is past due or has any reminder level. The
                // status text prefers the reminder level ("Mahnstufe 2") over the day count ("12
                // T. überfällig") and falls back to " · Offen".
                var overdue = disp.DaysOverdue > 0 || i.ReminderLevel > 0;
                if (overdue) hasOverdue = true;

                var state = i.ReminderLevel > 0 ? $" · Mahnstufe {i.ReminderLevel}" : (disp.DaysOverdue > 0 ? $" · {disp.DaysOverdue} T. überfällig" : " · Offen");
                rows.Add(new BriefingInvoiceRow
                {
                    Description = $"Rechnung {i.RechnungsNummer} vom {i.RechnungsDatum:dd.MM.yyyy}",
                    AmountAndStatus = $"{val:N2} €{state}",
                    StatusBrush = CreateFrozenBrush(overdue ? (isDarkTheme ? "#FCA5A5" : "#B91C1C") : (isDarkTheme ? "#FDE68A" : "#B45309")),
                    StatusBgBrush = CreateFrozenBrush(overdue ? "#24EF4444" : "#24F59E0B"),
                    StatusBorderBrush = CreateFrozenBrush(overdue ? "#55EF4444" : "#55F59E0B")
                });
            }

            if (heldBack.Count > 0)
            {
                // Summarised as a single row. A zero gross total is shown as "Noch nicht
                // abgerechnet" instead of "0,00 €".
                var helpTotal = heldBack.Sum(d => d.SummeBrutto);
                rows.Add(new BriefingInvoiceRow
                {
                    Description = $"📝 {heldBack.Count} zurückgehaltene{(heldBack.Count == 1 ? "r Rechnungsentwurf" : " Rechnungsentwürfe")}",
                    AmountAndStatus = helpTotal > 0 ? $"{helpTotal:N2} € (Entwurf)" : "Noch nicht abgerechnet",
                    StatusBrush = CreateFrozenBrush(isDarkTheme ? "#93C5FD" : "#1D4ED8"),
                    StatusBgBrush = CreateFrozenBrush("#243B82F6"),
                    StatusBorderBrush = CreateFrozenBrush("#553B82F6")
                });
            }

            // Pass cards are parsed from "PassCard" notes. Notes that fail to parse (null) or
            // describe inactive cards are dropped, so the Cast to a non-null model cannot meet a
            // null.
            var activePasses = notes.Where(n => n.Kategorie == "PassCard")
                .Select(PassCardService.ParseFromNote)
                .Where(c => c != null && c.IsActive)
                .Cast<PassCardModel>()
                .ToList();

            foreach (var card in activePasses)
            {
                // Hydrating uses the patient's invoices so that the progress and remaining texts
                // reflect what has been billed.
                PassCardService.HydrateRuntimeState(card, invoices);
                var typeLbl = card.IsPostpaidSeries ? "Serie" : "Vorkasse-Karte";
                rows.Add(new BriefingInvoiceRow
                {
                    Description = $"• {card.Title} ({typeLbl})",
                    AmountAndStatus = card.ProgressText + " · " + card.RemainingText,
                    StatusBrush = CreateFrozenBrush(isDarkTheme ? "#6EE7B7" : "#0F766E"),
                    StatusBgBrush = CreateFrozenBrush("#2410B981"),
                    StatusBorderBrush = CreateFrozenBrush("#5510B981")
                });
            }

            if (rows.Count > 0)
            {
                OpenInvoicesItemsControl.ItemsSource = rows;
                OpenInvoicesBox.Visibility = Visibility.Visible;

                // Badge priority: the total of open invoices with their count, else the first
                // active card's progress, else the count of held-back drafts. With no rows at all
                // the box is hidden and the badge reports a settled account.
                if (drafts.Count > 0)
                {
                    var alertTxt = hasOverdue ? (isDarkTheme ? "#FCA5A5" : "#B91C1C") : (isDarkTheme ? "#FDE68A" : "#B45309");
                    var alertBg = hasOverdue ? "#26DC2626" : "#26D97706";
                    var alertBr = hasOverdue ? "#66DC2626" : "#66D97706";
                    
                    FinanceHeaderBadge.Background = CreateFrozenBrush(alertBg);
                    FinanceHeaderBadge.BorderBrush = CreateFrozenBrush(alertBr);
                    FinanceHeaderBadgeText.Foreground = CreateFrozenBrush(alertTxt);
                    FinanceHeaderBadgeText.Text = $"⚠️ {total:N2} € offen ({drafts.Count})";
                }
                else if (activePasses.Count > 0)
                {
                    var prePaid = activePasses[0];
                    FinanceHeaderBadge.Background = CreateFrozenBrush("#2410B981");
                    FinanceHeaderBadge.BorderBrush = CreateFrozenBrush("#5510B981");
                    FinanceHeaderBadgeText.Foreground = CreateFrozenBrush(isDarkTheme ? "#6EE7B7" : "#0F766E");
                    FinanceHeaderBadgeText.Text = $"Karte " + prePaid.ProgressText;
                }
                else
                {
                    FinanceHeaderBadge.Background = CreateFrozenBrush("#243B82F6");
                    FinanceHeaderBadge.BorderBrush = CreateFrozenBrush("#553B82F6");
                    FinanceHeaderBadgeText.Foreground = CreateFrozenBrush(isDarkTheme ? "#93C5FD" : "#1D4ED8");
                    FinanceHeaderBadgeText.Text = $"📝 {heldBack.Count} Entwurf offen";
                }
            }
            else
            {
                OpenInvoicesBox.Visibility = Visibility.Collapsed;
                FinanceHeaderBadge.Background = CreateFrozenBrush("#2416A34A");
                FinanceHeaderBadge.BorderBrush = CreateFrozenBrush("#5516A34A");
                FinanceHeaderBadgeText.Foreground = CreateFrozenBrush(isDarkTheme ? "#86EFAC" : "#15803D");
                FinanceHeaderBadgeText.Text = "✓ Konto ausgeglichen";
            }
        }

        private void PopulateTodosAndLastDokuCard(PatientEntity patient, List<PatientNoteEntity> notes, List<TodoEntity> allTodos)
        {
            _currentTodos.Clear();
            var currentUserId = AppSession.CurrentUser?.Id ?? string.Empty;
            var pts = allTodos.Where(t => t.PatientId == patient.Id && !t.IsCompleted && (string.IsNullOrWhiteSpace(t.OwnerUserId) || t.OwnerUserId == currentUserId)).OrderBy(t => t.DueDate).ToList();
            foreach (var t in pts) _currentTodos.Add(BriefingTodoItem.FromEntity(t));
            UpdateTodoVisibilityState();

            // A documentation entry is dated by its period start when set, otherwise by its
            // creation time, and the newest entry by that date is shown.
            var dokus = notes.Where(n => n.Kategorie == "Dokumentation").OrderByDescending(n => n.ZeitraumVon ?? n.CreatedAt).ToList();
            if (dokus.Count > 0)
            {
                var latest = dokus[0];
                var dt = (latest.ZeitraumVon ?? latest.CreatedAt).Date;
                var daysAgo = (DateTime.Today - dt).Days;
                // Relative label: 0 days gives "heute", 1 gives "gestern", a negative value (a
                // period starting in the future) gives "am dd.MM.yyyy", and anything else gives
                // "vor N Tagen".
                var rel = daysAgo == 0 ? "heute" : (daysAgo == 1 ? "gestern" : (daysAgo <= 1 ? $"am {dt:dd.MM.yyyy}" : $"vor {daysAgo} Tagen"));

                LastDokuDateBadgeText.Text = $"Letzter Eintrag: {dt:dd.MM.yyyy} ({rel})";
                LastDokuHeaderSubText.Text = $"LETZTER BEHANDLUNGSEINTRAG VOM {dt:dd.MM.yyyy} ({dokus.Count} GESAMT)";
                RtfHelper.SetFormattedQuoteText(LastDokuBodyText, ExtractReadableDokuText(latest.Inhalt));
            }
            else
            {
                LastDokuDateBadgeText.Text = "Noch keine Doku";
                LastDokuHeaderSubText.Text = "LETZTER BEHANDLUNGSEINTRAG";
                RtfHelper.SetFormattedQuoteText(LastDokuBodyText, "Für diesen Patienten wurde noch kein Dokumentationseintrag angelegt.");
            }
        }

        private void UpdateTodoVisibilityState()
        {
            var activeOpenCount = _currentTodos.Count(t => !t.IsCompleted);
            TodoCountBadgeText.Text = $"{activeOpenCount} offen";
            NoTodosHintText.Visibility = _currentTodos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Turns a stored documentation entry into display text. JSON content (starting with "{"
        /// but not "{\rtf") yields the "Text" field plus each non-blank "Nachtraege" item as a
        /// dated addendum. If parsing fails, the raw content is used as the main text. Each part
        /// passes through the RTF/plain conversion.
        /// </summary>
        private static string ExtractReadableDokuText(string rawContent)
        {
            if (string.IsNullOrWhiteSpace(rawContent)) return "Kein Textinhalt vorhanden.";

            string mainText = rawContent;
            var addendums = new List<(DateTime Date, string Text)>();

            var trimmed = rawContent.TrimStart();
            // RTF also starts with "{", so the "{\rtf" check keeps RTF documents out of the JSON
            // path.
            if (trimmed.StartsWith("{") && !trimmed.StartsWith("{\\rtf", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    using var doc = JsonDocument.Parse(rawContent);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("Text", out var mainEl)) mainText = mainEl.GetString() ?? string.Empty;
                    if (root.TryGetProperty("Nachtraege", out var nachEl) && nachEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in nachEl.EnumerateArray())
                        {
                            var txt = item.TryGetProperty("Text", out var t) ? t.GetString() ?? "" : "";
                            // An addendum whose "ErstelltAm" is missing or not a parsable date is
                            // labelled with the current date.
                            var widnt = DateTime.Now;
                            if (item.TryGetProperty("ErstelltAm", out var w) && w.TryGetDateTime(out var wdt)) widnt = wdt;
                            if (!string.IsNullOrWhiteSpace(txt)) addendums.Add((widnt, txt.Trim()));
                        }
                    }
                }
                catch { }
            }

            var cleanMain = ConvertRtfOrPlainToCleanText(mainText);
            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(cleanMain)) sb.Append(cleanMain.Trim());

            foreach (var nb in addendums)
            {
                // A blank line separates each addendum from the text before it. Addendums appear
                // in array order, as "[Nachtrag dd.MM.yyyy]: text".
                if (sb.Length > 0) sb.AppendLine().AppendLine();
                sb.Append($"[Nachtrag {nb.Date:dd.MM.yyyy}]: {ConvertRtfOrPlainToCleanText(nb.Text).Trim()}");
            }

            var final = sb.ToString().Trim();
            // An entry whose text and addendums are all empty gets a placeholder instead of a
            // blank card.
            return !string.IsNullOrWhiteSpace(final) ? final : "Eintrag ohne Text (z. B. nur Bildanhang).";
        }

        private static string ConvertRtfOrPlainToCleanText(string input)
        {
            return RtfHelper.ExtractFormattedMarkdownFromRtfOrPlain(input);
        }

        /// <summary>
        /// Lists lab values from the newest "Labor" note that are out of range or suboptimal. For
        /// each row, the newest column holding a non-blank value is used, so an older value is
        /// still shown with its date. When the tier does not unlock labs, the card shows the locked
        /// message and the note is never read.
        /// </summary>
        private void PopulateAbnormalLabsCard(List<PatientNoteEntity> notes)
        {
            if (!_isLaborUnlocked)
            {
                AbnormalLabsItemsControl.ItemsSource = null;
                LabOutBadge.Visibility = Visibility.Collapsed;
                LabSubBadge.Visibility = Visibility.Collapsed;
                LabTherapistNoteBorder.Visibility = Visibility.Collapsed;
                LabDateSubText.Text = "Premium-Funktion";
                NoAbnormalLabsText.Text = "🔒 Automatische Labor- & Vitalwerte-Ampel (Verfügbar ab der Premium-Edition)";
                NoAbnormalLabsText.Visibility = Visibility.Visible;
                return;
            }

            var labNote = notes.Where(n => n.Kategorie == "Labor").OrderByDescending(n => n.ModifiedAt).FirstOrDefault();
            var abnormalItems = new List<BriefingLabItem>();
            bool labEvalFailed = false;

            if (labNote != null && !string.IsNullOrWhiteSpace(labNote.Inhalt))
            {
                try
                {
                    var sheet = JsonSerializer.Deserialize<PatientLabSheetData>(labNote.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // A sheet without columns or rows skips evaluation entirely. It then ends in
                    // the "Alle im Zielbereich" state, because a lab note exists.
                    if (sheet != null && sheet.Columns != null && sheet.Rows != null && sheet.Columns.Count > 0)
                    {
                        var sortedCols = sheet.Columns.OrderByDescending(c => c.Date).ToList();
                        // sortedCols is ordered newest date first, so its first element is the
                        // most recent measurement column, and its date is shown as "Stand".
                        var latestColumn = sortedCols.First();
                        LabDateSubText.Text = $"Stand: {latestColumn.Date:dd.MM.yyyy}";

                        int outCount = 0, subCount = 0;

                        foreach (var row in sheet.Rows)
                        {
                            if (row.Values == null) continue;
                            // Searches the columns newest first and takes the first one whose id
                            // has a non-blank value in this row. Rows without any value are
                            // skipped.
                            var latestValCol = sortedCols.FirstOrDefault(c => row.Values.TryGetValue(c.Id, out var vv) && !string.IsNullOrWhiteSpace(vv));
                            if (latestValCol == null) continue;

                            var rawVal = row.Values[latestValCol.Id];
                            var evalResult = LabRangeEvaluator.Evaluate(rawVal, row.NormMin, row.NormMax, row.OptMin, row.OptMax, row.Unit);

                            if (evalResult.Status == LabValueStatus.OutOfRange || evalResult.Status == LabValueStatus.Suboptimal)
                            {
                                bool isOutOfRange = evalResult.Status == LabValueStatus.OutOfRange;
                                if (isOutOfRange) outCount++; else subCount++;

                                // The evaluator's own indicator is preferred. Only when it
                                // supplies none is an arrow derived from the raw ranges.
                                var trendArrow = !string.IsNullOrWhiteSpace(evalResult.Indicator) ? $"{evalResult.Indicator} " : ComputeTrendArrow(rawVal, row);
                                var unitStr = string.IsNullOrWhiteSpace(row.Unit) ? "" : $" {row.Unit.Trim()}";
                                // Adds "(dd.MM.)" when the value comes from an older column than
                                // the sheet's newest one.
                                var dateSuffix = latestValCol.Id != latestColumn.Id ? $" ({latestValCol.Date:dd.MM.})" : "";

                                var rangeHintStr = BuildRangeHintText(row);
                                var subLabelParts = new List<string>();
                                if (!string.IsNullOrWhiteSpace(rangeHintStr)) subLabelParts.Add(rangeHintStr);
                                if (!string.IsNullOrWhiteSpace(row.Category)) subLabelParts.Add(row.Category.Trim());
                                if (!string.IsNullOrWhiteSpace(dateSuffix)) subLabelParts.Add(dateSuffix.Trim());

                                abnormalItems.Add(new BriefingLabItem
                                {
                                    SortPriority = isOutOfRange ? 0 : 1,
                                    ParameterName = row.Name,
                                    SubInfoText = string.Join(" · ", subLabelParts),
                                    ValueWithTrend = $"{trendArrow}{rawVal.Trim()}{unitStr}",
                                    RowBackground = CreateFrozenBrush(isOutOfRange ? "#12B85C5C" : "#14D97706"),
                                    RowBorderBrush = CreateFrozenBrush(isOutOfRange ? "#38B85C5C" : "#55D97706"),
                                    BadgeBackground = CreateFrozenBrush(isOutOfRange ? "#B85C5C" : "#D97706"),
                                    BadgeForeground = Brushes.White
                                });
                            }
                        }

                        // Out-of-range items (priority 0) come before suboptimal ones (priority
                        // 1), each group ordered by parameter name.
                        abnormalItems = abnormalItems.OrderBy(r => r.SortPriority).ThenBy(r => r.ParameterName).ToList();
                        LabOutBadge.Visibility = outCount > 0 ? Visibility.Visible : Visibility.Collapsed;
                        LabOutBadgeText.Text = $"{outCount} Kritisch";
                        LabSubBadge.Visibility = subCount > 0 ? Visibility.Visible : Visibility.Collapsed;
                        LabSubBadgeText.Text = $"{subCount} Suboptimal";

                        if (!string.IsNullOrWhiteSpace(sheet.TherapistNotes))
                        {
                            LabTherapistNoteText.Text = $"📝 Befund-Notiz: {sheet.TherapistNotes.Trim()}";
                            LabTherapistNoteBorder.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            LabTherapistNoteBorder.Visibility = Visibility.Collapsed;
                        }
                    }
                }
                catch
                {
                    // Any exception during parsing or evaluation discards partial results and
                    // switches the card to the failure message.
                    labEvalFailed = true;
                    abnormalItems.Clear();
                }
            }

            if (abnormalItems.Count > 0)
            {
                AbnormalLabsItemsControl.ItemsSource = abnormalItems;
                NoAbnormalLabsText.Visibility = Visibility.Collapsed;
            }
            else
            {
                AbnormalLabsItemsControl.ItemsSource = null;
                LabOutBadge.Visibility = Visibility.Collapsed;
                LabSubBadge.Visibility = Visibility.Collapsed;
                LabTherapistNoteBorder.Visibility = Visibility.Collapsed;
                // Empty-state text: an evaluation failure, then "all within range" when a lab note
                // exists, otherwise "no findings".
                LabDateSubText.Text = labEvalFailed ? "Auswertung fehlgeschlagen" : (labNote != null ? "Alle im Zielbereich" : "Kein Befund");
                NoAbnormalLabsText.Text = labEvalFailed ? "⚠️ Der Laborbefund konnte nicht ausgewertet werden. Bitte die Werte direkt im Labor-Reiter prüfen." : (labNote != null ? "✓ Alle erfassten Labor- und Vitalwerte liegen im Norm-/Optimalbereich." : "Für diesen Patienten wurden noch keine Labor- oder Vitalwerte erfasst.");
                NoAbnormalLabsText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Picks the first range check that fires, in this order: above NormMax (↑), below NormMin
        /// (↓), above OptMax (↗), below OptMin (↘). A value of 110 with NormMax 100 gives "↑ ". A
        /// value of 90 with NormMax 100 and OptMax 80 gives "↗ ". A value or bound that cannot be
        /// parsed contributes nothing.
        /// </summary>
        private static string ComputeTrendArrow(string? rawVal, LabParameterRow row)
        {
            if (!LabRangeEvaluator.TryParseLabDecimal(rawVal, out var valNum)) return "";

            if (LabRangeEvaluator.TryParseLabDecimal(row.NormMax, out var normMaxVal)) { if (valNum > normMaxVal) return "↑ "; }
            if (LabRangeEvaluator.TryParseLabDecimal(row.NormMin, out var normMinVal)) { if (valNum < normMinVal) return "↓ "; }
            if (LabRangeEvaluator.TryParseLabDecimal(row.OptMax, out var optMaxVal)) { if (valNum > optMaxVal) return "↗ "; }
            if (LabRangeEvaluator.TryParseLabDecimal(row.OptMin, out var optMinVal)) { if (valNum < optMinVal) return "↘ "; }
            return "";
        }

        /// <summary>
        /// The optimal range is preferred over the norm range, and a missing bound is shown as a
        /// dash. OptMin "20" with a blank OptMax gives "Opt.: 20 – –". With no bounds at all the
        /// hint is empty.
        /// </summary>
        private static string BuildRangeHintText(LabParameterRow row)
        {
            var hasNorm = !string.IsNullOrWhiteSpace(row.NormMin) || !string.IsNullOrWhiteSpace(row.NormMax);
            var hasOpt = !string.IsNullOrWhiteSpace(row.OptMin) || !string.IsNullOrWhiteSpace(row.OptMax);

            if (hasOpt) return "Opt.: " + (string.IsNullOrWhiteSpace(row.OptMin) ? "–" : row.OptMin) + " – " + (string.IsNullOrWhiteSpace(row.OptMax) ? "–" : row.OptMax);
            if (hasNorm) return "Norm: " + (string.IsNullOrWhiteSpace(row.NormMin) ? "–" : row.NormMin) + " – " + (string.IsNullOrWhiteSpace(row.NormMax) ? "–" : row.NormMax);
            return string.Empty;
        }

        private void PopulateMedicationsAndPlanCard(List<PatientMedicationEntity> meds, List<PatientNoteEntity> notes)
        {
            // Only active medications with a non-blank preparation name are listed. Line breaks in
            // the dosage become " · ", so a multi-line dosage fits on one row.
            var activeMedsList = meds.Where(m => m.IsActive && !string.IsNullOrWhiteSpace(m.Praeparat)).ToList();
            var medRows = new List<BriefingMedicationItem>();

            foreach (var am in activeMedsList)
            {
                medRows.Add(new BriefingMedicationItem
                {
                    Praeparat = am.Praeparat.Trim(),
                    TypeLabel = am.IsEigenmedikation ? "Eigenmedikation" : string.Empty,
                    DosageDisplay = string.IsNullOrWhiteSpace(am.Dosierung) ? string.Empty : am.Dosierung.Replace("\r\n", " · ").Replace("\n", " · ").Trim()
                });
            }

            ActiveMedicationsItemsControl.ItemsSource = medRows;
            // The German inflection depends on the count: 1 gives "1 aktives Präparat", any other
            // number gives "N aktive Präparate".
            MedicationCountBadgeText.Text = $"{medRows.Count} aktive{(medRows.Count == 1 ? "s Präparat" : " Präparate")}";

            // The plan comes from the newest note in any of the four plan-like categories, ranked
            // by the later of ModifiedAt and CreatedAt.
            var planNote = notes.Where(n => n.Kategorie == "Behandlungsplan" || n.Kategorie == "Therapieplan" || n.Kategorie == "Ordnungstherapie" || n.Kategorie == "Hausaufgabe").OrderByDescending(n => n.ModifiedAt > n.CreatedAt ? n.ModifiedAt : n.CreatedAt).FirstOrDefault();
            var planBullets = new List<string>();
            if (planNote != null && !string.IsNullOrWhiteSpace(planNote.Inhalt))
            {
                try
                {
                    var planData = JsonSerializer.Deserialize<PlanData>(planNote.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (planData != null && planData.Items != null && planData.Items.Count > 0)
                    {
                        var modDt = planNote.ModifiedAt > planNote.CreatedAt ? planNote.ModifiedAt : planNote.CreatedAt;
                        LatestPlanHeaderText.Text = $"{(string.IsNullOrWhiteSpace(planData.Title) ? "THERAPIEPLAN" : planData.Title.ToUpperInvariant())} VOM {modDt:dd.MM.yyyy}";
                        // Takes the first five items before dropping blank titles, so fewer than
                        // five bullets can appear. If the note is unreadable or has no items, the
                        // section is hidden and its header is not updated.
                        foreach (var pi in planData.Items.Take(5))
                        {
                            if (!string.IsNullOrWhiteSpace(pi.Title)) planBullets.Add($"• {pi.Title.Trim()}");
                        }
                    }
                }
                catch { }
            }

            if (planBullets.Count > 0)
            {
                LatestPlanItemsControl.ItemsSource = planBullets;
                LatestPlanSectionBorder.Visibility = Visibility.Visible;
            }
            else
            {
                LatestPlanSectionBorder.Visibility = Visibility.Collapsed;
            }

            // Reset before parsing so that a patient without a "BegleiterLink" note never keeps
            // the previous patient's session.
            _currentBegleiterSession = null;
            var bNote = notes.Where(n => n.Kategorie == "BegleiterLink").OrderByDescending(n => n.ModifiedAt).ThenByDescending(n => n.CreatedAt).FirstOrDefault();
            if (bNote != null && !string.IsNullOrWhiteSpace(bNote.Inhalt))
            {
                try { _currentBegleiterSession = JsonSerializer.Deserialize<CompanionSessionInfo>(bNote.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); } catch { }
            }

            ApplyBegleiterSummaryToBriefingUi(_currentBegleiterSession);

            if (AppSession.IsUltra && _currentPatient != null && _currentBegleiterSession != null)
            {
                // Started without awaiting, so the card shows the locally stored summary at once
                // and may be updated later by RefreshBegleiterInBriefingAsync. This only happens
                // for the ULTRA session and only when a local session already exists.
                _ = RefreshBegleiterInBriefingAsync(_currentPatient.Id);
            }

            // The hint shows only when there are no medications, no plan bullets and no companion
            // session. It is not re-evaluated after a remote refresh.
            NoMedicationsHintText.Visibility = (medRows.Count == 0 && planBullets.Count == 0 && _currentBegleiterSession == null) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Syncs the companion data remotely and updates the UI only when the sync reports success,
        /// returns data, and the same patient is still displayed. A result for a patient the user
        /// has already switched away from is dropped. Errors are swallowed, and the local summary
        /// stays.
        /// </summary>
        private async Task RefreshBegleiterInBriefingAsync(string patientId)
        {
            try
            {
                var (remoteSynced, currentData, _) = await CompanionRemoteService.SyncPatientCompanionAsync(_databaseService, patientId);
                if (remoteSynced && currentData != null && _currentPatientId == patientId)
                {
                    _currentBegleiterSession = currentData;
                    ApplyBegleiterSummaryToBriefingUi(currentData);
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills the companion summary section from the report built for the current patient and
        /// session. The section and its footer button are hidden together when either is missing.
        /// </summary>
        private void ApplyBegleiterSummaryToBriefingUi(CompanionSessionInfo? session)
        {
            if (session == null || _currentPatient == null)
            {
                BegleiterSummarySectionBorder.Visibility = Visibility.Collapsed;
                FooterBegleiterSummaryButton.Visibility = Visibility.Collapsed;
                return;
            }

            var sum = CompanionRemoteService.BuildSummaryReport(_currentPatient, session);
            BegleiterSummaryHeaderText.Text = $"📱 BEGLEITER-ZUSAMMENFASSUNG ({sum.PlanTitle.ToUpperInvariant()})";

            // Water intake and pending uploads are added to the KPI line only when the average is
            // above zero or the upload list is non-empty.
            var wTxt = sum.AverageWaterLiters > 0 ? $"   ·   💧 Ø {sum.AverageWaterLiters:0.00} L/Tag" : "";
            var upTxt = session.PendingUploads != null && session.PendingUploads.Count > 0 ? $"   ·   📎 {session.PendingUploads.Count} neue Datei(en)" : "";
            BegleiterKpiSummaryText.Text = $"Einnahme-Treue (14T): {sum.Adherence14DaysText}   ·   Aktive Tage: {sum.ActiveCheckDaysCount}{wTxt}{upTxt}";

            var trendsList = new List<string>();
            // Up to four symptom rows with a latest score above zero become trend bullets.
            foreach (var row in sum.SymptomRows.Where(x => x.LatestScore > 0).Take(4))
            {
                trendsList.Add($"• {row.CategoryName}: {row.ProgressText} ({row.AverageText} · {row.TrendBadgeText})");
            }
            BegleiterBriefingTrendsItemsControl.ItemsSource = trendsList;

            // Shows the first recent check-in that has a non-blank note, in the order
            // RecentCheckins provides.
            var lastNote = sum.RecentCheckins.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.Note));
            if (lastNote != null)
            {
                BegleiterLatestNoteText.Text = $"💬 {lastNote.DisplayDate}: „{lastNote.Note.Trim()}“";
                BegleiterLatestNoteText.Visibility = Visibility.Visible;
            }
            else
            {
                BegleiterLatestNoteText.Visibility = Visibility.Collapsed;
            }

            BegleiterSummarySectionBorder.Visibility = Visibility.Visible;
            FooterBegleiterSummaryButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Each pill button carries its switcher item in Tag. Clicking the pill that is already
        /// selected triggers no reload.
        /// </summary>
        private async void SwitcherPatientPill_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is BriefingSwitcherItem item)
            {
                var idx = _switcherItems.IndexOf(item);
                if (idx >= 0 && idx != _currentSwitcherIndex)
                {
                    await SelectSwitcherIndexAsync(idx);
                }
            }
        }

        private async void PrevPatientButton_Click(object sender, RoutedEventArgs e)
        {
            // The guards mirror the button enabling, so a stray click at either end of the list
            // does nothing.
            if (_currentSwitcherIndex > 0) await SelectSwitcherIndexAsync(_currentSwitcherIndex - 1);
        }

        private async void NextPatientButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentSwitcherIndex < _switcherItems.Count - 1) await SelectSwitcherIndexAsync(_currentSwitcherIndex + 1);
        }

        /// <summary>
        /// Copies the item's IsCompleted state onto its entity, stamps the modification time and
        /// saves. The item stays in the list until the next load; only the open count changes.
        /// </summary>
        private async void TodoCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.CheckBox cb && cb.Tag is BriefingTodoItem todo)
            {
                todo.Entity.IsCompleted = todo.IsCompleted;
                todo.Entity.ModifiedAt = DateTime.Now;
                await _databaseService.SaveTodoAsync(todo.Entity);
                UpdateTodoVisibilityState();
            }
        }

        /// <summary>
        /// Enter is marked handled before the await so that the key is not processed further by the
        /// text box.
        /// </summary>
        private async void QuickTodoTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await AddQuickTodoInternalAsync();
            }
        }

        private async void AddQuickTodo_Click(object sender, RoutedEventArgs e)
        {
            await AddQuickTodoInternalAsync();
        }

        private async Task AddQuickTodoInternalAsync()
        {
            var text = QuickTodoTextBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text) || _currentPatient == null) return;

            var newTodo = new TodoEntity
            {
                TaskName = text,
                PatientId = _currentPatient.Id,
                PatientName = $"{_currentPatient.Vorname} {_currentPatient.Nachname}".Trim(),
                DueDate = DateTime.Today,
                IsCompleted = false
            };

            await _databaseService.SaveTodoAsync(newTodo);
            _currentTodos.Insert(0, BriefingTodoItem.FromEntity(newTodo));
            QuickTodoTextBox.Text = string.Empty;
            UpdateTodoVisibilityState();
        }

        /// <summary>
        /// Each jump handler passes a fixed tab index through to
        /// PatientsViewModel.OpenPatientDirectlyByIdAsync.
        /// </summary>
        private async void JumpToOverview_Click(object sender, RoutedEventArgs e) => await NavigateToPatientTabAsync(0);

        private async void JumpToPlans_Click(object sender, RoutedEventArgs e) => await NavigateToPatientTabAsync(2);

        private async void JumpToMedications_Click(object sender, RoutedEventArgs e) => await NavigateToPatientTabAsync(3);

        private async void JumpToLabor_Click(object sender, RoutedEventArgs e) => await NavigateToPatientTabAsync(6);

        private async void JumpToBegleiter_Click(object sender, RoutedEventArgs e) => await NavigateToPatientTabAsync(11);

        private async void JumpToDoku_Click(object sender, RoutedEventArgs e) => await NavigateToPatientTabAsync(8);

        /// <summary>
        /// Opens the detailed companion window modally over this window, only when both a patient
        /// and a session are loaded.
        /// </summary>
        private void OpenBegleiterSummary_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPatient != null && _currentBegleiterSession != null)
            {
                var win = new CompanionSummaryWindow(_databaseService, _currentPatient, _currentBegleiterSession, null, null);
                win.Owner = this;
                win.ShowDialog();
            }
        }

        /// <summary>
        /// Closes this window first, which ends its ShowDialog, then navigates the main window to
        /// the patients page and opens the patient at the requested tab. The id is copied before
        /// closing. If either service cannot be resolved, the window is still closed but no
        /// navigation happens.
        /// </summary>
        private async Task NavigateToPatientTabAsync(int targetTabIndex)
        {
            if (string.IsNullOrWhiteSpace(_currentPatientId)) return;
            var id = _currentPatientId;
            Close();

            var navService = App.Services?.GetService<Wpf.Ui.INavigationService>();
            var patVm = App.Services?.GetService<PraxismanagerV2.ViewModels.Pages.PatientsViewModel>();
            if (navService != null && patVm != null)
            {
                navService.Navigate(typeof(PraxismanagerV2.Views.Pages.PatientsPage));
                await patVm.OpenPatientDirectlyByIdAsync(id, targetTabIndex);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }

        /// <summary>
        /// Converts a hex colour string into a frozen brush. A frozen brush cannot be changed and
        /// can be shared by the many rows built here. Any string that ColorConverter cannot parse
        /// yields the built-in gray brush instead of an exception.
        /// </summary>
        internal static SolidColorBrush CreateFrozenBrush(string hex)
        {
            try
            {
                var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                b.Freeze();
                return b;
            }
            catch { return Brushes.Gray; }
        }
    }
}
