/*
 * Adds the Zoom-account connection and the license and plan-purchase logic to the settings view
 * model, working on the shared `Praxis` settings object. Connecting Zoom starts a server-side
 * authorization and opens it in the browser, then polls until the server reports the account as
 * linked and saves the settings. Buying a plan first filters out add-on packs without Ultra, then
 * warns Digistore24 customers about the provider switch. It then tries an in-place Paddle
 * subscription change through a preview-then-execute exchange with the license server. Otherwise
 * it opens a browser checkout and polls in the background until the server reports the purchase.
 * Every successful license change ends in `UpdateLicenseUI`, which recomputes the tier flags and
 * status texts, and then in `SaveSettingsAsync`.
 */
using Microsoft.Win32;
using Npgsql;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class SettingsViewModel : ObservableObject
    {
/// <summary>
/// Starts the Zoom authorization in the browser and waits until the license server confirms the
/// linked account. It then persists `ZoomConnected` and the account e-mail.
/// </summary>
[RelayCommand]
        private async System.Threading.Tasks.Task ConnectZoomAsync()
        {
            // Guards against re-entry: while one authorization loop is running, further clicks
            // return at once. The `finally` block resets the flag on every exit path.
            if (IsZoomConnecting) return;
            string key = Praxis?.LicenseKey ?? string.Empty;
            // The gate uses the session-wide `AppSession.IsUltra`, not this view model's `IsUltra`
            // property. The view model flag is computed separately in `UpdateLicenseUI`.
            if (!PraxismanagerV2.Core.AppSession.IsUltra)
            {
                _snackbarService.Show("Zoom", "Die Zoom-Anbindung ist Teil von Ultra.", Wpf.Ui.Controls.ControlAppearance.Caution, null, System.TimeSpan.FromSeconds(5));
                return;
            }
            IsZoomConnecting = true;
            try
            {
                // On failure the second tuple value is not a link: it is shown directly as the
                // error text in the snackbar below.
                var (started, url) = await PraxismanagerV2.Services.ZoomServerService.StartAsync(key);
                if (!started)
                {
                    _snackbarService.Show("Zoom", url, Wpf.Ui.Controls.ControlAppearance.Danger, null, System.TimeSpan.FromSeconds(8));
                    return;
                }
                // With `UseShellExecute` set, the URL opens in the system's default browser rather
                // than being run as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                _snackbarService.Show("Zoom", "Bitte im Browser bei Zoom anmelden und den Zugriff erlauben. Danach hier zurückkehren.", Wpf.Ui.Controls.ControlAppearance.Info, null, System.TimeSpan.FromSeconds(8));
                // Polls 60 times with a 3-second pause, so the user has about 3 minutes to finish
                // the Zoom login. If no status check reports success, the loop ends and the
                // caution message below is shown.
                for (int i = 0; i < 60; i++)
                {
                    await System.Threading.Tasks.Task.Delay(3000);
                    var (ok, email) = await PraxismanagerV2.Services.ZoomServerService.StatusAsync(key);
                    if (ok)
                    {
                        // `OnPropertyChanged(nameof(Praxis))` follows so bindings to the nested
                        // Zoom fields refresh. The settings are saved before the success message
                        // appears.
                        Praxis.ZoomConnected = true;
                        Praxis.ZoomAccountEmail = email;
                        OnPropertyChanged(nameof(Praxis));
                        await SaveSettingsAsync();
                        _snackbarService.Show("Zoom", "Zoom-Konto verbunden. Aktiviere den Zoom-Link pro Leistung unter Online-Buchung.", Wpf.Ui.Controls.ControlAppearance.Success, null, System.TimeSpan.FromSeconds(6));
                        return;
                    }
                }
                // Reached only when all 60 status checks returned not-ok. Exceptions from the
                // start, status or save calls go to the catch block instead.
                _snackbarService.Show("Zoom", "Die Verbindung wurde nicht abgeschlossen. Bitte erneut versuchen.", Wpf.Ui.Controls.ControlAppearance.Caution, null, System.TimeSpan.FromSeconds(6));
            }
            catch (System.Exception ex)
            {
                _snackbarService.Show("Zoom", ex.Message, Wpf.Ui.Controls.ControlAppearance.Danger, null, System.TimeSpan.FromSeconds(8));
            }
            finally { IsZoomConnecting = false; }
        }

        /// <summary>
        /// Unlinks Zoom on the server, then clears the local Zoom fields and saves. No confirmation
        /// dialog is shown, and the result of the server call is not checked.
        /// </summary>
        [RelayCommand]
        private async System.Threading.Tasks.Task DisconnectZoomAsync()
        {
            await PraxismanagerV2.Services.ZoomServerService.DisconnectAsync(Praxis?.LicenseKey ?? string.Empty);
            Praxis.ZoomConnected = false;
            Praxis.ZoomAccountEmail = string.Empty;
            // Every online-booking service loses its Zoom-link option, since links can no longer
            // be created without a connected account. Any exception while walking the list is
            // swallowed so the disconnect still completes.
            try { foreach (var s in Praxis.OnlineBooking.Services) s.CreateZoomLink = false; } catch { }
            OnPropertyChanged(nameof(Praxis));
            await SaveSettingsAsync();
            _snackbarService.Show("Zoom", "Verbindung getrennt.", Wpf.Ui.Controls.ControlAppearance.Success, null, System.TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// Derives the edition flags, status text, expiry text and badge color from
        /// `Praxis.LicenseTier`. It then refreshes dependent bindings and starts background
        /// refreshes. It is called after any license change, including the purchase and plan-change
        /// flows below.
        /// </summary>
        private void UpdateLicenseUI()
        {
            // Tier strings are compared exactly and case-sensitively here, so a tier of "ultra"
            // would not count as Ultra.
            IsUltra = Praxis.LicenseTier == "ULTRA";
            // Ultra counts as Premium too. This is why the `else if (IsPremium)` branch below only
            // handles the non-Ultra premium tiers "PREM" and "PREMIUM".
            IsPremium = Praxis.LicenseTier == "PREM" || Praxis.LicenseTier == "PREMIUM" || Praxis.LicenseTier == "ULTRA" || IsUltra;
            IsCloudDatabaseActive = Praxis.UseCloudDatabase;

            if (IsUltra)
            {
                    LicenseStatusDisplay = "Status: Ultra-Edition (Aktiv)";
                    LicenseColor = "#D4AF37";
                if (Praxis.LicenseExpiresAt.HasValue)
                    LicenseExpiryDisplay = $"Gültig bis: {Praxis.LicenseExpiresAt.Value:dd.MM.yyyy}";
                else
                    LicenseExpiryDisplay = "Gültig bis: Lebenslang (Lifetime)";
            }
            else if (IsPremium)
            {
                LicenseStatusDisplay = "Status: Premium Lokal (Aktiv)";
                LicenseColor = "#2E7D32";
                if (Praxis.LicenseExpiresAt.HasValue)
                    LicenseExpiryDisplay = $"Gültig bis: {Praxis.LicenseExpiresAt.Value:dd.MM.yyyy}";
                else
                    LicenseExpiryDisplay = "Gültig bis: Lebenslang (Lifetime)";
            }
            else if (Praxis.LicenseTier == "BASE")
            {
                LicenseStatusDisplay = "Status: Basic Lokal (Aktiv)";
                LicenseColor = "#0277BD";
                if (Praxis.LicenseExpiresAt.HasValue)
                    LicenseExpiryDisplay = $"Gültig bis: {Praxis.LicenseExpiresAt.Value:dd.MM.yyyy}";
                else
                    LicenseExpiryDisplay = "Gültig bis: Lebenslang (Lifetime)";
            }
            else
            {
                // Any tier that is not Ultra, Premium or "BASE" is treated as a 14-day trial
                // counted from the stored install date. An `InstallDateTicks` of 0 yields year 1,
                // so the trial counts as expired.
                DateTime installDate = new DateTime(Praxis.InstallDateTicks);
                int daysUsed = (DateTime.Today - installDate.Date).Days;
                // Example: installed 10 days ago gives `daysLeft` 4 and shows "Testversion".
                // Installed exactly 14 days ago gives 0, which falls into the expired branch
                // because the test is strictly greater than zero.
                int daysLeft = 14 - daysUsed;

                if (daysLeft > 0)
                {
                    LicenseStatusDisplay = "Status: Testversion";
                    LicenseExpiryDisplay = $"Gültig bis: Noch {daysLeft} Tage voll nutzbar";
                    LicenseColor = "#D97706";
                }
                else
                {
                    LicenseStatusDisplay = "Status: Abgelaufen (Lesezugriff)";
                    LicenseExpiryDisplay = "Bitte aktiviere eine Lizenz, um wieder Daten speichern zu können.";
                    LicenseColor = "#C62828";
                }
            }
            
            // Raising `Praxis` and `CanSyncKeyVault` makes bindings that depend on the license
            // fields re-evaluate.
            OnPropertyChanged(nameof(Praxis));
            OnPropertyChanged(nameof(CanSyncKeyVault));
            // Re-attaches the online-booking handlers to the current `OnlineBooking` object and
            // rebuilds the web-app link and QR code. Both can depend on the edition.
            AttachOnlineBookingHandlers(Praxis?.OnlineBooking); RefreshWebAppLinkAndQr();
            if (IsCloudDatabaseActive)
            {
                // The key-vault status is only fetched in cloud mode. Like the workstation refresh
                // below, it is started without awaiting, so this method returns before either
                // finishes.
                _ = RefreshKeyVaultStatusAsync();
            }
            _ = RefreshWorkstationsAsync();
        }

        /// <summary>
        /// Fills the three support-info fields from `Praxis.CloudConnectionString`. With no
        /// connection string it shows placeholders instead.
        /// </summary>
        private void UpdateCloudSupportInfo()
        {
            // An empty or whitespace-only connection string means no cloud database. The UI then
            // shows "Nicht verbunden" and dashes.
            if (string.IsNullOrWhiteSpace(Praxis.CloudConnectionString))
            {
                CloudSupportServer = "Nicht verbunden";
                CloudSupportDatabase = "-";
                CloudSupportUser = "-";
                return;
            }

            try
            {
                // Parse host, database and username from Npgsql connection string parts
                var parts = Praxis.CloudConnectionString.Split(';');
                // Each `;`-separated part is matched by its prefix. The substring skips exactly
                // the key length: 5 for "Host=" and 9 for "Database=" or "Username=". Example:
                // "Host=db1;Database=praxis;Username=u1" yields server "db1", database "praxis"
                // and user "u1". Parts that do not begin exactly with these keys leave the
                // previous field value in place.
                foreach (var p in parts)
                {
                    if (p.StartsWith("Host=", StringComparison.OrdinalIgnoreCase)) CloudSupportServer = p.Substring(5);
                    if (p.StartsWith("Database=", StringComparison.OrdinalIgnoreCase)) CloudSupportDatabase = p.Substring(9);
                    if (p.StartsWith("Username=", StringComparison.OrdinalIgnoreCase)) CloudSupportUser = p.Substring(9);
                }
            }
            catch { }
        }

        /// <summary>
        /// Decides whether the current paid license was bought through Digistore24. An explicit
        /// `LicenseProvider` value wins. Otherwise the order-id format decides.
        /// </summary>
        private bool IsCurrentLicenseFromDigistore()
        {
            if (Praxis == null) return false;
            string tier = (Praxis.LicenseTier ?? string.Empty).Trim().ToUpperInvariant();
            // Free, empty or keyless licenses were never bought, so they count as not from
            // Digistore24. Note that "TEST" is not excluded here, unlike in
            // `HasActivePaddleLicense`.
            if (string.IsNullOrEmpty(tier) || tier == "FREE") return false;
            if (string.IsNullOrWhiteSpace(Praxis.LicenseKey)) return false;

            // Both provider comparisons ignore case. Any provider value other than these two falls
            // through to the order-id check.
            if (string.Equals(Praxis.LicenseProvider, "Digistore24", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(Praxis.LicenseProvider, "Paddle", StringComparison.OrdinalIgnoreCase)) return false;

            // Order ids beginning with "sub_", "txn_" or "ctm_" are read as Paddle ids. Example: a
            // provider of "" with order "txn_123" returns false.
            string orderId = (Praxis.LicenseOrderId ?? string.Empty).Trim();
            if (orderId.StartsWith("sub_", StringComparison.OrdinalIgnoreCase) || orderId.StartsWith("txn_", StringComparison.OrdinalIgnoreCase) || orderId.StartsWith("ctm_", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            
            // Any remaining paid license with a key counts as Digistore24. For example, order
            // "A1B2C3" with no provider returns true.
            return true;
        }

        /// <summary>
        /// True for a keyed license with a paid tier (not empty, "FREE" or "TEST") that
        /// `IsCurrentLicenseFromDigistore` does not attribute to Digistore24. Only such licenses
        /// get the in-place subscription change.
        /// </summary>
        private bool HasActivePaddleLicense()
        {
            if (Praxis == null || string.IsNullOrWhiteSpace(Praxis.LicenseKey)) return false;
            string tier = (Praxis.LicenseTier ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(tier) || tier == "FREE" || tier == "TEST") return false;
            
            return !IsCurrentLicenseFromDigistore();
        }

/// <summary>
/// Bound to the plan buttons; the command parameter is the plan name, such as a tier name or a name
/// starting with "Storage". The plan and the selected billing cycle are combined into a price
/// lookup key.
/// </summary>
[RelayCommand]
        private async Task BuyPlan(string targetPlan)
        {
            // A missing parameter defaults to the Basic plan.
            if (string.IsNullOrWhiteSpace(targetPlan))
                targetPlan = "Basic";

            // Storage/SMS packs are add-ons. Without Ultra, the user is only told about this, and
            // no checkout is opened.
            if (targetPlan.StartsWith("Storage", StringComparison.OrdinalIgnoreCase) && !IsUltra)
            {
                AppDialog.Show(
                    "Die Speicher- und SMS-Erweiterungen sind Zusatzpakete für die Ultra-Edition.\n\n" +
                    "Bitte buche oder aktiviere zuerst die Ultra-Lizenz, um deinen Cloud-Speicher und dein SMS-Kontingent zu erweitern.",
                    "Ultra-Edition erforderlich",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Digistore24 customers must confirm a provider-switch notice first. Their existing
            // subscription cannot be prorated by Paddle, so they are asked to cancel it themselves
            // to avoid double billing.
            if (IsCurrentLicenseFromDigistore())
            {
                var result = AppDialog.Show(
                    "Hinweis zum Wechsel des Zahlungsanbieters:\n\n" +
                    "Deine aktuelle Lizenz wurde über unseren bisherigen Zahlungsabwickler Digistore24 gebucht.\n\n" +
                    "Da wir unser System auf einen neuen Zahlungsabwickler (Paddle) umgestellt haben, kann dein Upgrade nicht automatisch mit deinem bestehenden Digistore24-Abonnement verrechnet werden.\n\n" +
                    "Wichtig vor dem Upgrade:\n" +
                    "1. Bitte kündige / storniere dein bisheriges Abonnement bei Digistore24 (über den Link in deiner ursprünglichen Kaufbestätigung von Digistore24), um doppelte Abbuchungen zu vermeiden.\n" +
                    "2. Schließe danach die Neubuchung für dein neues Paket über unser neues Zahlungsfenster ab.\n\n" +
                    "Möchtest du das Zahlungsfenster jetzt öffnen?",
                    "Wechsel des Zahlungsanbieters",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);
                
                // Any answer other than Yes, including closing the dialog, aborts the purchase.
                if (result != MessageBoxResult.Yes)
                    return;
            }

            // Month wins if both flags are set; with neither set, the cycle is Year. Example: plan
            // "Ultra" with the two-year option gives the key "Ultra_TwoYears".
            string cycle = IsMonthSelected ? "Month" : (IsTwoYearsSelected ? "TwoYears" : "Year");
            string key = $"{targetPlan}_{cycle}";
            
            // If `PaddlePlanPrices` has no entry for the plan/cycle key, a fixed default price id
            // is used instead of failing.
            if (!PaddlePlanPrices.TryGetValue(key, out string priceId))
            {
                priceId = "pri_01m4r310w2w4t3xc10sbxbtgf5";
            }

            // The machine id and current license key travel with the checkout. The background
            // poller uses them to find the purchase afterwards.
            string machineId = HardwareIdHelper.GetMachineId();
            string currentKey = Praxis?.LicenseKey ?? string.Empty;
            string email = Praxis?.Email ?? string.Empty;

            // 📈 Pro-ration, Live-Abo-Änderung / Tarifwechsel für bestehende Kunden
            if (HasActivePaddleLicense())
            {
                // Existing Paddle subscribers first try an in-place change. A `true` result means
                // that flow handled the request, even if the user declined. A `false` result falls
                // through to a fresh browser checkout.
                var changeSuccess = await TryHandleExistingPaddleSubscriptionAsync(currentKey, priceId);
                if (changeSuccess) return;
            }

            // Each query value is escaped with `Uri.EscapeDataString`, so e-mails or keys
            // containing "&" or "+" cannot break the query string.
            string url = $"https://shop.example/thankyou/paddle.html?price_id={Uri.EscapeDataString(priceId)}&machine_id={Uri.EscapeDataString(machineId)}&email={Uri.EscapeDataString(email)}&license_key={Uri.EscapeDataString(currentKey)}";
            
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _snackbarService.Show("Fehler", "Der Browser konnte nicht geöffnet werden: " + ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
                return;
            }

            _snackbarService.Show("Zahlungsfenster geöffnet", "Dein Browser wurde geöffnet. Sobald der Kauf abgeschlossen ist, schaltet sich SolreTo automatisch frei.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.Open24), TimeSpan.FromSeconds(6));

            // Start background poller to check if the purchase was completed
            _ = PollForPurchaseConfirmationAsync(machineId, currentKey, targetPlan);
        }

        /// <summary>
        /// Runs a two-step plan change against the license server. It first previews the change and
        /// shows the server's prorated terms, and only on confirmation executes it. It returns
        /// false whenever the caller should fall back to a new checkout. That covers an HTTP error,
        /// a non-JSON reply, a `fallback_checkout` flag, an unknown `change_type`, or any
        /// exception.
        /// </summary>
        private async Task<bool> TryHandleExistingPaddleSubscriptionAsync(string licenseKey, string priceId)
        {
            try
            {
                // One client with a 20-second timeout serves both the preview and the execute
                // request.
                using var client = new System.Net.Http.HttpClient() { Timeout = TimeSpan.FromSeconds(20) };

                // 1. Preview
                var previewPayload = new Dictionary<string, string>
                {
                    { "action", "paddle_subscription_change" },
                    { "mode", "preview" },
                    { "key", licenseKey },
                    { "price_id", priceId }
                };
                using var previewContent = new System.Net.Http.FormUrlEncodedContent(previewPayload);
                var previewResponse = await client.PostAsync("https://license-server.example/lizenz_server.php", previewContent);
                
                // A failed preview returns false silently, so the user ends up in the normal
                // checkout instead of seeing an error.
                if (!previewResponse.IsSuccessStatusCode) return false;

                var previewJsonStr = await previewResponse.Content.ReadAsStringAsync();
                // A cheap check that rejects HTML or plain-text error pages before
                // `JsonDocument.Parse` would throw on them.
                if (!previewJsonStr.Trim().StartsWith("{")) return false;

                using var previewDoc = JsonDocument.Parse(previewJsonStr);
                var root = previewDoc.RootElement;

                // The server can explicitly ask for a regular checkout, for example when no live
                // subscription can be changed. That case also returns false.
                if (root.TryGetProperty("fallback_checkout", out var fallback) && fallback.ValueKind == JsonValueKind.True)
                {
                    return false;
                }

                bool success = root.TryGetProperty("success", out var succProp) && succProp.ValueKind == JsonValueKind.True;
                string msg = root.TryGetProperty("message", out var msgProp) ? msgProp.GetString() ?? "" : "";

                // A refused preview is reported with the server's message, or a generic one. It
                // returns true because the request was answered and no checkout should open.
                if (!success)
                {
                    bool alreadyActive = root.TryGetProperty("already_active", out var alreadyProp) && alreadyProp.ValueKind == JsonValueKind.True;
                    AppDialog.Show(
                        string.IsNullOrWhiteSpace(msg) ? "Dieser Tarifwechsel ist aktuell nicht möglich." : msg,
                        alreadyActive ? "Tarif bereits aktiv" : "Hinweis zum Tarifwechsel",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return true;
                }

                // Missing text properties default to empty strings. The amount defaults to "0,00
                // €".
                string changeType = root.TryGetProperty("change_type", out var ctProp) ? ctProp.GetString() ?? "" : "";
                string curEd = root.TryGetProperty("current_edition", out var ceProp) ? ceProp.GetString() ?? "" : "";
                string tarEd = root.TryGetProperty("target_edition", out var teProp) ? teProp.GetString() ?? "" : "";
                string cycleLbl = root.TryGetProperty("cycle_label", out var clProp) ? clProp.GetString() ?? "" : "";
                string amtStr = root.TryGetProperty("formatted_amount", out var faProp) ? faProp.GetString() ?? "0,00 €" : "0,00 €";
                string effDate = root.TryGetProperty("effective_date", out var edProp) ? edProp.GetString() ?? "" : "";
                string validUntil = root.TryGetProperty("new_valid_until", out var vuProp) ? vuProp.GetString() ?? "" : "";
                string scheduledEd = root.TryGetProperty("scheduled_edition", out var seProp) ? seProp.GetString() ?? "" : "";

                string title, desc;
                // The dialog text depends on `change_type`. "upgrade" and "addon_upgrade" charge a
                // prorated amount now. "downgrade" takes effect at `effective_date`.
                // "cancel_downgrade" withdraws a scheduled downgrade.
                if (changeType == "upgrade")
                {
                    title = $"Upgrade auf SolreTo {tarEd}";
                    desc = $"Möchtest du dein Abonnement jetzt von {curEd} auf {tarEd} ({cycleLbl}) upgraden?\n\n" +
                           $"• Dein bereits gezahlter Betrag für die Restlaufzeit wird minutengenau angerechnet.\n" +
                           $"• Heute wird lediglich der Differenzbetrag von {amtStr} über deine bei Paddle hinterlegte Zahlungsmethode abgebucht.\n" +
                           $"• Deine {tarEd}-Lizenz wird sofort freigeschaltet (gültig bis {validUntil}).\n\n" +
                           $"Jetzt kostenpflichtig upgraden?";
                }
                else if (changeType == "addon_upgrade")
                {
                    title = $"Zusatzpaket: {tarEd}";
                    desc = $"Möchtest du das Zusatzpaket „{tarEd}“ ({cycleLbl}) zu deinem Ultra-Abo aktivieren?\n\n" +
                           $"• Eventuell bestehende Zusatzpakete werden anteilig angerechnet.\n" +
                           $"• Heute wird der anteilige Betrag von {amtStr} für die laufende Abrechnungsperiode abgebucht.\n" +
                           $"• Dein erweiterter Cloud-Speicher und das SMS-Kontingent stehen sofort zur Verfügung.\n\n" +
                           $"Jetzt kostenpflichtig aktivieren?";
                }
                else if (changeType == "downgrade")
                {
                    title = $"Tarifwechsel auf SolreTo {tarEd}";
                    desc = $"Möchtest du zum Ende deiner aktuellen Laufzeit von {curEd} auf {tarEd} ({cycleLbl}) wechseln?\n\n" +
                           $"• Deine bereits bezahlte {curEd}-Lizenz bleibt noch bis zum {effDate} in vollem Umfang aktiv – dir gehen keine bezahlten Tage verloren.\n" +
                           $"• Heute fallen keine Kosten an (0,00 €).\n" +
                           $"• Ab dem {effDate} läuft dein Abonnement automatisch im günstigeren {tarEd}-Tarif weiter.\n\n" +
                           $"Tarifwechsel zum Laufzeitende vormerken?";
                }
                else if (changeType == "cancel_downgrade")
                {
                    title = $"Tarif {tarEd} beibehalten";
                    desc = $"Du hattest einen Wechsel auf {scheduledEd} zum Laufzeitende vorgemerkt.\n\n" +
                           $"Möchtest du diese Vormerkung aufheben, sodass deine {tarEd}-Lizenz wie gewohnt weiterläuft (heute 0,00 €)?";
                }
                else return false;

                var decision = AppDialog.Show(desc, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Declining returns true, so the caller neither executes the change nor opens a
                // checkout.
                if (decision != MessageBoxResult.Yes) return true;

                // 2. Execute
                var execPayload = new Dictionary<string, string>
                {
                    { "action", "paddle_subscription_change" },
                    { "mode", "execute" },
                    { "key", licenseKey },
                    { "price_id", priceId }
                };
                // The execute request repeats the preview payload with mode "execute", so the
                // server applies the same key/price combination that was previewed.
                using var execContent = new System.Net.Http.FormUrlEncodedContent(execPayload);
                var execResponse = await client.PostAsync("https://license-server.example/lizenz_server.php", execContent);

                if (!execResponse.IsSuccessStatusCode)
                {
                    AppDialog.Show("Der Server konnte die Änderung nicht verarbeiten. Bitte versuche es in Kürze erneut.", "Fehler beim Tarifwechsel", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return true;
                }

                var execJsonStr = await execResponse.Content.ReadAsStringAsync();
                if (!execJsonStr.Trim().StartsWith("{"))
                {
                    AppDialog.Show("Unerwartete Antwort vom Lizenzserver.", "Fehler beim Tarifwechsel", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return true;
                }

                using var execDoc = JsonDocument.Parse(execJsonStr);
                var execRoot = execDoc.RootElement;

                // From here on every failure is reported in a dialog and returns true. The user
                // has already confirmed, so no second checkout should open.
                bool execSucc = execRoot.TryGetProperty("success", out var execSuccProp) && execSuccProp.ValueKind == JsonValueKind.True;
                string execMsg = execRoot.TryGetProperty("message", out var execMsgProp) ? execMsgProp.GetString() ?? "" : "";

                if (!execSucc)
                {
                    AppDialog.Show(string.IsNullOrWhiteSpace(execMsg) ? "Der Tarifwechsel konnte nicht abgeschlossen werden." : execMsg, "Tarifwechsel nicht möglich", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return true;
                }

                // Update local license parameters
                if (execRoot.TryGetProperty("tier", out var tierProp) && tierProp.ValueKind == JsonValueKind.String)
                {
                    // The local tier changes only when the server sends a non-empty string. The
                    // provider is then set to Paddle in every case.
                    string newTier = tierProp.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(newTier)) Praxis.LicenseTier = newTier;
                }
                Praxis.LicenseProvider = "Paddle";
                if (execRoot.TryGetProperty("order_id", out var ordProp) && ordProp.ValueKind == JsonValueKind.String)
                {
                    string newOrd = ordProp.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(newOrd)) Praxis.LicenseOrderId = newOrd;
                }
                // `valid_until` is parsed with `DateTime.TryParse` in the current culture. An
                // unparsable value keeps the old expiry date.
                if (execRoot.TryGetProperty("valid_until", out var valProp) && valProp.ValueKind == JsonValueKind.String && DateTime.TryParse(valProp.GetString(), out var dt))
                {
                    Praxis.LicenseExpiresAt = dt;
                }
                if (execRoot.TryGetProperty("cloud_connection_string", out var connProp) && connProp.ValueKind == JsonValueKind.String)
                {
                    string newConn = connProp.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(newConn))
                    {
                        Praxis.CloudConnectionString = newConn;
                        UpdateCloudSupportInfo();
                    }
                }
                // Only a positive integer storage limit is applied, both to the settings and to
                // `AppLicenseManager`. Zero, negative or missing values keep the old limit.
                if (execRoot.TryGetProperty("max_storage_mb", out var storageProp) && storageProp.TryGetInt64(out long maxStorage) && maxStorage > 0)
                {
                    Praxis.CloudMaxStorageMb = maxStorage;
                    AppLicenseManager.UpdateCloudMaxStorageMb(maxStorage);
                }

                // The order matters: the UI is recomputed from the new tier first, then the
                // settings are saved, and then an online license check re-validates the new state.
                Praxis.LastOnlineCheck = DateTime.Now;
                UpdateLicenseUI();
                await SaveSettingsAsync();
                await AppLicenseManager.CheckAndUpdateOnlineAsync(true, false);

                _snackbarService.Show("Tarif aktualisiert", string.IsNullOrWhiteSpace(execMsg) ? "Deine Abo-Änderung wurde erfolgreich gespeichert." : execMsg, ControlAppearance.Success, new SymbolIcon(SymbolRegular.Checkmark24), TimeSpan.FromSeconds(8));
                return true;
            }
            catch
            {
                // Any exception, including one during the execute step, returns false. The caller
                // then continues with the browser checkout.
                return false;
            }
        }

        /// <summary>
        /// Background loop started after a checkout opens in the browser. It asks the license
        /// server whether a purchase for this machine or key has arrived, and applies the returned
        /// license. It runs without being awaited by `BuyPlan`.
        /// </summary>
        private async Task PollForPurchaseConfirmationAsync(string machineId, string previousKey, string requestedPlan)
        {
            // 75 checks 4 seconds apart give the buyer about 5 minutes. After that the loop ends
            // silently without any message.
            for (int i = 0; i < 75; i++)
            {
                await Task.Delay(4000);
                try
                {
                    // Each attempt uses a fresh client with an 8-second timeout. Network errors,
                    // timeouts and malformed JSON are caught below, and polling simply continues.
                    using var client = new System.Net.Http.HttpClient() { Timeout = TimeSpan.FromSeconds(8) };
                    var payload = new Dictionary<string, string>
                    {
                        { "action", "check_recent_purchase" },
                        { "machine_id", machineId },
                        { "key", previousKey }
                    };
                    var content = new System.Net.Http.FormUrlEncodedContent(payload);
                    var response = await client.PostAsync("https://license-server.example/lizenz_server.php", content);

                    if (response.IsSuccessStatusCode)
                    {
                        string responseString = await response.Content.ReadAsStringAsync();
                        if (responseString.Trim().StartsWith("{"))
                        {
                            using var doc = System.Text.Json.JsonDocument.Parse(responseString);
                            var root = doc.RootElement;
                            // `GetBoolean` throws if `found` is not a JSON boolean. That lands in
                            // the catch block and counts as "not yet found".
                            if (root.TryGetProperty("found", out var found) && found.GetBoolean())
                            {
                                string newKey = root.TryGetProperty("license_key", out var keyProp) ? keyProp.GetString() ?? "" : "";
                                string tier = root.TryGetProperty("tier", out var tierProp) ? tierProp.GetString() ?? "" : "";
                                // The edition name is only used in the success message. It falls
                                // back to the plan the user requested when the server omits it.
                                string edition = root.TryGetProperty("edition", out var editionProp) ? editionProp.GetString() ?? requestedPlan : requestedPlan;
                                string validUntilStr = root.TryGetProperty("valid_until", out var validProp) ? validProp.GetString() ?? "" : "";

                                // A found purchase without a license key is ignored, and polling
                                // continues.
                                if (!string.IsNullOrEmpty(newKey))
                                {
                                    // Settings and view-model properties are changed on the UI
                                    // thread through the dispatcher, because this loop runs after
                                    // awaits that may resume elsewhere.
                                    await Application.Current.Dispatcher.InvokeAsync(async () =>
                                    {
                                        Praxis.LicenseKey = newKey;
                                        Praxis.LicenseTier = tier;
                                        Praxis.LicenseProvider = "Paddle";
                                        
                                        if (root.TryGetProperty("order_id", out var ordProp) && ordProp.ValueKind == JsonValueKind.String)
                                            Praxis.LicenseOrderId = ordProp.GetString() ?? "";
                                        
                                        // Unlike the plan-change path, the tier here is taken from
                                        // the server as-is, even when empty. The expiry date
                                        // changes only when `valid_until` parses.
                                        if (DateTime.TryParse(validUntilStr, out var dt))
                                            Praxis.LicenseExpiresAt = dt;
                                        
                                        Praxis.LastOnlineCheck = DateTime.Now;
                                        
                                        if (root.TryGetProperty("max_storage_mb", out var storageProp) && storageProp.TryGetInt64(out long maxStorage) && maxStorage > 0)
                                        {
                                            Praxis.CloudMaxStorageMb = maxStorage;
                                            AppLicenseManager.UpdateCloudMaxStorageMb(maxStorage);
                                        }
                                        
                                        if (root.TryGetProperty("cloud_connection_string", out var connProp) && connProp.ValueKind == JsonValueKind.String)
                                        {
                                            string newConn = connProp.GetString() ?? "";
                                            if (!string.IsNullOrWhiteSpace(newConn))
                                            {
                                                Praxis.CloudConnectionString = newConn;
                                                UpdateCloudSupportInfo();
                                            }
                                        }
                                        
                                        UpdateLicenseUI();
                                        await SaveSettingsAsync();
                                        
                                        // Storage add-on purchases get their own message, since
                                        // they extend storage and SMS instead of changing the
                                        // edition.
                                        if (requestedPlan.StartsWith("Storage", StringComparison.OrdinalIgnoreCase))
                                        {
                                            _snackbarService.Show("🎉 Erweiterung erfolgreich aktiviert!", $"Vielen Dank! Dein Cloud-Speicherplatz und dein monatliches SMS-Kontingent wurden erfolgreich erweitert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Checkmark24), TimeSpan.FromSeconds(8));
                                        }
                                        else
                                        {
                                            _snackbarService.Show("🎉 Lizenz erfolgreich aktiviert!", $"Vielen Dank! Deine SolreTo {edition}-Lizenz wurde freigeschaltet.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Checkmark24), TimeSpan.FromSeconds(8));
                                        }
                                    });
                                    // Leaves the loop after the first applied license, so the same
                                    // purchase is not applied twice.
                                    break; // Exit polling loop
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore server errors and continue polling
                }
            }
        }
    }
}
