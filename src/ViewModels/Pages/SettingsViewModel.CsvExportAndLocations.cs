/*
 * Settings-page logic for the full data export and for managing practice locations and staff
 * permissions. Three CSV writers dump invoices, cash-book entries and commissions through one
 * pattern: reflected simple-type columns, `EscapeCsv`, newest first. Receipt files, per-patient
 * PDF records and invoice PDFs are written into caller-supplied folders, with the last two
 * reporting progress through a callback. Location commands keep `LocationsList`, the selected
 * location, the billing-profile options and the appointments view in step.
 * `OnLocationPropertyChanged` is attached at most once per location so edits persist. The file
 * also sets the master-admin toggle state and builds the permission catalogue.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Pages;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using Wpf.Ui;
using Microsoft.Win32;
using PraxismanagerV2.Core.Interfaces; // Für diverse Interfaces
using QuestPDF;
using System.Net.Http;
using System.IO.Compression;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using PraxismanagerV2.Core;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class SettingsViewModel : ObservableObject
    {
        private async Task ExportInvoicesToCsvAsync(string filePath)
        {
            // When the query returns no invoices the method returns before creating the file, so
            // the caller gets no CSV at all and any existing file at that path is left untouched.
            var invoices = await _databaseService.GetAllInvoicesAsync();
            var sb = new StringBuilder();
            if (!invoices.Any())
                return;

            // CSV Header aus den Eigenschaften der Entität bauen
            var props = typeof(InvoiceEntity).GetProperties()
                .Where(p => p.CanRead && IsSimpleType(p.PropertyType))
                .ToList();
            // Columns are the readable properties that `IsSimpleType` accepts, in reflection
            // order; the header row and every data row use that same list, so cells stay aligned.
            sb.AppendLine(string.Join(";", props.Select(p => p.Name)));

            // Each cell is the property's `ToString()` in the current culture, so decimals and
            // dates follow the user's locale; rows are sorted newest invoice date first.
            foreach (var inv in invoices.OrderByDescending(x => x.RechnungsDatum))
            {
                var values = props.Select(prop => EscapeCsv(prop.GetValue(inv)?.ToString()));
                sb.AppendLine(string.Join(";", values));
            }

            // `Encoding.UTF8` writes a byte-order mark before the text, and any existing file is
            // overwritten.
            await File.WriteAllTextAsync(filePath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Follows the same pattern as the invoice CSV, using `CashbookEntryEntity` columns sorted
        /// by `Datum` descending. An empty cash book writes no file.
        /// </summary>
        private async Task ExportCashbookToCsvAsync(string filePath)
        {
            var entries = await _databaseService.GetAllCashbookEntriesAsync();
            var sb = new StringBuilder();
            if (!entries.Any())
                return;

            var props = typeof(CashbookEntryEntity).GetProperties()
                .Where(p => p.CanRead && IsSimpleType(p.PropertyType))
                .ToList();
            sb.AppendLine(string.Join(";", props.Select(p => p.Name)));

            foreach (var entry in entries.OrderByDescending(x => x.Datum))
            {
                var values = props.Select(prop => EscapeCsv(prop.GetValue(entry)?.ToString()));
                sb.AppendLine(string.Join(";", values));
            }

            await File.WriteAllTextAsync(filePath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Follows the same pattern as the invoice CSV, using `CommissionEntity` columns sorted by
        /// `Datum` descending. No commissions means no file.
        /// </summary>
        private async Task ExportCommissionsToCsvAsync(string filePath)
        {
            var commissions = await _databaseService.GetAllCommissionsAsync();
            var sb = new StringBuilder();
            if (!commissions.Any())
                return;

            var props = typeof(CommissionEntity).GetProperties()
                .Where(p => p.CanRead && IsSimpleType(p.PropertyType))
                .ToList();
            sb.AppendLine(string.Join(";", props.Select(p => p.Name)));

            foreach (var commission in commissions.OrderByDescending(x => x.Datum))
            {
                var values = props.Select(prop => EscapeCsv(prop.GetValue(commission)?.ToString()));
                sb.AppendLine(string.Join(";", values));
            }

            await File.WriteAllTextAsync(filePath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Copies the receipt files from `BelegCloudHelper.BelegeFolder` into `targetDir`,
        /// overwriting files with the same name. Only top-level files are copied, not subfolders.
        /// </summary>
        private async Task ExportExpenseReceiptsAsync(string targetDir)
        {
            string sourceDir = BelegCloudHelper.BelegeFolder;
            // A missing source folder ends the method before the target folder is created.
            if (!Directory.Exists(sourceDir))
                return;

            Directory.CreateDirectory(targetDir);
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(file);
                // A file that fails to copy is skipped, and the loop continues with the next
                // receipt.
                try
                {
                    File.Copy(file, Path.Combine(targetDir, fileName), true);
                }
                catch
                {
                }
            }

            // All work above is synchronous; this await only gives the method its `Task` shape.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Returns a copy for PDF output and leaves `original` unchanged. JSON-structured content
        /// is flattened into one text containing all addenda plus the image list. The copy starts
        /// with the original `Inhalt`, so plain text or content that fails to parse is passed
        /// through as it is.
        /// </summary>
        private PatientNoteEntity CreatePdfReadyDoku(PatientNoteEntity original)
        {
            // WICHTIG: Die ursprüngliche ID bleibt, die Verknüpfung mit der GUID des Patienten bleibt bestehen!
            var copy = new PatientNoteEntity
            {
                Id = original.Id,
                PatientId = original.PatientId,
                Kategorie = original.Kategorie,
                ZeitraumVon = original.ZeitraumVon,
                ZeitraumBis = original.ZeitraumBis,
                CreatedAt = original.CreatedAt,
                ModifiedAt = original.ModifiedAt,
                Inhalt = original.Inhalt
            };

            // Stray NUL characters, spaces and line breaks are trimmed so that the `{` check sees
            // the real first character; null content becomes empty and skips the JSON branch.
            string raw = original.Inhalt?.Trim('\0', ' ', '\r', '\n') ?? string.Empty;
            if (raw.StartsWith("{") && raw.Contains("\"Text\""))
            {
                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    var root = doc.RootElement;

                    // A missing or non-string `Text` property gives an empty base text, but
                    // addenda and images are still processed.
                    string text = root.TryGetProperty("Text", out var textElement) && textElement.ValueKind == JsonValueKind.String
                        ? textElement.GetString() ?? ""
                        : "";
                    var sb = new StringBuilder(text);

                    if (root.TryGetProperty("Nachtraege", out var nachtraege) && nachtraege.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var nachtrag in nachtraege.EnumerateArray())
                        {
                            string nachtragText = nachtrag.TryGetProperty("Text", out var nt) ? nt.GetString() ?? "" : "";
                            // `ErstelltAm` is read as a round-trip timestamp and shown as
                            // day.month.year hours:minutes; if it cannot be parsed the header is
                            // still written, with an empty date.
                            string datum = nachtrag.TryGetProperty("ErstelltAm", out var erstellt)
                                && DateTime.TryParse(erstellt.GetString(), null, DateTimeStyles.RoundtripKind, out var dt)
                                ? dt.ToString("dd.MM.yyyy HH:mm")
                                : "";

                            // Blank addenda are dropped entirely. Each kept addendum is set off by
                            // a blank line and a header line, so two addenda produce two headed
                            // blocks below the main text.
                            if (!string.IsNullOrWhiteSpace(nachtragText))
                            {
                                sb.AppendLine();
                                sb.AppendLine();
                                sb.AppendLine($"--- Nachtrag vom {datum} Uhr ---");
                                sb.AppendLine(nachtragText);
                            }
                        }
                    }

                    var images = new List<string>();
                    if (root.TryGetProperty("Images", out var imagesElement) && imagesElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var img in imagesElement.EnumerateArray())
                        {
                            // Only string entries are kept; other JSON kinds in the array are
                            // ignored.
                            if (img.ValueKind == JsonValueKind.String)
                                images.Add(img.GetString() ?? "");
                        }
                    }

                    // The rewritten content holds only `Text` and `Images`; any other fields from
                    // the source JSON, including the raw `Nachtraege` array, are not carried over.
                    var payload = new { Text = sb.ToString().TrimEnd(), Images = images };
                    copy.Inhalt = JsonSerializer.Serialize(payload);
                }
                catch
                {
                }
            }

            return copy;
        }

        /// <summary>
        /// One folder per patient: the documentation as a patient-file PDF (prepared by
        /// CreatePdfReadyDoku) and a copy of the patient's local documents. Progress runs from 20
        /// to 50, before the invoice PDFs.
        /// </summary>
        private async Task ExportDocumentsAndNotesAsync(string targetDir, Action<string, int> updateProgress)
        {
            Directory.CreateDirectory(targetDir);
            var patients = await _databaseService.GetAllPatientsAsync();
            var pdfService = App.Services.GetRequiredService<IPdfGenerationService>();
            // `total` can be zero, but the loop then never runs, so the progress division below is
            // never reached.
            int total = patients.Count, current = 0;

            foreach (var patient in patients)
            {
                current++;
                // Progress is 20 plus a share of 30. Example: patient 5 of 10 gives 20 + (int)(0.5
                // × 30) = 35, and the last patient gives 50.
                updateProgress($"Exportiere Patientenakten...\n{patient.Nachname}, {patient.Vorname} ({current} von {total})", 20 + (int)((double)current / total * 30d));
                // Splitting on invalid file-name characters and joining with "_" replaces each
                // such character with an underscore, so "O/Brien" becomes "O_Brien". The appended
                // `Id` keeps two patients with the same name in separate folders.
                string safeName = string.Join("_", $"{patient.Nachname}_{patient.Vorname}_{patient.Id}".Split(Path.GetInvalidFileNameChars()));
                string patientDir = Path.Combine(targetDir, safeName);
                // The folder is created even when the patient ends up with neither notes nor
                // documents.
                Directory.CreateDirectory(patientDir);

                try
                {
                    // The PDF is produced only when notes exist. Each note goes through
                    // `CreatePdfReadyDoku`, so the generator receives flattened text.
                    var notes = await _databaseService.GetNotesForPatientAsync(patient.Id);
                    if (notes.Count > 0)
                        await pdfService.GeneratePatientenaktePdfAsync(patient, notes.Select(CreatePdfReadyDoku).ToList(), Path.Combine(patientDir, "Patientenakte.pdf"));
                }
                catch
                {
                }

                string docDir = SafeFile.GetWritablePatientDocFolder(patient.Id);
                // Patients without a document folder go straight to the next patient.
                if (!Directory.Exists(docDir)) continue;
                foreach (string file in Directory.GetFiles(docDir))
                {
                    // Files are copied by name and overwrite one another. A failed copy is
                    // skipped.
                    try { File.Copy(file, Path.Combine(patientDir, Path.GetFileName(file)), true); } catch { }
                }
            }
        }

        /// <summary>
        /// Writes one PDF per final invoice into per-year subfolders and moves progress from 50 to
        /// 90. Failures do not stop the loop; they are gathered and reported in a single dialog at
        /// the end.
        /// </summary>
        private async Task ExportInvoicesAsPdfAsync(string targetDir, Action<string, int> updateProgress)
        {
            Directory.CreateDirectory(targetDir);
            var invoices = await _databaseService.GetAllInvoicesAsync();
            var allPatients = await _databaseService.GetAllPatientsAsync();
            var pdfService = App.Services.GetRequiredService<IPdfGenerationService>();

            // Only final invoices are exported. Invoices with a blank number, numbers starting
            // with "ENTWURF", or the `IsZurueckgehalten` flag set are left out.
            var finalInvoices = invoices
                .Where(i => !string.IsNullOrWhiteSpace(i.RechnungsNummer) && !i.RechnungsNummer.StartsWith("ENTWURF") && !i.IsZurueckgehalten)
                .ToList();

            int total = finalInvoices.Count;
            int current = 0;
            // With nothing to export the method returns before any progress update, so the
            // caller's last progress value stays in place.
            if (total == 0)
                return;
            var failedNumbers = new List<string>();

            foreach (var inv in finalInvoices)
            {
                current++;
                // Example: invoice 3 of 4 gives 50 + (int)(0.75 × 40) = 80; the last invoice
                // always reaches 90.
                int progress = 50 + (int)((double)current / total * 40d);
                updateProgress($"Generiere Rechnungs-PDFs...\nBeleg {inv.RechnungsNummer} ({current} von {total})", progress);

                // If the invoice's patient no longer exists, a placeholder patient carrying only
                // the recipient name as `Nachname` is passed in, so the PDF can still be built.
                var patient = allPatients.FirstOrDefault(p => p.Id == inv.PatientId)
                              ?? new PatientEntity { Nachname = inv.LeistungsempfaengerName };

                var items = await _databaseService.GetInvoiceItemsAsync(inv.Id);
                string safeName = string.Join("_", (inv.LeistungsempfaengerName ?? "").Split(Path.GetInvalidFileNameChars()));
                string safeNumber = string.Join("_", inv.RechnungsNummer.Split(Path.GetInvalidFileNameChars()));

                // The folder comes from the invoice date's year, so invoices are grouped by
                // billing year, not by export date.
                string yearDir = Path.Combine(targetDir, inv.RechnungsDatum.Year.ToString());
                Directory.CreateDirectory(yearDir);
                // Number and recipient name are cleaned in the same way as the patient folders;
                // the cleaned number keeps file names distinct.
                string pdfPath = Path.Combine(yearDir, $"Rechnung_{safeNumber}_{safeName}.pdf");

                try
                {
                    await pdfService.GeneratePdfFromDataAsync(inv, patient, items, pdfPath, false, false);
                }
                catch (Exception)
                {
                    // The original, uncleaned invoice number is recorded so that the dialog shows
                    // it as the user knows it.
                    failedNumbers.Add(inv.RechnungsNummer);
                }
            }

            if (failedNumbers.Count > 0)
                AppDialog.Show($"Folgende Rechnungs-PDFs konnten nicht erstellt werden und fehlen im Export:\n\n{string.Join(", ", failedNumbers)}", "Rechnungs-PDFs fehlen", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }

        /// <summary>
        /// Quotes a cell for the semicolon-separated files. The value is first passed through
        /// `DecodeUnicode`, and an empty result becomes an empty cell.
        /// </summary>
        private string EscapeCsv(string input)
        {
            input = DecodeUnicode(input);
            if (string.IsNullOrEmpty(input))
                return "";

            // Quotes are doubled before the check. Example: `Müller; "A"` becomes `Müller; ""A""`,
            // which contains ";" and is therefore wrapped as `"Müller; ""A"""`. A value without
            // ";", quotes or line breaks stays unquoted.
            string escaped = input.Replace("\"", "\"\"");
            if (escaped.Contains(";") || escaped.Contains("\n") || escaped.Contains("\r") || escaped.Contains("\""))
                return "\"" + escaped + "\"";

            return escaped;
        }

        /// <summary>
        /// Computed from the list, so every method that adds or removes locations must raise the
        /// change notification by hand.
        /// </summary>
        public bool HasPracticeLocations => LocationsList.Count > 0;

        private void LoadLocationsFromPraxis()
        {
            // Handlers are detached from the old items first, so locations dropped from the list
            // no longer trigger saves.
            foreach (var existing in LocationsList)
                existing.PropertyChanged -= OnLocationPropertyChanged;

            LocationsList.Clear();
            if (Praxis?.Locations != null)
            {
                foreach (var loc in Praxis.Locations)
                {
                    // Null entries in the practice data are skipped rather than shown.
                    if (loc == null)
                        continue;

                    // Each location is completed before it is shown, and its handler is attached
                    // afterwards, so the normalisation does not itself trigger a save through the
                    // handler.
                    EnsureLocationScheduleComplete(loc);
                    AttachLocationHandlers(loc);
                    LocationsList.Add(loc);
                }
            }

            // The selection must be set before the profiles are refreshed, because that refresh
            // reads the selected location's linked profile. With no locations the selection is
            // null.
            SelectedLocation = LocationsList.FirstOrDefault();
            RefreshLocationBillingProfiles();
            OnPropertyChanged(nameof(HasPracticeLocations));
        }

        private static void EnsureLocationScheduleComplete(PracticeLocation loc)
        {
            // A schedule with fewer than seven days is replaced completely by the default one;
            // schedules with seven or more days are kept and only normalised.
            if (loc.WeeklySchedule == null || loc.WeeklySchedule.Count < 7)
                loc.WeeklySchedule = PracticeLocation.CreateDefaultLocationSchedule();

            foreach (var day in loc.WeeklySchedule)
            {
                // Each of the four time fields passes through `MigrateTimeValue` with its own
                // default: morning 08:00–12:00, afternoon 13:00–17:00.
                day.StartTime = MigrateTimeValue(day.StartTime, "08:00");
                day.EndTime = MigrateTimeValue(day.EndTime, "12:00");
                day.StartTime2 = MigrateTimeValue(day.StartTime2, "13:00");
                day.EndTime2 = MigrateTimeValue(day.EndTime2, "17:00");
            }
        }

        private void AttachLocationHandlers(PracticeLocation loc)
        {
            // Removing before adding keeps at most one subscription per location, even when this
            // is called again for the same object.
            loc.PropertyChanged -= OnLocationPropertyChanged;
            loc.PropertyChanged += OnLocationPropertyChanged;
        }

        private void OnLocationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Every property change of any location saves the catalogues and refreshes the
            // appointments page's location choices. If that view model cannot be resolved, only
            // the save happens.
            PersistCatalogsToSettings();
            App.Services?.GetService<AppointmentsViewModel>()?.RefreshLocationOptions(null);
        }

        public void RefreshLocationBillingProfiles()
        {
            // The current link is read before the options are rebuilt, so it can be checked
            // against the new list.
            string selectedId = SelectedLocation?.LinkedProfileId;
            AvailableBillingProfilesForLocations.Clear();
            // "MAIN" is always the first option and the fallback id for locations.
            AvailableBillingProfilesForLocations.Add(new BillingProfileOption
            {
                Id = "MAIN",
                DisplayName = string.IsNullOrWhiteSpace(Praxis?.PraxisName)
                    ? "Hauptpraxis (Standard)"
                    : "Hauptpraxis (" + Praxis.PraxisName + ")"
            });

            foreach (var profil in ZusatzProfileList)
            {
                // Example: a profile named "Physio" with a blank prefix is listed as "Physio
                // (RE)".
                string prefix = string.IsNullOrWhiteSpace(profil.InvoicePrefix) ? "RE" : profil.InvoicePrefix.Trim();
                string name = string.IsNullOrWhiteSpace(profil.ProfilName) ? "2. Geschäftszweig" : profil.ProfilName.Trim();
                AvailableBillingProfilesForLocations.Add(new BillingProfileOption
                {
                    Id = profil.Id,
                    DisplayName = name + " (" + prefix + ")"
                });
            }

            // A link to a profile that no longer exists is reset to "MAIN". An empty link is left
            // unchanged, and only the selected location is checked.
            if (SelectedLocation != null && !string.IsNullOrEmpty(selectedId))
            {
                SelectedLocation.LinkedProfileId = AvailableBillingProfilesForLocations.Any(x => x.Id == selectedId)
                    ? selectedId
                    : "MAIN";
            }
        }

        [RelayCommand]
        private void AddLocation()
        {
            // The number and colour come from the current count. Colours cycle, so with four
            // colours the fifth location gets the first colour again.
            int number = LocationsList.Count + 1;
            string colorHex = LocationColors[(number - 1) % LocationColors.Count].Hex;
            var loc = new PracticeLocation
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = $"Standort {number}",
                ColorHex = colorHex,
                IsActive = true,
                LinkedProfileId = "MAIN",
                WeeklySchedule = PracticeLocation.CreateDefaultLocationSchedule()
            };

            // The handler is attached before the add, and the save below covers the new location
            // directly.
            AttachLocationHandlers(loc);
            LocationsList.Add(loc);
            SelectedLocation = loc;
            OnPropertyChanged(nameof(HasPracticeLocations));
            PersistCatalogsToSettings();
            App.Services?.GetService<AppointmentsViewModel>()?.RefreshLocationOptions(null);
        }

        [RelayCommand]
        private async Task DeleteLocationAsync(PracticeLocation loc)
        {
            if (loc == null)
                return;

            // Deletion needs an explicit Yes; any other answer leaves everything unchanged.
            var result = AppDialog.Show(
                "Möchtest du den Standort „" + loc.Name + "“ wirklich entfernen? Bestehende Termine behalten ihre Daten, verlieren aber die Standort-Filterung.",
                "Standort löschen",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
            if (result != System.Windows.MessageBoxResult.Yes)
                return;

            // The handler is detached first, so edits to the removed object no longer trigger
            // saves.
            loc.PropertyChanged -= OnLocationPropertyChanged;
            LocationsList.Remove(loc);
            if (SelectedLocation == loc)
                SelectedLocation = LocationsList.FirstOrDefault();

            // The deleted id is also removed, ignoring case, from every online-booking service's
            // list of suitable locations, so no service keeps pointing at a missing location.
            if (Praxis?.OnlineBooking?.Services != null)
            {
                foreach (var service in Praxis.OnlineBooking.Services)
                {
                    service.SuitableLocationIds?.RemoveAll(id => string.Equals(id, loc.Id, StringComparison.OrdinalIgnoreCase));
                }
            }

            OnPropertyChanged(nameof(HasPracticeLocations));
            // Unlike adding, deletion saves through `SaveSettingsAsync`.
            await SaveSettingsAsync();
            App.Services?.GetService<AppointmentsViewModel>()?.RefreshLocationOptions(null);
        }

        [RelayCommand]
        private void CopyLocationBookingLink(PracticeLocation loc)
        {
            if (loc == null)
                return;

            // A reserved slug takes precedence over the booking-link slug; both are trimmed.
            string slug = !string.IsNullOrWhiteSpace(Praxis?.OnlineBooking?.ReservedSlug)
                ? Praxis.OnlineBooking.ReservedSlug.Trim()
                : (Praxis?.OnlineBooking?.BookingLinkSlug ?? string.Empty).Trim();

            // Without a slug no link can be built, so the user gets a hint and nothing is copied.
            if (string.IsNullOrWhiteSpace(slug))
            {
                _snackbarService.Show("Hinweis",
                    "Bitte lege zuerst unter „Online-Buchung“ deinen Praxis-Link (Slug) fest.",
                    ControlAppearance.Caution,
                    new SymbolIcon(SymbolRegular.Info24),
                    TimeSpan.FromSeconds(4));
                return;
            }

            // The location id is percent-encoded so that it is safe in the query string.
            string link = "https://buchung.booking-portal.example/" + slug + "?loc=" + Uri.EscapeDataString(loc.Id);
            // If clipboard access fails, no message is shown and the clipboard keeps its old
            // content.
            try
            {
                System.Windows.Clipboard.SetText(link);
                _snackbarService.Show("Kopiert",
                    "Direktlink für „" + loc.Name + "“ in die Zwischenablage kopiert:\n" + link,
                    ControlAppearance.Success,
                    new SymbolIcon(SymbolRegular.Copy24),
                    TimeSpan.FromSeconds(4));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Is false whenever no owner id is set, so then no one counts as owner.
        /// </summary>
        private bool IsCurrentUserOwner =>
            !string.IsNullOrEmpty(_ownerUserId) && AppSession.CurrentUser?.Id == _ownerUserId;

        private void RefreshMasterToggleState(UserEntity user)
        {
            // Users with a "NEW_" id are never treated as the owner. The checks run in order: the
            // edited user being the owner locks the toggle first, and only then is the current
            // user's ownership checked.
            bool isOwnerUser = user != null && !user.Id.StartsWith("NEW_") && user.Id == _ownerUserId;
            if (isOwnerUser)
            {
                CanToggleMaster = false;
                MasterToggleHint = "Du bist der Hauptnutzer – das Master-Admin-Recht kann dir nicht entzogen werden.";
                return;
            }

            if (!IsCurrentUserOwner)
            {
                CanToggleMaster = false;
                MasterToggleHint = "Nur der Hauptnutzer kann Master-Admin-Rechte vergeben oder entziehen.";
                return;
            }

            // Only reached when the current user is the owner and is editing someone else.
            CanToggleMaster = true;
            MasterToggleHint = "Darf alles – inkl. Mitarbeiterverwaltung und Einstellungen.";
        }

        private static List<PermissionGroupViewModel> CreatePermissionGroups()
        {
            // Builds four groups. `RequiresKey` names the permission an item depends on, forming
            // chains such as `EditOthersAppointments` → `ViewOthersCalendar` → `ViewCalendar`.
            var groups = new List<PermissionGroupViewModel>();

            groups.Add(CreateGroup("📅", "Kalender", new[]
            {
                new PermissionItemViewModel { Key = "ViewCalendar", Label = "Kalender nutzen", Description = "Kalender-Ansicht öffnen und Termine sehen/anlegen" },
                new PermissionItemViewModel { Key = "ShowInCalendar", Label = "Eigene Kalender-Spalte (als Behandler führen)", Description = "Erscheint als eigene Spalte im Kalender, bei Termin-Zuständigkeiten & Online-Buchungen", RequiresKey = "ViewCalendar" },
                new PermissionItemViewModel { Key = "ViewOthersCalendar", Label = "Darf den Kalender von Kollegen einsehen", Description = "Termine aller Mitarbeiter und Räume sehen", RequiresKey = "ViewCalendar" },
                new PermissionItemViewModel { Key = "EditOthersAppointments", Label = "Termine von Kollegen bearbeiten", Description = "Fremde Termine verschieben, ändern, löschen", RequiresKey = "ViewOthersCalendar" },
                new PermissionItemViewModel { Key = "ManageOnlineBookings", Label = "Online-Buchungen verwalten", Description = "Anfragen aus dem Buchungsportal annehmen/ablehnen", RequiresKey = "ViewCalendar" }
            }));

            groups.Add(CreateGroup("👥", "Patienten", new[]
            {
                new PermissionItemViewModel { Key = "ViewPatients", Label = "Patientenkartei öffnen", Description = "Stammdaten & Kontaktdaten" },
                new PermissionItemViewModel { Key = "ViewMedicalRecords", Label = "Medizinische Akte einsehen", Description = "Anamnese, Dokumentation, Befunde, Dokumente", RequiresKey = "ViewPatients" },
                new PermissionItemViewModel { Key = "DeletePatients", Label = "Patienten löschen", Description = "Unwiderrufliches Löschen von Patientenakten", RequiresKey = "ViewPatients" }
            }));

            // None of the finance permissions declares a `RequiresKey`.
            groups.Add(CreateGroup("💶", "Finanzen", new[]
            {
                new PermissionItemViewModel { Key = "CreateInvoices", Label = "Rechnungen schreiben", Description = "Neue Rechnungen erstellen und versenden" },
                new PermissionItemViewModel { Key = "ViewAccounting", Label = "Buchhaltung", Description = "Rechnungsausgang, Ausgaben & Belege, Mahnwesen, Provisionen, Umsätze" },
                new PermissionItemViewModel { Key = "ViewStatistics", Label = "Statistik & Export", Description = "Auswertungen, Jahresabschluss, Steuerberater-Export" }
            }));

            groups.Add(CreateGroup("🧩", "Sonstiges", new[]
            {
                new PermissionItemViewModel { Key = "UseAddons", Label = "Addons", Description = "Web-Anamnese & HOLI Therapieplan" },
                new PermissionItemViewModel { Key = "UseTeamChat", Label = "Team-Chat", Description = "Praxis-Chat & Direktnachrichten" },
                new PermissionItemViewModel { Key = "ManageSettings", Label = "Einstellungen", Description = "Praxisdaten, Vorlagen, Leistungen, E-Mail (ohne Mitarbeiterverwaltung)" }
            }));

            return groups;
        }
    }
}
