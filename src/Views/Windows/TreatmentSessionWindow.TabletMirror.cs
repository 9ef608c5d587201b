/*
 * Turns the treatment sheet into a saved patient note and runs a small LAN server so a tablet can
 * mirror the sheet. ConvertSheetAsync saves the sheet text either as a plain note or as a
 * documentation note. The documentation note is a JSON envelope that also carries billing
 * positions, diagnosis, marker state and body-map file names. Either way, it then clears drafts
 * and reloads the patient data. The mirror part binds a TcpListener, picks a LAN IPv4 address and
 * shows a tokenised URL as a QR code. It then accepts clients on background tasks until
 * StopLocalMirrorServer cancels the shared CancellationTokenSource.
 */
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.Views.Windows;

public partial class TreatmentSessionWindow : FluentWindow
{
    /// <summary>
    /// Returns false only when nothing is saved, which is an empty sheet with no billing data.
    /// Otherwise it saves one note and returns true. triggeredFromTablet suppresses every dialog
    /// and always clears the sheet afterwards; askClearPrompt matters only for desktop-triggered
    /// saves.
    /// </summary>
    private async Task<bool> ConvertSheetAsync(bool asDocumentation, bool triggeredFromTablet, bool askClearPrompt = true)
    {
        // The auto-save timer is stopped first so a draft save cannot run while the sheet is being
        // converted and its drafts deleted.
        _autoSaveDraftTimer?.Stop();

        var rawText = GetSheetMarkdownText().Trim();
        // Billing data counts only for documentation. An empty sheet with just a diagnosis or
        // service positions can still be saved as documentation, but not as a plain note.
        bool hasBilling = asDocumentation && (_servicePositions.Count > 0 || !string.IsNullOrWhiteSpace(_sessionDiagnose) || !string.IsNullOrWhiteSpace(_sessionMarkerState) || _sessionBodyMapImages.Count > 0);
        if (string.IsNullOrWhiteSpace(GetSheetPlainText()) && !hasBilling)
        {
            if (!triggeredFromTablet)
            {
                AppDialog.Show("Das Blatt ist noch leer. Bitte schreibe zuerst deine Behandlungsnotizen auf das Blatt.",
                    "Leeres Blatt", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }

        // Falls back to today when no treatment date is picked; the time part is dropped.
        var selectedDate = TreatmentDatePicker.SelectedDate?.Date ?? DateTime.Today;

        if (asDocumentation)
        {
            var combinedDoc = new System.Text.StringBuilder();
            // The diagnosis is prepended only if the sheet text does not already contain it,
            // ignoring case. This avoids writing it twice when the user typed it onto the sheet.
            if (!string.IsNullOrWhiteSpace(_sessionDiagnose) &&
                !rawText.Contains(_sessionDiagnose.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                combinedDoc.AppendLine($"Befund / Diagnose: {_sessionDiagnose.Trim()}");
                // The blank line separates the diagnosis header from the sheet text, but only when
                // sheet text follows.
                if (!string.IsNullOrWhiteSpace(rawText)) combinedDoc.AppendLine();
            }
            if (!string.IsNullOrWhiteSpace(rawText)) combinedDoc.AppendLine(rawText);

            if (_servicePositions.Count > 0)
            {
                // GesamtBetrag is the sum of each position's Gesamt. Each position is copied field
                // by field into BehandlungPositionData.
                var billingData = new BehandlungData
                {
                    Datum = selectedDate,
                    GesamtBetrag = _servicePositions.Sum(x => x.Gesamt),
                    Positionen = _servicePositions.Select(p => new BehandlungPositionData { Ziffer = p.Ziffer, LeistungText = p.LeistungText, Einzelpreis = p.Einzelpreis, Menge = p.Menge, Faktor = p.Faktor }).ToList(),
                };
                // If the text already contains an "Erbrachte Leistungen" section, the formatted
                // billing block is not appended again. The billing data is still built but unused
                // in that case.
                if (!rawText.Contains("Erbrachte Leistungen", StringComparison.OrdinalIgnoreCase))
                {
                    if (combinedDoc.Length > 0) combinedDoc.AppendLine();
                    combinedDoc.AppendLine(PraxismanagerV2.ViewModels.Pages.PatientsViewModel.FormatBehandlungData(billingData));
                }
            }

            // Only bare file names go into the envelope, with empty entries removed and duplicates
            // merged case-insensitively. For example, C:\a\Map.png and D:\b\map.png become a
            // single "Map.png".
            var savedFileNames = _sessionBodyMapImages
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(Path.GetFileName)
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => f!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The documentation body, file list, marker state and a fixed comp flag are stored
            // together as JSON in Inhalt. A null marker state becomes an empty string.
            var envelope = new
            {
                doc = combinedDoc.ToString().Trim(),
                ann = savedFileNames,
                mark = _sessionMarkerState ?? string.Empty,
                comp = true,
                ext = System.Array.Empty<object>(),
            };

            // Guid format "N" gives 32 hex digits without hyphens. ZeitraumVon carries the chosen
            // treatment date, while CreatedAt/ModifiedAt use the current time.
            var note = new PatientNoteEntity
            {
                Id = Guid.NewGuid().ToString("N"),
                PatientId = _patient.Id,
                Kategorie = "Dokumentation",
                Inhalt = System.Text.Json.JsonSerializer.Serialize(envelope),
                ZeitraumVon = selectedDate,
                CreatedAt = DateTime.Now,
                ModifiedAt = DateTime.Now,
            };
            // The note is saved before the vault upload, so the documentation exists even if
            // encryption or upload fails below.
            await _databaseService.SavePatientNoteAsync(note);

            // Ultra: pack marked-up body-map renders into the encrypted patient vault.
            if (AppSession.IsUltra && _sessionBodyMapImages.Count > 0)
            {
                try
                {
                    // Uses the registered ICryptoService when the service provider has one,
                    // otherwise a new CryptoService.
                    var cryptoService = (ICryptoService?)App.Services?.GetService(typeof(ICryptoService)) ?? new CryptoService();
                    var dbKey = cryptoService.RetrieveAndUnprotectDbKey();
                    // Without a database key nothing is encrypted or uploaded.
                    if (!string.IsNullOrEmpty(dbKey))
                    {
                        var appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Dokumente", _patient.Id);
                        if (!Directory.Exists(appDataFolder)) Directory.CreateDirectory(appDataFolder);
                        // Iterates over a copy of the list. Paths that no longer exist on disk are
                        // skipped.
                        foreach (var path in _sessionBodyMapImages.ToList())
                        {
                            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                            var fileName = Path.GetFileName(path);
                            // Each image is encrypted to "<name>.aes" in the patient's folder
                            // under AppData. The encrypted bytes are then read back and uploaded
                            // under the plain file name.
                            var encryptedPath = Path.Combine(appDataFolder, fileName + ".aes");
                            await FileSecurityHelper.EncryptFileAsync(path, encryptedPath, dbKey);
                            await _databaseService.UploadCloudDocumentAsync(_patient.Id, fileName, await File.ReadAllBytesAsync(encryptedPath));
                        }
                    }
                }
                catch { }
            }

            // The banner shows the treatment date as dd.MM.yyyy and the save time as HH:mm.
            _lastSaveFeedbackBanner = $"✓ Als Dokumentation ({selectedDate:dd.MM.yyyy}) gespeichert ({DateTime.Now:HH:mm} Uhr)";
        }
        else
        {
            // A plain note stores the raw Markdown text directly, with no envelope and no
            // treatment date.
            var note = new PatientNoteEntity
            {
                Id = Guid.NewGuid().ToString("N"),
                PatientId = _patient.Id,
                Kategorie = "Notiz",
                Inhalt = rawText,
                CreatedAt = DateTime.Now,
                ModifiedAt = DateTime.Now
            };
            await _databaseService.SavePatientNoteAsync(note);
            _lastSaveFeedbackBanner = $"✓ Als Patienten-Notiz gespeichert ({DateTime.Now:HH:mm} Uhr)";
        }

        // Draft notes are removed only after the final note has been saved.
        await DeleteExistingDraftNotesAsync();

        // Keeps a snapshot of what was just saved: text, marker state and billing fingerprint.
        _lastConvertedText = rawText;
        _lastConvertedMarkerState = _sessionMarkerState;
        _lastConvertedBillingFingerprint = BuildBillingFingerprint();

        SheetSaveFeedbackText.Text = _lastSaveFeedbackBanner;
        SheetSaveFeedbackText.Visibility = Visibility.Visible;

        // Reloads the patient data and switches to the tab where the new note appears, then
        // notifies the owner through the optional callback.
        await LoadAllPatientDataAsync();
        SwitchLeftTab(asDocumentation ? "Doku" : "Notizen");

        if (_onDataChangedCallback != null) await _onDataChangedCallback();

        // For a desktop save the user is asked whether to clear the sheet. A tablet save clears it
        // without asking. A desktop save with askClearPrompt false leaves the sheet as it is.
        if (!triggeredFromTablet && askClearPrompt)
        {
            var typeText = asDocumentation ? $"neue Dokumentation vom {selectedDate:dd.MM.yyyy}" : "neue Patienten-Notiz";
            var clearRes = AppDialog.Show($"Dein Text wurde erfolgreich als {typeText} in der Patientenakte gespeichert!\n\nMöchtest du das rechte Blatt jetzt für weitere Notizen leeren?",
                "Erfolgreich übernommen", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (clearRes == MessageBoxResult.Yes) ResetSheetAndBillingSessionState();
        }
        else if (triggeredFromTablet)
        {
            ResetSheetAndBillingSessionState();
        }

        return true;
    }

    // ---- Tablet Mirroring Code ----
    private void BtnTabletMirror_Click(object sender, RoutedEventArgs e)
    {
        // Starts or reuses the server and refreshes the address list before building the QR code,
        // because the URL needs both the port and the selected IP.
        EnsureLocalMirrorServerRunning();
        PopulateLocalIpSelector();
        UpdateQrCodeAndLinkUi();
        TabletMirrorOverlay.Visibility = Visibility.Visible;
    }

    private void BtnCloseTabletOverlay_Click(object sender, RoutedEventArgs e) => TabletMirrorOverlay.Visibility = Visibility.Collapsed;
    private void TabletMirrorOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => TabletMirrorOverlay.Visibility = Visibility.Collapsed;
    /// <summary>
    /// Marks clicks on the card as handled, so clicking inside the card does not reach the overlay
    /// handler that closes it.
    /// </summary>
    private void TabletMirrorCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void EnsureLocalMirrorServerRunning()
    {
        // Clearing the closed flag happens even when the listener already runs, so reopening
        // revives the session state.
        _isMirrorSessionClosed = false;
        if (_mirrorListener is not null) return;
        if (string.IsNullOrWhiteSpace(_mirrorToken)) _mirrorToken = GenerateSecureToken();

        // The ports are tried in order. Port 0 lets the OS assign any free port, and the actual
        // port is then read from LocalEndpoint.
        int[] preferredPorts = { 52840, 52841, 52842, 0 };
        foreach (var port in preferredPorts)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                _mirrorPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                _mirrorListener = listener;
                break;
            }
            catch { continue; }
        }

        if (_mirrorListener is null) return;
        _mirrorCts = new CancellationTokenSource();
        var token = _mirrorCts.Token;
        // The accept loop gets the token captured here, so cancelling this CancellationTokenSource
        // ends that loop and every client task it started.
        _ = Task.Run(() => AcceptMirrorClientsLoopAsync(_mirrorListener, token));

        MirrorStatusDot.Visibility = Visibility.Visible;
        // Amber dot: the server is listening but no tablet is implied yet.
        MirrorStatusDot.Fill = CreateFrozenBrush("#F59E0B");
        MirrorButtonText.Text = "Tablet-Spiegelung bereit (QR)";
    }

    private void StopLocalMirrorServer()
    {
        _isMirrorSessionClosed = true;
        var ctsToCancel = _mirrorCts;
        var listenerToStop = _mirrorListener;
        // Fields are nulled at once so a later EnsureLocalMirrorServerRunning creates a fresh
        // listener. Cancel, Dispose and Stop then run on the captured instances in the background.
        _mirrorListener = null; _mirrorCts = null;
        if (listenerToStop is not null) _ = Task.Run(() => { ctsToCancel?.Cancel(); ctsToCancel?.Dispose(); listenerToStop.Stop(); });
        MirrorStatusDot.Visibility = Visibility.Collapsed;
        MirrorButtonText.Text = "Auf Tablet spiegeln (QR-Code)";
        SheetLiveSyncBadge.Visibility = Visibility.Collapsed;
        OverlayConnectionStatusText.Text = "⏹️ Spiegelung beendet.";
    }

    private void BtnStopMirrorServer_Click(object sender, RoutedEventArgs e) { StopLocalMirrorServer(); TabletMirrorOverlay.Visibility = Visibility.Collapsed; }
    private void BtnRegenerateQrToken_Click(object sender, RoutedEventArgs e)
    {
        // Resets the last ping time so a tablet using the old token no longer counts as connected.
        // If the listener is already running, only the token and the QR code change.
        _mirrorToken = GenerateSecureToken(); _lastTabletPingUtc = DateTime.MinValue;
        EnsureLocalMirrorServerRunning(); UpdateQrCodeAndLinkUi(); OverlayConnectionStatusText.Text = "🔄 Neuer Einmal-Schlüssel aktiv. Bitte QR-Code am Tablet neu scannen.";
    }

    /// <summary>
    /// 16 random bytes give a 32-character lowercase hex token.
    /// </summary>
    private static string GenerateSecureToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private void PopulateLocalIpSelector()
    {
        var ips = GetLocalLanIpv4Addresses(); var preferred = DetectPreferredLanIp(ips);
        // The handler is detached while ItemsSource and SelectedItem are set, so these
        // programmatic changes do not rebuild the QR code mid-update.
        CmbLocalIps.SelectionChanged -= CmbLocalIps_SelectionChanged;
        CmbLocalIps.ItemsSource = ips; _selectedLocalIp = preferred;
        var match = ips.FirstOrDefault(x => x.Ip == preferred) ?? ips.FirstOrDefault();
        if (match is not null) { CmbLocalIps.SelectedItem = match; _selectedLocalIp = match.Ip; }
        CmbLocalIps.SelectionChanged += CmbLocalIps_SelectionChanged;
    }

    private void CmbLocalIps_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbLocalIps.SelectedItem is LocalIpOption opt) { _selectedLocalIp = opt.Ip; UpdateQrCodeAndLinkUi(); }
    }

    private string GetCurrentMirrorUrl() => $"http://{_selectedLocalIp}:{_mirrorPort}/?t={_mirrorToken}";

    private void UpdateQrCodeAndLinkUi()
    {
        var url = GetCurrentMirrorUrl(); TxtMirrorUrl.Text = url;
        try
        {
            using var qrGen = new QRCoder.QRCodeGenerator();
            // ECC level M; requestedVersion -1 lets QRCoder choose the smallest symbol that fits
            // the URL.
            using var qrData = qrGen.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.M, forceUtf8: false, utf8BOM: false, eciMode: QRCoder.QRCodeGenerator.EciMode.Default, requestedVersion: -1);
            using var qrPng = new QRCoder.PngByteQRCode(qrData);
            // 12 pixels per module, with the quiet border included.
            var bytes = qrPng.GetGraphic(12, drawQuietZones: true);
            // OnLoad caching decodes the image while the stream is open, so the MemoryStream can
            // be disposed right after EndInit. Freeze makes the bitmap read-only.
            var bmp = new BitmapImage(); using (var ms = new MemoryStream(bytes)) { bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit(); }
            bmp.Freeze(); QrCodeImage.Source = bmp;
        }
        catch { }
    }

    private void BtnCopyMirrorUrl_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(GetCurrentMirrorUrl()); OverlayConnectionStatusText.Text = "✓ Direkt-Link in die Zwischenablage kopiert!"; } catch { }
    }

    private void BtnOpenFirewallPort_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var ruleName = "SolreTo Tablet-Spiegelung (Lokal)";
            // The rule is first deleted by name, with output discarded, and then added. Repeated
            // clicks therefore leave one rule for the current port.
            var cmd = $"/c netsh advfirewall firewall delete rule name=\"{ruleName}\" >nul 2>&1 & netsh advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol=TCP localport={_mirrorPort} profile=private,public,domain";
            // Verb "runas" asks for elevation and needs UseShellExecute. If the user declines,
            // Process.Start throws and the catch skips the status update.
            var psi = new ProcessStartInfo { FileName = "cmd.exe", Arguments = cmd, Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
            var proc = Process.Start(psi); proc?.WaitForExit(5000);
            OverlayConnectionStatusText.Text = $"✓ Windows-Firewall für lokalen Port {_mirrorPort} freigegeben! Bitte Seite am Tablet neu laden.";
            OverlayConnectionStatusText.Foreground = CreateFrozenBrush("#10B981");
        }
        catch { }
    }

    private static List<LocalIpOption> GetLocalLanIpv4Addresses()
    {
        var list = new List<LocalIpOption>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only interfaces that are up count, excluding loopback and tunnel adapters.
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                var nicDesc = (nic.Description + " " + nic.Name).ToLowerInvariant();
                var isWifi = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || nicDesc.Contains("wi-fi") || nicDesc.Contains("wlan") || nicDesc.Contains("wireless");
                // Adapters whose name or description suggests a virtual machine or WSL are
                // skipped, since a tablet usually cannot reach those addresses.
                if (nicDesc.Contains("virtual") || nicDesc.Contains("vmware") || nicDesc.Contains("vbox") || nicDesc.Contains("wsl") || nicDesc.Contains("hyper-v")) continue;
                foreach (var uni in nic.GetIPProperties().UnicastAddresses)
                {
                    if (uni.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(uni.Address)) continue;
                    var ipStr = uni.Address.ToString();
                    // 169.254.x.x link-local addresses are skipped; they appear when DHCP has
                    // failed.
                    if (ipStr.StartsWith("169.254.")) continue;
                    list.Add(new LocalIpOption { Ip = ipStr, DisplayName = $"{(isWifi ? "📶 WLAN" : "🔌 LAN")}: {ipStr} ({nic.Name})", IsWifi = isWifi });
                }
            }
        }
        catch { }
        // The list is never empty, so callers can always select an entry.
        if (list.Count == 0) list.Add(new LocalIpOption { Ip = "127.0.0.1", DisplayName = "Lokal (127.0.0.1)", IsWifi = false });
        // WLAN entries come first. The sort is stable, so the interface order is kept within each
        // group.
        return list.OrderByDescending(x => x.IsWifi).ToList();
    }

    private static string DetectPreferredLanIp(List<LocalIpOption> options)
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
            // Connecting a UDP socket sends no packet. It only makes the OS choose the local
            // address it would route through, which is taken as the preferred LAN IP.
            socket.Connect("8.8.8.8", 65530);
            if (socket.LocalEndPoint is IPEndPoint ep)
            {
                var routedIp = ep.Address.ToString();
                if (options.Any(o => o.Ip == routedIp)) return routedIp;
            }
        }
        catch { }
        return options.FirstOrDefault()?.Ip ?? "127.0.0.1";
    }

    // Lokaler HTTP-Server: das Tablet braucht eine echte LAN-HTTP-Adresse (127.0.0.1 wäre auf dem Tablet selbst).
    // Port 52840-52842 + Port 0 als Reserve.
    private async Task AcceptMirrorClientsLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var client = await listener.AcceptTcpClientAsync(ct);
                // Each client runs on its own task with the same token, so a slow client does not
                // block the next accept.
                _ = Task.Run(() => HandleMirrorHttpClientAsync(client, ct), ct);
            }
            catch (OperationCanceledException) { break; }
            catch { if (ct.IsCancellationRequested) break; }
        }
    }
}
