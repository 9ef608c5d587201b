/*
 * Finds open invoices whose payment term and last reminder period have run out, and lets the user
 * send each one's next reminder level by e-mail or as one merged PDF for printing.
 * RunAtStartupAsync drives the flow: it loads the practice settings, normalises the stored mode
 * and calls FindCandidatesAsync. It then splits the candidates into a mail group and a post group
 * and shows the selection dialogs through the UI dispatcher before calling SendEmailsAsync or
 * CreatePrintPdfsAsync. Both send paths raise each invoice's ReminderLevel and ReminderSentDate
 * before generating its PDF, so the document carries the new level, and they restore the old
 * values when a step fails. The session flag and the semaphore are static, so every instance
 * shares them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Der Buchhaltungs-Assistent (nur ULTRA): sucht selbstständig überfällige Rechnungen und
    /// schlägt Zahlungserinnerungen bzw. Mahnungen vor – per E-Mail oder als Sammel-PDF zum
    /// Ausdrucken (Postversand). Was versendet wird, verlängert die hinterlegte Frist; was man
    /// ablehnt, kommt beim nächsten Programmstart wieder.
    /// </summary>
    public class DunningAssistantService
    {
        private readonly IDatabaseService _db;
        private readonly ISettingsService _settings;
        private readonly IEmailService _email;
        private readonly IPdfGenerationService _pdf;

        /// <summary>Läuft pro Sitzung nur einmal – wird er weggeklickt, erscheint er beim nächsten
        /// Start erneut (die Frist ist ja noch nicht verlängert).</summary>
        private static bool _ranThisSession;

        /// <summary>
        /// Highest level: FindCandidatesAsync skips invoices already at this level, so NextLevel
        /// never exceeds it, and both name mappings treat 3 through their default arm.
        /// </summary>
        public const int MaxLevel = 3;

        /// <summary>Prüft Mahnungen nie parallel.</summary>
        private static readonly SemaphoreSlim _gate = new(1, 1);

        public DunningAssistantService(IDatabaseService db, ISettingsService settings, IEmailService email, IPdfGenerationService pdf)
        {
            _db = db;
            _settings = settings;
            _email = email;
            _pdf = pdf;
        }

        /// <summary>
        /// Used for the e-mail subject and body; any level other than 1 or 2, including 0 or values
        /// above MaxLevel, maps to "Mahnung".
        /// </summary>
        public static string LevelName(int level) => level switch
        {
            1 => "Zahlungserinnerung",
            2 => "2. Zahlungserinnerung",
            _ => "Mahnung"
        };

        /// <summary>Stufenname für Dateinamen.</summary>
        private static string FileLevelName(int level) => level switch
        {
            1 => "Zahlungserinnerung",
            2 => "Zweite_Erinnerung",
            _ => "Mahnung"
        };

        /// <summary>Findet alle Rechnungen, die jetzt eine Zahlungserinnerung bzw. Mahnung brauchen:
        /// offen, Zahlungsziel abgelaufen, Frist der letzten Erinnerung abgelaufen und höchste
        /// Stufe noch nicht erreicht.</summary>
        public async Task<List<DunningCandidate>> FindCandidatesAsync(PracticeSettingsModel praxis)
        {
            var result = new List<DunningCandidate>();
            var today = DateTime.Today;
            // A non-positive payment term falls back to 14 days, and the reminder period is
            // clamped to at least 1 day, so a setting of 0 cannot make a new level due on the day
            // the last one was sent.
            var ziel = praxis.ZahlungszielTage > 0 ? praxis.ZahlungszielTage : 14;
            var frist = Math.Max(1, praxis.DunningFristTage);

            PatientInvoiceDisplayModel.ApplyPraxisSettings(praxis);

            var invoices = await _db.GetAllInvoicesAsync();
            foreach (var inv in invoices)
            {
                // Canceled, held-back and "Storno" invoices, drafts whose number starts with
                // ENTWURF (any case) and invoices that already have a payment date never become
                // candidates.
                if (inv.IsCanceled || inv.IsZurueckgehalten || inv.Zahlart == "Storno") continue;
                if ((inv.RechnungsNummer ?? string.Empty).StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase)) continue;
                if (inv.ZahlungsDatum.HasValue) continue;

                // The dunning fee counts once the current level has reached the configured fee
                // level and the fee is not waived. Example: gross 100, fee 5 from level 2, invoice
                // at level 2, 40 paid, so open is 100 + 5 - 40 = 65; at level 1 it would be 60.
                var mahngebuehr = inv.ReminderLevel >= praxis.MahngebuehrAbStufe && !inv.IsMahngebuehrErlassen
                    ? praxis.Mahngebuehr : 0m;
                var open = inv.SummeBrutto + mahngebuehr - inv.BetragBezahlt;
                // Fully paid or overpaid invoices are skipped.
                if (open <= 0) continue;

                /// Zahlungsziel noch nicht abgelaufen oder höchste Mahnstufe bereits erreicht.
                var dueDate = inv.RechnungsDatum.Date.AddDays(ziel);
                // The due date must lie strictly before today: an invoice from day 1 with a 14-day
                // term is due on day 15 and first qualifies on day 16.
                if (dueDate >= today || inv.ReminderLevel >= MaxLevel) continue;

                /// Die Frist der letzten Stufe läuft noch – noch nicht mahnen.
                if (inv.ReminderLevel > 0 && (inv.ReminderSentDate ?? today).Date.AddDays(frist) >= today)
                    continue;

                // One database lookup per invoice that is still in the running; an invoice whose
                // patient cannot be loaded is dropped without notice.
                var patient = await _db.GetPatientAsync(inv.PatientId);
                if (patient == null) continue;

                var name = $"{patient.Vorname} {patient.Nachname}".Trim();
                // When first and last name are both blank, the company field is used, then
                // "Unbekannt".
                if (string.IsNullOrWhiteSpace(name)) name = !string.IsNullOrWhiteSpace(patient.Firma) ? patient.Firma : "Unbekannt";

                // NextLevel is the current level plus one, Open includes any fee computed above,
                // and Email is stored trimmed and never null.
                result.Add(new DunningCandidate
                {
                    Invoice = inv,
                    Patient = patient,
                    PatientName = name,
                    Email = (patient.Email ?? string.Empty).Trim(),
                    NextLevel = inv.ReminderLevel + 1,
                    Open = open
                });
            }

            // Oldest invoices first.
            return result.OrderBy(c => c.Invoice.RechnungsDatum).ToList();
        }

        /// <summary>Bequemer Anstoß für den Autostart: läuft pro Sitzung nur einmal.</summary>
        /// <param name="onRemindOnly">Wird im Modus "Nur erinnern" mit der Anzahl der fälligen
        /// Rechnungen aufgerufen.</param>
        public async Task RunAtStartupAsync(Action<int>? onRemindOnly = null)
        {
            // Once a run in this session has passed the licence and permission check, later calls
            // return here at once.
            if (_ranThisSession) return;
            /// Nur einen Lauf gleichzeitig.
            if (!await _gate.WaitAsync(0)) return;
            try
            {
                // Without ULTRA or the accounting permission the session flag stays unset, so a
                // later call in the same session tries again.
                if (!AppSession.IsUltra || !AppSession.Permissions.ViewAccounting) return;
                _ranThisSession = true;

                /// Erst starten, wenn die Oberfläche fertig ist.
                await Task.Delay(TimeSpan.FromSeconds(6));

                var settings = await _settings.LoadSettingsAsync();
                var praxis = settings.Praxis;
                // The stored licence tier is checked as well, case-insensitively; if it does not
                // match, the run ends, but the session flag is already set.
                if (!string.Equals(praxis.LicenseTier?.Trim(), "ULTRA", StringComparison.OrdinalIgnoreCase)) return;
                // An empty mode means "Ask", which shows the e-mail dialog instead of sending
                // directly.
                var mode = string.IsNullOrWhiteSpace(praxis.DunningMode) ? "Ask" : praxis.DunningMode;

                /// Ältere Einstellungen enthalten noch den Text des ComboBoxItems statt des Schlüssels.
                if (mode.Contains("ComboBoxItem:"))
                {
                    // Strips the WPF ComboBoxItem type prefix and maps the remaining caption to
                    // its key. A caption that is not recognised stays as it is and behaves like
                    // Ask for the e-mail step, because only AutoSend, Print, RemindOnly and Off
                    // are tested below.
                    mode = mode.Replace("System.Windows.Controls.ComboBoxItem:", "").Trim();
                    if (mode == "Nur erinnern") mode = "RemindOnly";
                    else if (mode == "Mahnungen automatisch per E-Mail senden") mode = "AutoSend";
                    else if (mode.Contains("Assistent fragt")) mode = "Ask";
                    else if (mode.Contains("Ausdrucken")) mode = "Print";
                    else if (mode == "Nichts tun") mode = "Off";
                }

                if (mode == "Off") return;

                var candidates = await FindCandidatesAsync(praxis);
                // With nothing overdue, no dialog appears.
                if (candidates.Count == 0) return;

                if (mode == "RemindOnly")
                {
                    // RemindOnly only reports the count to the callback and changes no invoice.
                    onRemindOnly?.Invoke(candidates.Count);
                    return;
                }

                /// Ohne SMTP-Zugang geht alles in den Postversand.
                var smtpReady = !string.IsNullOrWhiteSpace(praxis.SmtpServer) && !string.IsNullOrWhiteSpace(praxis.SmtpUser);
                // In Print mode, or without both an SMTP server and an SMTP user, every candidate
                // goes to post. Otherwise candidates with an address go to mail and the rest to
                // post, so each candidate lands in exactly one list.
                var viaMail = mode == "Print" || !smtpReady
                    ? new List<DunningCandidate>() : candidates.Where(c => c.HasEmail).ToList();
                var viaPost = mode == "Print" || !smtpReady
                    ? candidates : candidates.Where(c => !c.HasEmail).ToList();

                // ShowList needs the UI thread, so every window in this method is opened through
                // the application dispatcher.
                var dispatcher = Application.Current.Dispatcher;

                /// 1) Per E-Mail
                if (viaMail.Count > 0)
                {
                    // AutoSend sends to the whole mail list without a dialog. Otherwise the user's
                    // selection is used; a cancelled dialog sends nothing and leaves the deadlines
                    // unchanged, so those invoices come back in the next session.
                    var send = mode == "AutoSend" ? (true, viaMail)
                        : await dispatcher.InvokeAsync(() => ShowList(
                            "Buchhaltungs-Assistent: Zahlungserinnerungen",
                            $"{viaMail.Count} Rechnung(en) sind überfällig. Soll der Assistent die Zahlungserinnerung bzw. Mahnung jetzt per E-Mail versenden? Die Frist wird danach um {Math.Max(1, praxis.DunningFristTage)} Tage verlängert.",
                            viaMail, "Jetzt per E-Mail senden", "Später"));

                    if (send.Item1 && send.Item2.Count > 0)
                    {
                        // Failures are counted, not thrown, and the failed invoices keep their old
                        // level.
                        var (sent, failed) = await SendEmailsAsync(send.Item2, praxis);
                        var msg = $"{sent} Zahlungserinnerung(en)/Mahnung(en) wurden versendet.";
                        if (failed > 0) msg += $"\n{failed} konnten nicht versendet werden (bitte E-Mail-Einstellungen prüfen) und bleiben offen.";
                        dispatcher.Invoke(() => AppDialog.Show(msg, "Buchhaltungs-Assistent", MessageBoxButton.OK, failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information));
                    }
                }

                /// 2) Postversand (PDF)
                if (viaPost.Count > 0)
                {
                    // The text says whether post is the only route or only covers the candidates
                    // that have no e-mail address.
                    var intro = mode == "Print" || !smtpReady
                        ? $"{viaPost.Count} Rechnung(en) sind überfällig. Sollen die Zahlungserinnerungen/Mahnungen als PDF zum Ausdrucken (Postversand) erstellt werden? Die Frist wird danach um {Math.Max(1, praxis.DunningFristTage)} Tage verlängert."
                        : $"Für {viaPost.Count} überfällige Rechnung(en) ist keine E-Mail-Adresse hinterlegt. Sollen die Schreiben als PDF zum Ausdrucken (Postversand) erstellt werden? Die Frist wird danach um {Math.Max(1, praxis.DunningFristTage)} Tage verlängert.";

                    var print = await dispatcher.InvokeAsync(() => ShowList("Buchhaltungs-Assistent: Postversand", intro, viaPost, "PDFs zum Ausdrucken erstellen", "Später"));
                    if (print.Item1 && print.Item2.Count > 0)
                    {
                        // Holds the merged PDF's path, or null when no merged file was produced.
                        var folder = await CreatePrintPdfsAsync(print.Item2, praxis);
                        if (!string.IsNullOrEmpty(folder))
                        {
                            dispatcher.Invoke(() =>
                            {
                                AppDialog.Show("Die Schreiben wurden in einem Dokument zusammengefasst und werden jetzt geöffnet. Du kannst alle gemeinsam drucken. Die Frist wurde verlängert.", "Buchhaltungs-Assistent", MessageBoxButton.OK, MessageBoxImage.Information);
                                try
                                {
                                    // UseShellExecute opens the PDF in the system's default
                                    // viewer; if that fails, the dialog shows the path so the file
                                    // can be found by hand.
                                    Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
                                }
                                catch
                                {
                                    AppDialog.Show("Das Dokument konnte nicht geöffnet werden: " + folder);
                                }
                            });
                        }
                    }
                }
            }
            catch
            {
                /// Der Assistent soll den Start nie stören.
            }
            finally
            {
                // Reached on every way out of the try, including the early returns; only callers
                // that obtained the gate get this far.
                _gate.Release();
            }
        }

        /// <summary>Zeigt die Auswahlliste. Muss auf dem UI-Thread aufgerufen werden.</summary>
        private static (bool Ok, List<DunningCandidate> Selected) ShowList(string title, string intro, List<DunningCandidate> items, string primary, string secondary)
        {
            var win = new DunningAssistantWindow(title, intro, items, primary, secondary);
            // The main window becomes the owner only when it exists, is visible and is not this
            // dialog.
            if (Application.Current.MainWindow != null && Application.Current.MainWindow != win && Application.Current.MainWindow.IsVisible)
                win.Owner = Application.Current.MainWindow;
            var ok = win.ShowDialog() == true;
            // ToList returns a new list apart from the window's collection; callers check Ok
            // before using it.
            return (ok, win.Selected.ToList());
        }

        /// <summary>
        /// Sends one mail per candidate, one after another, and returns the counts; a failing
        /// candidate does not stop the rest.
        /// </summary>
        public async Task<(int Sent, int Failed)> SendEmailsAsync(IEnumerable<DunningCandidate> list, PracticeSettingsModel praxis)
        {
            int sent = 0, failed = 0;

            foreach (var c in list)
            {
                var inv = c.Invoice;
                // The old values let the catch restore the in-memory invoice when any step fails;
                // the database save comes only after the mail has gone out.
                var oldLevel = inv.ReminderLevel;
                var oldDate = inv.ReminderSentDate;
                string? pdfPath = null;
                try
                {
                    var items = await _db.GetInvoiceItemsAsync(inv.Id);

                    /// Stufe schon hier erhöhen, damit die PDF die neue Stufe trägt – fehlschlägt der
                    /// Versand, wird sie unten wieder zurückgenommen.
                    inv.ReminderLevel = c.NextLevel;
                    inv.ReminderSentDate = DateTime.Today;

                    // The PDF is written to the temp folder and, with archive set, also stored
                    // encrypted in the patient's documents. An empty path is turned into an
                    // exception so the catch rolls the level back.
                    pdfPath = await CreateReminderPdfAsync(inv, c.Patient, items, Path.GetTempPath(), archive: true);
                    if (string.IsNullOrEmpty(pdfPath)) throw new InvalidOperationException("PDF konnte nicht erstellt werden.");

                    var levelName = LevelName(c.NextLevel);
                    var subject = $"{levelName} - Rechnung {inv.RechnungsNummer} - {praxis.PraxisName}";
                    // The signature uses the first word of the owner's name, or a team greeting if
                    // no owner is set.
                    var firstName = string.IsNullOrWhiteSpace(praxis.Inhaber) ? "Dein Praxisteam" : praxis.Inhaber.Split(' ')[0];
                    var anrede = c.Patient.Briefanrede(praxis.StandardAnsprache);
                    var isSie = praxis.StandardAnsprache == "Sie";
                    // The payment deadline is today plus the reminder period, at least 1 day; a
                    // period of 10 gives today + 10 days, formatted dd.MM.yyyy.
                    var fristDatum = DateTime.Today.AddDays(Math.Max(1, praxis.DunningFristTage)).ToString("dd.MM.yyyy");

                    // Uses the informal "du" text unless the default form of address is exactly
                    // "Sie".
                    var body = isSie
                        ? $"{anrede}\n\nanbei erhalten Sie die {levelName} zur Rechnung {inv.RechnungsNummer}.\n\nBitte überweisen Sie den offenen Betrag bis spätestens {fristDatum}.\n\nViele Grüße,\n{firstName}"
                        : $"{anrede}\n\nanbei erhältst du die {levelName} zur Rechnung {inv.RechnungsNummer}.\n\nBitte überweise den offenen Betrag bis spätestens {fristDatum}.\n\nViele Grüße,\n{firstName}";

                    // If sending throws, the save below is skipped and the catch restores the old
                    // level and date.
                    await _email.SendEmailAsync(c.Email, subject, body, new List<string> { pdfPath });
                    await _db.SaveInvoiceAsync(inv, items);
                    CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_db, c.Patient.Id);

                    /// In der Kommunikation des Patienten wie eine normale E-Mail hinterlegen; das Attachment
                    /// wurde bereits oben verschlüsselt im Dokumenten-Archiv abgelegt.
                    try
                    {
                        // Logging the mail in the patient's notes is best-effort; an error here
                        // does not count as a failure, since mail and save have already succeeded.
                        await _db.SavePatientNoteAsync(new PatientNoteEntity
                        {
                            PatientId = c.Patient.Id,
                            Kategorie = "E-Mail",
                            Inhalt = System.Text.Json.JsonSerializer.Serialize(new { Subject = subject, Text = body, AttachmentName = Path.GetFileName(pdfPath), HasAttachment = true }),
                            CreatedAt = DateTime.Now
                        });
                    }
                    catch { }

                    sent++;
                }
                catch
                {
                    inv.ReminderLevel = oldLevel;
                    inv.ReminderSentDate = oldDate;
                    failed++;
                }
                finally
                {
                    // The temporary PDF is deleted in every case; the encrypted archive copy
                    // stays.
                    if (!string.IsNullOrEmpty(pdfPath)) { try { File.Delete(pdfPath); } catch { } }
                }
            }

            return (sent, failed);
        }

        /// <summary>Erstellt je Rechnung eine PDF in einem temporären Ordner und fasst sie zu einem
        /// Sammeldokument zum Drucken zusammen; liefert dessen Pfad.</summary>
        public async Task<string?> CreatePrintPdfsAsync(IEnumerable<DunningCandidate> list, PracticeSettingsModel praxis)
        {
            // A GUID-named folder keeps each run's single PDFs apart; if it cannot be created,
            // null is returned before any invoice is touched.
            var tempDir = Path.Combine(Path.GetTempPath(), "SolreTo_Mahnungen_" + Guid.NewGuid().ToString("N"));
            try { Directory.CreateDirectory(tempDir); }
            catch { return null; }

            try
            {
                /// Alte Sammel-PDFs aufräumen.
                foreach (var old in Directory.GetFiles(Path.GetTempPath(), "Mahnungen_Druck_*.pdf"))
                {
                    // Merged print files in the temp folder whose creation time is more than a day
                    // old are deleted; errors here are ignored.
                    if (File.GetCreationTime(old) < DateTime.Now.AddDays(-1))
                    {
                        try { File.Delete(old); } catch { }
                    }
                }
            }
            catch { }

            // Holds, for each PDF that was generated, the invoice, its items, the old level and
            // date, and the file path, for saving or rolling back later.
            var done = new List<(DunningCandidate C, InvoiceEntity Inv, List<InvoiceItemEntity> Items, int OldLevel, DateTime? OldDate, string Path)>();
            try
            {
                foreach (var c in list)
                {
                    var inv = c.Invoice;
                    var oldLevel = inv.ReminderLevel;
                    var oldDate = inv.ReminderSentDate;
                    try
                    {
                        var items = await _db.GetInvoiceItemsAsync(inv.Id);
                        // As in SendEmailsAsync, the level is raised first so the PDF shows it;
                        // these PDFs are not archived.
                        inv.ReminderLevel = c.NextLevel;
                        inv.ReminderSentDate = DateTime.Today;
                        var pdfPath = await CreateReminderPdfAsync(inv, c.Patient, items, tempDir, archive: false);
                        if (string.IsNullOrEmpty(pdfPath)) throw new InvalidOperationException("PDF fehlgeschlagen");
                        done.Add((c, inv, items, oldLevel, oldDate, pdfPath));
                    }
                    catch
                    {
                        inv.ReminderLevel = oldLevel;
                        inv.ReminderSentDate = oldDate;
                    }
                }

                // If no PDF was produced, each invoice has already been rolled back and no merged
                // file exists.
                if (done.Count == 0) return null;

                // The timestamped name matches the cleanup pattern above.
                var mergedPath = Path.Combine(Path.GetTempPath(), $"Mahnungen_Druck_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
                try
                {
                    using var merged = new PdfSharp.Pdf.PdfDocument();
                    foreach (var d in done)
                    {
                        // Import mode allows the pages to be copied into the merged document; they
                        // are appended in the order of the input list.
                        using var part = PdfSharp.Pdf.IO.PdfReader.Open(d.Path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                        for (int i = 0; i < part.PageCount; i++) merged.AddPage(part.Pages[i]);
                    }
                    merged.Save(mergedPath);
                }
                catch
                {
                    /// Zusammenführen ist fehlgeschlagen – die Stufen zurücknehmen.
                    foreach (var d in done)
                    {
                        d.Inv.ReminderLevel = d.OldLevel;
                        d.Inv.ReminderSentDate = d.OldDate;
                    }
                    return null;
                }

                // Invoices are saved only after the merged file exists. The case-insensitive id
                // set refreshes each patient once, even when they have several invoices.
                var refreshPatientIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in done)
                {
                    try
                    {
                        await _db.SaveInvoiceAsync(d.Inv, d.Items);
                        if (!string.IsNullOrWhiteSpace(d.C.Patient.Id))
                            refreshPatientIds.Add(d.C.Patient.Id);
                    }
                    catch
                    {
                        // A failed save restores that invoice's old values, while its pages stay
                        // in the merged file.
                        d.Inv.ReminderLevel = d.OldLevel;
                        d.Inv.ReminderSentDate = d.OldDate;
                    }
                }
                foreach (var patientId in refreshPatientIds)
                    CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_db, patientId);
                return mergedPath;
            }
            finally
            {
                // The single PDFs are removed together with their folder; the merged file lies
                // directly in the temp folder and survives so it can be opened.
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }

        private async Task<string> CreateReminderPdfAsync(InvoiceEntity inv, PatientEntity patient, List<InvoiceItemEntity> items, string targetFolder, bool archive = true)
        {
            // Characters that are invalid in file names are removed from the last name, and a null
            // last name becomes "Patient". Example: level 2, number R-100, name Müller gives
            // Zweite_Erinnerung_R-100_Müller.pdf.
            var safeName = string.Concat((patient.Nachname ?? "Patient").Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)));
            var fileName = $"{FileLevelName(inv.ReminderLevel)}_{inv.RechnungsNummer}_{safeName}.pdf";
            var path = Path.Combine(targetFolder, fileName);

            try
            {
                // Any generator error yields an empty string, which both callers treat as failure.
                await _pdf.GenerateReminderPdfAsync(inv, patient, items, path);
            }
            catch
            {
                return string.Empty;
            }
            // Without archiving, the plain PDF path is returned at once.
            if (!archive) return path;

            try
            {
                // The archive folder is per patient under the user's application data. The PDF is
                // encrypted with the key from ICryptoService into a ".aes" copy, and a document
                // note records only that file name.
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Dokumente", patient.Id);
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                var encryptedFileName = fileName + ".aes";
                var dbKey = App.Services.GetRequiredService<ICryptoService>().RetrieveAndUnprotectDbKey();
                var encPath = Path.Combine(folder, encryptedFileName);
                await FileSecurityHelper.EncryptFileAsync(path, encPath, dbKey);

                await _db.SavePatientNoteAsync(new PatientNoteEntity
                {
                    PatientId = patient.Id,
                    Kategorie = "Dokument",
                    Inhalt = encryptedFileName,
                    CreatedAt = DateTime.Today
                });

                /// Bei ULTRA zusätzlich in die Cloud-Dokumente des Patienten hochladen.
                if (AppSession.IsUltra)
                {
                    try
                    {
                        // The upload sends the encrypted bytes, not the plain PDF.
                        await _db.UploadCloudDocumentAsync(patient.Id, encryptedFileName, await File.ReadAllBytesAsync(encPath));
                    }
                    catch
                    {
                        /// Scheitert der Upload, bleibt die Mahnung im lokalen Archiv.
                    }
                }
            }
            catch { }

            // Archive errors are swallowed, so the caller still gets the plain PDF path even when
            // no encrypted copy was stored.
            return path;
        }
    }
}
