/*
 * Drives the online booking and web app section of the settings page. Everything derives from the
 * practice's booking slug: the booking link, the web app link, the embeddable HTML snippets and
 * two QR codes, one rendered locally and one as an external image URL. Slug edits arrive through
 * the PropertyChanged hook set up by AttachOnlineBookingHandlers or through SaveBookingSlugAsync,
 * which cleans the slug and reserves it with a license server; both raise notifications for the
 * computed properties and rebuild the QR bitmap. The 2FA policy and key vault commands first call
 * PersistSettingsToDisk, pass its result to PracticeSyncService.PushAsync, and set
 * IsKeyVaultSynced by reading the shared settings row in the cloud PostgreSQL database. Commands
 * for opening folders and the manual, plus a recursive directory copy helper, complete the
 * section.
 */
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using QRCoder;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Xps.Packaging;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using Npgsql;
using PraxismanagerV2.Services;
using PraxismanagerV2.Helpers;
using Microsoft.Win32;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Falls back to SafeFile.DefaultBackupFolder when the configured backup path is blank or
    /// whitespace, and creates the folder so Explorer always opens an existing directory; any
    /// failure in either step ends in the error snackbar.
    /// </summary>
    [RelayCommand]
    private void OpenBackupFolder()
    {
        string path = string.IsNullOrWhiteSpace(Praxis.BackupFolderPath) ? SafeFile.DefaultBackupFolder() : Praxis.BackupFolderPath;
        try
        {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            Process.Start("explorer.exe", path);
        }
        catch (Exception ex)
        {
            IsUploadingPdf = false;
            _snackbarService.Show("Fehler", "Zugriff auf den Ordner verweigert (evtl. OneDrive-Problem). Bitte überprüfe den Backup-Pfad. Fehler: " + ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle48, 14, false), TimeSpan.FromSeconds(6));
        }
    }

    [RelayCommand]
    private void OpenDatabaseFolder()
    {
        // Directory creation runs outside the try block, so only the Explorer launch failing is
        // silently ignored here.
        if (!Directory.Exists(CurrentAppDataPath)) Directory.CreateDirectory(CurrentAppDataPath);
        try { Process.Start("explorer.exe", CurrentAppDataPath); } catch { }
    }

    [RelayCommand]
    private void OpenOnlineManual()
    {
        try
        {
            // UseShellExecute must be true so the URL is handed to the default browser instead of
            // being started as an executable path.
            var startInfo = new ProcessStartInfo
            {
                FileName = "https://www.praxis-suite.example/anleitung",
                UseShellExecute = true
            };
            Process.Start(startInfo);
        }
        catch { }
    }

    /// <summary>
    /// Copies the tree recursively and overwrites existing files. A missing source returns without
    /// creating anything.
    /// </summary>
    private void CopyDirectory(string sourceDir, string destinationDir)
    {
        var dir = new DirectoryInfo(sourceDir);
        if (!dir.Exists) return;
        // The subdirectory list is taken before the destination is created, so a destination
        // placed directly inside the source is not in the snapshot and is not copied into itself.
        DirectoryInfo[] dirs = dir.GetDirectories();
        Directory.CreateDirectory(destinationDir);
        foreach (FileInfo file in dir.GetFiles())
        {
            string targetFilePath = Path.Combine(destinationDir, file.Name);
            file.CopyTo(targetFilePath, true);
        }
        foreach (DirectoryInfo subDir in dirs)
        {
            string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
            CopyDirectory(subDir.FullName, newDestinationDir);
        }
    }

    /// <summary>
    /// The slug is appended as stored. With no Praxis or OnlineBooking the link ends in a bare
    /// trailing slash.
    /// </summary>
    public string GeneratedBookingLink => $"https://buchung.praxis-suite.example/{Praxis?.OnlineBooking?.BookingLinkSlug}";

    /// <summary>Zentraler Praxis-Zugang zur Web-App (mit Buchungs-Slug, falls vorhanden).</summary>
    public string GeneratedWebAppLink
    {
        get
        {
            // Spaces and surrounding slashes are stripped, so " /praxis-nord/ " yields the path
            // "praxis-nord"; an empty result gives the bare web app root with no trailing slash.
            var slug = (Praxis?.OnlineBooking?.BookingLinkSlug ?? string.Empty).Trim().Trim('/');
            return string.IsNullOrEmpty(slug) ? "https://app.praxis-suite.example" : $"https://app.praxis-suite.example/{slug}";
        }
    }

    public string KeyVaultStatusText => IsKeyVaultSynced
        ? "🔒 Schlüssel-Tresor aktiv: Berechtigte Mitarbeiter können auf iPad & Smartphone verschlüsselte PDFs öffnen und Kamera-Fotos direkt verschlüsselt in die Patientenakte aufnehmen (ohne Master-Passwort)."
        : "⚠️ Schlüssel-Tresor noch nicht synchronisiert: Klicke rechts auf „Schlüssel-Tresor synchronisieren“ (als Hauptnutzer/Admin), um verschlüsselte PDFs & Kamera-Fotos für die Web-App freizuschalten.";

    /// <summary>
    /// Gates both the 2FA policy setter and SyncKeyVaultAsync.
    /// </summary>
    public bool CanSyncKeyVault => AppSession.IsMaster || AppSession.Permissions.ManageSettings;

    /// <summary>Erzwingt 2FA (6-stelliger Code aus Authenticator) für die zentrale Web-Anmeldung.</summary>
    public bool EnforceWebAppTwoFactor
    {
        // Reports enforced (true) while no practice is loaded.
        get => Praxis?.EnforceWebAppTwoFactor ?? true;
        set
        {
            // Returning when the value is unchanged avoids a redundant disk save and cloud push.
            if (Praxis == null || Praxis.EnforceWebAppTwoFactor == value) return;
            if (!CanSyncKeyVault)
            {
                // UI-Bindung zurücksetzen; nur Hauptnutzer/Admin ändern diese Policy.
                OnPropertyChanged(nameof(EnforceWebAppTwoFactor));
                return;
            }
            Praxis.EnforceWebAppTwoFactor = value;
            OnPropertyChanged(nameof(EnforceWebAppTwoFactor));
            OnPropertyChanged(nameof(WebAppTwoFactorHintText));
            // Fire-and-forget is acceptable because SaveWebAppTwoFactorPolicyAsync catches its own
            // exceptions and reports them through a snackbar.
            _ = SaveWebAppTwoFactorPolicyAsync(value);
        }
    }

    public string WebAppTwoFactorHintText => EnforceWebAppTwoFactor
        ? "Empfohlen (Standard): Beim Web-Login unter app.praxis-suite.example ist ein 6-stelliger Authenticator-Code Pflicht (Erst-Einrichtung per QR-Code direkt in der Web-App; eigene iPads/Handys können für 30 Tage gemerkt werden). Am Praxis-PC bleibt der Login auf Wunsch ohne Code."
        : "Deaktiviert: Mitarbeiter können sich in der Web-App auch ohne Authenticator anmelden und erhalten dort einen Hinweis zur freiwilligen 2FA-Einrichtung.";

    /// <summary>Speichert die 2FA-Pflicht auf der Festplatte und synchronisiert sofort mit der Cloud.</summary>
    private async Task SaveWebAppTwoFactorPolicyAsync(bool enabled)
    {
        try
        {
            // Disk is written first, and its return value is what gets pushed, so the cloud
            // receives the same settings that were persisted. Practices without a cloud database
            // stop after the disk save and still see the success message.
            var saved = PersistSettingsToDisk();
            if (Praxis != null && Praxis.UseCloudDatabase)
                await PraxismanagerV2.Helpers.PracticeSyncService.PushAsync(saved);

            _snackbarService?.Show(
                enabled ? "2FA-Pflicht aktiviert" : "2FA auf optional gestellt",
                enabled
                    ? "Für die Web-App ist ab sofort ein Authenticator-Code erforderlich."
                    : "Web-App Anmeldung ist jetzt auch ohne Authenticator möglich (mit Empfehlungs-Banner).",
                ControlAppearance.Success,
                new SymbolIcon(SymbolRegular.ShieldKeyhole24, 14, false),
                TimeSpan.FromSeconds(3));
        }
        catch (Exception ex)
        {
            _snackbarService?.Show("Fehler",
                "Einstellung konnte nicht mit der Cloud synchronisiert werden: " + ex.Message,
                ControlAppearance.Danger,
                new SymbolIcon(SymbolRegular.ErrorCircle48, 14, false),
                TimeSpan.FromSeconds(4));
        }
    }

    /// <summary>
    /// Removing before adding keeps the handler attached at most once, even if this is called
    /// repeatedly for the same object.
    /// </summary>
    public void AttachOnlineBookingHandlers(OnlineBookingSettings onlineBooking)
    {
        if (onlineBooking == null) return;
        onlineBooking.PropertyChanged -= OnOnlineBookingPropertyChanged;
        onlineBooking.PropertyChanged += OnOnlineBookingPropertyChanged;
    }

    private void OnOnlineBookingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A slug change affects every derived link, so the QR bitmap is rebuilt and all dependent
        // properties are notified.
        if (e.PropertyName == nameof(OnlineBookingSettings.BookingLinkSlug))
        {
            RefreshWebAppLinkAndQr();
            OnPropertyChanged(nameof(GeneratedBookingLink));
            OnPropertyChanged(nameof(GeneratedButtonHtml));
            OnPropertyChanged(nameof(GeneratedIframeHtml));
            OnPropertyChanged(nameof(QrCodeUrl));
        }
        else if (e.PropertyName == nameof(OnlineBookingSettings.ThemeColor) ||
                 e.PropertyName == nameof(OnlineBookingSettings.ThemeGradientStyle) ||
                 e.PropertyName == nameof(OnlineBookingSettings.ThemeGradientIntensity))
        {
            // Theme edits only affect appearance, so they take the lighter theme notification
            // path.
            NotifyThemeChangedLight();
        }
    }

    /// <summary>
    /// Encodes the current GeneratedWebAppLink with error correction level M. pixelsPerModule
    /// scales the PNG: the default 12 is used on screen and 20 for the saved file.
    /// </summary>
    private byte[] GenerateWebAppQrPngBytes(int pixelsPerModule = 12)
    {
        using var qrGenerator = new QRCodeGenerator();
        using var qrCodeData = qrGenerator.CreateQrCode(GeneratedWebAppLink, QRCodeGenerator.ECCLevel.M);
        using var qrCode = new PngByteQRCode(qrCodeData);
        return qrCode.GetGraphic(pixelsPerModule);
    }

    public void RefreshWebAppLinkAndQr()
    {
        // Raised before the QR rebuild, so the link text updates even if QR generation fails.
        OnPropertyChanged(nameof(GeneratedWebAppLink));
        try
        {
            var bytes = GenerateWebAppQrPngBytes();
            using var ms = new MemoryStream(bytes);
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad makes the bitmap read every byte during EndInit, so disposing the memory
            // stream afterwards is fine; Freeze makes the image immutable and usable from other
            // threads.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = ms;
            bi.EndInit();
            bi.Freeze();
            WebAppQrCodeImage = bi;
        }
        catch { WebAppQrCodeImage = null; }
    }

    /// <summary>
    /// Returns true only when row Id 1 of SharedPracticeSettings holds JSON whose "_DocumentKeyEnc"
    /// property is a non-blank string. A missing practice, cloud mode being off or a blank
    /// connection string all return false without touching the network.
    /// </summary>
    private async Task<bool> HasDocumentKeyInCloudInternalAsync(PracticeSettingsModel p)
    {
        if (p == null || !p.UseCloudDatabase || string.IsNullOrWhiteSpace(p.CloudConnectionString))
            return false;

        try
        {
            // The hardened connection string gets an 8-second connect timeout and a 15-second
            // command timeout appended, which bounds how long the key vault check can block.
            await using var conn = new NpgsqlConnection(CloudConnectionHelper.Harden(p.CloudConnectionString) + ";Timeout=8;Command Timeout=15");
            await conn.OpenAsync();

            await using (var ensureCmd = conn.CreateCommand())
            {
                // Creating the table if it is missing lets the following SELECT succeed on a fresh
                // cloud database, where it simply finds no row.
                ensureCmd.CommandText = "CREATE TABLE IF NOT EXISTS \"SharedPracticeSettings\" (" +
                                        "\"Id\" integer PRIMARY KEY, " +
                                        "\"JsonContent\" text NOT NULL, " +
                                        "\"UpdatedAt\" timestamptz NOT NULL DEFAULT now(), " +
                                        "\"UpdatedBy\" text)";
                await ensureCmd.ExecuteNonQueryAsync();
            }

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT \"JsonContent\" FROM \"SharedPracticeSettings\" WHERE \"Id\"=1";
            // ExecuteScalarAsync yields null when no row exists, and the as-string cast also turns
            // DBNull into null; both then return false.
            var json = await cmd.ExecuteScalarAsync() as string;
            if (string.IsNullOrWhiteSpace(json)) return false;
            if (JsonNode.Parse(json) is not JsonObject root) return false;
            // A JSON null value passes TryGetPropertyValue but casts to null and gives false. A
            // non-string value makes the explicit cast throw, which lands in the catch and returns
            // the previous status.
            return root.TryGetPropertyValue("_DocumentKeyEnc", out var enc) && !string.IsNullOrWhiteSpace((string?)enc);
        }
        catch
        {
            // Bei Netz-/Timeout-Fehlern nicht den letzten sichtbaren Status ueberschreiben,
            // der in der UI gesetzten Wert ist der zuletzt bestaetigte Zustand.
            return IsKeyVaultSynced;
        }
    }

    public async Task RefreshKeyVaultStatusAsync()
    {
        // The 2FA properties are refreshed first, so the toggle reflects the loaded practice even
        // when the method returns early for non-cloud setups.
        OnPropertyChanged(nameof(EnforceWebAppTwoFactor));
        OnPropertyChanged(nameof(WebAppTwoFactorHintText));
        if (Praxis == null || !Praxis.UseCloudDatabase)
        {
            IsKeyVaultSynced = false;
            return;
        }
        IsKeyVaultSynced = await HasDocumentKeyInCloudInternalAsync(Praxis);
    }

    [RelayCommand]
    private void CopyWebAppLink()
    {
        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard; that case is
            // swallowed with no message shown.
            Clipboard.SetText(GeneratedWebAppLink);
            _snackbarService?.Show("Kopiert", "Praxis-Web-App-Link wurde in die Zwischenablage kopiert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Copy20), TimeSpan.FromSeconds(3));
        }
        catch { }
    }

    [RelayCommand]
    private void OpenWebAppLink()
    {
        try
        {
            var url = GeneratedWebAppLink;
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _snackbarService?.Show("Fehler", "Der Browser konnte nicht geöffnet werden: " + ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle48, 14, false), TimeSpan.FromSeconds(4));
        }
    }

    [RelayCommand]
    private void SaveWebAppQrCode()
    {
        try
        {
            // The slug is only trimmed here, so the default file name embeds it as stored between
            // the fixed prefix and suffix, or omits it when blank.
            var slug = (Praxis?.OnlineBooking?.BookingLinkSlug ?? string.Empty).Trim();
            var fileName = string.IsNullOrWhiteSpace(slug)
                ? "SolreTo_WebApp_QRCode.png"
                : $"SolreTo_WebApp_{slug}_QRCode.png";

            SaveFileDialog sfd = new SaveFileDialog
            {
                Filter = "PNG Image|*.png",
                FileName = fileName
            };

            // ShowDialog returns a nullable bool, so cancelling or closing the dialog skips the
            // save entirely.
            if (sfd.ShowDialog() == true)
            {
                // The file gets a larger 20-pixel module size than the on-screen image, which
                // suits printing.
                var bytes = GenerateWebAppQrPngBytes(20);
                File.WriteAllBytes(sfd.FileName, bytes);
                _snackbarService?.Show("Gespeichert", "Web-App QR-Code wurde erfolgreich gespeichert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.ImageAdd20), TimeSpan.FromSeconds(3));
            }
        }
        catch (Exception ex)
        {
            _snackbarService?.Show("Fehler", "QR-Code konnte nicht gespeichert werden: " + ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle48, 14, false), TimeSpan.FromSeconds(4));
        }
    }

    [RelayCommand]
    private async Task SyncKeyVaultAsync()
    {
        // The sequence is: check permission, require a local document key, persist and push the
        // settings, then read the cloud back to confirm.
        if (Praxis == null || !Praxis.UseCloudDatabase) return;

        if (!CanSyncKeyVault)
        {
            _snackbarService?.Show("Keine Berechtigung", "Nur der Hauptnutzer (Master) oder berechtigte Administratoren können den Schlüssel-Tresor synchronisieren.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.LockClosed48, 14, false), TimeSpan.FromSeconds(4));
            return;
        }

        try
        {
            // Only the presence of the local key is checked here. Without it the method stops
            // before anything is written to disk or the cloud.
            var dbKey = _cryptoService.RetrieveAndUnprotectDbKey();
            if (string.IsNullOrWhiteSpace(dbKey))
            {
                _snackbarService?.Show("Schlüssel nicht verfügbar", "Auf diesem Arbeitsplatz ist aktuell kein lokaler Dokumenten-Schlüssel hinterlegt. Bitte am Haupt-PC als Master anmelden.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.LockClosed48, 14, false), TimeSpan.FromSeconds(5));
                return;
            }

            var saved = PersistSettingsToDisk();
            await PraxismanagerV2.Helpers.PracticeSyncService.PushAsync(saved);

            // The status comes from reading the cloud back rather than from the push itself, so a
            // push that completed but did not store the key shows as incomplete.
            var isSynced = await HasDocumentKeyInCloudInternalAsync(Praxis);
            IsKeyVaultSynced = isSynced;

            if (isSynced)
            {
                _snackbarService?.Show("Schlüssel-Tresor synchronisiert", "Verschlüsselte PDFs & Kamera-Fotos sind jetzt für berechtigte Mitarbeiter in der Web-App freigeschaltet.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.ShieldCheckmark24, 14, false), TimeSpan.FromSeconds(4));
            }
            else
            {
                _snackbarService?.Show("Synchronisation unvollständig", "Der Schlüssel-Tresor konnte noch nicht in der Cloud bestätigt werden. Bitte prüfe Praxisname, Lizenzschlüssel und Internetverbindung.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle48, 14, false), TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception ex)
        {
            _snackbarService?.Show("Fehler", "Schlüssel-Tresor konnte nicht synchronisiert werden: " + ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle48, 14, false), TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// The booking link is inserted as is, while the literal ampersands are written as &amp;amp;
    /// for valid HTML. Slugs saved through SaveBookingSlugAsync contain only a-z, 0-9 and single
    /// hyphens.
    /// </summary>
    public string GeneratedButtonHtml => $"<a href=\"{GeneratedBookingLink}\" target=\"_blank\" rel=\"noopener\" title=\"Online-Terminbuchung mit SolreTo – Praxisverwaltung für Heilpraktiker, Therapeuten &amp; Coaches\" style=\"display:inline-block;background-color:#10B981;color:white;padding:12px 24px;text-decoration:none;border-radius:8px;font-family:sans-serif;text-align:center;font-weight:bold;\">Termin online buchen<br><small style=\"font-size:10px;font-weight:normal;opacity:0.92;\">SolreTo – Praxisverwaltung für Heilpraktiker, Therapeuten &amp; Coaches</small></a>";
    /// <summary>
    /// Doubled braces are interpolation escapes that produce single braces in the output. The host
    /// page listens for messages whose type is the resize marker and applies the reported height,
    /// with important priority, only to the iframe whose contentWindow sent it; for example height
    /// "640" sets 640px, while "80" or a non-number fails the h&gt;100 test and is ignored. The
    /// window.__ndResizeBound flag keeps only one listener, whether the onload handler or the
    /// script runs first. The onload ping lets the embedded page answer with its height.
    /// </summary>
    public string GeneratedIframeHtml => $"<iframe src=\"{GeneratedBookingLink}\" title=\"Online-Terminbuchung – SolreTo Praxisverwaltung für Heilpraktiker, Therapeuten &amp; Coaches\" width=\"100%\" height=\"800\" frameborder=\"0\" scrolling=\"auto\" style=\"border:none; border-radius:8px; width:100%; min-height:520px; display:block;\" onload=\"if(!window.__ndResizeBound){{window.__ndResizeBound=true;window.addEventListener('message',function(e){{if(!e.data||e.data.type!=='solreto-resize')return;var h=parseInt(e.data.height,10);if(!(h>100))return;var f=document.getElementsByTagName('iframe');for(var i=0;i<f.length;i++){{if(f[i].contentWindow===e.source){{f[i].style.setProperty('height',h+'px','important');f[i].style.setProperty('min-height',h+'px','important');f[i].style.setProperty('max-height','none','important');f[i].height=h;}}}}}});}}try{{this.contentWindow.postMessage('solreto-ping','*');}}catch(e){{}}\"></iframe>\n<script>(function(){{if(window.__ndResizeBound)return;window.__ndResizeBound=true;window.addEventListener('message',function(e){{if(!e.data||e.data.type!=='solreto-resize')return;var h=parseInt(e.data.height,10);if(!(h>100))return;var f=document.getElementsByTagName('iframe');for(var i=0;i<f.length;i++){{if(f[i].contentWindow===e.source){{f[i].style.setProperty('height',h+'px','important');f[i].style.setProperty('min-height',h+'px','important');f[i].style.setProperty('max-height','none','important');f[i].height=h;}}}}}});}})();</script>";

    [RelayCommand]
    private void AddBookingService()
    {
        if (Praxis?.OnlineBooking == null) return;
        // The new service is expanded immediately so its editor opens. Raising a change on Praxis
        // makes bindings to the service list re-evaluate. Adding a service does not save; removing
        // one does.
        var newService = new BookingService { Name = "Neue Leistung", DurationMinutes = 60 };
        Praxis.OnlineBooking.Services.Add(newService);
        ExpandedServiceId = newService.Id;
        OnPropertyChanged(nameof(Praxis));
    }

    [RelayCommand]
    private void ToggleServiceExpand(string serviceId)
    {
        // Selecting the already expanded id collapses it to empty, and any other id replaces it,
        // so at most one service is expanded at a time.
        ExpandedServiceId = ExpandedServiceId == serviceId ? string.Empty : serviceId;
    }

    [RelayCommand]
    private void RemoveBookingService(BookingService service)
    {
        if (service != null && Praxis?.OnlineBooking != null)
        {
            Praxis.OnlineBooking.Services.Remove(service);
            OnPropertyChanged(nameof(Praxis));
            // A removal is saved at once through SaveSettingsCommand.
            SaveSettingsCommand.Execute(null);
        }
    }

    [RelayCommand]
    private async Task SaveBookingSlugAsync()
    {
        if (Praxis?.OnlineBooking == null) return;

        // Sanitize (lokale Vorab-Validierung): ä->ae, ö->oe, ü->ue, ß->ss, & -> -und-, NUR ein einzelner Bindestrich als Trenner erlaubt,
        // keine Bindestriche am Wortanfang/-ende und keine gehäuften Bindestriche im Buchungslink
        var s = (Praxis.OnlineBooking.BookingLinkSlug ?? string.Empty)
            .Trim()
            .ToLowerInvariant()
            .Replace("ä", "ae")
            .Replace("ö", "oe")
            .Replace("ü", "ue")
            .Replace("ß", "ss")
            .Replace("&", "-und-");

        string slug = Regex.Replace(s, @"[\s_]+", "-");
        // Any other character is dropped rather than transliterated, so "café" becomes "caf".
        slug = Regex.Replace(slug, @"[^a-z0-9\-]", "");
        slug = Regex.Replace(slug, @"-{2,}", "-").Trim('-');

        // The cleaned slug is written back before validation, so the field shows the cleaned value
        // even if it is rejected below.
        Praxis.OnlineBooking.BookingLinkSlug = slug;
        OnPropertyChanged(nameof(GeneratedBookingLink));
        OnPropertyChanged(nameof(GeneratedButtonHtml));
        OnPropertyChanged(nameof(GeneratedIframeHtml));
        RefreshWebAppLinkAndQr();

        // Strenge Validierung direkt im Vorfeld (Länge, Format, Bindestrich-Regeln)
        if (slug.Length < 3)
        {
            _snackbarService.Show("Fehler", "Der Buchungslink muss mindestens 3 Zeichen (Buchstaben, Zahlen, Bindestrich) lang sein.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle48, 14, false), TimeSpan.FromSeconds(4));
            return;
        }
        if (string.IsNullOrWhiteSpace(slug))
        {
            _snackbarService.Show("Fehler", "Bitte gib einen Wunschnamen ein.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle48, 14, false), TimeSpan.FromSeconds(3));
            return;
        }

        // The server reserves the slug against this license key, so nothing is sent without one.
        var licenseKey = Praxis?.LicenseKey;
        if (string.IsNullOrEmpty(licenseKey)) 
        {
            _snackbarService.Show("Fehler", "Keine gültige Lizenz gefunden.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle48, 14, false), TimeSpan.FromSeconds(3));
            return;
        }

        try
        {
            // The HTTP status code is not inspected; success depends only on the JSON body. A body
            // that is not valid JSON throws during deserialisation and is reported as a network
            // error.
            using var client = new HttpClient();
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                {"action", "api"},
                {"task", "update_booking_slug"},
                {"license_key", licenseKey},
                {"slug", slug}
            });
            var res = await client.PostAsync("https://desktop.praxis-suite.example/lizenz_server.php", content);
            var raw = await res.Content.ReadAsStringAsync();

            var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var result = System.Text.Json.JsonSerializer.Deserialize<ApiResultLocal>(raw, options);

            if (result != null && result.Success)
            {
                // ReservedSlug records the last slug the server confirmed; the failure branch
                // restores it.
                Praxis.OnlineBooking.BookingLinkSlug = slug;
                Praxis.OnlineBooking.ReservedSlug = slug;

                // Schreibe direkt in die lokale Konfigurations-Datei, um Sync-Versagen abzufangen
                var saved = PersistSettingsToDisk();

                // CLOUD SYNC: Ident-Modus Pfad NUR für App-Login bzw. korrekten Abruf auf der Website!
                if (Praxis.UseCloudDatabase && AppSession.IsUltra)
                {
                    if (AppSession.IsMaster || AppSession.Permissions.ManageSettings)
                    {
                        // Reihenfolge wichtig: erst Cloud-Rows (SharedPractice) schreiben, dann Tresor prüfen,
                        // damit DocumentKeyEnc beim Tresor-Sync schon in SharedPracticeSettings existiert.
                        await PraxismanagerV2.Helpers.PracticeSyncService.PushAsync(saved);
                        var synced = await HasDocumentKeyInCloudInternalAsync(Praxis);
                        IsKeyVaultSynced = synced;

                        try
                        {
                            // The heal-and-backup step only runs for the concrete DatabaseService,
                            // and its errors are ignored so they cannot turn a successful
                            // reservation into an error message.
                            if (_databaseService is DatabaseService dbService)
                                await dbService.HealAndBackupSettingsInternalAsync(pushToCloud: true);
                        }
                        catch { }
                    }
                }

                _snackbarService.Show("Gespeichert", result.Message ?? "Link erfolgreich reserviert!", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle20), TimeSpan.FromSeconds(3));

                // Lokales Fallback-Update im MVVM-CommandBinding bestätigen
                SaveSettingsCommand.Execute(null);
                OnPropertyChanged(nameof(GeneratedBookingLink));
                OnPropertyChanged(nameof(GeneratedButtonHtml));
                OnPropertyChanged(nameof(GeneratedIframeHtml));
                RefreshWebAppLinkAndQr();
                OnPropertyChanged(nameof(QrCodeUrl));
            }
            else
            {
                // A rejected slug reverts to the last reserved one, or to empty if none exists, so
                // the derived links never point at an unreserved slug.
                Praxis.OnlineBooking.BookingLinkSlug = Praxis.OnlineBooking.ReservedSlug ?? string.Empty;
                OnPropertyChanged(nameof(GeneratedBookingLink));
                OnPropertyChanged(nameof(GeneratedButtonHtml));
                OnPropertyChanged(nameof(GeneratedIframeHtml));
                RefreshWebAppLinkAndQr();
                OnPropertyChanged(nameof(QrCodeUrl));

                var msg = result?.Message ?? "Unbekannter Server-Fehler.";
                // Server suggestions are appended as a comma-separated list, and the longer
                // 8-second display leaves time to read them.
                if (result != null && result.Suggestions != null && result.Suggestions.Count > 0)
                {
                    msg += "\n\nVorschläge: " + string.Join(", ", result.Suggestions);
                }

                _snackbarService.Show("Fehler", msg, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle48, 14, false), TimeSpan.FromSeconds(8));
            }
        }
        catch (Exception ex)
        {
            IsUploadingPdf = false;
            _snackbarService.Show("Netzwerkfehler", ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle48, 14, false), TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// Unlike WebAppQrCodeImage, which is rendered locally from the web app link, this points an
    /// external QR image service at the booking link. EscapeDataString percent-encodes the link's
    /// colon and slashes so it travels as a single query value.
    /// </summary>
    public string QrCodeUrl => $"https://api.qrserver.com/v1/create-qr-code/?size=150x150&data={Uri.EscapeDataString(GeneratedBookingLink)}";

    [RelayCommand]
    private void CopyHtmlButton()
    {
        // Clipboard errors are ignored and no snackbar is shown, the same as for the iframe copy
        // below.
        try { Clipboard.SetText(GeneratedButtonHtml); _snackbarService?.Show("Kopiert", "HTML-Button Code wurde kopiert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Copy20), TimeSpan.FromSeconds(3)); } catch { }
    }
    [RelayCommand]
    private void CopyHtmlIframe()
    {
        try { Clipboard.SetText(GeneratedIframeHtml); _snackbarService?.Show("Kopiert", "iFrame Code wurde kopiert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Copy20), TimeSpan.FromSeconds(3)); } catch { }
    }
}
