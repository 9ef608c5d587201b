/*
 * Manages the online-booking and support parts of the settings page. It saves the booking QR code,
 * copies the booking link, and attaches PDFs and document-template references to booking services.
 * It also restores ZIP backups into the practice cloud and collects up to four support
 * attachments. Booking commands edit a BookingService inside Praxis.OnlineBooking.Services,
 * re-seat it in that list so bound views redraw, raise PropertyChanged for Praxis and then persist
 * through SaveSettingsAsync. Backup restore runs through TryRestoreCloudBackupAsync, which either
 * restores a cloud backup itself or hands a local backup to ImportLocalBackupZipIntoCloudAsync;
 * both report progress through IsImporting, ImportProgressValue and ImportProgressMessage.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;
using Velopack;
using Wpf.Ui;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages;

/// <summary>
/// ViewModel für den Einstellungsbereich.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Resolved from the app's service provider on every read, so it is null when App.Services is
    /// null or the view model is not registered.
    /// </summary>
    public AppointmentsViewModel? AppointmentsStats => App.Services?.GetService<AppointmentsViewModel>();

    /// <summary>
    /// Read from AppSession on every access; the property itself stores nothing.
    /// </summary>
    public bool IsMasterUser => AppSession.IsMaster;
    /// <summary>
    /// True only for a master user whose session also has Ultra (IsUltra comes from the other part
    /// of this class).
    /// </summary>
    public bool IsUltraAndMaster => IsUltra && IsMasterUser;

    /// <summary>
    /// Nicht-Master mit Ultra (Arbeitsplatz-Mitarbeiter).
    /// </summary>
    public bool IsNonMasterUltraUser => IsUltra && !IsMasterUser;

    /// <summary>
    /// Recomputed on every access, so it follows any change to CurrentAppDataPath.
    /// </summary>
    private string _settingsFilePath => Path.Combine(CurrentAppDataPath, AppSession.SettingsFileName);

    // --- DYNAMISCHE SORTIERUNG DER LEISTUNGEN FÜR DIE ONLINE-BUCHUNG ---
    public ICollectionView LeistungenView { get; private set; }

    // --- DYNAMISCHE SORTIERUNG DER PARTNER FÜR DAS KOOPERATIONSNETZWERK ---
    public ICollectionView PartnersView { get; private set; }

    #region --- STRICT DROPDOWN TRANSLATORS ---

    /// <summary>
    /// Turns a stored minute value into its dropdown label. Any value outside 15/30/60/120,
    /// including 0 or negatives, falls to the disabled label; for example, 45 gives "Deaktiviert
    /// (Nie)".
    /// </summary>
    private static string FormatAutoLogoutOption(int minutes) => minutes switch
    {
        15  => "Nach 15 Minuten",
        30  => "Nach 30 Minuten",
        60  => "Nach 60 Minuten (1 Stunde)",
        120 => "Nach 120 Minuten (2 Stunden)",
        _   => "Deaktiviert (Nie)"
    };

    /// <summary>
    /// Same mapping for the inactivity shield, but with a different set of minutes (5/10/15/30), so
    /// 60 shows as disabled here even though it is valid for auto logout.
    /// </summary>
    private static string FormatInactivityShieldOption(int minutes) => minutes switch
    {
        5  => "Nach 5 Minuten",
        10 => "Nach 10 Minuten",
        15 => "Nach 15 Minuten",
        30 => "Nach 30 Minuten",
        _  => "Deaktiviert (Nie)"
    };

    #endregion

    /// <summary>
    /// Lets the user pick a target file, then downloads the image at QrCodeUrl and writes it there.
    /// If the dialog is cancelled, nothing happens.
    /// </summary>
    [RelayCommand]
    private async Task SaveQrCode()
    {
        // Every failure here ends silently with no message: download errors, an invalid URL or a
        // write error. The success snackbar appears only when the whole sequence completed.
        try
        {
            var dialog = new SaveFileDialog
            {
                Filter = "PNG Image|*.png",
                FileName = "SolreTo_Buchung_QRCode.png"
            };

            if (dialog.ShowDialog() == true)
            {
                // A new HttpClient is created per save and disposed when the block ends.
                using var client = new System.Net.Http.HttpClient();
                var bytes = await client.GetByteArrayAsync(QrCodeUrl);
                // An existing file at the chosen path is overwritten.
                File.WriteAllBytes(dialog.FileName, bytes);
                _snackbarService?.Show("Gespeichert", "QR-Code wurde erfolgreich gespeichert.", ControlAppearance.Success, icon: new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(3));
            }
        }
        catch { }
    }

    [RelayCommand]
    private void CopyBookingLink()
    {
        try
        {
            // If the clipboard call throws, for example because another process holds the
            // clipboard, the catch below swallows it and no snackbar appears.
            Clipboard.SetText(GeneratedBookingLink);
            _snackbarService.Show("Kopiert", "Buchungslink wurde in die Zwischenablage kopiert.", ControlAppearance.Success, icon: new SymbolIcon(SymbolRegular.Copy24), TimeSpan.FromSeconds(3));
        }
        catch { }
    }

    /// <summary>
    /// Adds one or more PDFs to a booking service as Base64 attachments that go with the
    /// confirmation mail. A null service or a cancelled dialog changes nothing.
    /// </summary>
    [RelayCommand]
    private async Task UploadOnlineBookingPdfAsync(Core.Models.BookingService service)
    {
        if (service == null) return;

        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "PDF Dokumente (*.pdf)|*.pdf",
            Title = "PDF für Bestätigungsmail auswählen",
            Multiselect = true
        };

        if (openFileDialog.ShowDialog() == true)
        {
            try
            {
                if (service.AttachedPdfs == null)
                    service.AttachedPdfs = new System.Collections.Generic.List<PdfAttachment>();

                foreach (var file in openFileDialog.FileNames)
                {
                    // The whole file is read into memory before its size is checked.
                    byte[] fileBytes = File.ReadAllBytes(file);
                    // The per-file limit is 2 MB (2,097,152 bytes). A larger file is skipped with
                    // a message, and the loop moves on to the next file.
                    if (fileBytes.Length > 2 * 1024 * 1024)
                    {
                        _snackbarService.Show("Zu groß",
                            Path.GetFileName(file) + " ist größer als 2 MB.",
                            ControlAppearance.Caution, null, TimeSpan.FromSeconds(4));
                        continue;
                    }
                    // Recomputed on every pass, so it includes files added earlier in the same
                    // selection. Example: 4 MB already attached, then 0.8 MB (total 4.8, accepted)
                    // and then 0.5 MB (5.3 > 5): the loop breaks and no further files are read.
                    long totalSize = service.AttachedPdfs.Sum(p => p.SizeBytes);
                    if (totalSize + fileBytes.Length > 5 * 1024 * 1024)
                    {
                        _snackbarService.Show("Speichergrenze",
                            "Gesamt-PDFs dürfen 5 MB nicht überschreiten.",
                            ControlAppearance.Caution, null, TimeSpan.FromSeconds(5));
                        break;
                    }
                    service.AttachedPdfs.Add(new PdfAttachment
                    {
                        Name = Path.GetFileName(file),
                        Base64 = Convert.ToBase64String(fileBytes),
                        SizeBytes = fileBytes.Length
                    });
                }
                // The legacy fields always mirror the first entry in the list, which may be an
                // older upload rather than one just chosen.
                if (service.AttachedPdfs.Count > 0)
                {
                    // Legacy-Felder synchron halten (erstes PDF)
                    service.AttachedPdfName = service.AttachedPdfs[0].Name;
                    service.AttachedPdfBase64 = service.AttachedPdfs[0].Base64;
                    service.AttachDocuments = true;
                }

                // The flag is only true while the settings are being saved.
                IsUploadingPdf = true;
                int index = Praxis.OnlineBooking.Services.IndexOf(service);
                if (index >= 0)
                {
                    // Setting the slot to null and then back raises two replace notifications for
                    // the collection, which makes bound item templates redraw this service. An
                    // index of -1 means the service is not in the list, and the re-seat is
                    // skipped.
                    Praxis.OnlineBooking.Services[index] = null!;
                    Praxis.OnlineBooking.Services[index] = service;
                }
                OnPropertyChanged(nameof(Praxis));
                await SaveSettingsAsync();
                IsUploadingPdf = false;

                // The count is the total number of attached PDFs, not just the newly added ones.
                _snackbarService.Show("Hochgeladen", $"{service.AttachedPdfs.Count} PDF(s) hinterlegt.", ControlAppearance.Success, null, TimeSpan.FromSeconds(3));
            }
            catch (Exception ex)
            {
                // Resets the busy flag when reading or saving failed, so the UI does not stay in
                // the uploading state.
                IsUploadingPdf = false;
                _snackbarService.Show("Fehler", "PDF konnte nicht geladen werden: " + ex.Message, ControlAppearance.Danger, null, TimeSpan.FromSeconds(5));
            }
        }
    }

    /// <summary>
    /// Lets the user pick document templates that patients receive as personal links when booking
    /// this service. Each pick is stored as a reference holding only the TemplateId, and snapshot
    /// filling happens afterwards.
    /// </summary>
    [RelayCommand]
    private async Task AddBookingContractsAsync(Core.Models.BookingService service)
    {
        if (service == null) return;

        // This list is created even if the user later cancels, so the service keeps an empty list
        // rather than null.
        service.AttachedContracts ??= new System.Collections.Generic.List<BookingContractRef>();

        // Templates already referenced by this service are left out, so a template can be attached
        // to a service at most once.
        var available = DocumentTemplatesList
            .Where(t => !service.AttachedContracts.Any(c => c.TemplateId == t.Id))
            .ToList();

        if (available.Count == 0)
        {
            AppDialog.Show(
                "Es gibt keine weiteren Vorlagen. Neue Verträge und Infoblätter legst du im Reiter „Verträge & Formulare“ an.",
                "Keine Vorlagen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // When every template is already attached, or none exist, only a hint is shown and
            // nothing is saved.
            return;
        }

        var dlg = new ContractSendWindow(
            "",
            available,
            null,
            "Dieser Auswahl nach erhalten Patienten bei jeder Online-Buchung dieser Leistung einen persönlichen Link pro Dokument als Button in der Bestätigungs-E-Mail.",
            "Hinzufügen",
            "Dokumente für die Online-Buchung wählen");

        // Cancelling or closing the dialog leaves the attached references unchanged.
        if (dlg.ShowDialog() != true) return;

        foreach (var t in dlg.SelectedTemplates)
        {
            service.AttachedContracts.Add(new BookingContractRef { TemplateId = t.Id });
        }

        // Snapshots are filled before saving, so the persisted references carry title, content and
        // logo. This pass also covers all other services and drops references to deleted
        // templates.
        RefreshBookingContractSnapshots();
        RefreshBookingServiceBinding(service);
        await SaveSettingsAsync();
    }

    [RelayCommand]
    private async Task RemoveBookingContractAsync(BookingContractRef item)
    {
        // The reference is removed from whichever service holds it, so the command needs only the
        // item.
        if (item == null) return;

        // Uses the first service whose list contains the item; if none does, nothing is removed or
        // saved.
        var service = Praxis.OnlineBooking.Services
            .FirstOrDefault(s => s.AttachedContracts != null && s.AttachedContracts.Contains(item));

        if (service == null) return;

        service.AttachedContracts.Remove(item);
        RefreshBookingServiceBinding(service);
        await SaveSettingsAsync();
    }

    /// <summary>
    /// Re-seats the service in the observable list and notifies for Praxis, the same refresh the
    /// PDF commands perform inline.
    /// </summary>
    private void RefreshBookingServiceBinding(Core.Models.BookingService service)
    {
        int index = Praxis.OnlineBooking.Services.IndexOf(service);
        if (index >= 0)
        {
            Praxis.OnlineBooking.Services[index] = null!;
            Praxis.OnlineBooking.Services[index] = service;
        }
        OnPropertyChanged(nameof(Praxis));
    }

    /// <summary>
    /// Stellt die Inhalte der angehangenen Buchungs-Dokumente auf den aktuellen Vorlagen-Stand (inkl. Logo)
    /// und entfernt Vorlagen, die inzwischen gelöscht wurden.
    /// </summary>
    private void RefreshBookingContractSnapshots()
    {
        // The whole refresh is wrapped, so an exception midway leaves some references updated and
        // others not, without any message.
        try
        {
            if (Praxis?.OnlineBooking?.Services == null) return;

            // Stays empty when there is no logo path, the file is missing, it exceeds 400,000
            // bytes, or reading fails. Every reference then gets an empty logo.
            string logoB64 = "";
            try
            {
                if (!string.IsNullOrWhiteSpace(Praxis.LogoPath) && File.Exists(Praxis.LogoPath))
                {
                    var fi = new FileInfo(Praxis.LogoPath);
                    if (fi.Length <= 400_000)
                        logoB64 = Convert.ToBase64String(File.ReadAllBytes(Praxis.LogoPath));
                }
            }
            catch { }

            foreach (var svc in Praxis.OnlineBooking.Services)
            {
                if (svc?.AttachedContracts == null) continue;
                // Iterates over a copy so that removing a reference to a deleted template does not
                // break the enumeration.
                foreach (var c in svc.AttachedContracts.ToList())
                {
                    // Templates are matched by Id. A reference whose template no longer exists in
                    // DocumentTemplatesList is dropped.
                    var tpl = DocumentTemplatesList.FirstOrDefault(t => t.Id == c.TemplateId);
                    if (tpl == null)
                    {
                        svc.AttachedContracts.Remove(c);
                        continue;
                    }
                    // Each run overwrites the snapshot with the template's current title, content,
                    // signature flag and logo.
                    c.Title = tpl.Title;
                    c.Content = tpl.Content;
                    c.RequiresSignature = tpl.RequiresSignature;
                    c.LogoBase64 = logoB64;
                }
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task RemoveOnlineBookingPdfAsync(Core.Models.BookingService service)
    {
        // Removes all PDFs at once, clears the legacy single-PDF fields and turns document
        // attaching off.
        if (service == null) return;
        service.AttachedPdfName = "";
        service.AttachedPdfBase64 = "";
        service.AttachDocuments = false;
        // Guarantees an empty list rather than null, so later code that counts or sums the
        // attachments can rely on it.
        if (service.AttachedPdfs == null)
            service.AttachedPdfs = new System.Collections.Generic.List<PdfAttachment>();
        service.AttachedPdfs.Clear();
        // The same re-seat and notification as after an upload, followed by saving.
        int index = Praxis.OnlineBooking.Services.IndexOf(service);
        if (index >= 0)
        {
            Praxis.OnlineBooking.Services[index] = null!;
            Praxis.OnlineBooking.Services[index] = service;
        }
        OnPropertyChanged(nameof(Praxis));
        await SaveSettingsAsync();
    }

    /// <summary>
    /// Wenn der Anwender ein ZIP-Backup auswählt, das AUS der Praxis-Cloud stammt,
    /// bietet das Programm statt der lokalen SQLite-Wiederherstellung die
    /// Wiederherstellung IN die Cloud an.
    /// </summary>
    /// <returns>true, wenn das Backup als Cloud-Backup erkannt und vom neuen Ablauf verarbeitet wurde.</returns>
    private async Task<bool> TryRestoreCloudBackupAsync(string zipPath)
    {
        // Returns false only in this case, which tells the caller to run its local restore. Every
        // later path returns true, even on cancel, missing permission or failure, so the caller
        // must not fall back after that.
        if (!Praxis.UseCloudDatabase || !AppSession.IsUltra)
            return false;

        // The role is compared to the literal "Master". Other users get a hint, and true is
        // returned so no local restore runs either.
        if (AppSession.CurrentUser?.Role != "Master")
        {
            AppDialog.Show("Nur der Hauptadmin (Master) darf ein Backup der Praxis-Cloud wiederherstellen.",
                "Keine Berechtigung", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        // Whether the ZIP holds cloud data decides between a full cloud restore and merging a
        // local backup into the cloud.
        bool isCloudBackup = PraxismanagerV2.Services.CloudBackupHelper.ContainsCloudData(zipPath);

        if (!isCloudBackup)
        {
            // Umstieg: lokales Basic-/Premium-Backup in die Ultra-Cloud übernehmen
            if (AppDialog.Show("Dieses Backup stammt aus einer lokalen Version (z. B. Basic oder Premium).\n\n" +
                    "Möchtest du die darin enthaltenen Vorlagen (Verträge, Datenschutz usw.), Einstellungen (z. B. Du-/Sie-Form) " +
                    "sowie fehlende Patienten und Daten jetzt in deine Ultra-Cloud übernehmen?\n\n" +
                    "Hinweis: Bereits in der Cloud vorhandene Daten bleiben erhalten – es wird nichts gelöscht.",
                    "Lokales Backup in Cloud übernehmen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The merge runs only on Yes; answering No still returns true, so nothing is
                // restored at all.
                await ImportLocalBackupZipIntoCloudAsync(zipPath);
            }
            return true;
        }

        // Any answer other than Yes cancels; nothing is changed and true is returned.
        if (AppDialog.Show("Möchtest du dieses Backup wirklich in die Praxis-Cloud einspielen?\n\n" +
                "ALLE aktuellen Daten der gesamten Praxis (alle Arbeitsplätze und Mitarbeiter) werden durch den Stand des Backups ersetzt. " +
                "Vorher wird automatisch eine Sicherheitskopie des aktuellen Stands im Backup-Ordner angelegt.\n\n" +
                "Alle anderen Arbeitsplätze sollten währenddessen geschlossen sein.",
                "Cloud-Backup wiederherstellen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return true;

        // Falls back to the default backup folder when none is configured. The restore helper
        // receives this folder for the safety copy.
        string backupDir = string.IsNullOrWhiteSpace(Praxis.BackupFolderPath)
            ? SafeFile.DefaultBackupFolder()
            : Praxis.BackupFolderPath;

        IsImporting = true;
        ImportProgressValue = 0;
        ImportProgressMessage = "Cloud-Backup wird eingespielt...";
        try
        {
            // The progress callback may run off the UI thread, so Dispatcher.Invoke sets the bound
            // properties on the UI thread synchronously.
            await PraxismanagerV2.Services.CloudBackupHelper.RestoreAsync(zipPath, Praxis.CloudConnectionString, backupDir, (msg, val) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ImportProgressMessage = msg;
                    ImportProgressValue = val;
                });
            });

            AppDialog.Show("Das Cloud-Backup wurde eingespielt. Das Programm wird jetzt beendet – bitte starte es danach neu.",
                "Erfolgreich", MessageBoxButton.OK, MessageBoxImage.Information);
            // After a successful restore the application closes and must be started again by the
            // user.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            AppDialog.Show("Die Wiederherstellung ist fehlgeschlagen. Die Cloud-Daten wurden nicht verändert.\n\n" + ex.Message,
                "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Resets the busy flag whether the restore succeeded or threw.
            IsImporting = false;
        }

        return true;
    }

    /// <summary>
    /// Übernimmt ein lokales Basic-/Premium-Backup-ZIP in die bereits aktivierte Ultra-Cloud:
    /// – Patienten/Rechnungen aus der lokalen Datenbank werden mit der Cloud abgeglichen
    ///   (kein Löschen, bereits vorhandene Daten bleiben erhalten)
    /// – die im Backup enthaltenen Dokumentvorlagen (Verträge, Datenschutz usw.) werden abgeglichen
    /// – die Praxis-Einstellungen (z. B. Du-/Sie-Form) werden abgeglichen.
    /// </summary>
    private async Task ImportLocalBackupZipIntoCloudAsync(string zipPath)
    {
        // Progress runs from 10 while reading the ZIP, to 40 before the sync, then up to 100
        // during the sync.
        IsImporting = true;
        ImportProgressValue = 10;
        ImportProgressMessage = "Lese lokales Backup...";
        try
        {
            int tplRestored = 0;
            int catRestored = 0;
            int setRestored = 0;

            // Built directly from the roaming AppData folder, not from CurrentAppDataPath.
            string appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            string settingsPath = Path.Combine(appDir, AppSession.SettingsFileName);

            // The archive is disposed at the end of this block, before the cloud sync starts.
            using (var za = PraxismanagerV2.Services.BackupService.OpenBackupArchiveRead(zipPath, null)!)
            {
                // 1) Einstellungs-Snapshot aus dem Backup lesen und mit dem aktuellen Stand abgleichen
                var settingsEntry = za.Entries.FirstOrDefault(e =>
                    string.Equals(e.FullName, "settings.json", StringComparison.OrdinalIgnoreCase));

                // Settings are merged only when the ZIP has a settings.json entry (name compared
                // case-insensitively) and a current settings file exists.
                if (settingsEntry != null && File.Exists(settingsPath))
                {
                    using (var sr = new StreamReader(settingsEntry.Open()))
                    {
                        string snapJson = await sr.ReadToEndAsync();
                        var jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        var snap = JsonSerializer.Deserialize<PraxismanagerV2.Core.Models.AppSettingsModel>(snapJson, jsonOpts);
                        string currentSettingsJson = await File.ReadAllTextAsync(settingsPath);
                        var active = JsonSerializer.Deserialize<PraxismanagerV2.Core.Models.AppSettingsModel>(currentSettingsJson, jsonOpts);

                        // If either JSON text deserializes to null, the merge is skipped and all
                        // three counts stay 0.
                        if (snap != null && active != null)
                        {
                            // Wichtig: den Modus-Schalter nicht überschreiben – Vorlagen landen in der Cloud
                            if (snap.Praxis != null)
                                snap.Praxis.UseCloudDatabase = false;

                            // The snapshot is merged into the active settings. Item1 to Item3 are
                            // the counts for templates, catalog entries and settings, and Item4
                            // says whether anything changed.
                            var counts = PraxismanagerV2.Helpers.SettingsMergeHelper.CompareAndMergeLocalSnapshots(
                                new System.Collections.Generic.List<PraxismanagerV2.Core.Models.AppSettingsModel> { snap }, active, true);

                            tplRestored = counts.Item1;
                            catRestored = counts.Item2;
                            setRestored = counts.Item3;

                            // Only when something changed is the file rewritten, the settings
                            // backup sent to the cloud (only if the database service is the
                            // concrete DatabaseService), and the result pushed through
                            // PracticeSyncService.
                            if (counts.Item4)
                            {
                                var opts = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                                string json = JsonSerializer.Serialize(active, opts);
                                // Gleiche Datei schreiben wie Basic/Premium (SaveSettingsAsync)
                                SafeFile.WriteAllText(settingsPath, json);
                                // Einstellungen zusätzlich in der Cloud sichern
                                if (_databaseService is PraxismanagerV2.Services.DatabaseService cloud)
                                    await cloud.UpdateCloudSettingsBackupAsync(json);
                                await PraxismanagerV2.Helpers.PracticeSyncService.PushAsync(active);
                            }
                        }
                    }
                }

                // 2) Lokale Datenbank aus dem Backup an die übliche Stelle legen (nur falls dort noch nichts liegt),
                //    damit der Datenabgleich unten daraus lesen kann
                string localDbPath = Path.Combine(appDir, "Database", "praxis_datenbank.db");
                // Takes the first entry whose path ends in the database file name, in any folder
                // of the archive.
                var dbEntry = za.Entries.FirstOrDefault(e =>
                    e.FullName.EndsWith("praxis_datenbank.db", StringComparison.OrdinalIgnoreCase));

                // An existing local database is never overwritten; the backup copy is extracted
                // only when none exists yet.
                if (dbEntry != null && !File.Exists(localDbPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(localDbPath)!);
                    dbEntry.ExtractToFile(localDbPath, false);
                }
            }

            // 3) Datenabgleich mit der Cloud
            ImportProgressValue = 40;
            ImportProgressMessage = "Gleiche Patienten & Daten mit der Cloud ab...";

            // The unprotected database key is passed to the comparison so it can open the local
            // database.
            string key = _cryptoService.RetrieveAndUnprotectDbKey();

            // Sync percent p maps to 40 + 0.6·p, so 0 shows 40, 50 shows 70 and 100 shows 100.
            var dbSync = await _databaseService.CompareLocalWithCloudAsync(key, true,
                new Progress<(string message, int percent)>(p =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ImportProgressMessage = p.message;
                        ImportProgressValue = 40 + (int)(p.percent * 0.6);
                    });
                }));

            // 4) Einstellungen & Vorlagen frisch laden
            LoadSettings();

            // 5) Patientenliste neu anstoßen (falls die App schon geladen ist)
            if (App.Services?.GetService(typeof(PatientsViewModel)) is PatientsViewModel pvm)
            {
                // Reloads the patient list only if a PatientsViewModel can be resolved.
                await pvm.LoadDataAsync();
            }

            // Each category is listed only when its count is above 0. If no line results, the
            // dialog says everything was already present.
            var lines = new System.Collections.Generic.List<string>();
            if (tplRestored > 0)
                lines.Add($"• {tplRestored} × Dokumentvorlagen (Verträge, Datenschutz usw.)");
            if (catRestored > 0)
                lines.Add($"• {catRestored} × Katalog-Einträge");
            if (setRestored > 0)
                lines.Add($"• {setRestored} × Praxis-Einstellungen (z. B. Du-/Sie-Form)");
            // The database line is added only when the sync reported changes and returned a
            // non-blank message.
            if (dbSync.Item3 > 0 && !string.IsNullOrWhiteSpace(dbSync.Item2))
                lines.Add(dbSync.Item2);

            AppDialog.Show(
                lines.Count > 0
                    ? "Das lokale Backup wurde erfolgreich in deine Ultra-Cloud übernommen:\n\n" + string.Join("\n", lines)
                    : "Alle Daten, Vorlagen und Einstellungen aus diesem Backup sind bereits in deiner Ultra-Cloud vorhanden.",
                "Übernahme abgeschlossen", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // A failure at any step is shown here. Earlier steps, such as the written settings
            // file or the extracted database, are not undone.
            AppDialog.Show("Fehler bei der Übernahme des lokalen Backups:\n" + ex.Message,
                "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsImporting = false;
        }
    }

    // --- Support-Feedback: bis zu 4 Screenshots / Bild-Uploads ---
    [RelayCommand]
    private void AddFeedbackAttachments()
    {
        // The limit of four attachments is checked before the dialog opens, and again for each
        // selected file.
        if (FeedbackAttachments.Count >= 4)
        {
            _snackbarService.Show("Maximum erreicht", "Es können maximal 4 Screenshots / Dateien angehängt werden.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Image24), TimeSpan.FromSeconds(3));
            return;
        }

        var dlg = new OpenFileDialog
        {
            Title = "Screenshots oder Dateien für Support auswählen (max. 4)",
            Filter = "Screenshots & Dateien (*.png;*.jpg;*.jpeg;*.pdf;*.txt;*.log;*.zip)|*.png;*.jpg;*.jpeg;*.pdf;*.txt;*.log;*.zip|Bilder (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|Alle Dateien (*.*)|*.*",
            Multiselect = true
        };

        // A cancelled dialog or an empty selection changes nothing.
        if (dlg.ShowDialog() == true && dlg.FileNames.Length > 0)
        {
            int skippedDueLimit = 0;
            foreach (var file in dlg.FileNames)
            {
                // Blank or missing paths are skipped without any message.
                if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) continue;
                // A file whose path (compared case-insensitively) is already attached is skipped
                // silently and is not counted as skipped.
                if (FeedbackAttachments.Any(x => string.Equals(x.FullPath, file, StringComparison.OrdinalIgnoreCase))) continue;

                // Files beyond the fourth are counted so one notice can be shown after the loop.
                if (FeedbackAttachments.Count >= 4)
                {
                    skippedDueLimit++;
                    continue;
                }

                var fi = new FileInfo(file);
                // Sizes under 1 MB are shown in whole KB by integer division, with at least 1 KB:
                // 500 bytes gives 1 KB, and 5,000 bytes gives 4 KB.
                string size = fi.Length >= 1024 * 1024
                    ? $"{fi.Length / 1048576.0:0.1} MB"
                    : $"{Math.Max(1, fi.Length / 1024)} KB";

                FeedbackAttachments.Add(new FeedbackAttachmentItem
                {
                    FullPath = file,
                    FileName = fi.Name,
                    SizeText = size
                });
            }

            // Notification happens once after the batch, whether or not any file was added.
            NotifyFeedbackAttachmentState();

            if (skippedDueLimit > 0)
            {
                _snackbarService.Show("Hinweis", "Maximal 4 Dateien möglich – überzählige Dateien wurden übersprungen.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(3));
            }
        }
    }

    [RelayCommand]
    private void RemoveFeedbackAttachment(FeedbackAttachmentItem? item)
    {
        // A null item is ignored; removing an item not in the list only refreshes the derived
        // properties.
        if (item == null) return;
        FeedbackAttachments.Remove(item);
        NotifyFeedbackAttachmentState();
    }

    /// <summary>
    /// Shows the current count against the fixed limit of 4, for example "2/4 Anhänge".
    /// </summary>
    public string FeedbackAttachmentsCountText => $"{FeedbackAttachments.Count}/4 Anhänge";
    /// <summary>
    /// This and the next property are computed on every read; NotifyFeedbackAttachmentState tells
    /// bindings to re-read them.
    /// </summary>
    public bool CanAddFeedbackAttachment => FeedbackAttachments.Count < 4;
    public bool HasFeedbackAttachments => FeedbackAttachments.Count > 0;

    /// <summary>
    /// Must be called after every change to FeedbackAttachments so the count text and the add and
    /// has-attachments flags stay in step with the collection.
    /// </summary>
    private void NotifyFeedbackAttachmentState()
    {
        OnPropertyChanged(nameof(FeedbackAttachmentsCountText));
        OnPropertyChanged(nameof(CanAddFeedbackAttachment));
        OnPropertyChanged(nameof(HasFeedbackAttachments));
    }
}
