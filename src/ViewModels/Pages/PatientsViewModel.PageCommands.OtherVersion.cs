using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Ical.Net;
using Microsoft.Win32;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.App;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.DevTools;
using PraxismanagerV2.Core.Validation;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Forms = System.Windows.Forms;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using DataObject = System.Windows.DataObject;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using PdfDocument = QuestPDF.Fluent.Document;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;
using PdfSharpOpenMode = PdfSharp.Pdf.IO.PdfDocumentOpenMode;
using WinForms = System.Windows.Forms;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WpfUi = Wpf.Ui;
using WpfUiControls = Wpf.Ui.Controls;


namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel : ObservableObject, IDisposable
{
    [RelayCommand]
    private async Task SavePatientTodoEditAsync(TodoEntity? todo)
    {
        if (todo == null)
            return;

        // A blank or whitespace-only title blocks the save. The dialog is forced open again so the
        // user can correct the title, and nothing is written.
        if (string.IsNullOrWhiteSpace(EditTodoTitle))
        {
            StatusMessage = "Titel ist erforderlich.";
            IsTodoEditDialogOpen = true;
            return;
        }

        // All three fields are trimmed. Details and due date that are blank become null rather
        // than an empty string, so "   " is stored as null.
        todo.Title = EditTodoTitle.Trim();
        todo.Details = string.IsNullOrWhiteSpace(EditTodoDetails) ? null : EditTodoDetails.Trim();
        todo.DueDateText = string.IsNullOrWhiteSpace(EditTodoDueDateText) ? null : EditTodoDueDateText.Trim();

        await App.Database.UpdateTodoAsync(todo);
        StatusMessage = "E-Mail-Aufgabe gespeichert.";
    }

    [RelayCommand]
    private void CancelPatientTodoEdit(TodoEntity? todo)
    {
        if (todo == null)
            return;

        EditTodoTitle = todo.Title ?? string.Empty;
        EditTodoDetails = todo.Details ?? string.Empty;
        EditTodoDueDateText = todo.DueDateText ?? string.Empty;
    }

    [RelayCommand]
    private async Task TogglePatientTodoPrivateAsync(TodoEntity? todo)
    {
        if (todo == null || string.IsNullOrWhiteSpace(todo.EmailEntryId))
            return;

        todo.IsPrivate = !todo.IsPrivate;
        await App.Database.UpdateTodoAsync(todo);

        // When PrivateMarkerSync is off in the general settings, the local database change is the
        // whole effect, and the message reflects the new state.
        if (!GeneralSettingsService.LoadCurrentSettings().PrivateMarkerSync)
        {
            StatusMessage = todo.IsPrivate
                ? "E-Mail wurde als privat markiert."
                : "Private Markierung wurde entfernt.";
            return;
        }

        try
        {
            await PrivateMarkerSyncService.SetMarkerAsync(
                todo.EmailEntryId,
                !string.Equals(todo.PatName, "Alle", StringComparison.OrdinalIgnoreCase) ? todo.PatName : null,
                !string.IsNullOrWhiteSpace(todo.PatId)
                    ? todo.PatId
                    : SelectedPatientFile?.IdPat ?? string.Empty,
                todo.IsPrivate);

            StatusMessage = todo.IsPrivate
                ? "E-Mail wurde als privat markiert und für andere Rechner gesperrt."
                : "Private Markierung wurde entfernt.";
        }
        catch (Exception ex)
        {
            // The local flag was already saved, so a failed marker sync leaves the local and
            // shared states apart. The message says which part succeeded.
            StatusMessage = todo.IsPrivate
                ? "E-Mail wurde lokal als privat markiert, aber die Freigabe im Graph-Ordner konnte nicht gesetzt werden."
                : "Private Markierung wurde lokal entfernt, aber der Freigabe-Ordner konnte nicht aktualisiert werden.";

            // The failure is recorded with the e-mail id and the exception text so the mismatch
            // can be traced later.
            await App.Database.LogActionAsync(
                actionName: "pm:private_toggle_patient_todo_failed",
                payload: $"{todo.EmailEntryId} failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task TogglePatientTodoAsync(TodoEntity? todo)
    {
        if (todo == null)
            return;

        var emailId = todo.EmailEntryId;
        var groupId = string.IsNullOrWhiteSpace(todo.GroupId) ? emailId : todo.GroupId;

        if (!string.IsNullOrWhiteSpace(emailId))
        {
            await App.Database.UpdateEmailStatusAsync(emailId, !todo.IsCompleted);
        }

        if (!string.IsNullOrWhiteSpace(groupId))
        {
            var groupCompleted = !todo.IsCompleted;
            await App.Database.SetTodosCompletedByGroupAsync(groupId, groupCompleted);
            todo.IsCompleted = groupCompleted;
        }
        else
        {
            todo.IsCompleted = !todo.IsCompleted;
            await App.Database.UpdateTodoAsync(todo);
        }

        StatusMessage = todo.IsCompleted ? "E-Mail-Aufgabe erledigt." : "E-Mail-Aufgabe wieder offen.";

        if (!string.IsNullOrWhiteSpace(emailId))
        {
            _ = Task.Run(async () =>
            {
                await OutlookHelper.MarkEmailAsReadAsync(emailId);
                await OutlookHelper.MarkEmailAsFlaggedAsync(emailId, !todo.IsCompleted);
            });
        }
    }

    [RelayCommand]
    private async Task ToggleNoteDictationAsync()
    {
        // A second invocation while recording stops the dictation and processes it instead of
        // starting again.
        if (IsNoteDictationRecording)
        {
            await StopNoteDictationAsync();
            return;
        }

        // Without a usable Ollama configuration no recording starts. The narrative panel is shown,
        // the user is told what is missing, and the app navigates to the settings page.
        if (!OllamaDictationProcessingService.IsConfigured(OllamaSettings))
        {
            StatusMessage = "Ollama-Diktat ist noch nicht konfiguriert.";
            ShowTherapySessionNarrative = true;
            ShowInfoDialog(
                "Ollama Einstellungen",
                "Bitte konfiguriere die lokale Ollama-Route zuerst unter Einstellungen > AI.\n\nBenötigt werden mindestens die Adresse, der Bearbeitungsmodus und ein Prompt-Verzeichnis.");
            // The navigation service is resolved from the service provider. If it is not
            // registered, the navigation step is skipped silently.
            var navigationService = App.Services.GetService(typeof(INavigationService)) as INavigationService;
            navigationService?.Navigate(typeof(SettingsPage));
            return;
        }

        try
        {
            // The buffer is emptied and the recording flag raised before StartAsync is awaited, so
            // a repeated command during start-up takes the stop branch.
            _noteDictationBuffer.Clear();
            IsNoteDictationRecording = true;

            // Falls back to "de-DE" when no language settings are loaded. appendMode is true for
            // this call.
            await App.DictationService.StartAsync(_currentLanguageSettings?.RecordingLanguage ?? "de-DE", appendMode: true);
            StatusMessage = $"Diktat läuft ({GetRecordingLanguageDisplayName()}) und wird nach dem Stoppen über Ollama bearbeitet.";
        }
        catch (Exception ex)
        {
            // If starting fails, the recording flag is reset so the next invocation tries to start
            // again rather than stop.
            IsNoteDictationRecording = false;
            StatusMessage = $"Diktat konnte nicht gestartet werden: {ex.Message}";
        }
    }

    /// <summary>
    /// Dispatches a toolbar quick action by key. It needs both a selected patient and the main
    /// window view model. The key is trimmed and matched case-sensitively, and unknown keys do
    /// nothing.
    /// </summary>
    [RelayCommand]
    private async Task QuickActionAsync(string? actionKey)
    {
        if (SelectedPatientFile == null || _mainWindowViewModel == null)
            return;

        if (string.IsNullOrWhiteSpace(actionKey))
            return;

        switch (actionKey.Trim())
        {
            case "PatLanguage":
                // Opens the recording-language popup that the main window view model owns; this
                // view model only reports that it opened.
                _mainWindowViewModel.ShowRecordingLanguagePopup();
                StatusMessage = "Sprachsteuerung geöffnet.";
                break;

            case "TreatmentSession":
                OpenTreatmentSessionWindow();
                break;

            case "Briefing":
                await OpenPatientBriefingAsync();
                break;

            // These six keys share one path: the trimmed key itself is passed on as the template
            // name for the quick documentation.
            case "Preisliste":
            case "Brief":
            case "Rezept":
            case "RezeptBV":
            case "KVA":
            case "Überweisung":
                await CreateQuickDokuFromTemplateAsync(actionKey.Trim());
                break;

            case "Kartei":
                // Scrolls the treatment list into view instead of switching the card view.
                ScrollElementIntoView(ElementName.TreatmentList);
                StatusMessage = "Karteikarte anzeige";
                break;

            case "Dok":
                // The remaining keys each switch the cockpit card view, e.g. "Hausaufgabe" opens
                // the "Homework" card.
                ShowPatientsCockpitCardView("Documents");
                break;

            case "Hausaufgabe":
                ShowPatientsCockpitCardView("Homework");
                break;

            case "Plan":
                ShowPatientsCockpitCardView("Plans");
                break;

            case "Honorar":
                ShowPatientsCockpitCardView("Honorar");
                break;
        }
    }

    /// <summary>
    /// Runs the briefing flow. It shows the generated text; if the user accepts, it asks for title
    /// and description, lets the user pick history sections, renders a PDF, stores it as a
    /// "Berichte" document, adds it as a doku, and starts a remote sync.
    /// </summary>
    [RelayCommand]
    private async Task OpenPatientBriefingAsync()
    {
        if (SelectedPatientFile == null)
        {
            ShowInfoDialog("Patientenbriefing", "Bitte zuerst einen Patienten auswählen.");
            return;
        }

        try
        {
            // Only the five notes with the highest Id feed the briefing.
            var notes = await App.Database.GetPatientNotesAsync(SelectedPatientFile.IdPat);
            var recentNotes = notes
                .OrderByDescending(note => note.Id)
                .Take(5)
                .ToList();

            // Homework is counted only among those five notes, so the count is at most 5. Eight
            // homework notes in total still give 5 or fewer here.
            var openHomeworkCount = recentNotes.Count(
                note => string.Equals(note.NoteCategory, PatientNoteCategories.Hausaufgabe, StringComparison.OrdinalIgnoreCase));
            var briefingText = BuildPatientBriefingText(SelectedPatientFile, openHomeworkCount, recentNotes);

            var window = new PatientBriefingWindow(SelectedPatientFile.FullName, briefingText)
            {
                Owner = Application.Current?.MainWindow
            };

            var result = window.ShowDialog();
            // Closing the briefing window without accepting ends the flow after a status message;
            // nothing is saved.
            if (result != true)
            {
                StatusMessage = "Patientenbriefing geöffnet.";
                return;
            }

            // The save dialog is owned by the briefing window so it stacks above it. The window
            // stays alive after ShowDialog, so its texts are read afterwards.
            var saveWindow = new PatientDocumentSaveWindow(
                "Patientenbriefing speichern",
                $"{SelectedPatientFile.LastName:D6}",
                $"Briefing {DateTime.Now:yyyy-MM-dd}",
                "Das erzeugte Patientenbriefing kann jetzt als PDF in der Dokumentenablage gespeichert werden.")
            {
                Owner = window
            };

            if (saveWindow.ShowDialog() == true)
            {
                var historyWindow = new PatientBriefingHistoryWindow(
                    SelectedPatientFile.FullName,
                    window.LetterStaffName,
                    SelectedPatientFile.Betreuer,
                    window.LetterClosingText)
                {
                    Owner = Application.Current?.MainWindow
                };

                // The default section order applies when the history dialog is cancelled. Only an
                // accepted dialog replaces the sections, and that choice is logged.
                var historyResult = historyWindow.ShowDialog();
                List<string> selectedSections = PatientBriefingPdfService.GetDefaultSectionOrder().ToList();

                if (historyResult == true)
                {
                    selectedSections = historyWindow.GetSelectedSections().ToList();
                    await App.Database.LogActionAsync(
                        actionName: "pm:patient_briefing_history_options",
                        payload: $"PatNo={SelectedPatientFile.LastName},Sections={string.Join("|", selectedSections)}");
                }

                // The salutation depends on Geschlecht. "männlich" (any case) gives "Herrn "
                // before the staff name and "Sehr geehrter Herr " before LastName; every other
                // value gives the plain staff name and "Sehr geehrte Frau ". Null names become
                // empty strings.
                var destinationPath = await PatientBriefingPdfService.CreatePdfAsync(
                    SelectedPatientFile,
                    window.BriefingText,
                    window.LetterStaffName,
                    string.Equals(SelectedPatientFile.Geschlecht, "männlich", StringComparison.OrdinalIgnoreCase)
                        ? "Herrn " + (window.LetterStaffName ?? string.Empty)
                        : (window.LetterStaffName ?? string.Empty),
                    string.Equals(SelectedPatientFile.Geschlecht, "männlich", StringComparison.OrdinalIgnoreCase)
                        ? "Sehr geehrter Herr " + (SelectedPatientFile.LastName ?? string.Empty)
                        : "Sehr geehrte Frau " + (SelectedPatientFile.LastName ?? string.Empty),
                    window.LetterClosingText,
                    string.Equals(SelectedPatientFile.Geschlecht, "männlich", StringComparison.OrdinalIgnoreCase)
                        ? "Herrn " + (window.LetterStaffName ?? string.Empty)
                        : (window.LetterStaffName ?? string.Empty),
                    saveWindow.TitleText,
                    saveWindow.DescriptionText,
                    selectedSections);
                // The record stores the file name and the extension without its dot;
                // "Briefing.pdf" gives "pdf".
                var savedDocument = await App.Database.SavePatientDocumentAsync(
                    SelectedPatientFile.IdPat,
                    "Berichte",
                    saveWindow.TitleText,
                    saveWindow.DescriptionText,
                    "ICO_Bericht.png",
                    Path.GetFileName(destinationPath),
                    Path.GetExtension(destinationPath).TrimStart('.'));

                // The file is copied with the saved document, so the record must exist first. The
                // doku entry and the log entry follow the copy.
                await PatientDocumentFileService.SaveDocumentFileAsync(savedDocument, destinationPath);
                await AddLatestDocumentAsDokuAsync(SelectedPatientFile, savedDocument);
                await App.Database.LogActionAsync(
                    actionName: "pm:patient_briefing_pdf_saved",
                    payload: $"PatNo={SelectedPatientFile.LastName},Title={saveWindow.TitleText},Category=Berichte,FileName={Path.GetFileName(destinationPath)}");

                // The remote folder structure and document sync run in the background, and a
                // failure is only logged. SelectedPatientFile is read when the task runs, not when
                // it is queued.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var syncService = new PatientDocumentSyncService();
                        await syncService.EnsurePatientFolderStructureAsync(SelectedPatientFile);
                        await syncService.SyncPatientDocumentsAsync(SelectedPatientFile);
                    }
                    catch (Exception ex)
                    {
                        await App.Database.LogActionAsync(
                            actionName: "pm:patient_briefing_remote_sync_failed",
                            payload: $"PatNo={SelectedPatientFile.LastName},Error={ex.Message}");
                    }
                });
            }

            // saveWindow.DialogResult tells whether the PDF was stored. A cancelled save dialog
            // keeps the plain "opened" message.
            StatusMessage = saveWindow.DialogResult == true
                ? "Patientenbriefing erzeugt und als PDF abgelegt."
                : "Patientenbriefing geöffnet.";
        }
        catch (Exception ex)
        {
            // Any exception in the flow ends here. Steps already done, such as a saved record or a
            // copied file, stay in place.
            ShowInfoDialog("Patientenbriefing", $"Das Briefing konnte nicht erzeugt werden.\n\n{ex.Message}");
            StatusMessage = $"Fehler beim Erstellen des Patientenbriefings: {ex.Message}";
        }
    }

    // ── Dokumente ──────────────────────────────────────────────────────────────

    [RelayCommand]
    private void OpenTreatmentSessionWindow()
    {
        // Without a selected patient only an info dialog is shown.
        if (SelectedPatientFile == null)
        {
            ShowInfoDialog("Behandlungssitzung", "Bitte zuerst einen Patienten auswählen.");
            return;
        }

        // The window receives this view model so that, per the documented contract, it can call
        // SaveTreatmentSessionAsPrivateNoteAsync itself.
        var window = new TreatmentSessionWindow(this, SelectedPatientFile.FullName)
        {
            Owner = Application.Current?.MainWindow
        };

        _ = window.ShowDialog();

        // The status changes only when the session produced transcript entries; an empty session
        // keeps the previous message.
        StatusMessage = window.SessionTranscript.Count > 0
            ? $"Behandlungssitzung beendet — {window.SessionTranscript.Count} Einträge."
            : StatusMessage;
    }

    /// <summary>
    /// Speichert die Behandlungssitzung als persönliche Karteikarte mit korrektem Datum.
    /// Wird vom <see cref="TreatmentSessionWindow"/> nach <c>ShowDialog()</c> aufgerufen.
    /// </summary>
    internal async Task SaveTreatmentSessionAsPrivateNoteAsync(List<string> sessionTranscript, DateTime? sessionDate = null)
    {
        // Nothing is stored without a selected patient or with an empty transcript.
        if (SelectedPatientFile == null || sessionTranscript.Count == 0)
            return;

        // Transcript lines are joined with newlines and trimmed. A transcript made only of blank
        // lines yields no note.
        var content = string.Join("\n", sessionTranscript).Trim();
        if (string.IsNullOrWhiteSpace(content))
            return;

        // The note date is taken from the explicit session date, else from the date of the last
        // opened note, else from the current time.
        var noteDate = sessionDate ?? (GetLastOpenedPatientNoteDate() ?? DateTime.Now);
        // The session is always saved as a private Karteikarte. The patient's Betreuer is its
        // internal recipient, and the title carries the date in dd.MM.yyyy form.
        var noteEntity = new PatientNoteEntity
        {
            PatientId = SelectedPatientFile.IdPat,
            NoteCategory = PatientNoteCategories.Karteikarte,
            NoteType = nameof(PatientNoteCategories.Karteikarte),
            InternalStaffUserId = GetCurrentInternalStaffUserId(),
            InternalStaffDisplayName = GetCurrentInternalStaffDisplayName(),
            InternalRecipientUserId = SelectedPatientFile.BetreuerId,
            InternalRecipientDisplayName = SelectedPatientFile.Betreuer,
            IsPrivate = true,
            CreatedAt = noteDate,
            LegacyRecordDate = noteDate,
            LegacyPatientDisplayName = SelectedPatientFile.Lastname,
            Title = $"Behandlungssitzung {noteDate:dd.MM.yyyy}",
            Description = string.Join(" | ", new[]
            {
                SelectedPatientFile.IdPat,
                $"BEHANDLER: Praxis Chefzimmer",
                $"PATIENT: {SelectedPatientFile.Lastname}"
            }),
            Content = content,
            SortOrder = NextPatientNoteSortOrder
        };

        // The note is saved first and then mirrored into the own-history record with the same
        // category, texts and date.
        await App.Database.SavePatientNoteAsync(noteEntity);

        await AppendOwnHistoryRecordAsync(
            noteEntity.NoteCategory,
            noteEntity.Title,
            noteEntity.Description,
            noteEntity.Content,
            noteEntity.CreatedAt);

        // The notes page is reloaded before the therapy-session state is recomputed, so that state
        // sees the new note.
        await LoadPatientNotesPageAsync();
        UpdateTherapySessionState();
    }

    [RelayCommand]
    private async Task OpenPassCardsWindowAsync()
    {
        // The patient is captured once so the load and the dialog use the same record even if the
        // selection changes meanwhile.
        var patient = SelectedPatientFile;
        if (patient == null)
        {
            ShowInfoDialog("Kassenkarten", "Kein Patient ausgewählt.");
            return;
        }

        var window = new PassCardsWindow(patient.FullName)
        {
            Owner = Application.Current?.MainWindow
        };

        // The cards must be loaded before ShowDialog, because the modal call blocks until the
        // window closes.
        await window.LoadCardsAsync(patient.IdPat);
        window.ShowDialog();

        // Refresh appointment buttons (blue) after window closes.
        await LoadUpcomingAppointmentsTimelineAsync();
    }

    [RelayCommand]
    private async Task QuickRedeemPassCardAsync(PassCardModel? card)
    {
        if (card == null || SelectedPatientFile == null)
        {
            ShowInfoDialog("Kassenkarte einreichen", "Kein Kassenkarte ausgewählt.");
            return;
        }

        try
        {
            // RedeemPassCardAsync records one used session for the card.
            await App.Database.RedeemPassCardAsync(card.Id);
            // The shown count is computed from the card model passed in, which is not reloaded.
            // With 3 of 10 used, the message reads "4/10".
            StatusMessage = $"Kassenkarte '{card.CardName}' eingelöst: {card.UsedSessions + 1}/{card.TotalSessions}";

            // Both the notes page and the appointment timeline are reloaded, so everything that
            // depends on the redemption is refreshed.
            await LoadPatientNotesPageAsync();
            await LoadUpcomingAppointmentsTimelineAsync();
        }
        catch (Exception ex)
        {
            ShowInfoDialog("Kassenkarte einreichen", ex.Message);
            StatusMessage = $"Kassenkarte konnte nicht eingelöst werden: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task RedeemAppointmentOnPassCardAsync(PatientAppointmentDisplayModel? appointment)
    {
        if (appointment == null || SelectedPatientFile == null)
        {
            ShowInfoDialog("Termin einlösen", "Kein Termin ausgewählt.");
            return;
        }

        try
        {
            // The window is shown non-modally with Show, so the command returns while the user
            // works in it. No refresh happens here when it closes.
            var window = new PassCardsWindow(SelectedPatientFile.FullName)
            {
                Owner = Application.Current?.MainWindow
            };

            // Load cards for this patient (required for the window to populate)
            await window.LoadCardsAsync(SelectedPatientFile.IdPat);
            window.Show();

            // Give UI time to render
            await Task.Delay(100);
            // The appointment is matched to a card by its MainDate; choosing and redeeming the
            // card is left to the window.
            window.MatchAppointmentToCard(appointment.MainDate);
        }
        catch (Exception ex)
        {
            ShowInfoDialog("Termin einlösen", ex.Message);
            StatusMessage = $"Termin konnte nicht eingelöst werden: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task CreateInvoiceFromDokuAsync(PatientNoteEntity? note)
    {
        // Builds an invoice from one documentation entry instead of all of the patient's sessions.
        var patient = SelectedPatientFile;
        if (patient == null || note == null)
        {
            ShowInfoDialog("Sammelrechnung", "Keine Dokumentation oder kein Patient ausgewählt.");
            return;
        }

        try
        {
            // Create a new window for this dokumentation
            var window = new SammelrechnungWindow
            {
                Owner = Application.Current?.MainWindow
            };

            // Load only this one dokumentation
            await window.LoadSessionsAsync(new[] { note });

            // Only an accepted dialog reloads the invoices and switches to the Honorar sub-tab.
            // updateStatusMessage is false so the "created" message stays visible.
            if (window.ShowDialog() == true)
            {
                StatusMessage = "Rechnung wurde erstellt.";
                await LoadInvoicesAsync();

                // Switch to Honorar tab
                SelectedDocumentSubTab = PatientDocumentSubTabs.Honorar;
                ShowPatientsCockpitCardView("Honorar", updateStatusMessage: false);
            }
        }
        catch (Exception ex)
        {
            ShowInfoDialog("Sammelrechnung", $"Fehler beim Erstellen der Rechnung:\n\n{ex.Message}");
            StatusMessage = $"Fehler beim Erstellen der Rechnung: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task EditDraftAsync(InvoiceEntity? invoice)
    {
        if (invoice == null)
        {
            ShowInfoDialog("Entwurf bearbeiten", "Kein Entwurf ausgewählt.");
            return;
        }

        try
        {
            // The window is built around the existing invoice so the draft is edited rather than a
            // new one created.
            var window = new SammelrechnungWindow(invoice)
            {
                Owner = Application.Current?.MainWindow
            };

            // Reload selected sessions with the same invoice date
            if (!string.IsNullOrWhiteSpace(invoice.SelectedDokusJson))
            {
                // SelectedDokusJson holds a JSON array of doku ids. Invalid JSON throws and ends
                // in the catch block with the "loading sessions" message.
                var selectedIds = System.Text.Json.JsonSerializer.Deserialize<List<string>>(invoice.SelectedDokusJson);
                if (selectedIds != null && selectedIds.Any())
                {
                    // InvoiceDate is parsed as dd.MM.yyyy with German culture. A value in any
                    // other pattern falls back to the current time.
                    var invoiceDate = DateTime.TryParseExact(
                        invoice.InvoiceDate,
                        "dd.MM.yyyy",
                        CultureInfo.GetCultureInfo("de-DE"),
                        DateTimeStyles.None,
                        out var parsedDate) ? parsedDate : DateTime.Now;

                    await window.LoadSessionsFromDateAsync(
                        invoice.PatientId,
                        invoiceDate,
                        selectedIds);
                }
            }

            // The invoice list is reloaded only when the dialog is accepted.
            if (window.ShowDialog() == true)
            {
                StatusMessage = "Rechnung wurde aktualisiert.";
                await LoadInvoicesAsync();
            }
        }
        catch (Exception ex)
        {
            ShowInfoDialog("Entwurf bearbeiten", $"Fehler beim Laden der Sitzungen:\n\n{ex.Message}");
            StatusMessage = $"Fehler beim Bearbeiten des Entwurfs: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task DeleteDraftAsync(InvoiceEntity? invoice)
    {
        if (invoice == null)
        {
            ShowInfoDialog("Entwurf löschen", "Kein Entwurf ausgewählt.");
            return;
        }

        // Only invoices whose Status equals the draft status (ignoring case) can be deleted;
        // exported invoices are refused before the confirmation prompt.
        if (!string.Equals(invoice.Status, InvoiceStatus.Draft, StringComparison.OrdinalIgnoreCase))
        {
            ShowInfoDialog("Entwurf löschen", "Nur Entwürfe können gelöscht werden.\n\nBereits exportierte Rechnungen bleiben aus Sicherheitsgründen erhalten.");
            return;
        }

        var result = MessageBox.Show(
            $"Möchtest du den Entwurf für das Datum {invoice.InvoiceDate} wirklich löschen?\n\nDiese Aktion kann nicht rückgängig gemacht werden.",
            "Entwurf löschen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Any answer other than Yes, including closing the box, leaves the draft untouched.
        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            // After a successful delete the invoice list is reloaded so the draft disappears from
            // the Honorar view.
            await App.Database.DeleteInvoiceAsync(invoice.Id);
            StatusMessage = "Entwurf wurde gelöscht.";
            await LoadInvoicesAsync();
        }
        catch (Exception ex)
        {
            ShowInfoDialog("Entwurf löschen", $"Fehler beim Löschen des Entwurfs:\n\n{ex.Message}");
            StatusMessage = $"Fehler beim Löschen des Entwurfs: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task CreateSammelrechnungAsync()
    {
        var patient = SelectedPatientFile;
        if (patient == null)
        {
            ShowInfoDialog("Sammelrechnung", "Kein Patient ausgewählt.");
            return;
        }

        try
        {
            var window = new SammelrechnungWindow
            {
                Owner = Application.Current?.MainWindow
            };

            // Unlike CreateInvoiceFromDokuAsync, the window loads all sessions for the patient, so
            // the user picks which to bill.
            await window.LoadSessionsAsync(patient);

            if (window.ShowDialog() == true)
            {
                StatusMessage = "Rechnung wurde erstellt.";
                await LoadInvoicesAsync();

                // Switch to Honorar tab
                SelectedDocumentSubTab = PatientDocumentSubTabs.Honorar;
                ShowPatientsCockpitCardView("Honorar", updateStatusMessage: false);
            }
        }
        catch (Exception ex)
        {
            ShowInfoDialog("Sammelrechnung", $"Fehler beim Erstellen der Rechnung:\n\n{ex.Message}");
            StatusMessage = $"Fehler beim Erstellen der Rechnung: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task DeleteHomeworkAsync(PatientNoteEntity? note)
    {
        if (note == null)
            return;

        // The note is deleted only with a patient selected, but the "removed" status message is
        // set either way.
        if (SelectedPatientFile != null)
        {
            // Goes through DeleteAndPurgePrinted, so the file copies are removed and the printable
            // marker is cleaned up before the record is deleted.
            await DeleteAndPurgePrinted(note, SelectedPatientFile.IdPat);
        }

        StatusMessage = "Hausaufgabe entfernt.";

        if (SelectedPatientFile != null)
        {
            await App.Database.LogActionAsync(
                actionName: "pm:delete_homework",
                payload: $"PatNo={SelectedPatientFile.LastName};NoteId={note.Id}"
            );
        }
    }

    [RelayCommand]
    private async Task AddDocumentAsync()
    {
        if (SelectedPatientFile == null)
            return;

        // Several files can be picked at once; each one becomes its own document record.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Dokument hinzufügen",
            Filter = "Alle Dateien (*.*)|*.*",
            Multiselect = true
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            foreach (var filePath in dialog.FileNames)
            {
                // The title and the description are both the file name without its extension;
                // "Befund.pdf" gives "Befund".
                var title = Path.GetFileNameWithoutExtension(filePath);
                var description = title;

                // The record is created in category "Dokument" with the original file path.
                // EnsureDocumentCopyAsync then places the file copy for that record.
                var createdDoco = await App.Database.CreatePatientDocumentAsync(
                    SelectedPatientFile.IdPat,
                    "Dokument",
                    title,
                    description,
                    "Dateien.png",
                    filePath);

                await PatientDocumentFileService.EnsureDocumentCopyAsync(createdDoco, filePath);

                await App.Database.LogActionAsync(
                    actionName: "pm:add_document",
                    payload: $"PatNo={SelectedPatientFile.LastName};Title={title}");
            }

            // The page is reloaded once after the loop. If one file throws, the files before it
            // stay added, the reload is skipped and the error shows in StatusMessage.
            await LoadPatientDocumentsPageAsync();
            StatusMessage = dialog.FileNames.Length == 1
                ? "Dokument hinzugefügt."
                : $"{dialog.FileNames.Length} Dokumente hinzugefügt.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Fehler beim Hinzufügen des Dokuments: {ex.Message}";
        }
    }

    [RelayCommand]
    private void GenerateFromTemplate()
    {
        // Both the selected patient and the main window view model must be present, otherwise only
        // a status message appears.
        if (SelectedPatientFile == null || _mainWindowViewModel is null)
        {
            StatusMessage = "Dokumentenvorlage konnte nicht geöffnet werden.";
            return;
        }

        try
        {
            var window = new DocumentTemplateWindow(
                SelectedPatientFile,
                PatientVerzeichnisPath,
                GetPersonalNoteRecipientColleague())
            {
                Owner = Application.Current?.MainWindow
            };

            if (window.ShowDialog() == true)
            {
                StatusMessage = "Dokument aus Vorlage erzeugt.";
                // The document list reload is started without being awaited, so the command
                // returns right after the dialog closes.
                _ = LoadPatientDocumentsPageAsync();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Dokumentenvorlage konnte nicht geöffnet werden: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task OpenDocumentAsync(PatientNoteEntity? note)
    {
        if (note == null)
            return;
        if (SelectedPatientFile == null)
            return;

        // A missing path or missing local file first triggers caching from the remote store. Its
        // result text becomes the status, and the path is resolved again.
        var selectedFilePath = PatientDocumentFileService.GetDocumentFilePath(note);
        if (string.IsNullOrWhiteSpace(selectedFilePath) || !File.Exists(selectedFilePath))
        {
            StatusMessage = await PatientDocumentSyncService.EnsureDocumentCachedAsync(note, SelectedPatientFile);
            selectedFilePath = PatientDocumentFileService.GetDocumentFilePath(note);
        }

        if (!string.IsNullOrWhiteSpace(selectedFilePath) && File.Exists(selectedFilePath))
        {
            // The status reflects where the document opened: the internal RTF editor, an external
            // application, or, failing both, the service's message or the earlier caching message.
            var openResult = await PatientDocumentOpenService.OpenAsync(note);
            StatusMessage = openResult.OpenedInInternalEditor
                ? $"Dokument '{note.Title ?? note.Description ?? note.NoteCategory ?? "Dokument"}' wurde im internen RTF-Editor geöffnet."
                : openResult.OpenedWithExternalApp
                    ? $"Dokument '{note.Title ?? note.Description ?? note.NoteCategory ?? "Dokument"}' wurde lokal mit {openResult.ExternalApplicationName ?? "einer externen Anwendung"} geöffnet."
                    : string.IsNullOrWhiteSpace(openResult.Message)
                        ? StatusMessage
                        : openResult.Message;

            // The log records the local path that was opened, so a later lookup can see which copy
            // was used.
            await App.Database.LogActionAsync(
                actionName: "pm:open_patient_document",
                payload: $"PatNo={SelectedPatientFile.LastName};DocumentId={note.Id};LocalPath={selectedFilePath}");
            return;
        }

        // Fallback auf Legacy-Base64, falls noch kein Dateipfad/Szenario-Aufruf vorhanden ist.
        if (!string.IsNullOrWhiteSpace(note.ContentData) &&
            !string.IsNullOrWhiteSpace(note.ContentType) &&
            (string.Equals(note.ContentType, "RTF", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(note.ContentType, "RTF-SCENARIO", StringComparison.OrdinalIgnoreCase)))
        {
            // The temp file name combines the note id and a timestamp to the second, so repeated
            // opens of the same note create separate files.
            var tmpPath = Path.Combine(
                Path.GetTempPath(),
                $"pm_doc_{note.Id}_{DateTime.Now:yyyyMMdd_HHmmss}.rtf");

            // The legacy content is Base64; the decoded bytes are written unchanged as an .rtf
            // file for the editor.
            var rtfBytes = Convert.FromBase64String(note.ContentData);
            await File.WriteAllBytesAsync(tmpPath, rtfBytes);

            var window = new PatientDocumentEditorWindow(
                new RtfDocumentDraft
                {
                    SourceFilePath = tmpPath
                },
                SelectedPatientFile.FullName)
            {
                Owner = Application.Current?.MainWindow
            };
            // The editor opens maximized and modal; changes made there are written to the temp
            // file only.
            window.WindowState = WindowState.Maximized;
            window.ShowDialog();

            StatusMessage = $"Dokument '{note.Title ?? note.NoteCategory}' geöffnet.";

            await App.Database.LogActionAsync(
                actionName: "pm:open_patient_document_legacy_blob",
                payload: $"PatNo={SelectedPatientFile.LastName};DocumentId={note.Id}");

            // A note with neither a usable file nor RTF content falls through without opening
            // anything. Any status from the caching attempt stays.
            return;
        }
    }

    [RelayCommand]
    private async Task DeleteDocumentAsync(PatientNoteEntity? note)
    {
        if (note == null)
            return;

        if (SelectedPatientFile != null)
        {
            // Only the database record is deleted here. File copies and the printable cleanup done
            // by DeleteAndPurgePrinted are not touched.
            await App.Database.DeletePatientDocumentAsync(note.Id);
            StatusMessage = "Dokument gelöscht.";

            await App.Database.LogActionAsync(
                actionName: "pm:delete_patient_document",
                payload: $"PatNo={SelectedPatientFile.LastName};DocumentId={note.Id}"
            );
        }
    }

    [RelayCommand]
    private void ShowRenameOverlay(PatientNoteEntity? note)
    {
        // The note is kept in _renamingDocumentNote until ConfirmRenameDocumentAsync or
        // CancelRenameDocument clears it.
        if (note == null)
            return;

        ShowDocumentRenameOverlay = true;
        DocumentRenameTitle = note.Title ?? string.Empty;

        // Store reference to the note being renamed
        _renamingDocumentNote = note;
    }

    [RelayCommand]
    private void CancelRenameDocument()
    {
        // Cancel resets all three pieces of overlay state, so the next rename starts clean.
        ShowDocumentRenameOverlay = false;
        DocumentRenameTitle = string.Empty;
        _renamingDocumentNote = null;
    }

    [RelayCommand]
    private async Task ConfirmRenameDocumentAsync()
    {
        // A blank title, or no note held, leaves the overlay open and changes nothing. The new
        // title is saved exactly as typed, without trimming.
        if (_renamingDocumentNote == null || string.IsNullOrWhiteSpace(DocumentRenameTitle))
            return;

        // Update the note's title
        _renamingDocumentNote.Title = DocumentRenameTitle;

        // Save to database
        await App.Database.UpdatePatientDocumentAsync(_renamingDocumentNote);

        // Close the overlay
        ShowDocumentRenameOverlay = false;
        DocumentRenameTitle = string.Empty;
        _renamingDocumentNote = null;

        StatusMessage = "Dokumentenname aktualisiert.";
    }

    /// <summary>
    /// Collapses every run of whitespace, including newlines and tabs, into one space and trims the
    /// ends. "a \n\t b " becomes "a b"; null or blank input gives an empty string.
    /// </summary>
    private static string SanitizeTranscript(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return string.Empty;

        return System.Text.RegularExpressions.Regex.Replace(input, @"\s+", " ").Trim();
    }


    private async Task LoadAppointmentStatsAsync()
    {
        // With no patient selected all counters are reset to zero and the label to "-".
        if (SelectedPatientFile == null)
        {
            AppointmentCountLast12Months = 0;
            AppointmentTotalLast12Months = 0;
            AppointmentPaidLast12Months = 0;
            DokuReviewCountLast12Months = 0;
            LastTherapieberichtLabel = "-";
            return;
        }

        var dokus = (await App.Database.GetPatientNotesAsync(SelectedPatientFile.IdPat))
            .Where(note => string.Equals(note.NoteCategory, PatientNoteCategories.Doku, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Counts every non-private Doku whose SekSupervision is null or below 2, with no date
        // limit. Values null, 1 and 2 give a count of 2.
        DokuReviewCountLast12Months = dokus.Count(d => !d.IsPrivate && (d.SekSupervision ?? 0) < 2);

        // Appointments are matched to the patient by full name, id number, the three e-mail
        // addresses and the three mobile numbers.
        var appointments = await App.Database.GetAppointmentsForContactAsync(
            SelectedPatientFile.FullName,
            SelectedPatientFile.PatientenIdNummer,
            SelectedPatientFile.EmailAdresseP1,
            SelectedPatientFile.EmailAdresseP2,
            SelectedPatientFile.EmailAdresseP3,
            SelectedPatientFile.Mobil1,
            SelectedPatientFile.Mobil2,
            SelectedPatientFile.Mobil3);

        // The cutoff is today's date minus one year. Appointments on that exact day still count,
        // because only the date parts are compared.
        var cutoff = DateTime.Now.Date.AddYears(-1);
        var last12Months = appointments.Where(a => a.StartTime.Date >= cutoff).ToList();

        AppointmentCountLast12Months = last12Months.Count;
        // Null and negative amounts add 0. Totals 80, null and -20 sum to 80; Paid is summed the
        // same way.
        AppointmentTotalLast12Months = last12Months.Sum(a => a.Total.HasValue && a.Total.Value > 0 ? a.Total.Value : 0m);
        AppointmentPaidLast12Months = last12Months.Sum(a => a.Paid.HasValue && a.Paid.Value > 0 ? a.Paid.Value : 0m);

        // Always reload cards and appointments when stats are loaded, to ensure buttons are populated
        await LoadPatientCardsAsync();
        await LoadUpcomingAppointmentsTimelineAsync();

        // The notes are fetched again here. The latest Doku wins if NoteType or Description
        // contains "Therapieplanauswertung" or Title starts with it; LegacyRecordDate is preferred
        // over CreatedAt for ordering.
        var latestTherapieberichtDoku = (await App.Database.GetPatientNotesAsync(SelectedPatientFile.IdPat))
            .Where(note => string.Equals(note.NoteCategory, PatientNoteCategories.Doku, StringComparison.OrdinalIgnoreCase)
                && (note.NoteType?.Contains("Therapieplanauswertung", StringComparison.OrdinalIgnoreCase) == true
                    || note.Description?.Contains("Therapieplanauswertung", StringComparison.OrdinalIgnoreCase) == true
                    || note.Title?.StartsWith("Therapieplanauswertung", StringComparison.OrdinalIgnoreCase) == true))
            .OrderByDescending(note => note.LegacyRecordDate ?? note.CreatedAt)
            .FirstOrDefault();

        // The label uses d.M.yyyy, takes LegacyRecordDate before CreatedAt, and falls back to "-"
        // when no such Doku exists.
        LastTherapieberichtLabel = latestTherapieberichtDoku?.LegacyRecordDate?.ToString("d.M.yyyy")
            ?? latestTherapieberichtDoku?.CreatedAt.ToString("d.M.yyyy")
            ?? "-";
    }

    private async Task LoadPatientNotesPageAsync()
    {
        var patientId = SelectedPatientFile?.IdPat;
        if (string.IsNullOrWhiteSpace(patientId))
        {
            // Without a patient the list is replaced by an empty array, not left holding the
            // previous patient's notes.
            PatientNotesForPage = Array.Empty<PatientNoteItemModel>();
            LastMedikationLabel = "-";
            return;
        }

        var notes = await App.Database.GetPatientNotesAsync(patientId);

        // Maps CloudUserId to full name, ignoring case, for users that have one. Two users with
        // the same id (ignoring case) make ToDictionary throw.
        var staffAssignmentLookup = (await App.Database.GetAppUsersAsync())
            .Where(user => !string.IsNullOrWhiteSpace(user.CloudUserId))
            .ToDictionary(user => user.CloudUserId!, user => user.FullName, StringComparer.OrdinalIgnoreCase);

        // Private notes come first, ordered by Id descending; public notes follow by CreatedAt
        // descending. Private ids 4 and 9 plus two public notes give 9, 4, then the newer public
        // note.
        var displayedNotes = notes
            .OrderByDescending(note => note.IsPrivate ? 1 : 0)
            .ThenByDescending(note => note.IsPrivate ? note.Id : 0)
            .ThenByDescending(note => note.IsPrivate ? DateTime.MinValue : note.CreatedAt)
            .ToList();

            // ResponsibleLabel uses the looked-up full name only for public notes with a known
            // recipient id. Otherwise it falls back to the recipient display name, then the raw
            // id, then empty. SupportedLabel follows the same fallback without a lookup.
            PatientNotesForPage = displayedNotes
            .Select(note => new PatientNoteItemModel
            {
                Entity = note,
                ResponsibleLabel = !note.IsPrivate && !string.IsNullOrWhiteSpace(note.InternalRecipientUserId) && staffAssignmentLookup.TryGetValue(note.InternalRecipientUserId, out var fullName)
                    ? fullName
                    : !string.IsNullOrWhiteSpace(note.InternalRecipientDisplayName)
                        ? note.InternalRecipientDisplayName
                        : !string.IsNullOrWhiteSpace(note.InternalRecipientUserId)
                            ? note.InternalRecipientUserId
                            : string.Empty,
                SupportedDisplayName = note.InternalStaffDisplayName,
                SupportedLabel = !string.IsNullOrWhiteSpace(note.InternalStaffDisplayName)
                    ? note.InternalStaffDisplayName
                    : !string.IsNullOrWhiteSpace(note.InternalStaffUserId)
                        ? note.InternalStaffUserId
                        : string.Empty
            })
            .ToList();

        // The Doku history holds only public Dokus, newest first, and the newest one is
        // preselected; an empty history selects null.
        DokuHistoryNotes = displayedNotes
            .Where(note => string.Equals(note.NoteCategory, PatientNoteCategories.Doku, StringComparison.OrdinalIgnoreCase)
                && !note.IsPrivate)
            .OrderByDescending(note => note.CreatedAt)
            .ToList();

        SelectedDokuHistoryNote = DokuHistoryNotes.FirstOrDefault();

        // Takes the first Medikation note in the order above, matched by category or NoteType. A
        // private Medikation note therefore wins over a newer public one.
        LastMedikationLabel = displayedNotes
            .FirstOrDefault(note => string.Equals(note.NoteCategory, PatientNoteCategories.Medikation, StringComparison.OrdinalIgnoreCase)
                || string.Equals(note.NoteType, nameof(PatientNoteCategories.Medikation), StringComparison.OrdinalIgnoreCase))
                ?.CreatedAt.ToString("d.M.yyyy")
            ?? "-";

        // Pending notes are those whose ReviewStatus contains "Ausstehend", counted per category.
        // A null category counts as "Sonstige"; two pending Dokus give "Doku: 2".
        var pendingBacklogBreakdown = displayedNotes
            .Where(note => note.ReviewStatus?.Contains("Ausstehend", StringComparison.OrdinalIgnoreCase) == true)
            .GroupBy(note => note.NoteCategory ?? "Sonstige")
            .Select(group => $"{group.Key}: {group.Count()}")
            .ToList();

        // With nothing pending, fixed zero counts and a hint line are shown instead of an empty
        // list.
        HighlightedPromptFragments = pendingBacklogBreakdown.Count > 0
            ? pendingBacklogBreakdown
            : new List<string>
            {
                "Doku: 0",
                "Plan: 0",
                "Hausaufgabe: 0",
                "Aktuell keine offene Bearbeitung im internen Backlog."
            };
    }

    private async Task LoadPatientDocumentsPageAsync()
    {
        var patientId = SelectedPatientFile?.IdPat;
        if (string.IsNullOrWhiteSpace(patientId) || SelectedPatientFile is null)
        {
            // Without a patient the five colour filters are rebuilt with zero counts and the
            // document list is emptied.
            PatientDocumentsPage = Array.Empty<PatientNoteItemModel>();
            DocumentColorFilters = new[]
            {
                new DocumentColorFilterItem("Hell", "white", 0),
                new DocumentColorFilterItem("Gruen", "green", 0),
                new DocumentColorFilterItem("Gelb", "yellow", 0),
                new DocumentColorFilterItem("Rot", "red", 0),
                new DocumentColorFilterItem("Blau", "blue", 0)
            };
            return;
        }

        var staffAssignmentLookup = (await App.Database.GetAppUsersAsync())
            .Where(user => !string.IsNullOrWhiteSpace(user.CloudUserId))
            .ToDictionary(user => user.CloudUserId!, user => user.FullName, StringComparer.OrdinalIgnoreCase);

        // Only notes that pass IsPatientDocumentSource are listed, sorted by SortOrder ascending
        // and then newest first. Labels are built as on the notes page.
        var allDocumentsForPatient = (await App.Database.GetPatientDocumentsAsync(patientId))
            .Where(IsPatientDocumentSource)
            .OrderBy(doc => doc.SortOrder)
            .ThenByDescending(doc => doc.CreatedAt)
            .Select(note => new PatientNoteItemModel
            {
                Entity = note,
                ResponsibleLabel = !note.IsPrivate && !string.IsNullOrWhiteSpace(note.InternalRecipientUserId) && staffAssignmentLookup.TryGetValue(note.InternalRecipientUserId, out var fullName)
                    ? fullName
                    : !string.IsNullOrWhiteSpace(note.InternalRecipientDisplayName)
                        ? note.InternalRecipientDisplayName
                        : !string.IsNullOrWhiteSpace(note.InternalRecipientUserId)
                            ? note.InternalRecipientUserId
                            : string.Empty,
                SupportedDisplayName = note.InternalStaffDisplayName,
                SupportedLabel = !string.IsNullOrWhiteSpace(note.InternalStaffDisplayName)
                    ? note.InternalStaffDisplayName
                    : !string.IsNullOrWhiteSpace(note.InternalStaffUserId)
                        ? note.InternalStaffUserId
                        : string.Empty
            })
            .ToList();

        // Filter counts are built from all documents before filtering, so each chip shows its full
        // total.
        DocumentColorFilters = DocumentColorCategoryCatalog.BuildFilterItems(allDocumentsForPatient);
        // The current filter key is kept if it still exists. Otherwise the first catalogue
        // category key takes over, so the selection is never an unknown key.
        SelectedDocumentColorFilterKey = DocumentColorFilters
            .FirstOrDefault(filter => string.Equals(filter.Key, SelectedDocumentColorFilterKey, StringComparison.OrdinalIgnoreCase))?.Key
            ?? DocumentColorCategoryCatalog.CategoryKeys[0];
        ApplySelectedDocumentColorFilter(allDocumentsForPatient);
    }

    private void ShowDokuReimbursement()
    {
        // Only closes the note editor and clears its selection.
        SelectedNoteEditItem = null;
        ShowNoteEditor = false;
    }

    [RelayCommand]
    private void CloseDokuHistory() => ShowDokuHistoryPanel = false;

    [RelayCommand]
    private void OpenFullscreenImage(string? path)
    {
        // A blank path is ignored. The image list used by Next and Prev is emptied, so with a
        // single image those commands do nothing.
        if (string.IsNullOrWhiteSpace(path)) return;
        FullscreenImages.Clear();
        _fullscreenImageList.Clear();
        _fullscreenImageIndex = 0;
        FullscreenImages.Add(path);
        FullscreenImage = path;
        ShowFullscreenImage = true;
    }

    [RelayCommand]
    private void NextFullscreenImage()
    {
        if (_fullscreenImageList.Count <= 1) return;
        // Wraps forward: index 2 of 3 images goes to 0.
        _fullscreenImageIndex = (_fullscreenImageIndex + 1) % _fullscreenImageList.Count;
        FullscreenImage = _fullscreenImageList[_fullscreenImageIndex];
    }

    [RelayCommand]
    private void PrevFullscreenImage()
    {
        if (_fullscreenImageList.Count <= 1) return;
        // Adding the count keeps the remainder non-negative: index 0 of 3 goes to (0 - 1 + 3) % 3
        // = 2.
        _fullscreenImageIndex = (_fullscreenImageIndex - 1 + _fullscreenImageList.Count) % _fullscreenImageList.Count;
        FullscreenImage = _fullscreenImageList[_fullscreenImageIndex];
    }

    [RelayCommand]
    private void CloseFullscreenImage() => ShowFullscreenImage = false;

    [RelayCommand]
    private void CreateDokuFromAppointment(PatientAppointmentDisplayModel? appointment)
    {
        // Only appointments flagged CanCreateDokuTemplate produce a template.
        if (appointment == null || !appointment.CanCreateDokuTemplate)
            return;

        // DisplayStartDate is parsed as d.M.yyyy with the invariant culture; a value that does not
        // parse falls back to today's date without a time.
        var noteDate = DateTime.TryParseExact(
            appointment.DisplayStartDate, "d.M.yyyy",
            CultureInfo.InvariantCulture, DateTimeStyles.None,
            out var parsedDate) ? parsedDate : DateTime.Now.Date;

        // The goal reference prefers AppointmentNoLabel, then ImportedNoteId, then empty. The
        // Outlook reminder is kept and no marker path is set.
        var preset = new DokumentationTemplateService.DokumentationTemplatePreset
        {
            NoteDate = noteDate,
            TimeRange = appointment.DisplayStartTime,
            TreatmentCode = appointment.TreatmentCode ?? string.Empty,
            GoalReference = string.IsNullOrWhiteSpace(appointment.AppointmentNoLabel)
                ? appointment.ImportedNoteId ?? string.Empty
                : appointment.AppointmentNoLabel,
            RemoveOutlookReminder = false,
            MarkerPath = string.Empty
        };

        // CreateNewNote appends the new Doku, so the last edit item is taken as the new one. If
        // none exists, the template is dropped.
        CreateNewNote(PatientNoteCategories.Doku);
        SelectedNoteEditItem = NoteEditItems.LastOrDefault();
        if (SelectedNoteEditItem is null)
            return;

        // The documentation text comes from the preset, and the same preset values are copied into
        // the edit item's date, time, code and reference fields.
        SelectedNoteEditItem.Documentation = new DokumentationTemplateService()
            .BuildDocumentationFromPreset(preset);
        SelectedNoteEditItem.Date = noteDate;
        SelectedNoteEditItem.AppointmentNo = preset.GoalReference;
        SelectedNoteEditItem.Time = preset.TimeRange;
        SelectedNoteEditItem.TreatmentCode = preset.TreatmentCode;
        SelectedNoteEditItem.GoalRef = preset.GoalReference;
        StatusMessage = "Dokumentationsvorlage aus Termin erzeugt.";
    }

    private static string NormalizeDocumentColorFilterKey(string? value)
    {
        // After catalogue normalisation, "white", "green" and "red" map to the labels "Hell",
        // "Gruen" and "Rot". Any other value, such as "yellow", is returned as normalised.
        var normalized = DocumentColorCategoryCatalog.NormalizeKey(value);
        if (string.Equals(normalized, "white", StringComparison.OrdinalIgnoreCase))
        {
            return "Hell";
        }

        if (string.Equals(normalized, "green", StringComparison.OrdinalIgnoreCase))
        {
            return "Gruen";
        }

        if (string.Equals(normalized, "red", StringComparison.OrdinalIgnoreCase))
        {
            return "Rot";
        }

        return normalized;
    }

    private void ResetDocumentColorFiltersToDefault()
    {
        // Restores the five colour filters with zero counts and empties the document list,
        // matching the state shown when no patient is selected.
        DocumentColorFilters = new[]
        {
            new DocumentColorFilterItem("Hell", "white", 0),
            new DocumentColorFilterItem("Gruen", "green", 0),
            new DocumentColorFilterItem("Gelb", "yellow", 0),
            new DocumentColorFilterItem("Rot", "red", 0),
            new DocumentColorFilterItem("Blau", "blue", 0)
        };
        PatientDocumentsPage = Array.Empty<PatientNoteItemModel>();
    }

    private void RebuildDocumentColorFilters(IEnumerable<PatientNoteEntity> documents)
    {
        var docList = documents.ToList();
        // The list is materialised once, so BuildFilterItems gets a stable list.
        DocumentColorFilters = DocumentColorCategoryCatalog.BuildFilterItems(docList);
    }

    [RelayCommand]
    private async void SelectDocumentColorFilter(string? filterKey)
    {
        // The key is normalised first, so "white" and "Hell" select the same filter; a key that
        // normalises to blank is ignored.
        var normalizedKey = NormalizeDocumentColorFilterKey(filterKey);
        if (string.IsNullOrWhiteSpace(normalizedKey))
        {
            return;
        }

        // An unknown key falls back to the current selection after normalisation. If there is
        // none, the first filter is used; with no filters at all the command stops.
        if (!DocumentColorFilters.Any(filter => string.Equals(filter.Key, normalizedKey, StringComparison.OrdinalIgnoreCase)))
        {
            if (string.IsNullOrWhiteSpace(SelectedDocumentColorFilterKey))
            {
                var firstFilter = DocumentColorFilters.FirstOrDefault();
                if (firstFilter is not null)
                {
                    normalizedKey = firstFilter.Key;
                }
                else
                {
                    return;
                }
            }
            else
            {
                normalizedKey = NormalizeDocumentColorFilterKey(SelectedDocumentColorFilterKey);
            }
        }

        SelectedDocumentColorFilterKey = normalizedKey;
        // Selecting a filter reloads the whole document page, which applies the selection and
        // refreshes the counts.
        await LoadPatientDocumentsPageAsync();
    }

    [RelayCommand]
    private void ShowColorCategoriesOverlay()
    {
        // The edit items are rebuilt on every open. New handlers are attached to the new items
        // only.
        DocumentColorCategoryEditItems.Clear();

        var categories = GetDocumentColorCategories();
        foreach (var category in categories)
        {
            var item = new DocumentColorCategoryEditItem
            {
                Key = category.Key,
                Label = category.Label,
                ColorHex = category.ColorHex
            };

            // Subscribe to property changes for live preview update
            item.PropertyChanged += (_, _) =>
            {
                ApplyPendingColorCategoryChangesToDocumentViewModels();
                OnPropertyChanged(nameof(HasColorCategoryChanges));
            };

            DocumentColorCategoryEditItems.Add(item);
        }

        // A snapshot of the categories at opening time is kept for comparison when deciding
        // whether anything changed.
        _originalColorCategories = categories.ToList();
        ShowColorCategoriesOverlayPanel = true;
        OnPropertyChanged(nameof(HasColorCategoryChanges));
    }

    [RelayCommand]
    private void EditNote(PatientNoteEntity? note)
    {
        if (note == null)
            return;

        // Ensure the note is in the NoteEditItems collection
        _ = GetOrTrackPatientNoteViewModel(note).ToEditItem();

        // Switch to NotesView and show the editor
        SetEditorMode(showProcedureCatalog: false);
        // The edit item is found by reference or by matching Id. If no item matches, the last item
        // is selected.
        SelectedNoteEditItem = NoteEditItems.FirstOrDefault(item => ReferenceEquals(item.Note, note) || item.Note.Id == note.Id)
            ?? NoteEditItems.LastOrDefault();
    }

    [RelayCommand]
    private void CancelEditNote()
    {
        ShowNoteEditor = false;
        SelectedNoteEditItem = null;
        // When the Documents card is active, cancelling also returns to the Docs sub-tab without a
        // new status message.
        if ((SelectedCardView ?? string.Empty).Equals("Documents", StringComparison.OrdinalIgnoreCase))
        {
            SelectedDocumentSubTab = PatientDocumentSubTabs.Docs;
            ShowPatientsCockpitCardView("Documents", updateStatusMessage: false);
        }
    }

    [RelayCommand]
    private async Task SaveNoteAsync()
    {
        if (SelectedNoteEditItem == null)
            return;

        // The note is saved, then a matching own-history record is added with the same category,
        // texts and date.
        await App.Database.SavePatientNoteAsync(SelectedNoteEditItem.Note);
        await AppendOwnHistoryRecordAsync(
            SelectedNoteEditItem.Note.NoteCategory,
            SelectedNoteEditItem.Note.Title,
            SelectedNoteEditItem.Note.Description,
            SelectedNoteEditItem.Note.Content,
            SelectedNoteEditItem.Note.CreatedAt);



        // Purge old Printable from HTML base file.
        var body = SelectedNoteEditItem.Note.Content;
        if (body.Contains("id=\"printable"))
        {
            // The printable tag is trimmed after the save call, and only on the edit item's
            // Content and WebViewContent in memory.
            var newString = PrintableRegex.TrimPrintableTag(body);
            SelectedNoteEditItem.Note.Content = newString;
            SelectedNoteEditItem.WebViewContent = newString;
        }

        // The remote sync runs only for notes that already exist in storage and while a patient is
        // selected, and it is awaited before the editor closes.
        if (IsPersistedNote(SelectedNoteEditItem.Note) && SelectedPatientFile != null)
        {
            var syncService = new PatientDocumentSyncService();
            await syncService.EnsurePatientFolderStructureAsync(SelectedPatientFile);
            await syncService.SyncPatientDocumentsAsync(SelectedPatientFile);
        }

        ShowNoteEditor = false;
        SelectedNoteEditItem = null;
        // Both pages are reloaded after the editor closes, so changed notes and documents appear
        // in their lists.
        await LoadPatientNotesPageAsync();
        await LoadPatientDocumentsPageAsync();
        if ((SelectedCardView ?? string.Empty).Equals("Documents", StringComparison.OrdinalIgnoreCase))
        {
            SelectedDocumentSubTab = PatientDocumentSubTabs.Docs;
            ShowPatientsCockpitCardView("Documents", updateStatusMessage: false);
            StatusMessage = "E-Mail-Dokumentation gespeichert.";
        }
    }

    [RelayCommand]
    private async Task DeleteNoteAsync(PatientNoteEntity? note)
    {
        if (note == null)
            return;


        // Without a selected patient an empty string is passed, which is only used as the log
        // payload.
        await DeleteAndPurgePrinted(note, SelectedPatientFile?.IdPat ?? string.Empty);

        // The editor is closed only when the selected edit item equals the result of
        // note.ToEditItem() under that type's equality.
        if (SelectedNoteEditItem == note.ToEditItem())
        {
            ShowNoteEditor = false;
            SelectedNoteEditItem = null;
        }
    }

    private async Task DeleteAndPurgePrinted(PatientNoteEntity note, string debugPatNo)
    {
        // Reads the stored body before anything is deleted. A Dokument with an existing file is
        // read as text; otherwise Base64 ContentData is decoded as UTF-8; otherwise Content is
        // used, or empty.
        var filePath = PatientDocumentFileService.GetDocumentFilePath(note);
        var body = string.Empty;
        if (note.NoteType == nameof(PatientNoteCategories.Dokument)
            && !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
        {
            body = await File.ReadAllTextAsync(filePath);
        }
        else if (!string.IsNullOrWhiteSpace(note.ContentData))
        {
            var dataBytes = Convert.FromBase64String(note.ContentData);
            body = Encoding.UTF8.GetString(dataBytes);
        }
        else
        {
            body = note.Content ?? string.Empty;
        }

        // The body must be read before this point, because every file copy is removed next.
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            PatientDocumentFileService.TryDeleteAllDocumentCopies(filePath);
        }

        // Remove Ptint tag from HTML base if printed
        if (body.Contains("id=\"printable"))
        {
            // The rewrite target comes from note.Description, not from the deleted file path.
            var docPath = PatientDocumentSyncService.GetPatientDocumentPath(note.Description);
            var newString = PrintableRegex.TrimPrintableTag(body);
            // Nothing is rewritten or logged unless trimming actually changed the body.
            if (!string.Equals(newString, body))
            {
                // Dokument notes get the trimmed text written as a text file. Other notes get it
                // stored as Base64 ContentData, saved to the database, and written as bytes to the
                // same path.
                if (note.NoteType == nameof(PatientNoteCategories.Dokument))
                {
                    PatientDocumentFileService.EnsureDocumentParentDirectoryExists(docPath);
                    PatientDocumentFileService.WriteTextFileWithFallback(docPath, newString);
                }
                else
                {
                    var bodyBytes = Encoding.UTF8.GetBytes(newString);
                    note.ContentData = Convert.ToBase64String(bodyBytes);
                    await App.Database.SavePatientNoteAsync(note);
                    PatientDocumentFileService.EnsureDocumentParentDirectoryExists(docPath);
                    PatientDocumentFileService.WriteBytesFileWithFallback(docPath, bodyBytes);
                }

                // The log entry carries only the patient number passed in as its payload.
                await App.Database.LogActionAsync(
                "pm:rtf_content_change",
                debugPatNo);
            }
        }

        // The record is removed last, so the note saved above with the trimmed text does not
        // outlive the delete.
        await App.Database.DeletePatientDocumentAsync(note.Id);
    }

    // ── Phase A: Document tab system ──────────────────────────────────────────


    [RelayCommand]
    private async Task CreateTherapieberichtAsync(PatientNoteEntity? doku)
    {
        // Uses the Doku's LegacyRecordDate as the encounter date, falling back to CreatedAt. A
        // null path set from the service ends with a failure message.
        if (doku is null) return;
        var encounterDate = doku.LegacyRecordDate ?? doku.CreatedAt;
        var paths = await TherapieberichtService.GenerateForEncounterAsync(encounterDate);
        if (paths is null)
        {
            StatusMessage = $"Therapiebericht für {encounterDate:d.M.yyyy} konnte nicht erstellt werden.";
            return;
        }
        // The pages are put in report order before being merged into one HTML string.
        var pages = TherapieberichtService.OrderedPages(paths);
        var html = TherapieberichtHtmlBuilder.Build(pages);
        // Inform SubTub
        SaveDocumentLastSelectedTab();
        // Open in DocumentTab
        await OpenDocumentInTab(new PatientNoteItemModel
        {
            Entity = new PatientNoteEntity
            {
                WebViewContent = html,
                CurrentTabIndex = DocumentTabs.Count,
            }
        });
        StatusMessage = $"Therapiebericht für {encounterDate:d.M.yyyy} erstellt und geöffnet.";
    }

    [RelayCommand]
    private async Task ExportPatientenakteAsync()
    {
        // Builds a merged patient record from the open document tabs, fills patient placeholders,
        // and, only with the all-colours filter, stores it as a Dokument note and queues a cloud
        // push.
        if (SelectedPatientFile is null) { StatusMessage = "Kein Patient ausgewählt."; return; }
        var patientId = SelectedPatientFile.IdPat;
        var patientNo = SelectedPatientFile.LastName;
        // The documents shown in the tabs come first; an empty result falls back to the database.
        var displayedDocuments = GetDocumentsForPatientTabs();
        if (displayedDocuments.Count == 0)
        {
            displayedDocuments = await App.Database.GetPatientDocumentsAsync(patientId);
        }

        // If none of them is a patient document source, the remote documents are cached locally
        // and the list is read again.
        if (!displayedDocuments.Any(IsPatientDocumentSource))
        {
            await PatientDocumentSyncService.EnsurePatientDocumentsCachedAsync(SelectedPatientFile);
            displayedDocuments = await App.Database.GetPatientDocumentsAsync(patientId);
        }

        // The colour filter is applied to the list only when the selected key is exactly "Alle
        // Farben".
        if (SelectedDocumentColorFilterKey == "Alle Farben")
        {
            displayedDocuments = ApplyDocumentColorFilter(displayedDocuments);
        }

        // Collect doko history entries for the selected color categories
        var dokoHistory = DocumentTabsSource.Select(x => x.Title?.Replace("Doko: ", string.Empty) ?? string.Empty).ToArray();

        // Collect all other documents not of category "Doko"
        var tabEntries = DocumentTabs
            .Where(t =>
                !string.Equals(t.DocumentType ?? t.NoteCategory, PatientNoteCategories.Doku, StringComparison.OrdinalIgnoreCase))
            .Select(t => new PatientAkteTabEntry
            {
                Title = t.Title,
                WebViewContent = t.WebViewContent
            })
            .ToList();

        // Collect content of matching Document tabs
        tabEntries.AddRange(DocumentTabs
            .Where(t =>
                t.NoteCategory == PatientNoteCategories.Dokument
                && (dokoHistory.Contains(t.Description) || dokoHistory.Contains(t.Title)))
            .Select(t => new PatientAkteTabEntry
            {
                Title = t.Title,
                WebViewContent = t.WebViewContent
            }));

        // Generate Tops sheet html
        var topsContent = new StringBuilder();
        // Two copies of the Tops list are built. They differ only in the title hint on each item:
        // the first is used during merging, the second replaces it at the end.
        var topsWithHint = new StringBuilder();

        topsContent.Append(@"<div class=""page""><h2>Tops</h2><ul id=""topList"">");
        foreach (var doco in displayedDocuments)
        {
            // Format slots: {0} item colour, {1} title, {2} appointment number, {3} treatment code
            // or empty, {4} "true" or "false" for private.
            topsContent.AppendFormat(@"<li data-color=""{0}"" data-appointmentno=""{2}"" data-is-private=""{4}"">{1}&nbsp;<span class=""ct"">{3}</span></li>",
                doco.ItemColor,
                doco.Title,
                doco.AppointmentNo,
                doco.TreatmentCode ?? string.Empty,
                doco.IsPrivate ? "true" : "false");
        }
        topsContent.Append("</ul></div>");

        topsWithHint.Append(@"<div class=""page""><h2>Tops</h2><ul id=""topList"">");
        foreach (var doco in displayedDocuments)
        {
            topsWithHint.AppendFormat(@"<li title=""Rechtsklick -> DBLCLK"" data-color=""{0}"" data-appointmentno=""{2}"" data-is-private=""{4}"">{1}&nbsp;<span class=""ct"">{3}</span></li>",
                doco.ItemColor,
                doco.Title,
                doco.AppointmentNo,
                doco.TreatmentCode ?? string.Empty,
                doco.IsPrivate ? "true" : "false");
        }
        topsWithHint.Append("</ul></div>");

        // Apply patient data from the PatientFile.
        var patientValues = new List<Tuple<string, string>>
        {
            new("u1_PatNo", SelectedPatientFile.LastName),
            new("u1_VorName", SelectedPatientFile.FirstName),
            new("u1_Name", SelectedPatientFile.Lastname),
            new("u1_RIF", SelectedPatientFile.FromWhere),
            new("u1_VO", SelectedPatientFile.Geschaeftszeichen),
            new("u1_Familie", SelectedPatientFile.Familienstand),
            new("u1_Geburt", SelectedPatientFile.Geburtstag),
            new("u1_Mail1", SelectedPatientFile.EmailAdresseP1),
            new("u1_Mail2", SelectedPatientFile.EmailAdresseP2),
            new("u1_Mail3", SelectedPatientFile.EmailAdresseP3),
            new("u1_Mobil1", SelectedPatientFile.Mobil1),
            new("u1_Mobil2", SelectedPatientFile.Mobil2),
            new("u1_Mobil3", SelectedPatientFile.Mobil3),
            new("u1_Beruf", SelectedPatientFile.Beruf),
            new("u1_Schule", SelectedPatientFile.Schule),
            new("u1_AngLand", SelectedPatientFile.AngehoerigesLand),
            new("u1_Krankenkasse", SelectedPatientFile.Krankenkasse),
            new("u1_Note", SelectedPatientFile.Versichertennummer),
            new("u1_Spitzname", SelectedPatientFile.Spitzname),
            new("u1_AnzBeh", SelectedPatientFile.AnzahlGesamt),
            new("u1_Letzte", SelectedPatientFile.LetzteBehandlung?.ToString("dd.MM.yyyy")),
            new("u1_Pending", tabEntries.Count(x => !x.Title.Contains("Doku", StringComparison.OrdinalIgnoreCase)).ToString()),
            new("u1_Ast3A", "Diagnose Folgen"),
            new("u1_Kgk1", "--"),
            new("u1_Ezb", SelectedPatientFile.Zeitintervall?.ToString()),
            new("u1_Und", SelectedPatientFile.Zeitraum?.ToString()),
            new("u1_Janein", SelectedPatientFile.GroupObey ? "ja" : "nein"),
            new("u1_Dat7", SelectedPatientFile.GroupObey ? SelectedPatientFile.GroupDate1 : SelectedPatientFile.GroupDate2),
        };

        // Without any export entries nothing is merged, stored or queued.
        if (tabEntries.Count == 0)
        {
            StatusMessage = "No matching documents found for the selected color categories.";
            return;
        }

        // Order matters: merge the entries, insert the Tops list, sanitise for printing under the
        // name "PatientenAkte.pdf", add the print layout, and only then replace the placeholders.
        var mergedHtml = PatientAkteHtmlBuilder.Build(tabEntries);
        mergedHtml = PatientAkteHtmlMerge.ReplaceTopsSection(mergedHtml, topsContent.ToString());
        mergedHtml = PatientDocumentTabLayoutService.SanitizePrintingHtml(mergedHtml, "PatientenAkte.pdf");
        mergedHtml = BuildPatientAktePrintHtml(mergedHtml, displayedDocuments);

        // Replace patient data code with selected patient data)
        foreach (var replacementValue in patientValues)
        {
            // string.Replace changes every occurrence of each code, in the order of the list.
            mergedHtml = mergedHtml.Replace(replacementValue.Item1, replacementValue.Item2 ?? "--");
        }

        // Replace title
        var title = $"Patientenakte {DateTime.Now:dd.MM.yyyy}";
        // Replace topsContent with link-less version
        mergedHtml = PatientAkteHtmlMerge.ReplaceTopsSection(mergedHtml, topsWithHint.ToString(), title);

        // Store patient actte only when no filter is selected
        if (SelectedDocumentColorFilterKey.Contains(DocumentColorCategoryCatalog.CategoryOptions[0]))
        {

            // The export is saved as a non-private local Dokument whose title and description are
            // the dated Patientenakte title.
            var akteNote = new PatientNoteEntity
            {
                PatientId = patientId,
                NoteCategory = PatientNoteCategories.Dokument,
                NoteType = nameof(PatientNoteCategories.Dokument),
                IsPrivate = false,
                IsLocalSource = true, // Show in Dokumente tab as top editing doc
                CreatedAt = DateTime.Now,
                LegacyPatientDisplayName = SelectedPatientFile.Lastname,
                Title = title,
                Description = title,
                Content = mergedHtml,
            };
            await App.Database.SavePatientNoteAsync(akteNote);

            await App.Database.LogActionAsync(
                "pm_documentTabs:export_patient_akte",
                $"{patientNo} {title}");

            // ContentData holds the UTF-8 bytes as Base64 only while the save pipeline runs,
            // together with the patient number and byte length; it is cleared again afterwards.
            akteNote.ContentData = Convert.ToBase64String(Encoding.UTF8.GetBytes(mergedHtml));
            var saveResult = await PatientDocumentEditorSavePipeline.SaveAsync(
                akteNote,
                new
                {
                    patientNo,
                    byteLength = Encoding.UTF8.GetByteCount(mergedHtml)
                },
                App.Database);

            // A cloud push is queued only when the pipeline reports a remote destination. The
            // local path falls back to that destination, and the queue task is not awaited.
            if (SelectedPatientFile != null && !string.IsNullOrWhiteSpace(saveResult.RemoteDestinationPath))
            {
                _ = CloudDocumentPushQueueService.QueueAsync(
                    patientNo,
                    saveResult.RemoteDestinationPath,
                    saveResult.LocalPath ?? saveResult.RemoteDestinationPath,
                    akteNote.Title);
            }


            akteNote.ContentData = null;
        }


    }

    #region NoteDetailWindow

    [RelayCommand]
    private Task EditPlan(PatientNoteEntity? note)
    {
        // A null note does nothing. Otherwise the plan becomes SelectedPlan and the detail window
        // opens; no awaiting is involved, so a completed task is returned.
        if (note == null)
            return Task.CompletedTask;

        SelectedPlan = note;
        ShowNoteDetailWindow = true;
        return Task.CompletedTask;
    }

    #endregion
    #region NoteCategories

    [RelayCommand]
    private void CreatePlan()
    {
        // Adds a new Behandlungsplan note to the editor list.
        CreateNewNote(PatientNoteCategories.Behandlungsplan);
    }

    [RelayCommand]
    private async Task CreateRezept()
    {
        var patient = SelectedPatientFile;
        if (patient == null)
        {
            // Without a patient only an explanatory dialog is shown.
            ShowInfoDialog(
                "Verordnung & AU-AF",
                $"Die Rezeptvorlage konnte nicht geöffnet werden.\n\nIm aktuellen Bearbeitungskontext ist kein Patient verfügbar.");
            return;
        }

        try
        {
            // PrepRezept returns the prepared file or null. Only a non-null file is added as a
            // "Rezept" doku, yet the success message is set in both cases.
            var rezeptFile = await DocumentTabLayoutService.PrepRezept(patient, PatientVerzeichnisPath, SelectedDocumentRecipientType);

            if (rezeptFile != null)
                await AddDocDoko(rezeptFile, patient, "Rezept");


            StatusMessage = "Verordnung -AU-AF erstellt.";


        }
        catch (Exception ex)
        {
            // On failure the diagnostic text and a log entry are built from the last-run flags of
            // DocumentTabLayoutService, with the processing path trimmed to 1200 characters.
            var technicalDetails = BuildRezeptDiagnosticText(ex);
            AppLogger.LogException(
                "Verordnungsvorlage konnte nicht geöffnet werden",
                ex,
                $"PatNo={patient.LastName}; RtfReadable={PatientFileService.IsRtfTemplateReadable(PatientFileService.GetRezeptTemplatePath())}; HtmlPatched={DocumentTabLayoutService.LastHtmlRezeptPatchSucceeded}; CaretOk={DocumentTabLayoutService.LastCaretParagraphReplaceSucceeded}; Marker1Hit={DocumentTabLayoutService.LastExplicitRangeMarkerHit}; Marker1Ok={DocumentTabLayoutService.LastExplicitRangeReplaceSucceeded}; Marker1TlaHit={DocumentTabLayoutService.LastLegacyRangeMarkerHit}; Marker1TlaOk={DocumentTabLayoutService.LastLegacyRangeReplaceSucceeded}; Marker1BgHit={DocumentTabLayoutService.LastEscapedBgTextMarkerHit}; Marker1BgOk={DocumentTabLayoutService.LastEscapedBgTextReplaceSucceeded}; Marker2Hit={DocumentTabLayoutService.LastMarkerHit}; Marker2Ok={DocumentTabLayoutService.LastReplaceSucceeded}; BrowserFallback={(string.IsNullOrWhiteSpace(DocumentTabLayoutService.LastBrowserFallbackMethod) ? "false" : DocumentTabLayoutService.LastBrowserFallbackMethod)}; Method={DocumentTabLayoutService.LastRezeptProcessingMethod}; Path={DocumentTabLayoutService.TrimLongLogValue(DocumentTabLayoutService.LastRezeptProcessingPath, 1200)}; Diagnostics={DocumentTabLayoutService.TrimLongLogValue(DocumentTabLayoutService.LastRezeptProcessingDiagnostics)}");
            // The dialog shows the same technical details that were logged, so the user can pass
            // them on.
            ShowInfoDialog(
                "Verordnung & AU-AF",
                $"Die Rezeptvorlage konnte nicht geöffnet werden.\n\nTechnische Details:\n{technicalDetails}");
        }
    }
    #endregion

}
