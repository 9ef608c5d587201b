/*
 * Extends the patient page view model with the treatment workflow and the consent-document
 * actions. A finished treatment is serialized into a "Behandlung" patient note, and its positions
 * are kept in _lastSavedPositionen so a follow-up step can pass them to the invoices view model
 * and navigate to the invoice page. Notes of category "OffeneBehandlung" switch the treatment
 * button between starting and continuing a session. A single TreatmentSessionWindow calls back
 * into this class to reload data or to request an invoice. Consent requests can be mailed,
 * reminded, copied or deleted, and a remote status signal reloads the selected patient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;
using QRCoder;
using Wpf.Ui;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        public bool IsAddonLocked => !IsAddonUnlocked;

        public bool IsUltra => PraxismanagerV2.Core.AppSession.IsUltra;
        /// <summary>
        /// These flags are computed on every read from the dashboard strings and the session, so a
        /// bound view only shows a new value when a change notification names the property.
        /// </summary>
        public bool HasDashboardMainComplaint => !string.IsNullOrWhiteSpace(DashboardMainComplaint);
        public bool HasDashboardSecondaryComplaint => !string.IsNullOrWhiteSpace(DashboardSecondaryComplaint);
        public bool HasDashboardLatestDiagnosis => !string.IsNullOrWhiteSpace(DashboardLatestDiagnosis);
        public bool HasAnyDashboardClinicalInfo => HasDashboardMainComplaint || HasDashboardSecondaryComplaint || HasDashboardLatestDiagnosis;
        public bool IsDashboardClinicalEmpty => !HasAnyDashboardClinicalInfo;
        public bool IsNotEditingDashboardComplaints => !IsEditingDashboardComplaints;

        /// <summary>
        /// Needs a selected patient and at least one position; otherwise a hint is shown and
        /// nothing is stored.
        /// </summary>
        [RelayCommand]
        private async Task SaveBehandlungAsync()
        {
            // A refusal from CanSaveData returns silently, before the hint about a missing patient
            // or positions can appear.
            if (!CanSaveData()) return;
            if (SelectedPatient == null || !BehandlungPositionen.Any())
            {
                AppDialog.Show("Bitte wähle einen Patienten und füge mindestens eine Leistung hinzu.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // GesamtBetrag is the sum of each position's Gesamt, e.g. positions with 20.00 and
            // 35.50 give 55.50. Per position only Ziffer, text, unit price, quantity and factor
            // are copied, so the line total itself is not stored in the position data.
            var formattedData = FormatBehandlungData(new BehandlungData
            {
                Datum = DateTime.Now,
                Diagnose = BehandlungDiagnose,
                Notizen = BehandlungNotizen,
                GesamtBetrag = BehandlungPositionen.Sum(p => p.Gesamt),
                Positionen = BehandlungPositionen.Select(p => new BehandlungPositionData
                {
                    Ziffer = p.Ziffer,
                    LeistungText = p.LeistungText,
                    Einzelpreis = p.Einzelpreis,
                    Menge = p.Menge,
                    Faktor = p.Faktor
                }).ToList()
            });

            // Inhalt is a JSON object whose Text holds the formatted treatment and whose other
            // fields are empty defaults. ZeitraumVon carries only today's date, while CreatedAt
            // and ModifiedAt keep the current time.
            var patNote = new PatientNoteEntity
            {
                PatientId = SelectedPatient.Id,
                Kategorie = "Behandlung",
                Inhalt = System.Text.Json.JsonSerializer.Serialize(new
                {
                    Text = formattedData,
                    ImageUrls = Array.Empty<string>(),
                    MarkerState = string.Empty,
                    WasTranscribed = false,
                    LabelHistory = Array.Empty<object>()
                }),
                ZeitraumVon = DateTime.Today,
                CreatedAt = DateTime.Now,
                ModifiedAt = DateTime.Now
            };
            await _databaseService.SavePatientNoteAsync(patNote);

            // The reload runs before the form is cleared and still uses SelectedPatient.Id, so the
            // new note appears for the patient it was saved for.
            await LoadPatientDataAsync(SelectedPatient.Id);

            // Positionen für optionale Rechnungsstellung merken
            _lastSavedPositionen = BehandlungPositionen.ToList();
            // The positions are copied to a new list before BehandlungPositionen is cleared below,
            // so SaveBehandlungAndCreateInvoiceAsync can still read them after this method
            // returns.
            _lastSavedDiagnose = BehandlungDiagnose;

            // Resetting the form ends the active treatment. BehandlungGesamt is notified
            // explicitly so the bound total reflects the emptied list.
            IsBehandlungActive = false;
            BehandlungPositionen.Clear();
            BehandlungNotizen = string.Empty;
            BehandlungDiagnose = string.Empty;
            OnPropertyChanged(nameof(BehandlungGesamt));

            _snackbarService.Show("Gespeichert", "Die Behandlung wurde dokumentiert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Checkmark24), TimeSpan.FromSeconds(3));
        }

        // =================================================================
        // NEU: Speichern und direkt Rechnung erstellen
        // =================================================================
        [RelayCommand]
        private async Task SaveBehandlungAndCreateInvoiceAsync()
        {
            // Returns silently, without the hint SaveBehandlungAsync would give. The patient id is
            // captured before any await, so the invoice goes to the patient whose treatment was
            // saved even if the selection changes meanwhile.
            if (SelectedPatient == null || !BehandlungPositionen.Any()) return;

            var patientId = SelectedPatient.Id;

            // Erst speichern
            _lastSavedPositionen.Clear();
            // _lastSavedPositionen is emptied just before this call and is only refilled by a save
            // that passes every guard. A non-empty list afterwards therefore means this call
            // saved; if CanSaveData refuses, the list stays empty and no invoice is created.
            await SaveBehandlungAsync();

            // Falls gespeichert wurde, Rechnung erstellen
            if (_lastSavedPositionen.Any())
            {
                await CreateInvoiceFromSessionAsync(patientId, _lastSavedPositionen, _lastSavedDiagnose);
            }
        }

        /// <summary>
        /// Prüft anhand der bereits geladenen Patientennotizen, ob es eine offene
        /// Behandlung (Entwurf) gibt, die noch nicht dokumentiert wurde.
        /// Wird aus LoadPatientDataAsync aufgerufen - es wird KEINE zweite
        /// Datenbankabfrage gemacht, deshalb bleibt der Button sofort
        /// korrekt beschriftet statt erst nach dem nächsten Klick zu reagieren.
        /// </summary>
        public void RefreshOpenTreatmentDraftFlag(IEnumerable<PatientNoteEntity> allPatientNotes)
        {
            // Without a patient or a note list, all four button properties return to the
            // start-session state.
            if (SelectedPatient == null || allPatientNotes == null)
            {
                HasOpenTreatment = false;
                HasOpenTreatmentDraft = false;
                OpenTreatmentButtonText = "🩺 SplitScreen-Behandlung";
                OpenTreatmentTooltip = "SplitScreen-Behandlung starten (Akte & Leeres Blatt nebeneinander)";
                return;
            }

            // Among non-blank "OffeneBehandlung" notes, each note is ranked by the later of
            // ModifiedAt and CreatedAt. For example, a draft created at 9:00 and modified at 11:00
            // ranks as 11:00, ahead of one created at 10:00. Only this newest draft is examined,
            // and older drafts are ignored even when it turns out empty.
            var latestDraft = allPatientNotes
                .Where(n => n.Kategorie == "OffeneBehandlung" && !string.IsNullOrWhiteSpace(n.Inhalt))
                .OrderByDescending(n => n.ModifiedAt > n.CreatedAt ? n.ModifiedAt : n.CreatedAt)
                .FirstOrDefault();

            if (latestDraft != null)
            {
                var draft = TreatmentDraftInfo.ParseFromNote(latestDraft);
                bool hasExtraContent = HasExtendedDraftContent(latestDraft.Inhalt);

                // A draft counts as open when it has text, a marker state, body-map images or,
                // from the raw JSON, a diagnosis or positions. A newest draft with none of these
                // falls through to the reset below.
                if (!string.IsNullOrWhiteSpace(draft.Text) || !string.IsNullOrWhiteSpace(draft.MarkerState)
                    || (draft.BodyMapImages != null && draft.BodyMapImages.Count > 0) || hasExtraContent)
                {
                    HasOpenTreatment = true;
                    HasOpenTreatmentDraft = true;
                    OpenTreatmentButtonText = "🕓 Behandlung fortsetzen";
                    OpenTreatmentTooltip = $"Offene Behandlung vom {draft.TreatmentDate:dd.MM.yyyy} (zwischengespeichert am {draft.SavedAt:dd.MM.yyyy} um {draft.SavedAt:HH:mm} Uhr) – Klicken zum Fortsetzen";
                    return;
                }
            }

            // Reached when no draft note exists or when the newest one has no content.
            HasOpenTreatment = false;
            HasOpenTreatmentDraft = false;
            OpenTreatmentButtonText = "🩺 SplitScreen-Behandlung";
            OpenTreatmentTooltip = "SplitScreen-Behandlung starten (Akte & Leeres Blatt nebeneinander)";
        }

        /// <summary>
        /// Reads the raw note JSON directly for a non-blank string "Diagnose" or a non-empty
        /// "Positions" array. Blank input, a non-object root and unparsable JSON all yield false,
        /// because the catch swallows the parse error. For example {"Diagnose":" "} gives false and
        /// {"Positions":[{}]} gives true.
        /// </summary>
        private static bool HasExtendedDraftContent(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                // TryGetProperty throws on arrays and scalars, so any root that is not an object
                // is rejected first.
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return false;

                // Diagnose must be a JSON string; a number or null counts as absent.
                if (doc.RootElement.TryGetProperty("Diagnose", out var diagProp)
                    && diagProp.ValueKind == System.Text.Json.JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(diagProp.GetString()))
                {
                    return true;
                }

                if (doc.RootElement.TryGetProperty("Positions", out var posProp)
                    && posProp.ValueKind == System.Text.Json.JsonValueKind.Array
                    && posProp.GetArrayLength() > 0)
                {
                    return true;
                }
            }
            catch { /* kaputter Entwurf - einfach ignorieren */ }
            return false;
        }

        /// <summary>
        /// Öffnet bzw. aktiviert das (einzige) eigenständige Behandlungs-Fenster.
        /// </summary>
        [RelayCommand]
        public void OpenTreatmentSession()
        {
            // At most one session window is used. If one is already open, even for a different
            // patient, it is restored from minimized and activated, and the current selection is
            // not handed to it.
            if (SelectedPatient == null) return;

            var existing = Application.Current.Windows
                .OfType<TreatmentSessionWindow>()
                .FirstOrDefault();

            if (existing != null)
            {
                if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                existing.Activate();
                return;
            }

            // sessionWin is declared before construction so the callbacks can read its
            // CurrentPatient later. The captured patient is the fallback when the window reference
            // or its patient is null.
            var patient = SelectedPatient;
            TreatmentSessionWindow sessionWin = null;
            sessionWin = new TreatmentSessionWindow(patient, _databaseService, _dictationService, async () =>
            {
                var activeId = sessionWin?.CurrentPatient?.Id ?? patient.Id;
                // The data is reloaded only if the main view still shows the session's patient. If
                // another patient was selected meanwhile, nothing happens.
                if (SelectedPatient != null && SelectedPatient.Id == activeId)
                {
                    await LoadPatientDataAsync(activeId); // setzt HasOpenTreatment via RefreshOpenTreatmentDraftFlag
                    await LoadMedicationsAsync(activeId);
                    UpdatePatientSnapshot();
                    OnPropertyChanged(nameof(SelectedPatient));
                }
            }, onCreateInvoiceRequested: (positions, diagnose) =>
            {
                // WICHTIG: Funktioniert auch, wenn das Behandlungsfenster noch geöffnet ist -
                // die Rechnungsstellung passiert parallel im Hauptfenster.
                var pid = sessionWin?.CurrentPatient?.Id ?? patient.Id;
                // The invoice task is discarded rather than awaited, so the callback returns at
                // once and any exception from the task is not observed here.
                _ = CreateInvoiceFromSessionAsync(pid, positions, diagnose);
            });
            // Expliziter Owner immer auf das Hauptfenster setzen.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != sessionWin)
            {
                // An owned window stays above its owner and is minimized and closed together with
                // it.
                sessionWin.Owner = Application.Current.MainWindow;
            }
            sessionWin.Show();
        }

        // =================================================================
        // NEU: Rechnung aus Behandlungssitzung erstellen
        // Kann jetzt auch verwendet werden wenn Behandlung bereits gespeichert wurde
        // =================================================================
        public async Task CreateInvoiceFromSessionAsync(string patientId, List<BehandlungPosition> positions, string diagnose = null)
        {
            // The invoices view model is resolved from the service container.
            // PrepareFromAppointmentAsync sets up an invoice for the patient dated today with an
            // empty third argument. The diagnosis and positions are then added to its
            // SelectedInvoice before the invoice page is opened.
            var invoicesVM = App.Services.GetRequiredService<InvoicesViewModel>();
            await invoicesVM.PrepareFromAppointmentAsync(patientId, DateTime.Today, string.Empty);

            // NEU: Diagnose aus der Behandlung in die Rechnung uebernehmen (wird auf dem PDF angezeigt)
            if (!string.IsNullOrWhiteSpace(diagnose) && invoicesVM.SelectedInvoice != null)
            {
                // The trimmed diagnosis is set when the invoice has none. Otherwise it is appended
                // after "; " unless it is already contained, ignoring case. For example,
                // "Lumbago;" plus "Ischialgie" gives "Lumbago; Ischialgie", while "lumbago" adds
                // nothing.
                var cleanedDiag = diagnose.Trim();
                if (string.IsNullOrWhiteSpace(invoicesVM.SelectedInvoice.Diagnose))
                {
                    invoicesVM.SelectedInvoice.Diagnose = cleanedDiag;
                }
                else if (!invoicesVM.SelectedInvoice.Diagnose.Contains(cleanedDiag, StringComparison.OrdinalIgnoreCase))
                {
                    invoicesVM.SelectedInvoice.Diagnose = invoicesVM.SelectedInvoice.Diagnose.TrimEnd(' ', ';') + "; " + cleanedDiag;
                }
            }

            // Positions are added in list order with all five values. A null list adds none, but
            // navigation still happens.
            if (positions != null)
            {
                foreach (var pos in positions)
                {
                    invoicesVM.AddExternalPosition(pos.Ziffer, pos.LeistungText, pos.Einzelpreis, pos.Menge, pos.Faktor);
                }
            }

            _navigationService.Navigate(typeof(InvoicesPage));
        }

        // Offene Einwilligungen/Formulare des Patienten live aktualisieren (per Signal)
        private void HookContractEvents()
        {
            // The flag limits subscription to one handler per view model instance. If the service
            // is not registered, the flag stays false and a later call tries again.
            if (_contractEventsHooked) return;
            var cr = App.Services?.GetService<ContractRemoteService>();
            if (cr == null) return;
            _contractEventsHooked = true;
            cr.ContractStatusChanged += (patientId, title, status) =>
            {
                // The handler posts the work to the UI dispatcher, whatever thread raises the
                // event. The patient check runs when the dispatcher executes it, so a signal for a
                // patient who is no longer selected is dropped.
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
                {
                    if (SelectedPatient?.Id == patientId)
                    {
                        await LoadPatientDataAsync(patientId);
                    }
                });
            };
        }

        // ===== EINWILLIGUNG: Signatur-Link an Patient mailen =====
        private static string FillContractPlaceholders(string text, PatientEntity patient)
        {
            // Builds the token map from patient fields and today's date and passes it to
            // ContractRichText.FillPlaceholders. Names and birthday fall back to empty text, but
            // street and place are joined with a space, so missing parts leave " " or e.g. "12345
            // ".
            var s = text;
            var map = new Dictionary<string, string>
            {
                ["[VORNAME]"] = patient.Vorname ?? "",
                ["[NACHNAME]"] = patient.Nachname ?? "",
                ["[HEUTE]"] = DateTime.Today.ToString("dd.MM.yyyy"),
                ["[STRASSE]"] = patient.Strasse + " " + patient.Hausnummer,
                ["[PLZ_ORT]"] = patient.PLZ + " " + patient.Ort,
                ["[GEBURTSTAG]"] = patient.Geburtstag?.ToString("dd.MM.yyyy") ?? ""
            };
            return ContractRichText.FillPlaceholders(s, map);
        }

        /// <summary>
        /// Composes a draft with a section for links to sign, listed first, and a section for links
        /// to read. It can add an anamnesis link and then opens the draft modally in
        /// EmailPreviewWindow. The formal address is used only when StandardAnsprache equals "Sie"
        /// exactly, and the sender name is the owner, falling back to the practice name.
        /// </summary>
        private void OpenContractEmail(PatientEntity patient, List<ContractRequestInfo> items, PracticeSettingsModel praxis, string? anamneseLink = null)
        {
            try
            {
                var isSie = praxis.StandardAnsprache == "Sie";
                var patientName = (patient.Vorname + " " + patient.Nachname).Trim();
                var praxisName = !string.IsNullOrWhiteSpace(praxis.Inhaber) ? praxis.Inhaber : praxis.PraxisName ?? "";

                // Sind beide Wege aktiv, gibt es zwei Gruppen: unterschreiben (zuerst) / lesen.
                var unsigned = items.Where(i => i.RequiresSignature).ToList();
                var readOnly = items.Where(i => !i.RequiresSignature).ToList();

                // No items means the mail carries only the questionnaire. Exactly one item and no
                // anamnesis link names that document, with "zur Unterschrift" when it needs
                // signing. Every other case gets the generic plural subject, e.g. one item plus an
                // anamnesis link.
                var subject = items.Count == 0
                    ? (isSie ? "Ihr Anamnesebogen" : "Dein Anamnesebogen")
                    : (items.Count == 1 && anamneseLink == null
                        ? (unsigned.Count == 1 ? $"Dokument zur Unterschrift: {items[0].Title}" : $"Dokument: {items[0].Title}")
                        : (isSie ? "Dokumente für Ihre Behandlung" : "Dokumente für deine Behandlung"));

                var msg = new StringBuilder();
                // The formal greeting uses the full trimmed name; the informal one uses only the
                // first name.
                msg.Append(isSie ? $"Guten Tag {patientName},\n\n" : $"Hallo {patient.Vorname},\n\n");

                if (unsigned.Count > 0)
                {
                    msg.Append(isSie
                        ? (unsigned.Count == 1
                            ? "bitte lesen und unterschreiben Sie das folgende Dokument vorab bequem von zu Hause aus – am Smartphone oder am Computer:\n\n"
                            : "bitte lesen und unterschreiben Sie die folgenden Dokumente vorab bequem von zu Hause aus – am Smartphone oder am Computer:\n\n")
                        : (unsigned.Count == 1
                            ? "bitte lies und unterschreibe das folgende Dokument vorab bequem von zu Hause aus – am Smartphone oder am Computer:\n\n"
                            : "bitte lies und unterschreibe die folgenden Dokumente vorab bequem von zu Hause aus – am Smartphone oder am Computer:\n\n"));
                    msg.Append(Buttons(unsigned)).Append("\n\n");
                }

                if (readOnly.Count > 0)
                {
                    // When signing links come first, the read-only links are introduced as an
                    // addition; otherwise their sentence opens the body.
                    msg.Append(unsigned.Count > 0
                        ? (isSie ? "Zusätzlich zur Information (zum Lesen, Speichern oder Ausdrucken):\n\n" : "Zusätzlich zur Information (zum Lesen, Speichern oder Ausdrucken):\n\n")
                        : (isSie ? "anbei erhalten Sie Informationen zu Ihrer Behandlung (zum Lesen, Speichern oder Ausdrucken):\n\n" : "anbei erhältst du Informationen zu deiner Behandlung (zum Lesen, Speichern oder Ausdrucken):\n\n"));
                    msg.Append(Buttons(readOnly)).Append("\n\n");
                }

                // The validity sentence counts all items across both groups: one item gives the
                // singular, two or more the plural, and none omits it.
                if (items.Count > 0) msg.Append(items.Count == 1 ? "Der Link ist 14 Tage gültig.\n\n" : "Die Links sind 14 Tage gültig.\n\n");

                if (anamneseLink != null)
                {
                    msg.Append(isSie
                        ? (items.Count > 0 ? "Bitte füllen Sie außerdem vorab den Gesundheitsfragebogen aus:\n\n" : "bitte füllen Sie vorab den sicheren Gesundheitsfragebogen aus, damit ich Ihren Termin bestmöglich vorbereiten kann:\n\n")
                        : (items.Count > 0 ? "Bitte fülle außerdem vorab den Gesundheitsfragebogen aus:\n\n" : "bitte fülle vorab den sicheren Gesundheitsfragebogen aus, damit ich deinen Termin bestmöglich vorbereiten kann:\n\n"));
                    // The anamnesis link uses the same [[label|url]] form as the Buttons helper,
                    // with a fixed label.
                    msg.Append($"[[Anamnesebogen ausfüllen|{anamneseLink}]]\n\n");
                }

                msg.Append((isSie ? "Mit freundlichen Grüßen\n" : "Viele Grüße\n") + praxisName);

                // Öffnet das E-Mail-Vorschaufenster mit dem vorbereiteten Entwurf.
                var win = App.Services.GetRequiredService<EmailPreviewWindow>();
                // LoadDraft receives an empty attachment list plus an empty string and null for
                // its last arguments. ShowDialog blocks until the preview closes.
                win.LoadDraft(patient.Id, patient.Email, subject, msg.ToString(), new List<string>(), "", null);
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any failure while composing or showing the mail is reported as a warning instead
                // of propagating.
                AppDialog.Show("Die Links wurden erstellt, das E-Mail-Fenster konnte aber nicht geöffnet werden: " + ex.Message +
                               "\n\nDu kannst die Links in der Liste kopieren.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Each item becomes one [[title|link]] line. "|" and "]" in the title become "/" and
            // ")" so the title cannot end the label or the markup early. For example,
            // "Einwilligung [Akupunktur]" becomes "[[Einwilligung [Akupunktur)|link]]".
            string Buttons(List<ContractRequestInfo> list) =>
                string.Join("\n", list.Select(i => $"[[{i.Title.Replace("|", "/").Replace("]", ")")}|{i.Link}]]"));
        }

        /// <summary>
        /// Gibt die offenstehenden Links standalone in das E-Mail-Entwurfsfenster.
        /// </summary>
        public static void OpenContractReminderEmail(PatientEntity patient, List<ContractRequestInfo> items, PracticeSettingsModel praxis)
        {
            // Does nothing for a missing patient or an empty list, and stops with a hint when no
            // email address exists.
            if (patient == null || items == null || items.Count == 0) return;
            if (string.IsNullOrWhiteSpace(patient.Email))
            {
                AppDialog.Show("Für diesen Patienten ist noch keine E-Mail-Adresse hinterlegt. Du kannst den Link über das Kopieren-Symbol in die Zwischenablage kopieren.",
                    "Keine E-Mail-Adresse", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var salutation = patient.Briefanrede(praxis.StandardAnsprache);
                // The formal body is chosen when the Briefanrede salutation contains "Frau",
                // "Herr" or "geehrte", or when the default is "Sie". A formal salutation therefore
                // forces formal text even with an informal default.
                bool isSie = salutation.Contains("Frau") || salutation.Contains("Herr") || salutation.Contains("geehrte") || praxis.StandardAnsprache == "Sie";
                // Unlike OpenContractEmail, a null practice name falls back to "Deine Praxis".
                var praxisName = !string.IsNullOrWhiteSpace(praxis.Inhaber) ? praxis.Inhaber : praxis.PraxisName ?? "Deine Praxis";
                var unsigned = items.Where(i => i.RequiresSignature).ToList();
                var readOnly = items.Where(i => !i.RequiresSignature).ToList();

                // A single item is named in the subject whether or not it needs signing; more
                // items give a generic reminder subject.
                var subject = items.Count == 1
                    ? $"Erinnerung – Dokument: {items[0].Title}"
                    : (isSie ? "Erinnerung – Offene Dokumente für Ihre Behandlung" : "Erinnerung – Offene Dokumente für deine Behandlung");

                var msg = new StringBuilder();
                msg.Append(salutation).Append("\n\n");
                if (unsigned.Count > 0)
                {
                    msg.Append(isSie
                        ? (unsigned.Count == 1
                            ? "für Ihren kommenden Termin fehlt uns noch Ihre digitale Unterschrift unter dem folgenden Dokument. Bitte lesen und unterschreiben Sie es bequem vorab am Smartphone oder Computer:\n\n"
                            : "für Ihren kommenden Termin fehlen uns noch Ihre digitalen Unterschriften unter den folgenden Dokumenten. Bitte lesen und unterschreiben Sie diese bequem vorab am Smartphone oder Computer:\n\n")
                        : (unsigned.Count == 1
                            ? "für deinen kommenden Termin fehlt uns noch deine digitale Unterschrift unter dem folgenden Dokument. Bitte lies und unterschreibe es bequem vorab am Smartphone oder Computer:\n\n"
                            : "für deinen kommenden Termin fehlen uns noch deine digitalen Unterschriften unter den folgenden Dokumenten. Bitte lies und unterschreibe diese bequem vorab am Smartphone oder Computer:\n\n"));
                    msg.Append(Buttons(unsigned)).Append("\n\n");
                }
                if (readOnly.Count > 0)
                {
                    msg.Append(isSie ? "Weitere Informationen zum Abruf:\n\n" : "Weitere Informationen zum Abruf:\n\n");
                    msg.Append(Buttons(readOnly)).Append("\n\n");
                }
                msg.Append(isSie ? "Herzlichen Dank und freundliche Grüße\n" : "Herzlichen Dank und viele Grüße\n").Append(praxisName);

                var win = App.Services.GetRequiredService<EmailPreviewWindow>();
                win.LoadDraft(patient.Id, patient.Email, subject, msg.ToString(), new List<string>(), "", null);
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                AppDialog.Show("Das Erinnerungs-E-Mail-Fenster konnte nicht geöffnet werden: " + ex.Message,
                    "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            string Buttons(List<ContractRequestInfo> list) =>
                string.Join("\n", list.Select(i => $"[[{i.Title.Replace("|", "/").Replace("]", ")")}|{i.Link}]]"));
        }

        // === EINWILLIGUNGS-AKTIONEN (Kopfzeilen-Kacheln) ===
        [RelayCommand]
        private void ResendContractReminder(ContractRequestInfo? item)
        {
            // Needs a selected patient and a clicked item with a link. The reminder covers every
            // open, linked request of the patient, not only the clicked one. The clicked item is
            // sent alone only when that list is empty.
            if (SelectedPatient == null || item == null || !item.HasLink) return;
            var praxis = GetPraxisSettings();
            var openItems = PatientContractRequests.Where(r => r.IsOpen && r.HasLink).ToList();
            if (openItems.Count == 0) openItems = new List<ContractRequestInfo> { item };
            OpenContractReminderEmail(SelectedPatient, openItems, praxis);
        }

        /// <summary>
        /// Kopiert den offenstehenden Einwilligungs-Link
        /// in die Zwischenablage – zum manuellen Versand.
        /// </summary>
        [RelayCommand]
        private void CopyContractLink(ContractRequestInfo? item)
        {
            // Clipboard access can fail, e.g. while another process holds the clipboard. Such an
            // error ends the command without the confirmation snackbar.
            if (item == null || string.IsNullOrWhiteSpace(item.RequestId)) return;
            try { Clipboard.SetText(item.Link); }
            catch { return; }


            _snackbarService.Show("Link kopiert", "Der Unterschrifts-Link liegt in der Zwischenablage.",
                ControlAppearance.Success, new SymbolIcon(SymbolRegular.Copy24), TimeSpan.FromSeconds(3));
        }

        [RelayCommand]
        private async Task DeleteContractRequestAsync(ContractRequestInfo? item)
        {
            // Entries without a backing note are ignored, and nothing is deleted unless the user
            // answers Yes.
            if (item?.Note == null || SelectedPatient == null) return;
            var warn = item.HasLink ? "Link zurückziehen und Eintrag löschen? Der Patient kann dann nicht mehr unterschreiben." : "Eintrag aus der Liste löschen? (Das unterschriebene PDF bleibt in den Dokumenten.)";
            if (AppDialog.Show(warn, "Löschen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // A linked entry is withdrawn remotely before the local note is deleted. If the remote
            // call throws, the local note and list entry remain.
            if (item.HasLink) await ContractRemoteService.DeleteRemoteAsync(item.RequestId);
            await _databaseService.DeletePatientNoteAsync(item.Note);
            await LoadPatientDataAsync(SelectedPatient.Id);
        }

        /// <summary>
        /// Leaving tab 1 for another tab first runs the unsaved-changes check and then refreshes
        /// the snapshot, so later comparisons start from the current state. This happens only with
        /// a patient selected and prompts not suppressed. _selectedTabIndex is read before
        /// SetProperty, so the check compares against the tab actually being left.
        /// </summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                var oldIndex = _selectedTabIndex;

                // Prüfung: Wenn wir vom Stammdaten/Anamnese-Tab wegwechseln => Prompt zeigen
                if (!_isSuppressingUnsavedPrompt && _selectedPatient != null)
                {
                    if (oldIndex == 1 && value != 1)
                    {
                        CheckAndPromptUnsavedChanges(_selectedPatient);
                        UpdatePatientSnapshot(); // Speichere neuen Stand
                    }
                }

                // Coercion happens after the prompt, so the prompt depends on the requested index.
                // The stored tab can differ from that request, and SetProperty raises a
                // notification only when the coerced value changes.
                value = CoerceTabForPermissions(value);
                SetProperty(ref _selectedTabIndex, value);
            }
        }
    }
}
