/*
 * Takes a submitted online anamnesis form into a local patient record, and lists treatment drafts
 * that were saved but not finished. ProcessAnamneseAsync runs a fixed sequence: a detail dialog
 * confirms the form, then the patient is found by preassigned ID or by name and birth date, or
 * else chosen or created in an assign dialog, and differing fields are offered in an update
 * window. After that the form is archived as a note, medications and timeline events are imported,
 * the usage counter is updated, the user may delete the server copy, and the patient page opens.
 * LoadOpenTreatmentsAsync fills _allOpenTreatmentItems, ApplyOpenTreatmentFilter derives the
 * visible list and counters from it, and the resume and open commands navigate to the patient.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AnamneseInboxViewModel : ObservableObject
    {
        /// <summary>
        /// Each dialog the user cancels ends the method at that point. Anything already saved stays
        /// saved, such as a patient created in the assign or mismatch step before the update window
        /// is cancelled.
        /// </summary>
        [RelayCommand]
        private async Task ProcessAnamneseAsync(WebAnamneseDto anamnese)
        {
            if (anamnese == null) return;

            // Read at the start because its LicenseKey is sent with the server delete request near
            // the end. The counter update reads the settings again.
            var currentPraxis = this.GetPraxisSettings();

            // The window is kept after it closes because its MedicationCandidates are imported
            // later.
            var detailWindow = new AnamneseDetailWindow(anamnese, true);
            var dialogResult = detailWindow.ShowDialog();
            if (dialogResult != true)
                return;

            // dob uses DateTime.MinValue for "no birth date parsed". Every later use compares
            // against MinValue to turn it back into null or an empty string.
            var (vorname, nachname, parsedDob) = ParseIncomingIdentity(anamnese);
            var dob = parsedDob ?? DateTime.MinValue;
            // Loaded once and reused for the ID match, the name match, the assign window and the
            // exact-identity search.
            var allPatients = await _db.GetAllPatientsAsync();
            PatientEntity? matchedPatient = null;
            bool matchedViaPid = false;

            // 1) Bevorzugt: zugewiesene Patienten-ID aus der Anamnese prüfen.
            if (IsValidPreassignedPid(anamnese.PatientId))
            {
                matchedPatient = allPatients.FirstOrDefault(p => p.Id == anamnese.PatientId);
                // matchedViaPid is true only when the ID actually found a record, not merely when
                // a valid ID was supplied.
                matchedViaPid = matchedPatient != null;
            }

            // 2) Fallback: Vorname/Nachname/Geburtsdatum
            if (matchedPatient == null)
            {
                // Names are compared case-insensitively and the birth date as a full nullable
                // DateTime. With no parsed date, only patients whose Geburtstag is null can match,
                // so a stored birth date blocks the match.
                matchedPatient = allPatients.FirstOrDefault(p =>
                    string.Equals(p.Vorname, vorname, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(p.Nachname, nachname, StringComparison.OrdinalIgnoreCase) &&
                    p.Geburtstag == (dob == DateTime.MinValue ? null : dob));
            }

            // When true, the Vorname, Nachname and Geburtsdatum rows are left out of the conflict
            // list, while address, contact and complaint fields are still compared.
            bool protectIdentityMasterData = false;

            if (matchedPatient == null)
            {
                // The list is sorted by last name. Cancelling here ends processing before anything
                // is written.
                var assignWindow = new AnamneseAssignWindow(anamnese, allPatients.OrderBy(p => p.Nachname));
                dialogResult = assignWindow.ShowDialog();
                if (dialogResult != true)
                    return;

                if (assignWindow.CreateNew)
                {
                    // The new record copies the form, using LegacyAddress when Street is blank. It
                    // is saved at once, before the conflict step.
                    matchedPatient = new PatientEntity
                    {
                        Vorname = vorname,
                        Nachname = nachname,
                        Geburtstag = dob == DateTime.MinValue ? (DateTime?)null : dob,
                        Strasse = string.IsNullOrWhiteSpace(anamnese.Street) ? anamnese.LegacyAddress ?? "" : anamnese.Street,
                        Hausnummer = anamnese.HouseNumber ?? "",
                        PLZ = anamnese.Zip ?? "",
                        Ort = anamnese.City ?? "",
                        KontaktInfo = anamnese.Phone ?? "",
                        Email = anamnese.Email ?? "",
                        VersicherungsStatus = anamnese.InsuranceType ?? "",
                        Insurance = anamnese.Insurance,
                        Hauptbeschwerde = anamnese.StatusQuo?.MainComplaint?.Trim() ?? "",
                        Nebenbeschwerde = anamnese.StatusQuo?.SecComplaint?.Trim() ?? "",
                        CreatedAt = DateTime.Now
                    };
                    await _db.SavePatientAsync(matchedPatient);
                }
                else
                {
                    matchedPatient = assignWindow.SelectedPatient;
                    if (matchedPatient == null)
                        return;

                    // A record the user picks by hand is treated like an ID match, so the mismatch
                    // check below also runs for it.
                    matchedViaPid = true;
                }
            }

            // Wenn per vorhandener Online-ID zugeordnet wird, aber Stammdaten abweichen:
            // Nutzer explizit entscheiden lassen (kein stilles Überschreiben).
            if (matchedViaPid && matchedPatient != null && HasMasterDataMismatch(matchedPatient, vorname, nachname, parsedDob, out bool identityMismatch))
            {
                // identityMismatch comes from HasMasterDataMismatch and is passed on so the dialog
                // can show which kind of difference was found.
                var decision = ShowPreassignedMasterDataMismatchDialog(matchedPatient, vorname, nachname, parsedDob, identityMismatch);
                if (decision == MasterDataMismatchDecision.Cancel)
                    return;

                if (decision == MasterDataMismatchDecision.CreateNewOrMatchExactRecord)
                {
                    // Stricter than the name fallback: both birth dates must exist and only their
                    // dates are compared. A form without a birth date therefore never matches here
                    // and always leads to a new record.
                    var exactIdentityMatch = allPatients.FirstOrDefault(p =>
                        string.Equals(p.Vorname, vorname, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(p.Nachname, nachname, StringComparison.OrdinalIgnoreCase) &&
                        p.Geburtstag.HasValue &&
                        dob != DateTime.MinValue &&
                        p.Geburtstag.Value.Date == dob.Date);

                    if (exactIdentityMatch != null)
                    {
                        matchedPatient = exactIdentityMatch;
                    }
                    else
                    {
                        // Inside this initializer matchedPatient still refers to the previously
                        // matched record, because the assignment happens only after construction.
                        // Blank form contact fields therefore copy the old record's values. Street
                        // falls back to LegacyAddress, and to the old street only when
                        // LegacyAddress is null.
                        matchedPatient = new PatientEntity
                        {
                            Vorname = vorname,
                            Nachname = nachname,
                            Geburtstag = dob == DateTime.MinValue ? (DateTime?)null : dob,
                            Strasse = !string.IsNullOrWhiteSpace(anamnese.Street)
                                ? anamnese.Street
                                : (anamnese.LegacyAddress ?? matchedPatient.Strasse),
                            Hausnummer = !string.IsNullOrWhiteSpace(anamnese.HouseNumber)
                                ? anamnese.HouseNumber
                                : matchedPatient.Hausnummer,
                            PLZ = !string.IsNullOrWhiteSpace(anamnese.Zip)
                                ? anamnese.Zip
                                : matchedPatient.PLZ,
                            Ort = !string.IsNullOrWhiteSpace(anamnese.City)
                                ? anamnese.City
                                : matchedPatient.Ort,
                            KontaktInfo = !string.IsNullOrWhiteSpace(anamnese.Phone)
                                ? anamnese.Phone
                                : matchedPatient.KontaktInfo,
                            Email = !string.IsNullOrWhiteSpace(anamnese.Email)
                                ? anamnese.Email
                                : matchedPatient.Email,
                            VersicherungsStatus = anamnese.InsuranceType ?? "",
                            Insurance = anamnese.Insurance,
                            Hauptbeschwerde = anamnese.StatusQuo?.MainComplaint?.Trim() ?? "",
                            Nebenbeschwerde = anamnese.StatusQuo?.SecComplaint?.Trim() ?? "",
                            CreatedAt = DateTime.Now
                        };
                        await _db.SavePatientAsync(matchedPatient);
                    }
                }
                else if (decision == MasterDataMismatchDecision.KeepExistingMasterData)
                {
                    // No new record is made, and the stored name and birth date stay untouched.
                    protectIdentityMasterData = true;
                }
            }

            // --- SMART-SYNC ENGINE (Die Konflikt-Erkennung) ---
            bool hasChanges = false;
            // Rows collected here are shown in the update window. hasChanges decides whether the
            // patient is saved again.
            var conflicts = new List<AnamneseConflictItem>();

            // An empty incoming value never replaces stored data, and values that differ only in
            // case or surrounding spaces are no conflict. The update window applies the incoming
            // value of the rows the user keeps.
            void AddConflictIfDifferent(string fieldName, string? incoming, string? existing, Action<string> apply)
            {
                if (string.IsNullOrWhiteSpace(incoming)) return;
                var value = incoming.Trim();
                // Example: incoming " mueller " against stored "Mueller" is trimmed and compared
                // case-insensitively, so no row is added. A blank incoming value adds no row even
                // if the stored value differs.
                if (string.Equals(value, (existing ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) return;
                // AnamneseValue holds the trimmed incoming text, while PatientValue keeps the
                // stored text as it is.
                conflicts.Add(new AnamneseConflictItem
                {
                    FieldName = fieldName,
                    AnamneseValue = value,
                    PatientValue = existing ?? string.Empty,
                    ApplyAction = apply
                });
            }

            if (!protectIdentityMasterData)
            {
                AddConflictIfDifferent("Vorname", vorname, matchedPatient!.Vorname, v => matchedPatient!.Vorname = v);
                // An incoming last name equal to "Unbekannt", in any case, is never offered as a
                // change.
                if (!string.Equals(nachname, "Unbekannt", StringComparison.OrdinalIgnoreCase))
                {
                    AddConflictIfDifferent("Nachname", nachname, matchedPatient!.Nachname, v => matchedPatient!.Nachname = v);
                }

                // Dates are compared as dd.MM.yyyy strings, so a time part on either side is
                // ignored. With no parsed date the incoming string is empty and no row is added.
                var incomingDobStr = dob != DateTime.MinValue ? dob.ToString("dd.MM.yyyy") : "";
                var existingDobStr = matchedPatient!.Geburtstag.HasValue ? matchedPatient.Geburtstag.Value.ToString("dd.MM.yyyy") : "";
                // The apply action sets the parsed dob rather than parsing the row's text.
                AddConflictIfDifferent("Geburtsdatum", incomingDobStr, existingDobStr, v => matchedPatient!.Geburtstag = dob);
            }

            // matchedPatient cannot be null from here on, because every branch above either
            // assigns a record or returns.
            AddConflictIfDifferent("Straße", anamnese.Street, matchedPatient!.Strasse, v => matchedPatient!.Strasse = v);
            AddConflictIfDifferent("Hausnummer", anamnese.HouseNumber, matchedPatient.Hausnummer, v => matchedPatient.Hausnummer = v);
            AddConflictIfDifferent("PLZ", anamnese.Zip, matchedPatient.PLZ, v => matchedPatient.PLZ = v);
            AddConflictIfDifferent("Ort", anamnese.City, matchedPatient.Ort, v => matchedPatient.Ort = v);
            AddConflictIfDifferent("Telefon", anamnese.Phone, matchedPatient.KontaktInfo, v => matchedPatient.KontaktInfo = v);
            AddConflictIfDifferent("E-Mail", anamnese.Email, matchedPatient.Email, v => matchedPatient.Email = v);
            AddConflictIfDifferent("Versicherungsart", anamnese.InsuranceType, matchedPatient.VersicherungsStatus, v => matchedPatient.VersicherungsStatus = v);
            // Complaints are trimmed inside AddConflictIfDifferent, so only whitespace around the
            // stored value does not cause a row.
            AddConflictIfDifferent("Hauptbeschwerde", anamnese.StatusQuo?.MainComplaint ?? "", matchedPatient.Hauptbeschwerde, v => matchedPatient.Hauptbeschwerde = v);
            AddConflictIfDifferent("Nebenbeschwerde", anamnese.StatusQuo?.SecComplaint ?? "", matchedPatient.Nebenbeschwerde, v => matchedPatient.Nebenbeschwerde = v);

            // HP Zusatzversicherung Konflikt
            if (anamnese.Insurance && !matchedPatient.Insurance)
            {
                conflicts.Add(new AnamneseConflictItem
                {
                    FieldName = "HP Zusatzversicherung",
                    AnamneseValue = "Ja",
                    PatientValue = "Nein",
                    ApplyAction = _ => matchedPatient!.Insurance = true
                });
            }
            else if (!anamnese.Insurance && matchedPatient.Insurance)
            {
                conflicts.Add(new AnamneseConflictItem
                {
                    FieldName = "HP Zusatzversicherung",
                    AnamneseValue = "Nein",
                    PatientValue = "Ja",
                    ApplyAction = _ => matchedPatient!.Insurance = false
                });
            }

            // Straße nachträglich aufbröseln (falls benötigt)
            if (string.IsNullOrWhiteSpace(matchedPatient.Strasse) && !string.IsNullOrWhiteSpace(anamnese.LegacyAddress))
            {
                // A blank stored street is filled from LegacyAddress directly, without a conflict
                // row, and marked for saving.
                matchedPatient.Strasse = anamnese.LegacyAddress;
                hasChanges = true;
            }

            if (conflicts.Any())
            {
                var updateWindow = new AnamneseUpdatePatientWindow(matchedPatient, conflicts);
                var result = updateWindow.ShowDialog();
                // Cancelling returns before the save, the archive note and all imports. The
                // LegacyAddress fill above is then only in memory and is not written.
                if (result == true) hasChanges = true;
                else return;
            }

            if (hasChanges)
            {
                // ModifiedAt is stamped only when something actually changed.
                matchedPatient.ModifiedAt = DateTime.Now;
                await _db.SavePatientAsync(matchedPatient);
            }

            // --- ARCHIVIERUNG ---
            var json = JsonSerializer.Serialize(anamnese, new JsonSerializerOptions { WriteIndented = true });
            var archivedNote = new PatientNoteEntity
            {
                PatientId = matchedPatient.Id,
                Kategorie = "Anamnesebogen",
                Inhalt = json,
                CreatedAt = DateTime.Now
            };
            await _db.SavePatientNoteAsync(archivedNote);

            // --- MEDIKAMENTENLISTE ÜBERNEHMEN (falls ausgewählt) ---
            if (detailWindow.MedicationCandidates.Count > 0)
            {
                // The detail window's candidate list goes to the helper together with the matched
                // patient's Id.
                await AnamneseMedicationHelper.ImportSelectedAsync(_db, matchedPatient.Id, detailWindow.MedicationCandidates);
            }

            // --- ANAMNESE-EVENTS IN ZEITSTRAHL ÜBERNEHMEN ---
            if (anamnese.Events != null && anamnese.Events.Any())
            {
                foreach (var ev in anamnese.Events)
                {
                    // Events without a description or a time value are skipped and leave no
                    // timeline note.
                    if (string.IsNullOrWhiteSpace(ev.Description) || string.IsNullOrWhiteSpace(ev.TimeValue)) continue;

                    // TimeValue / EndTimeValue kann Alter (0-99) oder Jahreszahl (>1900) sein
                    int? parsedAge = null;
                    int? parsedYear = null;
                    int? parsedEndAge = null;
                    int? parsedEndYear = null;

                    // Only values above 1900 count as years. For example, "1985" sets Year = 1985,
                    // "42" sets Age = 42, and "1900" becomes Age = 1900. A non-numeric value
                    // leaves both null, but the note is still saved.
                    if (int.TryParse(ev.TimeValue, out int startVal))
                    {
                        if (startVal > 1900) parsedYear = startVal;
                        else parsedAge = startVal;
                    }
                    if (!string.IsNullOrWhiteSpace(ev.EndTimeValue) && int.TryParse(ev.EndTimeValue, out int endVal))
                    {
                        if (endVal > 1900) parsedEndYear = endVal;
                        else parsedEndAge = endVal;
                    }

                    // A blank parent category becomes "Sonstiges".
                    var timelineEntry = new TimelineEventModel
                    {
                        Age = parsedAge,
                        Year = parsedYear,
                        EndAge = parsedEndAge,
                        EndYear = parsedEndYear,
                        Category = string.IsNullOrWhiteSpace(ev.ParentCategory) ? "Sonstiges" : ev.ParentCategory,
                        Event = ev.Description,
                        Comment = ev.Notes?.Trim() ?? string.Empty
                    };

                    // Each event becomes its own "Zeitstrahl" note holding the serialized
                    // TimelineEventModel.
                    var note = new PatientNoteEntity
                    {
                        PatientId = matchedPatient.Id,
                        Kategorie = "Zeitstrahl",
                        Inhalt = JsonSerializer.Serialize(timelineEntry),
                        CreatedAt = DateTime.Now
                    };
                    await _db.SavePatientNoteAsync(note);
                }
            }

            var praxisUpdate = this.GetPraxisSettings();
            // The counter rises only for tiers other than "PREM" and "PREMIUM". UpdateAccessState
            // runs in both cases with the fresh settings.
            if (praxisUpdate.LicenseTier != "PREM" && praxisUpdate.LicenseTier != "PREMIUM")
            {
                praxisUpdate.PremiumAnamnesenUsed++;
                this.SavePraxisSettings(praxisUpdate);
            }
            UpdateAccessState(praxisUpdate);

            // --- NACHGEFRAGT: Löschen vom Server? ---
            var deleteResult = AppDialog.Show(
                "Der Anamnesebogen wurde erfolgreich in die Akte übernommen.\n\nSoll er nun unwiderruflich vom Online-Server gelöscht werden, um den Datenschutz (DSGVO) zu gewährleisten?",
                "Online-Daten löschen?",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question
            );

            if (deleteResult == System.Windows.MessageBoxResult.Yes)
            {
                try
                {
                    var content = new FormUrlEncodedContent(new[] {
                        new KeyValuePair<string, string>("action", "delete_entry"),
                        new KeyValuePair<string, string>("lic", currentPraxis.LicenseKey),
                        new KeyValuePair<string, string>("token", await AppLicenseManager.GetAnamneseTokenAsync()),
                        new KeyValuePair<string, string>("id", anamnese.FirestoreId)
                    });
                    // Only an exception leads to the warning. Once the post succeeds, the entry is
                    // removed from the inbox list. A boolean "Success" field in the body that is
                    // false counts as a failed delete.
                    using var deleteResponse = await _httpClient.PostAsync(_apiBaseUrl, content);
                    deleteResponse.EnsureSuccessStatusCode();
                    bool deleteSuccess = true;
                    try
                    {
                        using var delDoc = JsonDocument.Parse(await deleteResponse.Content.ReadAsStringAsync());
                        // GetBoolean throws on a non-boolean Success, and the empty catch also
                        // swallows parse errors. A body that is not JSON therefore leaves
                        // deleteSuccess true and counts as a completed delete.
                        if (delDoc.RootElement.TryGetProperty("Success", out var delOk)) deleteSuccess = delOk.GetBoolean();
                    }
                    catch { }
                    if (!deleteSuccess) throw new HttpRequestException("Der Server hat das Löschen abgelehnt.");

                    // Inbox items are matched by FirestoreId, and the selection is cleared so that
                    // no detail view keeps pointing at the removed entry.
                    var itemToRemove = InboxItems.FirstOrDefault(x => x.FirestoreId == anamnese.FirestoreId);
                    if (itemToRemove != null) InboxItems.Remove(itemToRemove);
                    SelectedInboxItem = null;

                    _snackbar.Show("Erfolgreich", "Anamnesebogen übernommen und online gelöscht.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(4));
                }
                catch (Exception delEx)
                {
                    // All removal lines come after the throw points, so on any error the item
                    // stays in the inbox even though it was stored locally.
                    _snackbar.Show("Lösch-Fehler", $"Anamnese lokal gespeichert, konnte aber online nicht gelöscht werden: {delEx.Message}", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(5));
                }
            }
            else
            {
                // Aus der UI Liste entfernen, aber im DB belassen
                var itemToRemove = InboxItems.FirstOrDefault(x => x.FirestoreId == anamnese.FirestoreId);
                if (itemToRemove != null) InboxItems.Remove(itemToRemove);
                SelectedInboxItem = null;

                _snackbar.Show("Erfolgreich", "Anamnesebogen übernommen (wurde aus Sicherheitzwecken vorerst Online behalten).", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(4));
            }

            // --- ZUM PATIENTEN SPRINGEN ---
            var patientsVM = App.Services.GetRequiredService<PatientsViewModel>();
            await patientsVM.OpenPatientDirectlyByIdAsync(matchedPatient.Id, 0);
            _navigationService.Navigate(typeof(PatientsPage));
        }

        /// <summary>
        /// Builds one row per patient from "OffeneBehandlung" notes. Patients are loaded only when
        /// notes exist and are grouped by Id first, because ToDictionary would throw on a duplicate
        /// Id. Any exception is swallowed, and the previous list and counters stay as they were.
        /// </summary>
        public async Task LoadOpenTreatmentsAsync()
        {
            try
            {
                var notes = await _db.GetNotesByCategoryAsync("OffeneBehandlung");
                var patients = notes.Count == 0
                    ? new Dictionary<string, PatientEntity>()
                    : (await _db.GetAllPatientsAsync()).GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
                var allItems = notes
                    .Select(n =>
                    {
                        var info = TreatmentDraftInfo.ParseFromNote(n);
                        // A note counts as a draft only if it has text, a marker state or at least
                        // one body-map image. Other notes yield null and are filtered out below.
                        var isActualDraft = !string.IsNullOrWhiteSpace(info.Text)
                            || !string.IsNullOrWhiteSpace(info.MarkerState)
                            || (info.BodyMapImages != null && info.BodyMapImages.Count > 0);
                        if (!isActualDraft) return null;

                        // When no patient has this Id, the row still appears, with "(Akte nicht
                        // gefunden)" and Kundennummer 0.
                        patients.TryGetValue(n.PatientId, out var patient);

                        // Example: a patient with three drafts saved at 09:00, 10:00 and 11:00
                        // keeps only the 11:00 row, and rows of all patients are then sorted
                        // newest first.
                        return new OpenTreatmentOverviewItem
                        {
                            Info = info,
                            Note = n,
                            PatientId = n.PatientId,
                            PatientName = patient != null ? patient.DisplayName : "(Akte nicht gefunden)",
                            Kundennummer = patient?.Kundennummer ?? 0
                        };
                    })
                    .Where(i => i != null)
                    .Select(i => i!)
                    .GroupBy(i => i.PatientId)
                    .Select(g => g.OrderByDescending(x => x.SavedAt).First())
                    .OrderByDescending(i => i.SavedAt)
                    .ToList();

                _allOpenTreatmentItems = allItems;
                // Run on the UI dispatcher because the filter replaces bound collections and
                // properties.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(ApplyOpenTreatmentFilter);
            }
            catch
            {
                // Anzeige bleibt unverändert bei Ladefehlern
            }
        }

        /// <summary>
        /// Counts and texts come from the unfiltered list, while only the visible list is filtered.
        /// With 5 open drafts and a search that matches 2, the list shows 2 rows,
        /// OpenTreatmentsEmpty is false, and the header reads "Behandlungen (5 offen)".
        /// </summary>
        private void ApplyOpenTreatmentFilter()
        {
            var source = _allOpenTreatmentItems ?? new List<OpenTreatmentOverviewItem>();
            var openSessionsCount = source.Count;

            // An empty or whitespace query matches every row. Otherwise name, customer number text
            // and preview text are searched case-insensitively.
            var query = (OpenTreatmentSearchText ?? string.Empty).Trim();
            var filtered = source
                .Where(i => string.IsNullOrEmpty(query)
                    || (i.PatientName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                    || i.KundennummerDisplay.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || (i.PreviewText?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
                .OrderByDescending(i => i.SavedAt)
                .ToList();

            // A new collection is assigned rather than the old one being edited.
            OpenTreatmentItems = new ObservableCollection<OpenTreatmentOverviewItem>(filtered);
            OpenTreatmentsEmpty = filtered.Count == 0;
            OpenTreatmentsCount = openSessionsCount;
            HasOpenTreatments = openSessionsCount > 0;
            TreatmentTabHeader = openSessionsCount > 0 ? $"Behandlungen ({openSessionsCount} offen)" : "Behandlungen";
            // The singular text is used only for exactly one draft. Zero and larger counts get the
            // plural form.
            OpenTreatmentsWarningText = openSessionsCount == 1
                ? "Offene Behandlung: 1 zwischengespeicherte Behandlung wurde noch nicht als Dokumentation oder Notiz abgeschlossen."
                : $"Offene Behandlungen: {openSessionsCount} zwischengespeicherte Behandlungen wurden noch nicht als Dokumentation oder Notiz abgeschlossen.";
        }

        [RelayCommand]
        private async Task RefreshOpenTreatmentsAsync()
        {
            // Simply reloads, so the search text currently entered is applied again to the fresh
            // data.
            await LoadOpenTreatmentsAsync();
        }

        [RelayCommand]
        private async Task ResumeOpenTreatmentAsync(OpenTreatmentOverviewItem? item)
        {
            // A null parameter falls back to the selected row, and with neither there is nothing
            // to do.
            item ??= SelectedOpenTreatmentItem;
            if (item == null)
                return;

            // Patients are reloaded to confirm the record still exists, since the row may show a
            // patient that was not found.
            var patient = (await _db.GetAllPatientsAsync()).FirstOrDefault(p => p.Id == item.PatientId);
            if (patient == null)
            {
                _snackbar.Show("Fehler", "Patient konnte nicht gefunden werden.", ControlAppearance.Danger,
                    new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
                return;
            }

            var patientsVM = App.Services.GetRequiredService<PatientsViewModel>();
            await patientsVM.OpenPatientDirectlyByIdAsync(patient.Id, 0);
            _navigationService.Navigate(typeof(PatientsPage));
            // Waits 80 ms after navigating before the patient page's command is checked and run.
            await Task.Delay(80);

            // The treatment session window opens only if the command allows it. Otherwise the user
            // just lands on the patient.
            if (patientsVM.OpenTreatmentSessionWindowCommand.CanExecute(null))
            {
                patientsVM.OpenTreatmentSessionWindowCommand.Execute(null);
            }
        }

        [RelayCommand]
        private async Task OpenTreatmentPatientAsync(OpenTreatmentOverviewItem? item)
        {
            item ??= SelectedOpenTreatmentItem;
            if (item == null)
                return;

            var patient = (await _db.GetAllPatientsAsync()).FirstOrDefault(p => p.Id == item.PatientId);
            if (patient == null)
            {
                _snackbar.Show("Fehler", "Patient konnte nicht gefunden werden.", ControlAppearance.Danger,
                    new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
                return;
            }

            var patientsVM = App.Services.GetRequiredService<PatientsViewModel>();
            await patientsVM.OpenPatientDirectlyByIdAsync(patient.Id, 0);
            _navigationService.Navigate(typeof(PatientsPage));
        }
    }
}
