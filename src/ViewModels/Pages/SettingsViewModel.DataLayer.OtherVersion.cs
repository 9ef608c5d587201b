/*
 * Provides the settings page's commands: linking Online-Booking PDFs, contracts and the QR code,
 * editing company profiles, services, price profiles and tags, sending feedback mail, and running
 * import, cleanup and repair jobs against the practice database. Commands that touch the database
 * each open a short-lived context from _db.CreateContext(), so the bound collections and the
 * stored rows change in separate steps. The delete commands for services, tags and price profiles
 * remove the item from the bound list first and then start the database delete without awaiting
 * it. SaveSettingsAsync writes AppSettings, JSON-backed options and every company row in one pass.
 * It stops early on an unwritable DB mode or malformed opening hours. Long jobs switch to the log
 * view and report through a Progress<string> that feeds LogViewModel.LogActivity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ICSharpCode.SharpZipLib.Zip;
using System.Net.Http;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services.Bookings;
using PraxismanagerV2.Services;
using PraxismanagerV2.Services.Auth;
using PraxismanagerV2.Services.Documents;
using PraxismanagerV2.Services.Updates;
using PraxismanagerV2.ViewModels.Backup;
using QRCoder;
using ClosedXML.Excel;
using PraxismanagerV2.Views.Pages;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Returns silently when no embed code exists, so the button can stay enabled. The clipboard
    /// receives the stored string exactly as it is, without trimming.
    /// </summary>
    [RelayCommand]
    private void CopyHtmlIframe()
    {
        if (string.IsNullOrWhiteSpace(OnlineBookingHtmlIframe))
            return;

        Clipboard.SetText(OnlineBookingHtmlIframe);
        SnackbarManager.Instance.ShowSuccess("HTML kopiert", "Website-Code wurde in die Zwischenablage kopiert.");
    }

    /// <summary>
    /// Encodes OnlineBookingLink as a PNG QR code. A missing link produces a warning before any
    /// dialog opens, and cancelling the dialog writes nothing.
    /// </summary>
    [RelayCommand]
    private async Task SaveQrCode()
    {
        if (string.IsNullOrWhiteSpace(OnlineBookingLink))
        {
            SnackbarManager.Instance.ShowWarning("Link fehlt", "Es ist noch kein Buchungslink hinterlegt.");
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = "online-buchung-qr",
            Filter = "PNG-Datei (*.png)|*.png"
        };

        if (dialog.ShowDialog() != true)
            return;

        using var generator = new QRCodeGenerator();
        // Error-correction level Q lets a scanner recover from roughly a quarter of the modules
        // being damaged. The cost is a denser code than levels L or M.
        var data = generator.CreateQrCode(OnlineBookingLink, QRCodeGenerator.ECCLevel.Q);
        var pngQrCode = new PngByteQRCode(data);
        // GetGraphic(12) draws each QR module 12 pixels wide, so the image grows with the length
        // of the link. An existing file at the chosen path is replaced.
        File.WriteAllBytes(dialog.FileName, pngQrCode.GetGraphic(12));
        SnackbarManager.Instance.ShowSuccess("QR-Code gespeichert", $"Gespeichert unter {dialog.FileName}");
    }

    [RelayCommand]
    private void CopyBookingLink()
    {
        // Without a stored link the command does nothing and shows no message.
        if (string.IsNullOrWhiteSpace(OnlineBookingLink))
            return;

        Clipboard.SetText(OnlineBookingLink);
        SnackbarManager.Instance.ShowSuccess("Link kopiert", "Online-Buchungslink wurde in die Zwischenablage kopiert.");
    }

    /// <summary>
    /// Links one PDF to a booking service. The database row is updated first and the bound item
    /// only afterwards, so the UI never shows a path that failed to save. The stored value is the
    /// chosen file's own location, and nothing is copied.
    /// </summary>
    [RelayCommand]
    private async Task UploadOnlineBookingPdfAsync(BookingService item)
    {
        if (item is null)
            return;

        var dialog = new OpenFileDialog
        {
            Filter = "PDF-Dateien (*.pdf)|*.pdf|Alle Dateien (*.*)|*.*"
        };

        if (dialog.ShowDialog() != true)
            return;

        using var db = _db.CreateContext();
        var dbService = await db.BookingServices.Include(s => s.ContractRefs).FirstOrDefaultAsync(s => s.Id == item.Id);
        // The service may have been removed from the database since the list was loaded. In that
        // case the choice is dropped without a message.
        if (dbService is null)
            return;

        dbService.PdfPath = dialog.FileName;
        await db.SaveChangesAsync();

        item.PdfPath = dialog.FileName;
        SnackbarManager.Instance.ShowSuccess(
            "PDF verknüpft",
            "Die PDF wird beim Versand von Terminen dieser Leistung automatisch beigefügt.",
            item.CompanyId);
    }

    /// <summary>
    /// Links one or more contract files to a booking service by appending BookingContractRef rows
    /// after the existing ones, then refreshes the bound item from the saved rows.
    /// </summary>
    [RelayCommand]
    private async Task AddBookingContractsAsync(BookingService item)
    {
        if (item is null)
            return;

        var dialog = new OpenFileDialog
        {
            Filter = "PDF-Dateien (*.pdf)|*.pdf|Alle Dateien (*.*)|*.*",
            Multiselect = true
        };

        if (dialog.ShowDialog() != true)
            return;

        // Paths that no longer exist are dropped. If none remain, the command ends before a
        // context is opened.
        var sourcePaths = dialog.FileNames.Where(File.Exists).ToList();
        if (sourcePaths.Count == 0)
            return;

        using var db = _db.CreateContext();
        var dbService = await db.BookingServices.Include(s => s.ContractRefs).FirstOrDefaultAsync(s => s.Id == item.Id);
        if (dbService is null)
            return;

        // New refs continue after the highest existing SortOrder, not after the count. For
        // example, existing orders 0, 1, 4 give the new files 5 and 6; a service with no refs
        // starts at 0.
        var sortOrder = dbService.ContractRefs.Count == 0 ? 0 : dbService.ContractRefs.Max(r => r.SortOrder) + 1;
        foreach (var sourcePath in sourcePaths)
        {
            // The label is the file name without its extension, so 'Vertrag A.pdf' is listed as
            // 'Vertrag A'. The path points at the chosen file in place.
            dbService.ContractRefs.Add(new BookingContractRef
            {
                Label = System.IO.Path.GetFileNameWithoutExtension(sourcePath),
                PdfPath = sourcePath,
                SortOrder = sortOrder++
            });
        }

        await db.SaveChangesAsync();

        // The bound list is rebuilt from the tracked entity after saving. It then holds the saved
        // rows with their database Ids, ordered by SortOrder, instead of the pre-save copy.
        item.ContractRefs.Clear();
        foreach (var saved in dbService.ContractRefs.OrderBy(r => r.SortOrder))
            item.ContractRefs.Add(saved);

        SnackbarManager.Instance.ShowSuccess(
            "Vertrag verknüpft",
            "Die Vertragsdatei wird beim Klient-Einladen automatisch beigefügt.");
    }

    /// <summary>
    /// Removes a contract from CurrentService's bound list, then deletes the row found by primary
    /// key. An Id that no longer exists leaves the database untouched.
    /// </summary>
    [RelayCommand]
    private async Task RemoveBookingContractAsync(BookingContractRef? item)
    {
        if (item is null)
            return;

        // The comparison with true also covers a null CurrentService; in that case only the
        // database delete runs.
        if (CurrentService?.ContractRefs.Contains(item) == true)
            CurrentService.ContractRefs.Remove(item);

        using var db = _db.CreateContext();
        var dbRef = await db.Set<BookingContractRef>().FindAsync(item.Id);
        if (dbRef is not null)
        {
            db.Set<BookingContractRef>().Remove(dbRef);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Clears only the stored PdfPath, first in the database and then on the bound item. The PDF
    /// file itself stays where it is.
    /// </summary>
    [RelayCommand]
    private async Task RemoveOnlineBookingPdfAsync(BookingService item)
    {
        if (item is null)
            return;

        using var db = _db.CreateContext();
        var dbService = await db.BookingServices.FindAsync(item.Id);
        if (dbService is null)
            return;

        dbService.PdfPath = null;
        await db.SaveChangesAsync();

        item.PdfPath = null;
    }

    /// <summary>
    /// Appends every chosen file that still exists. Choosing the same file twice adds it twice,
    /// because no duplicate check is made.
    /// </summary>
    [RelayCommand]
    private void AddFeedbackAttachments()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Alle Dateien (*.*)|*.*",
            Multiselect = true
        };

        if (dialog.ShowDialog() != true) return;

        foreach (var path in dialog.FileNames)
        {
            // A path can vanish between the dialog closing and this check; such entries are
            // skipped instead of failing.
            if (!File.Exists(path)) continue;
            FeedbackAttachments.Add(new FeedbackAttachmentItem(path));
        }
    }

    [RelayCommand]
    private void RemoveFeedbackAttachment(FeedbackAttachmentItem? item)
    {
        if (item is null) return;
        FeedbackAttachments.Remove(item);
    }

    /// <summary>
    /// Acts only when the main window is the application's own MainWindow type; otherwise the
    /// command has no effect.
    /// </summary>
    [RelayCommand]
    private void PickThemeColor()
    {
        if (System.Windows.Application.Current.MainWindow is PraxismanagerV2.MainWindow mw)
            mw.ToggleThemeColorPicker();
    }

    /// <summary>
    /// Writes the page's settings in a fixed order: AppSettings flags, penalty flags, DB mode,
    /// online-booking JSON, waitlist, opening hours, company rows, SMTP password, then a final
    /// AppSettings.SaveAsync. The two early returns stop all later steps, but values assigned or
    /// saved before them stay in effect.
    /// </summary>
    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        AppSettings.Instance.PatientMode = IsPatientMode;
        AppSettings.Instance.DisplayNameWorkspaceEntries = DisplayNameWorkspaceEntries;
        // Hub-Update-Kanal (System-Toggle in Arbeitsplatz-Einstellungen)
        var newChannel = IncludePrereleaseUpdates ? "beta" : "stable";
        // The update channel is saved at once, and only when it changed, independent of the
        // SaveAsync call further down.
        if (AppSettings.Instance.UpdateChannel != newChannel)
        {
            AppSettings.Instance.UpdateChannel = newChannel;
            AppSettings.Instance.Save();
        }
        AppSettings.Instance.PatientMode = IsPatientMode;
        AppSettings.Instance.DisplayNameWorkspaceEntries = DisplayNameWorkspaceEntries;

        // Pro-Option Strafen-Flag schreiben.
        await AppSettings.Instance.SetPenaltyFlagsForAllOptionsAsync(PenaltyFlagsByOption);

        // DB Mode
        var selectedMode = DbModeItems.FirstOrDefault(i => i.IsSelected);
        // When no mode item is selected, the stored DB mode is left as it is.
        if (selectedMode != null)
        {
            // A failed write ends the whole save here, before JSON settings, opening hours or
            // company rows are touched.
            if (!AppSettings.Instance.SaveDbModeRaw(selectedMode.Mode))
            {
                SnackbarManager.Instance.ShowError("Fehler", "Speicherort nicht beschreibbar. Prüfen Sie Berechtigungen.");
                return;
            }
        }

        // Online-Booking (iframe-WebView + Widget) + Warteliste — alles in appsettings.json,
        // also auch im SQLite-Einzelplatz-Modus speicherbar (über das bestehende DB-Modus-Popup
        // lässt sich der Modus ohne Neustart umschalten).
        await SaveOnlineBookingSettingsToJsonAsync();
        WaitlistAutoOffersDaysToJsonOnly(WaitlistAutoOffersDays);

        // Nominatim-Mail (für Adress-Fallback aus Mail-Body)
        AppSettings.Instance.NominatimEmail = string.IsNullOrWhiteSpace(NominatimEmail)
            ? null
            : NominatimEmail.Trim();

        // Öffnungszeiten (Branding).
        for (int i = 0; i < DayHoursItems.Count && i < AppSettings.WeekdayKeys.Length; i++)
        {
            // Each entry is trimmed. An empty entry is allowed and means full availability; any
            // other text must pass IsValidDayHoursString.
            var entered = (DayHoursItems[i].Text ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(entered) && !IsValidDayHoursString(entered))
            {
                // The error names the first invalid day and ends the save, so no company row is
                // written in that run.
                SnackbarManager.Instance.ShowError("Hinweis",
                    $"'{DayHoursItems[i].Day}': Format ungültig. Erwartet: '08:00-16:00' "
                    + $"oder '09:00-13:00 / 15:00-19:00' (optional '(S)' am Ende für Sommerzeit). "
                    + $"Zeit leer lassen für volle Auslastung.");
                return;
            }
            // Entries are paired with weekdays by position, so DayHoursItems must follow the order
            // of AppSettings.WeekdayKeys. The loop stops at the shorter of the two.
            WorkingHoursByDay[AppSettings.WeekdayKeys[i]] = NormalizeDayHoursString(entered);
        }
        // Reached only when every entered day passed validation. After a failure, earlier days are
        // changed in WorkingHoursByDay in memory but are not passed to this call.
        SaveWorkingHoursByDay();

        // ProfileLogoFile → WebPath konvertieren und ggf. in Admin-Firma spiegeln
        string? resolvedLogoWebPath = null;
        string? logoError = null;
        if (!string.IsNullOrWhiteSpace(ProfileLogoFile))
        {
            // A failed logo conversion is reported but does not stop the save. resolvedLogoWebPath
            // then stays null, and the stored logo path is kept below.
            logoError = TryConvertLogoToWebp(ProfileLogoFile, ProfileCompanyId, out resolvedLogoWebPath);
            if (logoError != null)
            {
                SnackbarManager.Instance.ShowError("Logo-Fehler", $"Einstellungen gespeichert, Logo nicht: {logoError}");
            }
        }

        // One context serves both the company loop and the MutateInDbAsync callback, so the
        // booking-profile merge sees the entities changed in the loop.
        using var db = _db.CreateContext();

        // Alle Profile aus Memory als Company-Entities übernehmen
        foreach (var p in ZusatzProfile)
        {
            // Companies are matched by Id. A profile without a row yields a new Company that is
            // added; otherwise the tracked row is changed in place.
            var existing = await db.Companies.FirstOrDefaultAsync(c => c.Id == p.Id);
            var entity = existing ?? new Company();
            entity.Name = p.Name.Trim();
            // Optional text fields are trimmed, and blank ones are stored as null, so both '' and
            // '   ' clear the column.
            entity.StreetHouse = string.IsNullOrWhiteSpace(p.AddressLine1) ? null : p.AddressLine1.Trim();
            entity.PostalCode = string.IsNullOrWhiteSpace(p.PostalCode) ? null : p.PostalCode.Trim();
            entity.City = string.IsNullOrWhiteSpace(p.City) ? null : p.City.Trim();
            entity.TaxId = string.IsNullOrWhiteSpace(p.TaxId) ? null : p.TaxId.Trim();
            entity.Email = string.IsNullOrWhiteSpace(p.Email) ? null : p.Email.Trim();
            entity.Phone = string.IsNullOrWhiteSpace(p.Phone) ? null : p.Phone.Trim();
            // The IBAN is trimmed, stripped of spaces and upper-cased, so ' de12 3456 7890 '
            // becomes 'DE1234567890'. The BIC is only trimmed and upper-cased, so inner spaces
            // stay.
            entity.Iban = string.IsNullOrWhiteSpace(p.Iban) ? null : p.Iban.Trim().Replace(" ", "").ToUpperInvariant();
            entity.Bic = string.IsNullOrWhiteSpace(p.Bic) ? null : p.Bic.Trim().ToUpperInvariant();
            entity.BankName = string.IsNullOrWhiteSpace(p.BankName) ? null : p.BankName.Trim();
            entity.AccountHolder = string.IsNullOrWhiteSpace(p.AccountHolder) ? null : p.AccountHolder.Trim();
            entity.PaymentSlipsEnabled = p.PaymentSlipsEnabled;
            entity.PaymentSlipNoteTemplate = string.IsNullOrWhiteSpace(p.PaymentSlipNoteTemplate) ? null : p.PaymentSlipNoteTemplate.Trim();
            entity.SmtpHost = string.IsNullOrWhiteSpace(p.SmtpHost) ? null : p.SmtpHost.Trim();
            // A port of 0 or below is stored as null instead of as a port number.
            entity.SmtpPort = p.SmtpPort > 0 ? p.SmtpPort : null;
            entity.MailEnabled = p.MailEnabled;
            entity.ShowHealthInsuranceFields = p.MustShowsHealthInsuranceFields;
            // Firebase pro Firma: Projekt-ID/Key werden am BookingProfil hinterlegt.
            // Nur überschreiben, wenn das Profil nicht aktiv im Bearbeitungs-Form ist
            // (sonst wird das Firebase-Feld via UpdateCurrentProfileBookingFromForm
            // direkt geschrieben). So gehen Drittmandanten-Eingaben nicht verloren.
            if (p.Id != ProfileSelectedCompanyId)
            {
                // Unlike the project ID, the API key is stored without trimming.
                entity.FirebaseDatabaseId = string.IsNullOrWhiteSpace(p.BookingProfil.FirebaseProjektId)
                    ? null : p.BookingProfil.FirebaseProjektId.Trim();
                entity.FirebaseApiKey = string.IsNullOrWhiteSpace(p.BookingProfil.FirebaseApiKey)
                    ? null : p.BookingProfil.FirebaseApiKey;
            }
            // Nur überschreiben wenn gerade ein Upload stattfand; sonst bleibt der vorhandene Pfad bestehen
            if (p.Id == ProfileSelectedCompanyId && resolvedLogoWebPath != null)
            {
                entity.LogoWebPath = resolvedLogoWebPath;
            }
            else
            {
                // Without a new upload, a blank profile path falls back to the row's stored path,
                // so an empty field never erases the saved logo. For a new company existing is
                // null and the path stays null.
                entity.LogoWebPath = string.IsNullOrWhiteSpace(p.LogoWebPath) ? existing?.LogoWebPath : p.LogoWebPath.Trim();
            }

            // Update marks every mapped property as modified, so all columns of an existing
            // company are written, not only the changed ones.
            if (existing is null)
                db.Companies.Add(entity);
            else
                db.Companies.Update(entity);
        }

        // Online-Booking "BookingProfil" liegt pro Firma im Company-Datensatz.
        // ApplyBookingProfile schreibt die geladenen Werte in entity.BookingProfil
        // (in-memory, ohne INSERT), hier die Änderungen mit der DB-Kopie des
        // Firmensatzes zusammenführen und speichern.
        var currentProfile = ZusatzProfile.FirstOrDefault(z => z.Id == ProfileSelectedCompanyId);
        // The form's booking fields are copied into the selected profile before the merge, so
        // ApplyBookingProfileAsync sees the latest input.
        if (currentProfile != null)
        {
            UpdateCurrentProfileBookingFromForm(currentProfile);
        }
        await MutateInDbAsync(db, async c =>
        {
            // Companies without a matching in-memory profile are left as they are.
            var target = ZusatzProfile.FirstOrDefault(z => z.Id == c.Id);
            if (target is null) return;
            await ApplyBookingProfileAsync(db, c, target);
        });

        // SMTP-Passwort pro Firma: pro Profil prüfen
        foreach (var p in ZusatzProfile)
        {
            // Only the selected company's password is cleaned and stored; other profiles keep
            // whatever was saved for them before.
            if (p.Id != ProfileSelectedCompanyId)
                continue;
            // If the input contains four letter groups of four joined by hyphens, only that group
            // is kept. For example, '  abcd-efgh-ijkl-mnop (neu) ' becomes 'abcd-efgh-ijkl-mnop'.
            var pwMatch = System.Text.RegularExpressions.Regex.Match(p.SmtpPassword.Trim(), @"[A-Za-z]{4}-[A-Za-z]{4}-[A-Za-z]{4}-[A-Za-z]{4}");
            // Without such a group all whitespace is removed, so 'ab cd ef' becomes 'abcdef'.
            var cleanedPw = pwMatch.Success ? pwMatch.Value : System.Text.RegularExpressions.Regex.Replace(p.SmtpPassword.Trim(), @"\s+", "");
            if (cleanedPw != p.SmtpPassword.Trim())
            {
                p.SmtpPassword = cleanedPw;
                // The notice is shown only when a username is set, although the cleaned password
                // is stored either way.
                if (!string.IsNullOrWhiteSpace(p.SmtpUsername))
                    SnackbarManager.Instance.ShowError("Hinweis", "Hinweis: Leerzeichen aus dem Passwort entfernt.");
            }
            // The password is stored through AppSettings under the company Id, not in the Company
            // row.
            AppSettings.Instance.SaveCompanySmtpPassword(p.Id, cleanedPw);
        }

        // Auto-Update & Zeitformat (speichern, ohne App-Neustart)
        AppSettings.Instance.AutoUpdateEnabled = AutoUpdateEnabled;
        // Only the two literal values '24h' and '12h' are written.
        AppSettings.Instance.TimeFormat = IsTimeFormat24h ? "24h" : "12h";

        // SMTP Auswahl — Kompatibilität: SelectedSmtpProfile nur setzen wenn weiterhin in Liste.
        var activeSmtp = Company?.SmtpCredentials.FirstOrDefault(c => c.Host == SmtpHost && c.Port == SmtpPort);
        // The selected SMTP profile changes only when a credential with exactly the current host
        // and port exists; otherwise the previous selection stays.
        if (activeSmtp != null)
            AppSettings.Instance.SelectedSmtpProfile = activeSmtp.Profile;

        // A blank project ID is stored as null; otherwise it is trimmed.
        AppSettings.Instance.ExamSetUploadFirebaseProjectId =
            string.IsNullOrWhiteSpace(ExamSetUploadFirebaseProjectId) ? null : ExamSetUploadFirebaseProjectId.Trim();
        AppSettings.Instance.ExamSetUploadEnabled = ExamSetUploadEnabled;
        AppSettings.Instance.ExamSetUploadTeilkritikEnabled = ExamSetUploadTeilkritikEnabled;

        // Status beim Start abfragen
        AppSettings.Instance.FetchStatusOnStartup = FetchStatusOnStartup;
        AppSettings.Instance.AllowPermissionlessLogin = AllowPermissionlessLogin;
        AppSettings.Instance.RememberLogin = RememberLogin;
        AppSettings.Instance.BiometricAuthEnabled = BiometricAuthEnabled;
        AppSettings.Instance.BiometricUnlockBehavior = BiometricUnlockBehavior;
        AppSettings.Instance.BiometricRequireForBackup = BiometricRequireForBackup;
        // AVV pro Drittmandant:
        // - null / leer / "eigene Praxis"? dann AppSettings auf "" zurück und nichts persistieren (= eigene Praxis)
        // - sonst AVV Pro Drittmandant für die aktuell gewählte Firma in der auth-DB persistieren,
        //   und AppSettings.AvvForeignCompanyId/Text in-memory auf den resolvierten Wert setzen.
        SaveAvvForeignCompanyFromUi();

        AppSettings.Instance.MybookingUrl = MybookingUrl?.Trim().Trim('/') ?? "";

        // Runs after all AppSettings assignments above, so each of them is already set when the
        // save happens.
        await AppSettings.Instance.SaveAsync();

        // Firmenmodus immer an (BuchungSeite- und Online-Booking-WebView).
        AppSettings.Instance.CompanyWebMode = true;
        // Der Webserver muss nach CompanyWebMode ggf. neu starten; das passiert
        // kurz nach dem Settings-Save im Hintergrund (siehe unten).

        List<string> serverLogLines = new();
        // This reads the view model's own CompanyWebMode member, not the AppSettings flag assigned
        // just above.
        if (CompanyWebMode)
        {
            // Started without awaiting. The success snackbar below therefore appears before the
            // server is ready, and a start failure arrives later as a separate error.
            _ = Task.Run(async () =>
            {
                try
                {
                    // serverLogLines is replaced by the list that StartAsync returns; the initial
                    // empty list is used only if the start throws first.
                    serverLogLines = await _companyWebServer.StartAsync();
                    _companyWebServer.LogEvent(LocationId, $"Webserver bereit auf Port {AppSettings.Instance.CompanyWebPort}");
                    // All startup lines are joined into one log entry. Dispatcher.Invoke runs it
                    // on the UI thread, because this lambda runs on a pool thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        _companyWebServer.LogEvent(LocationId, string.Join("  |  ", serverLogLines)));
                }
                catch (Exception ex)
                {
                    // Marshalled to the UI thread because this catch runs on a pool thread and the
                    // snackbar is UI.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        SnackbarManager.Instance.ShowError("Webserver-Fehler",
                            $"Webserver konnte nicht gestartet werden:\n{ex.Message}"));
                }
            });
        }

        // The WebP note appears only when a new logo was converted without error; a failed
        // conversion already showed its own error above.
        SnackbarManager.Instance.ShowSuccess("Gespeichert", logoError == null && resolvedLogoWebPath != null
            ? "Einstellungen gespeichert. Logo als WebP optimiert."
            : "Einstellungen wurden gespeichert.");
    }

    /// <summary>
    /// Creates the service with a fresh Guid and a default name; the database insert runs without
    /// being awaited.
    /// </summary>
    [RelayCommand]
    private void AddLeistung()
    {
        var leistung = new LeistungItem { Id = Guid.NewGuid(), Name = "Neue Leistung" };
        // The item appears in Leistungen only after the row is saved, so a failing insert leaves
        // the list unchanged.
        _ = AddLeistungAsync(leistung);
    }

    private async Task AddLeistungAsync(LeistungItem leistung)
    {
        using var db = _db.CreateContext();
        db.Leistungen.Add(leistung);
        await db.SaveChangesAsync();
        Leistungen.Add(leistung);
    }

    /// <summary>
    /// Removes the service from the bound list at once, starts the database delete in the
    /// background, and then runs a delayed second check.
    /// </summary>
    [RelayCommand]
    private void DeleteLeistung(LeistungItem? item)
    {
        if (item is null) return;
        Leistungen.Remove(item);
        _ = DeleteLeistungAsync(item.Id);

        // Sicherung: falls durch Doppel-Events weiterhin im DB, sofort erneut loeschen.
        _ = Task.Run(async () =>
        {
            // The 250 ms wait lets a second event that re-added the item settle before the list
            // and the database are checked again.
            await Task.Delay(250);

            // The list is changed through the dispatcher because this code runs on a pool thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (Leistungen.Any(l => l.Id == item.Id))
                    Leistungen.Remove(item);
            });

            await EnsureLeistungNotInDbAsync(item.Id);
        });
    }

    /// <summary>
    /// Deletes by Id in two stages and never lets an exception reach the fire-and-forget caller.
    /// </summary>
    private async Task DeleteLeistungAsync(Guid id)
    {
        try
        {
            using var db = _db.CreateContext();
            // ExecuteDeleteAsync issues one DELETE without loading the entity; no matching row is
            // not an error.
            await db.Leistungen.Where(l => l.Id == id).ExecuteDeleteAsync();
        }
        catch
        {
            // Any failure of the bulk delete falls back to loading and removing the tracked
            // entity. A second failure is swallowed.
            try
            {
                using var db = _db.CreateContext();
                var entity = await db.Leistungen.FirstOrDefaultAsync(l => l.Id == id);
                if (entity != null) { db.Leistungen.Remove(entity); await db.SaveChangesAsync(); }
            }
            catch { }
        }
    }

    /// <summary>
    /// The new partner exists only in the bound Partners collection; this command writes no
    /// database row.
    /// </summary>
    [RelayCommand]
    private void AddPartner()
    {
        var partner = new PartnerItem { Name = "Neuer Partner", MainProcedure = "IKP" };
        Partners.Add(partner);
    }

    [RelayCommand]
    private void DeletePartner(PartnerItem? item)
    {
        // Only the bound collection changes; no database call is made.
        if (item is not null) Partners.Remove(item);
    }

    [RelayCommand]
    private void AddPatientTag()
    {
        // Adds the tag to PatientTags only; no database row is written here.
        PatientTags.Add(new TagItem { Name = "Neu" });
    }

    [RelayCommand]
    private void DeletePatientTag(TagItem? item)
    {
        if (item is null) return;
        PatientTags.Remove(item);
        // The list changes at once, and the database delete runs in the background without being
        // awaited.
        _ = DeletePatientTagAsync(item.Id);
    }

    /// <summary>
    /// Inserts a price profile in its own context; the bound PriceProfiles collection is not
    /// touched here.
    /// </summary>
    private async Task AddPriceProfileAsync(PriceProfileModel profile)
    {
        using var db = _db.CreateContext();
        db.PriceProfiles.Add(profile);
        await db.SaveChangesAsync();
    }

    // Delete global — ExecuteDeleteAsync nach DB-Sync
    [RelayCommand]
    private void DeletePriceProfile(PriceProfileModel? item)
    {
        if (item is null) return;
        PriceProfiles.Remove(item);
        _ = DeletePriceProfileAsync(item.Id);
    }

    /// <summary>
    /// Uses the same two-stage delete as DeleteLeistungAsync, with FindAsync by primary key in the
    /// fallback and every exception swallowed.
    /// </summary>
    private async Task DeletePriceProfileAsync(int id)
    {
        try { using var db = _db.CreateContext(); await db.PriceProfiles.Where(p => p.Id == id).ExecuteDeleteAsync(); }
        catch
        {
            try
            {
                using var db = _db.CreateContext();
                var e = await db.PriceProfiles.FindAsync(id);
                if (e != null) { db.PriceProfiles.Remove(e); await db.SaveChangesAsync(); }
            }
            catch { }
        }
    }

    /// <summary>
    /// Creates the company row for a profile only when its Id is not yet stored, copying fields
    /// without trimming. For an existing row nothing is written and the booking profile is not
    /// reapplied.
    /// </summary>
    private async Task AddZusatzProfilAsync(StammdatenProfil profil)
    {
        using var db = _db.CreateContext();
        var exists = await db.Companies.AnyAsync(c => c.Id == profil.Id);
        if (!exists)
        {
            // The cast to int? makes MaxAsync return null on an empty table instead of throwing.
            // The first company therefore gets SortOrder 0, and later ones get max + 1 (existing
            // 0, 1, 2 gives 3).
            var maxSort = await db.Companies.MaxAsync(c => (int?)c.SortOrder) ?? -1;
            db.Companies.Add(new Company
            {
                Id = profil.Id,
                Name = profil.Name,
                StreetHouse = profil.AddressLine1,
                PostalCode = profil.PostalCode,
                City = profil.City,
                TaxId = profil.TaxId,
                Email = profil.Email,
                Phone = profil.Phone,
                Iban = profil.Iban,
                Bic = profil.Bic,
                BankName = profil.BankName,
                AccountHolder = profil.AccountHolder,
                PaymentSlipsEnabled = profil.PaymentSlipsEnabled,
                PaymentSlipNoteTemplate = profil.PaymentSlipNoteTemplate,
                SmtpHost = profil.SmtpHost,
                SmtpPort = profil.SmtpPort > 0 ? profil.SmtpPort : null,
                MailEnabled = profil.MailEnabled,
                ShowHealthInsuranceFields = profil.MustShowsHealthInsuranceFields,
                LogoWebPath = profil.LogoWebPath,
                SortOrder = maxSort + 1,
            });
            // Saved before ApplyBookingProfileAsync, so the row it receives below already exists
            // in the database.
            await db.SaveChangesAsync();

            // The query returns the entity this context already tracks from the Add above.
            await ApplyBookingProfileAsync(db, db.Companies.First(c => c.Id == profil.Id), profil);
        }
    }

    /// <summary>
    /// Hides a company by setting IsDeleted after a confirmation whose text depends on how many
    /// patients belong to it. Patient rows are not touched.
    /// </summary>
    [RelayCommand]
    private async Task DeleteZusatzProfilAsync(StammdatenProfil? profil)
    {
        if (profil is null) return;

        // Bestimme zuerst, ob am Company-Satz überhaupt Patienten hängen.
        int hiddenCount;
        // The count uses its own context, which is disposed before the dialog opens, so no context
        // stays open while the user decides.
        using (var db = _db.CreateContext())
        {
            hiddenCount = await db.Patients.AsNoTracking()
                .CountAsync(p => p.CompanyId == profil.Id);
        }

        // Firma nicht hart loeschen, sondern per Company.IsDeleted ausblenden;
        // die Patienten-Rows bleiben mit ihrer CompanyId erhalten.
        var msg = hiddenCount > 0
            ? $"Firma „{profil.Name}\u201c wirklich ausblenden? Die {hiddenCount} Patienten bleiben im Archiv (nicht in Online-Buchungs-/Gutachten-Listen sichtbar), können aber wieder eingesehen werden."
            : $"Firma „{profil.Name}\u201c wirklich ausblenden? Zeichnet keinen Firmennamen mehr als Exportquelle auf.";

        // The primary button is labelled 'Aushängen', and only that choice continues.
        var dialog = new Services.ContentDialogService { DialogHost = AppServices.MessageDialogHost }.BuildMessageDialog(
            "Firma ausblenden", msg, "Aushängen", "Behalten");
        // Any result other than Primary, including closing the dialog, cancels without changes.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        using var db2 = _db.CreateContext();
        // ExecuteUpdateAsync sets IsDeleted directly in the database without loading the row. The
        // profile leaves the bound list only after that update returns.
        await db2.Companies.Where(c => c.Id == profil.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.IsDeleted, true));
        ZusatzProfile.Remove(profil);
    }

    /// <summary>
    /// Opens an image picker and passes the chosen file to SetProfileLogo; cancelling changes
    /// nothing.
    /// </summary>
    [RelayCommand]
    private void SelectLogo()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Bilder|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Alle Dateien|*.*",
            Title = "Logo auswählen"
        };
        if (dialog.ShowDialog() == true)
            SetProfileLogo(dialog.FileName);
    }

    /// <summary>
    /// Works exactly like SelectLogo, with the same filter and the same SetProfileLogo call.
    /// </summary>
    [RelayCommand]
    private void SelectProfilLogo()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Bilder|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Alle Dateien|*.*",
            Title = "Logo auswählen"
        };
        if (dialog.ShowDialog() == true)
            SetProfileLogo(dialog.FileName);
    }

    [RelayCommand]
    private void DeleteProfilLogo()
    {
        try
        {
            // The editor's selection takes precedence over the active company, matching the Id
            // used for the settings write below.
            var profile = ZusatzProfile.FirstOrDefault(z => z.Id == (ProfileEditorSelectedCompanyId ?? ProfileSelectedCompanyId));
            // When no profile matches, the page-level ProfileLogoWebPath is used to find the file
            // on disk.
            var path = profile?.LogoWebPath ?? ProfileLogoWebPath;
            var absolutePath = ResolveLogoAbsolutePath(path);
            // A blank or non-existent path skips the file delete, but every in-memory reference
            // and the stored setting are still cleared.
            if (!string.IsNullOrWhiteSpace(absolutePath) && File.Exists(absolutePath))
                File.Delete(absolutePath);

            long deletedCompanyId = ProfileEditorSelectedCompanyId ?? ProfileSelectedCompanyId;
            ProfileLogoFile = null;
            ProfileLogoWebPath = null;
            ProfileLogoImage = null;
            if (profile != null)
                profile.LogoWebPath = null;
            // Writing null under this company Id clears the stored logo path for that company
            // only.
            AppSettings.Instance.WriteCompanyLogoWebPath(deletedCompanyId, null);

            SnackbarManager.Instance.ShowSuccess("Logo", "Logo entfernt. Ohne Hochladen bleibt der Platzhalter sichtbar.");
        }
        catch (Exception ex)
        {
            // A failure, for example a locked file, is shown as an error. Fields not yet cleared
            // keep their values.
            SnackbarManager.Instance.ShowError("Logo-Löschung fehlgeschlagen", ex.Message);
        }
    }

    /// <summary>
    /// Stores the chosen service-account JSON path and then runs FirebaseTest without awaiting it.
    /// </summary>
    [RelayCommand]
    private void SelectFirebaseKey()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JSON|*.json|Alle Dateien|*.*",
            Title = "Service Account auswählen"
        };
        if (dialog.ShowDialog() == true)
        {
            FirebaseKeyFilePath = dialog.FileName;
            // The test starts without awaiting, so the dialog closes at once and the results
            // arrive later.
            _ = FirebaseTest();
        }
    }

    /// <summary>
    /// The two template commands differ only in the type label passed to AddDocTemplate.
    /// </summary>
    [RelayCommand]
    private void AddBehandlungsvertragTemplate() => AddDocTemplate("Behandlungsvertrag");

    [RelayCommand]
    private void AddDatenschutzTemplate() => AddDocTemplate("Datenschutz");

    /// <summary>
    /// Adds a template entry that points at the chosen file in place, tagged with the company from
    /// ActiveOnlineBookingCompanyId. Cancelling adds nothing, and no file is copied.
    /// </summary>
    private void AddDocTemplate(string type)
    {
        var dlg = new OpenFileDialog
        {
            Title = $"{type}-Vorlage wählen",
            Filter = "Dokumente (*.pdf;*.docx;*.doc;*.xlsx;*.xls)|*.pdf;*.docx;*.doc;*.xlsx;*.xls",
        };
        if (dlg.ShowDialog() != true) return;
        DocumentTemplates.Add(new DocumentTemplateItem
        {
            Type = type,
            Path = dlg.FileName,
            CompanyId = ActiveOnlineBookingCompanyId()
        });
    }

    /// <summary>
    /// Liefert die Firma, unter der Online-Buchungs-Vorlagen aktuell editiert werden.
    /// Im Praxis-Admin (= ProfileConfigScope aktiv + ein Mandant als Editor-Ziel)
    /// greift die gewählte Selection, sonst die eigene Admin-Firma. So landen die
    /// vom Admin geladenen Verträge konsistent unter dem Mandanten-CompanyId.
    /// </summary>
    private long ActiveOnlineBookingCompanyId()
    {
        // With the scope active but no editor selection, the result is the admin company, the same
        // as outside the scope.
        if (IsProfileConfigScopeActive)
            return ProfileEditorSelectedCompanyId ?? AppSettings.Instance.AdminCompanyId;
        return AppSettings.Instance.AdminCompanyId;
    }

    [RelayCommand]
    private void DeleteDocumentTemplate(DocumentTemplateItem? item)
    {
        // Removes only the list entry; the template file on disk is not deleted.
        if (item is not null) DocumentTemplates.Remove(item);
    }

    /// <summary>
    /// Sends the feedback text, with any attachments, to SupportEmail through the page's current
    /// SMTP settings. All connection and send errors are shown as a snackbar.
    /// </summary>
    [RelayCommand]
    private async Task SendFeedbackAsync()
    {
        // An empty body returns silently, before any SMTP or recipient check.
        if (string.IsNullOrWhiteSpace(FeedbackBody))
            return;

        if (string.IsNullOrWhiteSpace(SmtpHost) || string.IsNullOrWhiteSpace(SmtpUsername))
        {
            SnackbarManager.Instance.ShowError("SMTP nicht konfiguriert", "Bitte im Bereich Logo & Mail zuerst SMTP einrichten.");
            return;
        }

        var feedbackTo = AppSettings.Instance.SupportEmail?.Trim();
        if (string.IsNullOrWhiteSpace(feedbackTo))
        {
            SnackbarManager.Instance.ShowError("Guthaben-Mail fehlt", "Bitte under Einstellungen-Verwaltung eine Guthaben-Mail hinterlegen.");
            return;
        }

        // FeedbackSending stays true for the whole connect-and-send sequence and is reset in
        // finally, whether sending succeeds or throws.
        FeedbackSending = true;
        try
        {
            var mimeMessage = new MimeMessage();
            // The sender address falls back to the SMTP username when no separate address is set.
            mimeMessage.From.Add(new MailboxAddress("Praxismanager", string.IsNullOrWhiteSpace(SmtpEmail) ? SmtpUsername : SmtpEmail));
            mimeMessage.To.Add(new MailboxAddress("Guthaben", feedbackTo));
            mimeMessage.Subject = "PraxisManager Feedback";
            // The plain-text body is used when there are no attachments. With attachments it is
            // replaced by the multipart body built below, which carries the same text.
            mimeMessage.Body = new TextPart("plain") { Text = $"Von: {SmtpUsername}\n\n{FeedbackBody}" };

            var builder = new BodyBuilder { TextBody = $"Von: {SmtpUsername}\n\n{FeedbackBody}" };
            foreach (var a in FeedbackAttachments)
            {
                // Attachments whose files were removed after being added are skipped instead of
                // failing the send; each file is read fully into memory.
                if (!File.Exists(a.FilePath)) continue;
                builder.Attachments.Add(a.FileName, File.ReadAllBytes(a.FilePath));
            }

            if (builder.Attachments.Count > 0)
                mimeMessage.Body = builder.ToMessageBody();

            using var client = new SmtpClient();
            // MailKit aborts any single network operation that takes longer than 45000 ms.
            client.Timeout = 45000;
            // Removing XOAUTH2 keeps the client from choosing OAuth when the server offers it, so
            // the username and password below are used.
            client.AuthenticationMechanisms.Remove("XOAUTH2");
            var security = ResolveSecurity(SmtpSecurity);
            // A null result from ResolveSecurity lets MailKit choose by port: implicit TLS on 465,
            // otherwise STARTTLS when the server offers it.
            if (security is null)
                await client.ConnectAsync(SmtpHost, SmtpPort, SecureSocketOptions.Auto);
            else
                await client.ConnectAsync(SmtpHost, SmtpPort, security.Value);
            await client.AuthenticateAsync(SmtpUsername, SmtpPassword);
            await client.SendAsync(mimeMessage);
            await client.DisconnectAsync(true);

            SnackbarManager.Instance.ShowSuccess("Feedback versendet", $"Vielen Dank für Ihre Rückmeldung!");
            // The body and attachments are cleared only after a successful send, so a failure
            // keeps the input for another attempt.
            FeedbackBody = string.Empty;
            FeedbackAttachments.Clear();
        }
        catch (Exception ex)
        {
            SnackbarManager.Instance.ShowError("Versand fehlgeschlagen", ex.Message);
        }
        finally
        {
            FeedbackSending = false;
        }
    }

    [RelayCommand]
    public void RestartWizard()
    {
        // Only raises the 'RestartWizardRequested' notification through the Mediator; whatever
        // subscribes to it does the work.
        Mediator.Notify("RestartWizardRequested", null);
    }

    /// <summary>
    /// Imports an old database after two confirmations. It records the import only on success and
    /// then starts a resend run, with progress shown in the log view.
    /// </summary>
    [RelayCommand]
    private async Task ImportFromOldDatabaseAsync()
    {
        // Vor dem Import prüfen, ob aus genau dieser Quelle nach dem letzten
        // DB-Reset bereits importiert wurde, und ggf. nachfragen.
        var dbPath = PickAccessDatabase("Alte Datenbank auswählen");
        if (dbPath is null) return;

        // The signature, made of patient count and newest record time, is what marks a source as
        // already imported.
        var sig = await BackupRestore.TryGetImportSignatureAsync(dbPath, isNatura: false);

        // Only an earlier successful import with the same count and timestamp triggers the extra
        // question.
        if (await DataImportLog.WasImportAlreadyAppliedAsync(isNatura: false,
                sig.PatientCount, sig.LastBundledAt))
        {
            var ok = await Services.ContentDialogService.AsksYesNoAsync(
                "Import bereits durchgeführt",
                $"Diese MDB enthält {sig.PatientCount} Patienten mit einem "
                + $"neuesten Datensatz am {sig.LastBundledAt?.ToString("dd.MM.yy HH:mm") ?? "?"}, "
                + "und der letzte Import aus genau einer solchen Quelle ist ebenfalls "
                + "schon gelaufen. Wirklich nochmal importieren? per-Row-Skip "
                + "(Lenz-Regel) verhindert zwar Duplikate, 99% traeft aber dass "
                + "der Quell-Export in der Zwischenzeit unveraendert ist — dann "
                + "ist der zweite Durchlauf reine Sonderzeichen-Bearbeitung.",
                "Trotzdem importieren",
                "Abbrechen",
                DestructiveConfirmText: "Trotzdem importieren");
            if (!ok) return;
        }

        // The general risk confirmation is always shown, even after the user already agreed to
        // import again.
        if (!await ConfirmRiskyRestoreAsync("MDB-Import",
            $"Alte Datenbank enthält {sig.PatientCount} Patienten"
            + (sig.LastBundledAt is { } d ? $" (Stand {d:dd.MM.yy HH:mm})." : ".")
            + " Ihre derzeitige Datenbank wird überschrieben. Endschritte-Tarif-Spalten "
            + "und private Verordnungs-Wunsch-Termine werden dabei ebenfalls übernommen "
            + "(AccessDataBridge v2).",
        "Import starten"))
            return;

        // The log view is opened first, so progress lines from the import are visible while it
        // runs.
        NavigateToLogView();
        // Progress<T> posts each report to the context it was created on, here the UI thread, so
        // LogActivity runs there even when the import reports from background work.
        var progress = new Progress<string>(LogViewModel.LogActivity);

        try
        {
            await AccessDataBridge.RestoreOldDatabaseAsync(dbPath, progress);
            // The import is recorded only after RestoreOldDatabaseAsync returns without throwing,
            // so a failed run does not trigger the already-imported question next time.
            await DataImportLog.RecordSuccessAsync(new DataImportLog
            {
                SourcePath = dbPath,
                IsNatura = false,
                PatientCount = sig.PatientCount,
                LastBundledAt = sig.LastBundledAt,
            });
            SnackbarManager.Instance.ShowSuccess("Migration erfolgreich",
                $"{sig.PatientCount} Patienten übernommen.");
            await ShowMigrationLogDialogAsync();

            // Resend-Lauf direkt nach dem Import: Praxismanager hat pro Patient
            // eine freundliche Aufforderung mit Magic-Link in den EPA-/VV-Slots
            // hinterlassen, die jetzt noch nicht eingesendet sind. Der Last-Sent-Gate
            // verhindert Mail-Spam (24h-Wartezeit zwischen Resends).
            await TriggerPostMigrationResendAsync(progress);
        }
        catch (Exception ex)
        {
            // A failure in any later step, including the log dialog or the resend run, also lands
            // here, possibly after the success message was already shown.
            SnackbarManager.Instance.ShowError("Migration fehlgeschlagen", ex.Message);
        }
    }

    /// <summary>
    /// Asks for a backup file, rejects files whose backup type cannot be read, and asks for
    /// confirmation with the detected type shown in the prompt.
    /// </summary>
    [RelayCommand]
    private async Task RestoreBackupAsync()
    {
        Microsoft.Win32.OpenFileDialog dlg = SelectBackupFileDialog("Sicherung auswählen");

        if (dlg.ShowDialog() != true)
            return;

        var backupType = await BackupPreReplace.TryValidateAndReadBackupTypeAsync(dlg.FileName);
        // A null type means the file failed validation, so the command stops before asking
        // anything.
        if (backupType is null)
        {
            SnackbarManager.Instance.ShowError(
                "Kein gültiges Backup",
                "Die gewählte Datei ist kein PraxisManager-Backup (.bkp). Vorgang abgebrochen.");
            return;
        }
        // Any enum value not listed maps to 'unbekannt', so the prompt always has a label.
        var backupTypeLabel = backupType switch
        {
            BackupPreReplace.BackupType.Master => "MASTER-Backup (Praxis-Backbone)",
            BackupPreReplace.BackupType.Natura => "NATURA-Art-Variante",
            BackupPreReplace.BackupType.Classic => "Klassische Praxis-Variante",
            _ => "unbekannt",
        };

        if (!await AppServices.ContentDialogService.ConfirmAsync(
            "Sicherheitsfrage – aktive DB",
            $"Aktive `praxis.db` durch dieses {backupTypeLabel}-Backup vollständig ersetzen? "
            + "Aktuelle Stände der letzten Minuten gehen verloren. "
            + "Eine zusätzliche Notsicherung (`*.preReplaceBackup_<TS>.db`) wird automatisch "
            + "im Backup-Ordner angelegt, bevor der Restore anfängt.",
            "Backup wiederherstellen",
            "Abbrechen",
            DestructiveConfirmText: "Wiederherstellen"))
            return;

        SnackbarManager.Instance.ShowSuccess("Restart empfohlen", "Nach Wiederherstellung die Anwendung neu starten.");
    }

    [RelayCommand]
    private async Task CleanOldDataAsync()
    {
        // Nothing happens unless the destructive button is confirmed.
        if (!await AppServices.ContentDialogService.ConfirmAsync(
            "Massenimport-Daten bereinigen",
            "Hinweis: Fehlerhafte Daten nur nach Rücksprache mit dem Kunden bereinigen!",
            "Bereinigen",
            "Abbrechen",
            DestructiveConfirmText: "Bereinigen"))
            return;

        NavigateToLogView();
        var progress = new Progress<string>(LogViewModel.LogActivity);

        try
        {
            // Cleanup progress goes to the log view through the same Progress instance.
            await AccessDataBridge.CleanOldImportedDataAsync(progress);
            SnackbarManager.Instance.ShowSuccess("Bereinigung erfolgreich", "Fehlerhafte Daten wurden entfernt und Verträge neu zugeordnet.");
        }
        catch (MasterBackupRequiredException mbEx)
        {
            // This catch comes before the general one, so a missing master backup leads to the
            // safety dialog with a backup option instead of a plain error. The backup reports
            // through the same progress sink.
            await MasterBackupSafetyDialog.ShowAsync(
                title: "Master-Backup erforderlich",
                preambleText: "Die Bereinigung informierter Daten markiert alle bisher importierten "
                              + "Gutachten als manuell geprüft und kann gutachtliche Entscheidungen "
                              + "kontaktieren. Vor dem Lauf legt dein VM automatisch ein Master-Backup "
                              + "an, damit im Falle eines Konflikts der ursprüngliche Praxisstand "
                              + "zurückgespielt werden kann.",
                exceptionDetails: mbEx,
                onCreateBackup: () => BackupActions.CreateMasterBackupAsync(progress));
        }
        catch (Exception ex)
        {
            SnackbarManager.Instance.ShowError("Bereinigung fehlgeschlagen", ex.Message);
        }
    }

    /// <summary>
    /// Renumbers every session, and its linked invoice, whose number is at or above the cutoff.
    /// Numbering continues from the highest number below the cutoff, and everything is saved in one
    /// step.
    /// </summary>
    [RelayCommand]
    private async Task FixInvoiceGapsAsync()
    {
        if (!await AppServices.ContentDialogService.ConfirmAsync(
            "Rechnungslücke schließen",
            "Alle fehlerhaften Rechnungsnummern ab 001872 (seit 24.12.2025) werden auf die letzte gültige Nummer zurückgesetzt. Danach müssten alle nachfolgenden Rechnungen neu ausgedruckt und versendet werden!",
            "Lücke schließen",
            "Abbrechen",
            DestructiveConfirmText: "Lücke schließen"))
            return;

        try
        {
            using var db = _db.CreateContext();

            // Invoice numbers are compared as strings, so the cutoff matches numeric order for
            // equal-width, zero-padded numbers such as '001900' after '001872'. Ordering by Id
            // breaks ties between sessions that share a number.
            var faulty = await db.Sessions
                .Where(s => s.InvoiceNumber != null && s.InvoiceNumber.CompareTo("001872") >= 0)
                .OrderBy(s => s.InvoiceNumber)
                .ThenBy(s => s.Id)
                .ToListAsync();

            // With nothing at or above the cutoff, the command reports success and writes nothing.
            if (faulty.Count == 0)
            {
                SnackbarManager.Instance.ShowSuccess("Keine Lücke", "Es wurden keine fehlerhaften Rechnungsnummern ab 001872 gefunden.");
                return;
            }

            // The starting number is derived by RechnungNrNewFrom from the highest number below
            // the cutoff. When none exists, an empty string is passed to it.
            string lastValid = AppServices.RechnungNrNewFrom(
                await db.Sessions
                    .Where(s => s.InvoiceNumber != null && s.InvoiceNumber.CompareTo("001872") < 0)
                    .MaxAsync(s => s.InvoiceNumber) ?? string.Empty);

            // Each distinct faulty number, in ascending order, gets the next number starting at
            // lastValid; sessions that shared a number keep sharing the new one.
            var renumbered = new Dictionary<string, string>();
            // Example: faulty sessions numbered X, X, Y with start S become S, S and
            // RechnungNrNewFrom(S). Only the first sight of a number draws a new value.
            string nextNumber = lastValid;
            foreach (var session in faulty)
            {
                if (!renumbered.TryGetValue(session.InvoiceNumber!, out var newNumber))
                {
                    newNumber = nextNumber;
                    renumbered[session.InvoiceNumber!] = newNumber;
                    nextNumber = AppServices.RechnungNrNewFrom(newNumber);
                }

                // A session without linked invoice Ids has only its own number changed.
                if (string.IsNullOrWhiteSpace(session.InvoiceIds))
                {
                    session.InvoiceNumber = newNumber;
                    continue;
                }

                var invoice = await db.Invoices
                    .FirstOrDefaultAsync(i => i.Id == session.InvoiceIds);

                // The InvoiceIds value is matched as a whole against Invoice.Id. When nothing
                // matches, only the session is renumbered.
                if (invoice == null)
                {
                    session.InvoiceNumber = newNumber;
                    continue;
                }

                // When an invoice matches, it and the session receive the same new number.
                invoice.InvoiceNumber = newNumber;
                session.InvoiceNumber = newNumber;
            }

            // All changes go out in one SaveChangesAsync, which EF Core wraps in a transaction, so
            // an error leaves every number unchanged.
            await db.SaveChangesAsync();
            // The count is the number of sessions changed, which can be larger than the number of
            // distinct invoice numbers.
            SnackbarManager.Instance.ShowSuccess("Lücke geschlossen", $"{faulty.Count} fehlerhafte Rechnungsnummern wurden ab {lastValid} neu vergeben.");
        }
        catch (Exception ex)
        {
            SnackbarManager.Instance.ShowError("Lücke Korrektur fehlgeschlagen", ex.Message);
        }
    }

    /// <summary>
    /// Importiert eine Firebase-basierte Alt-Praxis (reiner Datenauszug). Pseudonymisierte
    /// Patienten kommen mit Beschwerdeart + Geschlecht + Geburtsdatum, bestehende werden
    /// anhand Name+Geburtsdatum angereichert. Termine mit Behandlungsart-Code +
    /// Rechnungsnummer → protokollieren.
    /// Wird von der Toolbar-Card "Anderes Praxis-System importieren" aufgerufen.
    /// </summary>
    [RelayCommand]
    private async Task ImportFromForeignSystemAsync()
    {
        // Lemniscus Therapien ist ein eigenes Format (Excel) — der Flow verzweigt hier
        // anhand des vom User gepickten Dateityps.
        var dlg = new OpenFileDialog
        {
            Title = "Lemniscus-Export (JSON oder Excel) auswählen",
            Filter = "JSON-Auszug|*.json|Excel-Datei|*.xlsx;*.xls|Alle Dateien|*.*",
        };
        if (dlg.ShowDialog() != true) return;
        var filePath = dlg.FileName;

        NavigateToLogView();
        var progress = new Progress<string>(LogViewModel.LogActivity);

        try
        {
            ExternalSystemImportResult result;
            string sourceLabel;
            // Only a .json extension, in any letter case, selects the Firebase-export reader.
            // Every other file, including ones picked through 'Alle Dateien', goes to the Excel
            // reader.
            if (string.Equals(System.IO.Path.GetExtension(filePath), ".json", StringComparison.OrdinalIgnoreCase))
            {
                result = await CompanyForeignSystemBridge.ImportFromFirebaseExportAsync(filePath, progress);
                // Dateiquelle loggen: Drittmandanten sollen im Import-Log nachvollziehbar bleiben.
                sourceLabel = System.IO.Path.GetFileName(filePath);
            }
            else
            {
                result = await CompanyForeignSystemBridge.ImportLemniscusTherapienAsync(filePath, progress);
                // Dateiname nicht loggen (Drittmandant-Schutz) — generische Quelle stattdessen.
                sourceLabel = Enums.ImportSources.ExportManager;
            }
            // The counts come straight from the import result. The log dialog and the follow-up
            // offer run only when the import did not throw.
            SnackbarManager.Instance.ShowSuccess(
                "Import abgeschlossen",
                $"Patienten: {result.InsertedPatients} neu, {result.UpdatedPatients} aktualisiert; " +
                $"Termine: {result.InsertedSessions} neu; offene Protokollbuchungen: {result.OpenProtocolLogs}");
            // Migrations-Übernahme-Log auch bei Foreign-System-Importen einblenden.
            await ShowForeignSystemMigrationLogAsync(result, sourceLabel);
            // Anschließend das NAS87-Angebot zeigen.
            await ShowNas87OfferAfterImportAsync();
        }
        catch (Exception ex)
        {
            SnackbarManager.Instance.ShowError("Import fehlgeschlagen", ex.Message);
        }
    }

    /// <summary>
    /// Runs a diagnosis, shows its report, and stops if no duplicate Ids were found. Otherwise it
    /// repairs from the diagnosis, shows a second report, optionally exports an XLSX summary, and
    /// ends with a snackbar.
    /// </summary>
    [RelayCommand]
    private async Task CleanDuplicateNotesAsync()
    {
        if (!await AppServices.ContentDialogService.ConfirmAsync(
            "Buchführungsfehler-Buch",
            "Alle 'fehlerhafte' Buchungsvermerke der letzten 8 Tage werden neu "
            + "vergeben (normalerweise ein Update, bisher bis 3er-Vergleichs-Batches "
            + "pro Tag mit identischem Text). Konflikte (falls vorhanden) werden im "
            + "Statustab inkl. Buchungstag gelistet. Idempotent: bei weiteren Klicks "
            + "ohne Konflikt berechnet der Schritt eine vollstaendige Tabelle ohne Treffer "
            + "und fuehrt nichts fuehrung ein.",
            "Buchführungsfehler-Buch prüfen",
            "Abbrechen",
            DestructiveConfirmText: "Buchführungsfehler-Buch prüfen"))
            return;

        NavigateToLogView();
        var progress = new Progress<string>(LogViewModel.LogActivity);

        try
        {
            // Its result drives both the first report and the decision whether a repair runs at
            // all.
            var diag = await DataRepairUtilities.RemoveExactDuplicateNotesAsync(progress);

            // The valid-header line is HeaderCandidates minus HeaderShortLine; for example, 40
            // candidates with 6 short lines shows 34.
            var msg = "System-Diagnose-Summary (Text):\n"
                + $"Notes CC ingesamt gescan:   {diag.TotalNoteLines}\n"
                + $"Nach Tenant-Filter (TS):     {diag.AfterTenantFilter}\n"
                + $"Fehler-Buch-Header gecheckt: {diag.HeaderCandidates}\n"
                + $"Aufmachung valide header:    {diag.HeaderCandidates - diag.HeaderShortLine}\n"
                + $"TS-Sessions gefunden:       {diag.TotalSessionsInWindow}\n"
                + $"davon CC-Parent-Logins:     {diag.MatchedCasesExact} (exakter Treffer)\n"
                + $"davon pseudonym-Case-Matches: {diag.MatchedCasesFuzzy}\n"
                + $"ohne passenden Fall:        {diag.UnmatchedInTsLogins}\n"
                + $"ohne passende Session:      {diag.UnmatchedInServerDiags}\n"
                + $"→ Session mit mind. einem passenden Prüfer-Eintrag: {diag.FallListFormatEntries}\n"
                + $"→ Tag-Marker-Einträge über alle TS-Notes:       {diag.TagMarkerEntries}\n"
                + $"Diagnoseset: {(diag.DuplicateNoteIdsTotal == 0 ? "leer — nichts anzufassen" : $"{diag.DuplicateNoteIdsTotal} IDs (max {diag.DuplicateShiftMaxMs / 1000} s/ID)")}\n\n"
                + $"WJ-04-Cron-Diag:\n"
                + $"Recent Exports: {diag.WjRecentExports}\n"
                + $"Alle DurationMs null: {(diag.WjAllDurationNull ? "JA (Laenge 6..7?)" : "nein")}\n"
                + $"Max Zeilen/Export im Fenster: {diag.WjMaxRowsSeen}\n"
                + $"Isolierte 1-Zeilen-Artikel (gleicher Time-Tag): {diag.WjIsolatedRows}\n\n"
                + $"Buchungstag deine Anwendung sagt: {diag.AccountingDayUsedLabel}\n";
            // MessageBox.Show blocks until the user closes the report, so the repair below starts
            // only afterwards.
            System.Windows.MessageBox.Show(msg, "Datenqualitaet Bericht", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

            // Zero duplicate Ids ends the command with a success message; no repair and no XLSX
            // export happen.
            if (diag.DuplicateNoteIdsTotal == 0)
            {
                SnackbarManager.Instance.ShowSuccess(
                    "Keine doppelten Notizen",
                    $"Nichts doppelt in den {diag.TotalNoteLines} Notizen ab dem Tenant-Cutoff gefunden.");
                return;
            }

            // Erst fixen, dann berichten.
            var stats = await DataRepairUtilities.RepairFromDiagnosticsAsync(
                diag.TopDiagIds, diag.MaxAbsShiftByDiagId,
                diag.FallListFormatEntries, diag.TagMarkerEntries,
                diag.AccountingDayUsedLabel);

            // At most 8 conflicts are listed. With 11 conflicts the hint shows the first 8
            // followed by '… 3 weitere'.
            var conflictHint = stats.Conflicts.Count > 0
                ? $"\n⚠ Konflikte im Buchführungsfehler-Buch (bitte in den Einstellungen pruefen bzw. Case.Note manuell):"
                    + $"\n   " + string.Join("\n   ", stats.Conflicts.Take(8))
                    + (stats.Conflicts.Count > 8 ? $"\n   … {stats.Conflicts.Count - 8} weitere" : "")
                : "";

            // Summary-Dialog statt abgeschnittener Toast-Inline.
            var previewsJoined = stats.CaseNotePreviews.Count == 0
                ? "(keine portierten Einträge)"
                : string.Join("\n\n", stats.CaseNotePreviews);
            // Previews are separated by blank lines, or replaced by a placeholder when the list is
            // empty.
            System.Windows.MessageBox.Show(
                $"Fall-Liste-Format-Notizen erfasst:   {stats.EntriesTotal}\n"
                + $"Notizen nach Datum ersetzt:          {stats.CaseNotesTotal}\n"
                + $"Konflikte im Buchführungsfehler-Buch:        {stats.ConflictCases}\n"
                + $"Sessions unberuehrt:              {stats.SkippedSessionsUnchanged}\n"
                + $"Im Case-Butte ignoriert (leer):       {stats.IgnoredEntriesBlank}\n\n"
                + $"Klient-Zeilen (Firmen der Organisation):       {stats.LoginRangesFound}\n"
                + $"Server-Diag-Zeilen (ServerDbDebug):        {stats.SessionDiagRangesFound}\n"
                + $"Tag-Marker-ensafterprogress save Einträge:      {stats.DayTagsFormattedSet}\n"
                + $"Ziel-Buchungstag:                           {stats.AccountingDayUsed}\n"
                + $"Übersprung Session-ID ausserhalb Arbeitsbereich:     {stats.SkippedSessionIdOutOfRange}\n\n"
                + $"Vorschau erste {stats.CaseNotePreviews.Count} Session-Ids:\n{previewsJoined}",
                "Diagnose-Summary aus XLSX",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

            // --- Summary XLSX exportieren fuer Reproduktion / Bug-Report ---
            if (stats.SummaryRows.Count > 0)
            {
                // The export runs only when there are summary rows. Any failure while building or
                // saving becomes a warning and does not stop the final snackbar.
                try
                {
                    using var wb = new ClosedXML.Excel.XLWorkbook();
                    var ws = wb.AddWorksheet("Migrations-Summary");
                    // Row 1 holds the 17 column headers, and data starts at row 2, ordered by
                    // CaseId and then SessionId.
                    ws.Cell(1, 1).Value = "CaseId";
                    ws.Cell(1, 2).Value = "ErkannteFallID";
                    ws.Cell(1, 3).Value = "KlientName";
                    ws.Cell(1, 4).Value = "OrgId";
                    ws.Cell(1, 5).Value = "OrgNamen";
                    ws.Cell(1, 6).Value = "FirmenKlienten";
                    ws.Cell(1, 7).Value = "LoginIsKandidat";
                    ws.Cell(1, 8).Value = "SessionId";
                    ws.Cell(1, 9).Value = "SessionTS";
                    ws.Cell(1, 10).Value = "DiagnoseTag";
                    ws.Cell(1, 11).Value = "DiagnoseFlags";
                    ws.Cell(1, 12).Value = "AlteKennung";
                    ws.Cell(1, 13).Value = "NameAus-Prüfer";
                    ws.Cell(1, 14).Value = "Gutachter";
                    ws.Cell(1, 15).Value = "KlientId";
                    ws.Cell(1, 16).Value = "LoginCreated";
                    ws.Cell(1, 17).Value = "Anmerkung";
                    var rowIdx = 2;
                    foreach (var r in stats.SummaryRows.OrderBy(x => x.CaseId).ThenBy(x => x.SessionId))
                    {
                        // Most nulls are written as empty text and a missing DiagnoseTag as a
                        // placeholder, which keeps the columns aligned.
                        ws.Cell(rowIdx, 1).Value = r.CaseId ?? "";
                        ws.Cell(rowIdx, 2).Value = r.ErkannteFallId?.ToString() ?? "";
                        ws.Cell(rowIdx, 3).Value = r.KlientName ?? "";
                        ws.Cell(rowIdx, 4).Value = r.OrgId?.ToString() ?? "";
                        ws.Cell(rowIdx, 5).Value = r.OrgNamen ?? "";
                        ws.Cell(rowIdx, 6).Value = r.FirmenKlienten ?? "";
                        ws.Cell(rowIdx, 7).Value = r.LoginIsKandidat ? "True" : "False";
                        ws.Cell(rowIdx, 8).Value = r.SessionId;
                        // Timestamps use a sortable year-first format with milliseconds, so the
                        // text cells sort in time order.
                        ws.Cell(rowIdx, 9).Value = r.SessionTs?.ToString("yyyy-MM-dd HH:mm:ss.fff") ?? "";
                        ws.Cell(rowIdx, 10).Value = r.DiagnoseTag ?? "(kein Tag-Marker)";
                        ws.Cell(rowIdx, 11).Value = r.DiagnoseFlags ?? null;
                        ws.Cell(rowIdx, 12).Value = r.AlteKennung ?? "";
                        ws.Cell(rowIdx, 13).Value = r.NameAusPrüfer ?? "";
                        ws.Cell(rowIdx, 14).Value = r.Gutachter ?? "";
                        ws.Cell(rowIdx, 15).Value = r.KlientId ?? "";
                        ws.Cell(rowIdx, 16).Value = r.LoginCreated?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";
                        ws.Cell(rowIdx, 17).Value = r.Anmerkung ?? "";
                        rowIdx++;
                    }
                    // The file name carries the local time to the second, so repeated runs in the
                    // temp folder only collide when started within the same second.
                    var xlsPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"PraxisManager_Migration_Summary_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");
                    wb.SaveAs(xlsPath);
                    Growl.Success($"Summary geschrieben -> {xlsPath}\nFirebase-Ticket: Tabelle 1 zeigt CaseId → DateTime (= was in Cases.Note gelandet ist), Tabelle 2 zeigt was in Sessions.Timestamp sitzt.", 11500);
                    // UseShellExecute opens the file with the program associated with .xlsx. A
                    // failure to open is ignored, because the file is already saved.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = xlsPath, UseShellExecute = true }); } catch { }
                }
                catch (Exception exXls)
                {
                    Growl.Warning($"Summary-XLSX-Export fehlgeschlagen: {exXls.Message}", 6000);
                }
            }

            // This summary appears after a successful repair whether or not the XLSX export
            // worked.
            SnackbarManager.Instance.ShowSuccess(
                "Summary erstellt",
                $"Verschoben: {stats.WorkRowsUpdated} (Händler+Prüfer portiert).\nÜbersprungen (unmatched/außerhalb): {stats.WorkSkippedNoMatch}\nKonflikte: {stats.ConflictCases}" + conflictHint);
        }
        catch (Exception ex)
        {
            SnackbarManager.Instance.ShowError("Datenqualitaet Reparatur fehlgeschlagen", ex.Message);
        }
    }
}
