/*
 * Merges one patient record into another, finds likely duplicate patients, and sets a patient's
 * billing type. The duplicate finder compares every pair of patients and lists the matches in a
 * dialog it builds in code. When the user picks a pair, it passes that pair to
 * MergePatientInternalAsync. MergePatientInternalAsync lets the user confirm the target in
 * MergePatientsWindow. It then saves the target, moves the source's document folders and renames
 * files whose names collide. Next it moves notes, invoices and appointments to the target, and it
 * deletes the source only if every document folder was handled without an exception.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Windows;
using ClosedXML.Excel;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using Wpf.Ui;
using Wpf.Ui.Controls;
using System.Windows.Controls.Primitives;
using NotificationSeverity = Wpf.Ui.Controls.ControlAppearance;
using ControlAppearance = Wpf.Ui.Controls.ControlAppearance;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using TextBlock = System.Windows.Controls.TextBlock;
using ListBox = System.Windows.Controls.ListBox;
using Grid = System.Windows.Controls.Grid;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        /// <summary>
        /// Takes the record to be merged away and an optional suggested target. The user's choice
        /// in MergePatientsWindow decides the real target, so preferredTarget only preselects an
        /// entry there.
        /// </summary>
        private async Task MergePatientInternalAsync(PatientEntity sourcePatient, PatientEntity preferredTarget)
        {
            if (!CanSaveData())
            {
                return;
            }

            if (sourcePatient == null)
            {
                return;
            }

            // Loads the patient list fresh from the database rather than using the loaded view, so
            // the window offers every stored patient except the source itself.
            var allPatients = await _databaseService.GetAllPatientsAsync();
            var otherPatients = allPatients.Where(p => p.Id != sourcePatient.Id).ToList();

            if (otherPatients.Count == 0)
            {
                AppDialog.Show("Keine weiteren Patienten zum Zusammenführen in der Datenbank vorhanden.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Fallback-Suche: Wenn kein preferredTarget übergeben wird oder es nicht unter den restlichen Patienten ist,
            // wird zuerst per ID gesucht und danach ein Patient mit gleichem Vor- und Nachnamen gewählt.
            PatientEntity defaultTarget = preferredTarget != null ? otherPatients.FirstOrDefault(p => p.Id == preferredTarget.Id) : null;
            if (defaultTarget == null)
            {
                defaultTarget = otherPatients
                    .Where(p => string.Equals((p.Nachname ?? "").Trim(), (sourcePatient.Nachname ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
                                string.Equals((p.Vorname ?? "").Trim(), (sourcePatient.Vorname ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
            }

            var mergeWin = new MergePatientsWindow(sourcePatient, otherPatients, defaultTarget);
            
            // The owner is set only while the main window is visible, because WPF refuses an owner
            // window that has not been shown.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                mergeWin.Owner = Application.Current.MainWindow;
            }

            var result = mergeWin.ShowDialog();
            // Nothing is changed unless the dialog returned true and a target was chosen; closing
            // the window any other way leaves both records untouched.
            if (result != true || mergeWin.TargetPatient == null)
            {
                return;
            }

            var targetPatient = mergeWin.TargetPatient;
            // This flag stays raised for the whole merge and is cleared in the finally block, even
            // if a database call throws. The database calls are not caught here, so their
            // exceptions still propagate.
            _isSuppressingUnsavedPrompt = true;

            try
            {
                // 0. Speichere zunächst die korrigierten Patientendaten des Ziels in die Datenbank
                await _databaseService.SavePatientAsync(targetPatient);

                // 1. Dateien auf dem Laufwerk verschieben
                var renamesDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Both the roaming application-data folder and the user's documents folder are
                // searched, and each root is handled on its own with the same per-patient
                // subfolder layout.
                var searchRoots = new[]
                {
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Dokumente"),
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2", "Dokumente")
                };

                // Any exception while one root is processed sets this flag and skips the rest of
                // that root. Files already moved stay moved, and the other root is still
                // processed. The flag later keeps the source patient from being deleted.
                var fileMoveFailed = false;
                foreach (var root in searchRoots)
                {
                    try
                    {
                        var sourceDir = System.IO.Path.Combine(root, sourcePatient.Id);
                        // A root without a folder for the source patient is simply skipped.
                        if (!Directory.Exists(sourceDir)) continue;

                        var targetDir = System.IO.Path.Combine(root, targetPatient.Id);
                        // CreateDirectory does nothing if the target folder already exists, so
                        // files are added alongside the target's existing documents.
                        Directory.CreateDirectory(targetDir);

                        // Only top-level files are moved; subfolders stay in the source folder and
                        // keep it from being deleted below.
                        var sourceFiles = Directory.GetFiles(sourceDir);
                        foreach (var sourceFile in sourceFiles)
                        {
                            var fileName = System.IO.Path.GetFileName(sourceFile);
                            var uniqueFileName = fileName;
                            var targetFile = System.IO.Path.Combine(targetDir, uniqueFileName);

                            // Datei schützen bei Namenskollisionen
                            if (File.Exists(targetFile))
                            {
                                // Example: if "Befund.pdf" already exists in the target, the name
                                // tried next is "Befund (zusammengeführt).pdf", then "Befund
                                // (zusammengeführt 2).pdf", then "… 3", until a free name is
                                // found.
                                var nameNoExt = System.IO.Path.GetFileNameWithoutExtension(fileName);
                                var ext = System.IO.Path.GetExtension(fileName);
                                uniqueFileName = nameNoExt + " (zusammengeführt)" + ext;
                                var counter = 2;
                                while (File.Exists(System.IO.Path.Combine(targetDir, uniqueFileName)))
                                {
                                    uniqueFileName = $"{nameNoExt} (zusammengeführt {counter++}){ext}";
                                }
                                
                                // Umbenennung merken, damit Verweise auf die Datei angepasst werden können
                                renamesDict[fileName] = uniqueFileName;
                            }

                            // The collision check above gives a name that is free in the target
                            // folder, so the move does not overwrite an existing document.
                            File.Move(sourceFile, System.IO.Path.Combine(targetDir, uniqueFileName));
                        }

                        // The source folder is removed only if nothing is left in it, such as
                        // subfolders that were not moved.
                        if (!Directory.EnumerateFileSystemEntries(sourceDir).Any())
                        {
                            Directory.Delete(sourceDir);
                        }
                    }
                    catch { fileMoveFailed = true; }
                }

                // 2. Datenbankverknüpfungen aktualisieren und umbenannte Dateien übergeben
                await _databaseService.ReassignPatientDataAsync(sourcePatient.Id, targetPatient.Id, renamesDict);

                // 3. Notizen migrieren
                var sourceNotes = await _databaseService.GetNotesForPatientAsync(sourcePatient.Id);
                // Each note is given the target's Id and saved one at a time. A note whose stored
                // file name appears in the rename map gets its content rewritten to the new name.
                foreach (var note in sourceNotes)
                {
                    note.PatientId = targetPatient.Id;

                    // Bei Dokument-Notizen muss der Dateiname im Envelope ebenfalls korrigiert werden, damit man die Datei öffnen kann
                    var fileNameInNote = CloudDocumentNoteHelper.TryExtractFileName(note.Inhalt);
                    // The lookup uses the map's case-insensitive comparer and the bare file name.
                    // The map is shared by both roots, so a later rename of the same name replaces
                    // an earlier entry.
                    if (!string.IsNullOrWhiteSpace(fileNameInNote) && renamesDict.TryGetValue(fileNameInNote, out var remapped))
                    {
                        note.Inhalt = CloudDocumentNoteHelper.UpdateFileNamePreservingEnvelope(note.Inhalt, remapped);
                    }

                    await _databaseService.SavePatientNoteAsync(note);
                }

                // 4. Rechnungen und Posten migrieren
                var sourceInvoices = await _databaseService.GetInvoicesForPatientAsync(sourcePatient.Id);
                foreach (var invoice in sourceInvoices)
                {
                    // The items are loaded before the PatientId change and passed back with the
                    // invoice, because SaveInvoiceAsync takes both the invoice and its item list.
                    var items = await _databaseService.GetInvoiceItemsAsync(invoice.Id);
                    invoice.PatientId = targetPatient.Id;
                    await _databaseService.SaveInvoiceAsync(invoice, items.ToList());
                }

                // 5. Termine migrieren
                var sourceAppointments = await _databaseService.GetAppointmentsForPatientAsync(sourcePatient.Id);
                // Appointments only need their PatientId changed before they are saved again.
                foreach (var appointment in sourceAppointments)
                {
                    appointment.PatientId = targetPatient.Id;
                    await _databaseService.SaveAppointmentAsync(appointment);
                }

                // 6. Quell-Patient löschen
                if (fileMoveFailed)
                {
                    // In this case the source patient stays in the database, although its notes,
                    // invoices and appointments have already been moved to the target.
                    AppDialog.Show("Einige Dokumente konnten nicht verschoben werden. Die Quellakte wurde deshalb nicht gelöscht.", "Zusammenführen", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    // Reached only when every root was processed without an exception.
                    await _databaseService.DeletePatientAsync(sourcePatient);
                }

                // Ansicht aktualisieren und Ziel-Patienten selektieren
                await ApplySearchFilterAsync();
                // The selection is taken from the refreshed Patients list. It is null if the
                // current search filter hides the target.
                SelectedPatient = Patients.FirstOrDefault(p => p.Id == targetPatient.Id);

                _snackbarService.Show("Erfolgreich", "Akten wurden erfolgreich zusammengeführt.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(4));
            }
            finally
            {
                _isSuppressingUnsavedPrompt = false;
            }
        }

        /// <summary>
        /// Merges the selected patient by passing it to MergePatientAsync, and does nothing when no
        /// patient is selected.
        /// </summary>
        [RelayCommand]
        private async Task MergeCurrentPatientAsync()
        {
            if (SelectedPatient != null)
            {
                await MergePatientAsync(SelectedPatient);
            }
        }

        /// <summary>
        /// Runs through the toolkit-generated FindDuplicatePatientsCommand. It checks every
        /// unordered pair of patients against three rules, lists the matches, and hands the chosen
        /// pair to MergePatientInternalAsync.
        /// </summary>
        [RelayCommand]
        private async Task FindDuplicatePatientsAsync()
        {
            if (!CanSaveData())
            {
                return;
            }

            // Null entries and the demo patient are excluded. Sorting by surname and then first
            // name sets the order of the pairs in the list.
            var allPatients = (await _databaseService.GetAllPatientsAsync())
                .Where(p => p != null && p.Id != "TOUR_DEMO_PATIENT")
                .OrderBy(p => p.Nachname)
                .ThenBy(p => p.Vorname)
                .ToList();

            var pairs = new List<DuplicatePatientPairItem>();

            // j starts at i + 1, so each pair is compared once; for 100 patients that is 4950
            // comparisons. A patient can appear in several pairs.
            for (int i = 0; i < allPatients.Count; i++)
            {
                var p1 = allPatients[i];
                var v1 = NormalizeKey(p1.Vorname);
                var n1 = NormalizeKey(p1.Nachname);
                var e1 = NormalizeKey(p1.Email);
                // Mobiltelefon is used when it has any non-blank text, otherwise KontaktInfo; only
                // the result of DigitsOnly is compared.
                var m1_raw = !string.IsNullOrWhiteSpace(p1.Mobiltelefon) ? p1.Mobiltelefon : p1.KontaktInfo;
                var m1 = DigitsOnly(m1_raw);

                for (int j = i + 1; j < allPatients.Count; j++)
                {
                    var p2 = allPatients[j];
                    var v2 = NormalizeKey(p2.Vorname);
                    var n2 = NormalizeKey(p2.Nachname);
                    var e2 = NormalizeKey(p2.Email);
                    var m2_raw = !string.IsNullOrWhiteSpace(p2.Mobiltelefon) ? p2.Mobiltelefon : p2.KontaktInfo;
                    var m2 = DigitsOnly(m2_raw);

                    string reason = null;

                    var bd1 = p1.Geburtstag;
                    var bd2 = p2.Geburtstag;
                    // Only the date part is compared. Both flags are false when either birthday is
                    // missing, so a missing date neither confirms nor rules out a match.
                    bool bdMatch = bd1 != null && bd2 != null &&
                                   bd1.Value.Date == bd2.Value.Date;
                    bool bdMismatch = bd1 != null && bd2 != null &&
                                      bd1.Value.Date != bd2.Value.Date;

                    // Rule 1: identical non-empty first and last name keys match even when the
                    // birthdays differ; a matching birthday only changes the reason text.
                    if (!string.IsNullOrEmpty(v1) && !string.IsNullOrEmpty(n1) &&
                        v1 == v2 && n1 == n2)
                    {
                        reason = bdMatch ? "Identischer Name & Geburtsdatum" : "Identischer Vor- & Nachname";
                    }
                    else if (bdMatch && !string.IsNullOrEmpty(n1) && n1 == n2 &&
                             (string.IsNullOrEmpty(v1) || string.IsNullOrEmpty(v2) || v1.StartsWith(v2) || v2.StartsWith(v1)))
                    {
                        // Rule 2 applies when birthdays match, surname keys are equal and
                        // non-empty, and one first-name key is empty or starts with the other,
                        // such as the keys "max" and "maximilian".
                        reason = "Gleicher Nachname & Geburtsdatum";
                    }
                    else if (!bdMismatch && (string.IsNullOrEmpty(v1) || string.IsNullOrEmpty(v2) || v1 == v2))
                    {
                        // Rule 3 applies only without a birthday conflict and when the first-name
                        // keys are equal or one is empty. The email is checked first and needs at
                        // least 5 characters; the phone digits are used only if the emails don't
                        // match and need at least 7.
                        if (!string.IsNullOrEmpty(e1) && e1.Length >= 5 && e1 == e2)
                        {
                            reason = $"Gleiche E-Mail ({p1.Email})";
                        }
                        else if (!string.IsNullOrEmpty(m1) && m1.Length >= 7 && m1 == m2)
                        {
                            reason = "Gleiche Telefonnummer";
                        }
                    }

                    if (reason != null)
                    {
                        // Eintrag ohne Geburtsdatum bzw. den neueren Eintrag in den anderen überführen
                        bool mergeSecondIntoFirst = (bd1 != null && bd2 == null) || p1.CreatedAt <= p2.CreatedAt;

                        // The first patient is the target if it has a birthday and the second has
                        // none, or if it was created no later than the second. Example: p1 without
                        // a birthday but older than p2, which has one, still stays the target,
                        // because the CreatedAt test alone is enough.
                        var sourcePat = mergeSecondIntoFirst ? p2 : p1;
                        var targetPat = mergeSecondIntoFirst ? p1 : p2;

                        pairs.Add(new DuplicatePatientPairItem
                        {
                            Source = sourcePat,
                            Target = targetPat,
                            Reason = reason
                        });
                    }
                }
            }

            // No dialog is built when nothing matched; the user only gets a notice.
            if (pairs.Count == 0)
            {
                AppDialog.Show("Es wurden keine potenziellen Dubletten in deiner Patientenkartei gefunden.", "Duplikatfinder", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The button and double-click handlers write this variable, and it is read after
            // ShowDialog returns.
            DuplicatePatientPairItem chosen = null;

            var dlg = new Wpf.Ui.Controls.FluentWindow
            {
                Title = $"Duplikatfinder ({pairs.Count} mögliche {(pairs.Count == 1 ? "Dublette" : "Dubletten")})",
                Width = 660,
                Height = 440,
                MinWidth = 540,
                MinHeight = 340,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ExtendsContentIntoTitleBar = true,
                WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.Mica
            };

            // The same visibility check as in the merge flow applies before the main window is
            // made the owner.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                dlg.Owner = Application.Current.MainWindow;
            }

            // Resource references rather than fixed brushes let the window follow theme changes.
            dlg.SetResourceReference(Control.BackgroundProperty, "ApplicationBackgroundBrush");
            dlg.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");

            // Row 0 holds the custom title bar that ExtendsContentIntoTitleBar requires, and row 1
            // holds the content.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // TitleBar
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Content

            // TitleBar
            var titleBar = new Wpf.Ui.Controls.TitleBar { Title = dlg.Title };
            root.Children.Add(titleBar);

            // Main container
            var container = new Grid { Margin = new Thickness(22, 8, 22, 20) };
            Grid.SetRow(container, 1);
            container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header text
            container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // List
            container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Buttons

            // Header Text
            var headerText = new TextBlock
            {
                Text = "Wähle ein mögliches Dubletten-Paar aus, um die beiden Patientenakten im Vergleichsfenster sicher zusammenzuführen:",
                FontSize = 13,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            headerText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            container.Children.Add(headerText);

            // ListBox
            var lb = new ListBox
            {
                ItemsSource = pairs,
                DisplayMemberPath = "DisplayText",
                SelectedIndex = 0,
                FontSize = 13
            };
            // The list shows each pair's DisplayText, and the first pair is preselected so that
            // Confirm works without a click.
            Grid.SetRow(lb, 1);
            container.Children.Add(lb);

            // Action Buttons
            var actionPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };

            var cancelBtn = new Wpf.Ui.Controls.Button
            {
                Content = "Schließen",
                Appearance = ControlAppearance.Secondary,
                Padding = new Thickness(16, 6, 16, 6),
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Closing without setting DialogResult makes ShowDialog return false, so no merge
            // starts.
            cancelBtn.Click += (_, _) => dlg.Close();

            var confirmBtn = new Wpf.Ui.Controls.Button
            {
                Content = "🔄 Ausgewähltes Paar zusammenführen",
                Appearance = ControlAppearance.Primary,
                Padding = new Thickness(18, 6, 18, 6)
            };
            // DialogResult is set to true only when a pair is selected; otherwise the click does
            // nothing and the window stays open.
            confirmBtn.Click += (_, _) =>
            {
                chosen = lb.SelectedItem as DuplicatePatientPairItem;
                if (chosen != null)
                {
                    dlg.DialogResult = true;
                    dlg.Close();
                }
            };

            // A double-click anywhere in the list confirms the current selection, the same as the
            // Confirm button.
            lb.MouseDoubleClick += (_, _) =>
            {
                chosen = lb.SelectedItem as DuplicatePatientPairItem;
                if (chosen != null)
                {
                    dlg.DialogResult = true;
                    dlg.Close();
                }
            };

            actionPanel.Children.Add(cancelBtn);
            actionPanel.Children.Add(confirmBtn);
            Grid.SetRow(actionPanel, 2);
            container.Children.Add(actionPanel);

            root.Children.Add(container);
            dlg.Content = root;

            // Both checks are needed: the dialog must have been confirmed and a pair captured.
            if (dlg.ShowDialog() == true && chosen != null)
            {
                // The chosen target goes in only as the suggestion, so the user can still review
                // or change it in the merge window.
                await MergePatientInternalAsync(chosen.Source, chosen.Target);
            }
        }


        /// <summary>
        /// Sets the selected patient's Versicherungsart from the command parameter. A request for
        /// "Gesetzlich" can become "Selbstzahler", and any value not in
        /// VerfuegbareVersicherungsarten becomes "Privat".
        /// </summary>
        [RelayCommand]
        private void UpdateAbrechnungstarif(string statusStr)
        {
            if (SelectedPatient != null)
            {
                // Verhindere Fallback auf Privat, wenn "Gesetzlich" gewählt wurde, aber nur ein Selbstzahler-Profil hinterlegt ist
                var settings = GetPraxisSettings();
                // When PriceProfiles is null the redirect check is skipped and the requested value
                // is used as it stands.
                if (string.Equals(statusStr, "Gesetzlich", StringComparison.OrdinalIgnoreCase) && 
                    settings.PriceProfiles != null)
                {
                    // A profile counts for a type if either its Versicherungsart or its Name,
                    // trimmed and compared case-insensitively, equals that type.
                    bool hasGesetzlicher = settings.PriceProfiles.Any(p => 
                        string.Equals(p.Versicherungsart?.Trim(), "Gesetzlich", StringComparison.OrdinalIgnoreCase) || 
                        string.Equals(p.Name?.Trim(), "Gesetzlich", StringComparison.OrdinalIgnoreCase));
                    
                    bool hasSelbstzahler = settings.PriceProfiles.Any(p => 
                        string.Equals(p.Versicherungsart?.Trim(), "Selbstzahler", StringComparison.OrdinalIgnoreCase) || 
                        string.Equals(p.Name?.Trim(), "Selbstzahler", StringComparison.OrdinalIgnoreCase));

                    // Example: the profiles hold only one named "Selbstzahler" and that option is
                    // available, so "Gesetzlich" is stored as "Selbstzahler".
                    if (!hasGesetzlicher && hasSelbstzahler && VerfuegbareVersicherungsarten.Contains("Selbstzahler"))
                    {
                        statusStr = "Selbstzahler";
                    }
                }

                if (VerfuegbareVersicherungsarten.Contains(statusStr))
                {
                    SelectedPatient.Versicherungsart = statusStr;
                }
                else
                {
                    // Any value not in the available list falls back to "Privat", including a null
                    // parameter, since a null never equals "Gesetzlich".
                    SelectedPatient.Versicherungsart = "Privat"; // Sicherer Fallback
                }
                
                // The change is announced under SelectedPatient itself so that bindings reading
                // through it pick up the new Versicherungsart.
                OnPropertyChanged(nameof(SelectedPatient));
            }
        }
    }
}
