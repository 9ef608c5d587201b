/*
 * Runs the billing part of a treatment session window: a list of service positions and a free-text
 * diagnosis that drive a summary badge, can be written into the sheet as text, and are handed to
 * invoice creation when the session is finished. Positions come from three sources: a fee-code
 * quick search, a blank custom row, or an offline travel-fee calculation. Handlers that change
 * positions or the diagnosis end in UpdateBillingSummaryUi, which refreshes the badge, total and
 * finish button and can schedule a draft autosave. Practice settings come from the registered
 * settings service, or else from the settings JSON in AppData. The window also sets certainty
 * markers on diagnoses, opens pass cards and prescriptions, and offers a popup for switching to
 * another patient.
 */
using System.IO;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Views.Windows;

public partial class TreatmentSessionWindow
{
    private void ResetSheetAndBillingSessionState()
    {
        // Stops any pending draft autosave so that a save scheduled for the previous session does
        // not run against the emptied state.
        _autoSaveDraftTimer?.Stop();
        _lastConvertedText = string.Empty;
        _lastConvertedMarkerState = string.Empty;
        _lastConvertedBillingFingerprint = string.Empty;

        ClearSheetDocument();

        _servicePositions.Clear();
        _sessionMarkerState = string.Empty;
        _sessionBodyMapImages.Clear();
        UpdateBodyMapButtonBadge();
        SetSessionDiagnoseText(string.Empty);
        // Runs last so that the badge, total and finish button reflect the empty list and the
        // empty diagnosis.
        UpdateBillingSummaryUi();

    }

    /// <summary>Praxis-Daten: Fallback direkt aus der Einstellungsdatei im AppData-Ordner.</summary>
    private static PracticeSettingsModel LoadPraxisSettingsFallback()
    {
        // Any failure, such as an unreadable file or malformed JSON, yields a fresh default model,
        // so callers never receive null.
        try
        {
            string settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2",
                AppSession.SettingsFileName);
            if (!File.Exists(settingsPath)) return new PracticeSettingsModel();
            string json = File.ReadAllText(settingsPath);
            // Case-insensitive binding lets JSON keys match the model properties even when their
            // casing differs.
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            AppSettingsModel? all = JsonSerializer.Deserialize<AppSettingsModel>(json, opts);
            // A null document or a missing Praxis section also falls back to a new default model.
            return all?.Praxis ?? new PracticeSettingsModel();
        }
        catch
        {
            return new PracticeSettingsModel();
        }
    }

    private void TxtSessionDiagnose_TextChanged(object sender, TextChangedEventArgs e)
    {
        // While _suppressDiagnoseTextChanged is set, the edit is ignored and both _sessionDiagnose
        // and the summary are left as they were.
        if (_suppressDiagnoseTextChanged) return;
        _sessionDiagnose = (TxtSessionDiagnose.Text ?? string.Empty).Trim();
        UpdateBillingSummaryUi();
    }

    private async void TxtGebuehQuickSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        var q = (TxtGebuehQuickSearch.Text ?? string.Empty).Trim();
        // A query must have at least two characters after trimming. For example, "A" hides the
        // list and "Ab" starts a search.
        if (q.Length < 2)
        {
            GebuehSuggestionsBorder.Visibility = Visibility.Collapsed;
            LstGebuehSuggestions.ItemsSource = null;
            return;
        }

        List<GebuehCode> hits;
        try
        {
            var settingsSvc = App.Services?.GetService<ISettingsService>();
            // Uses the settings service when one is registered, and otherwise reads the settings
            // file directly.
            var cfg = settingsSvc != null ? await settingsSvc.GetPraxisSettingsAsync() : LoadPraxisSettingsFallback();
            // Asks for at most 18 matching fee codes.
            hits = await PraxismanagerV2.ViewModels.Pages.PatientsViewModel.QueryGebuehCodesAsync(q, cfg, 18);
        }
        catch
        {
            // A failed lookup gives an empty list, so the suggestion border collapses below.
            hits = new List<GebuehCode>();
        }

        // The awaits above let the user keep typing. If the box no longer holds the query that
        // produced these hits (for example, the results for "ab" arrive after the text became
        // "abc"), they are dropped so that an older query cannot overwrite newer suggestions.
        if (!string.Equals((TxtGebuehQuickSearch.Text ?? string.Empty).Trim(), q, StringComparison.Ordinal))
            return;

        LstGebuehSuggestions.ItemsSource = hits;
        GebuehSuggestionsBorder.Visibility = hits.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LstGebuehSuggestions_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing SelectedItem further down raises this event again with null, and this check
        // returns on it.
        if (LstGebuehSuggestions.SelectedItem is not GebuehCode item) return;

        // A non-positive factor from the code becomes 1.0. For example, Faktor 0 gives 1.0, while
        // Faktor 2.3 is kept.
        _servicePositions.Add(new BehandlungPosition
        {
            Ziffer = item.Ziffer ?? string.Empty,
            LeistungText = item.Leistung ?? string.Empty,
            Einzelpreis = (decimal)item.Betrag,
            Faktor = item.Faktor > 0 ? (decimal)item.Faktor : 1.0m,
            Menge = 1.0m
        });

        // Emptying the search text also sends the quick-search handler into its short-query
        // branch, which clears the suggestions.
        TxtGebuehQuickSearch.Text = string.Empty;
        LstGebuehSuggestions.SelectedItem = null;
        GebuehSuggestionsBorder.Visibility = Visibility.Collapsed;
        UpdateBillingSummaryUi();
    }

    private void BtnAddCustomPosition_Click(object sender, RoutedEventArgs e)
    {
        // Adds a placeholder with price 0 and factor and quantity 1, for the user to fill in
        // inside the list.
        _servicePositions.Add(new BehandlungPosition
        {
            Ziffer = string.Empty,
            LeistungText = "Behandlungsleistung",
            Einzelpreis = 0m,
            Faktor = 1.0m,
            Menge = 1.0m
        });
        // Expands the billing area so the new row is visible for editing.
        BillingExpander.IsExpanded = true;
        UpdateBillingSummaryUi();
    }

    private void BtnInsertBillingIntoSheet_Click(object sender, RoutedEventArgs e)
    {
        // Builds an optional diagnosis line, then a blank separator line, then the formatted
        // positions.
        var sb = new StringBuilder();

        if (!string.IsNullOrWhiteSpace(_sessionDiagnose))
        {
            sb.AppendLine($"Befund / Diagnose: {_sessionDiagnose.Trim()}");
        }

        if (_servicePositions.Count > 0)
        {
            // The separator is added only when a diagnosis line comes before the positions.
            if (sb.Length > 0) sb.AppendLine();
            var data = new BehandlungData
            {
                Datum = (TreatmentDatePicker.SelectedDate ?? DateTime.Today).Date,
                GesamtBetrag = _servicePositions.Sum(x => x.Gesamt),
                Positionen = _servicePositions.Select(p => new BehandlungPositionData
                {
                    Ziffer = p.Ziffer,
                    LeistungText = p.LeistungText,
                    Einzelpreis = p.Einzelpreis,
                    Menge = p.Menge,
                    Faktor = p.Faktor
                }).ToList()
            };
            sb.Append(PatientsViewModel.FormatBehandlungData(data));
        }

        // When there is neither a diagnosis nor any position, nothing is appended to the sheet.
        if (sb.Length > 0)
        {
            // Trimming removes the trailing line break that AppendLine leaves when only the
            // diagnosis is present.
            AppendTextToSheet(sb.ToString().Trim());
        }
    }

    private void BtnRemoveServicePosition_Click(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag carries the position bound to its row.
        if (sender is FrameworkElement fe && fe.Tag is BehandlungPosition pos)
        {
            _servicePositions.Remove(pos);
            UpdateBillingSummaryUi();
        }
    }

    private void ServicePositionField_LostFocus(object sender, RoutedEventArgs e)
    {
        // Forces the rows to rebind so that each row's displayed values are re-read after a field
        // edit, before the totals are recalculated.
        ServicePositionsItemsControl.Items.Refresh();
        UpdateBillingSummaryUi();
    }

    private void UpdateBillingSummaryUi()
    {
        // Returns while these named controls are still null, which happens if the method runs
        // before the XAML elements exist.
        if (BillingSummaryBadge == null || TxtBillingTotal == null || BtnFinishAndInvoice == null) return;

        decimal total = _servicePositions.Sum(p => p.Gesamt);
        int count = _servicePositions.Count;
        bool hasDiag = !string.IsNullOrWhiteSpace(_sessionDiagnose);

        // The badge appears when there is a position or a diagnosis, and the position count takes
        // precedence. For example, positions of 35.50 and 12.00 show "2 Pos. · 47.50 €" in the
        // current culture's number format.
        if (count > 0 || hasDiag)
        {
            BillingSummaryBadgeText.Text = count > 0
                ? $"{count} Pos. · {total:N2} €"
                : "Diagnose erfasst";
            BillingSummaryBadge.Visibility = Visibility.Visible;
        }
        else
        {
            BillingSummaryBadge.Visibility = Visibility.Collapsed;
        }

        TxtBillingTotal.Text = $"Gesamt: {total:N2} €";
        TxtBillingTotal.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        BtnFinishAndInvoice.Visibility = (count > 0 || hasDiag) ? Visibility.Visible : Visibility.Collapsed;

        // Abrechnung/Diagnose gehört zum Akten-Entwurf: nach Änderung kurz auto-sichern
        if (_initialDraftLoaded && !_isLoadingInitialDraft)
        {
            // Skipped until the initial draft has loaded and while it is loading, so restoring the
            // draft does not itself trigger a save.
            ScheduleAutoSaveDraft();
        }
    }

    private async void BtnCalcWegegeld_Click(object sender, RoutedEventArgs e)
    {
        if (_patient == null) return;

        // The button stays disabled through the awaits and is re-enabled in finally, so repeated
        // clicks cannot add several travel positions at once.
        BtnCalcWegegeld.IsEnabled = false;
        try
        {
            var settingsSvc = App.Services?.GetService<ISettingsService>();
            PracticeSettingsModel praxis = settingsSvc != null
                ? await settingsSvc.GetPraxisSettingsAsync()
                : LoadPraxisSettingsFallback();

            DateTime targetDay = (TreatmentDatePicker.SelectedDate ?? DateTime.Today).Date;
            // Takes that day's appointments, leaving out proposals and any appointment whose title
            // contains "[STORNIERT]".
            List<AppointmentEntity> dayAppointments = (await _databaseService.GetAllAppointmentsAsync())
                .Where(a => !a.IsProposal && !(a.Titel ?? string.Empty).Contains("[STORNIERT]", StringComparison.OrdinalIgnoreCase)
                    && a.StartTime.Date == targetDay)
                .ToList();
            // The visit used is this patient's earliest appointment on that day, or null when
            // there is none.
            AppointmentEntity? visitApt = dayAppointments
                .Where(a => string.Equals(a.PatientId, _patient.Id, StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => a.StartTime)
                .FirstOrDefault();

            // A house call with a visit address sends the trip there. Otherwise the destination is
            // the patient's own address.
            string destAddr = visitApt is { IsHouseCall: true } && !string.IsNullOrWhiteSpace(visitApt.VisitAddress)
                ? visitApt.VisitAddress.Trim()
                : OfflineTourRoutingService.BuildPatientAddress(_patient);
            // The patient's stored distance takes precedence over the appointment's distance. For
            // example, a patient value of 0 with an appointment value of 7.5 gives 7.5, and 0
            // results when both are missing.
            double entfernung = _patient.EntfernungKm > 0 ? _patient.EntfernungKm : visitApt?.EntfernungKm ?? 0;

            bool hasStartAddress = !string.IsNullOrWhiteSpace(
                OfflineTourRoutingService.GetEffectiveStartAddress(praxis, visitApt?.LocationId));
            // The calculation needs either a start address (resolved with the appointment's
            // location) or a known distance.
            if (!hasStartAddress && entfernung <= 0)
            {
                AppDialog.Show("Bitte hinterlege zuerst unter Einstellungen eine Praxis-/Startadresse oder trage beim Patienten die Entfernung (km) für Hausbesuche ein.", "Startadresse fehlt", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(destAddr) && entfernung <= 0)
            {
                AppDialog.Show("Für diesen Patienten ist noch keine Adresse bzw. Entfernung (km) hinterlegt. Bitte ergänze die Adresse oder das Entfernungsfeld in den Patienten-Stammdaten.", "Zieladresse fehlt", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int splitCount = 1;
            // When the practice splits travel for the same address, every house call that day to
            // the same normalized address is counted, including other patients' calls. For
            // example, three calls to one address give splitCount 3, and a single call leaves 1.
            if (praxis.TravelSplitSameAddress && !string.IsNullOrWhiteSpace(destAddr))
            {
                string normDest = OfflineTourRoutingService.NormalizeAddressKey(destAddr);
                int sameDay = dayAppointments.Count(a => a.IsHouseCall && !string.IsNullOrWhiteSpace(a.VisitAddress) &&
                    string.Equals(OfflineTourRoutingService.NormalizeAddressKey(a.VisitAddress), normDest, StringComparison.Ordinal));
                if (sameDay > 1) splitCount = sameDay;
            }

            // Reine Offline-Berechnung.
            var fee = OfflineTourRoutingService.CalculateTravelFeeForVisit(
                praxis, destAddr, entfernung, splitCount, null);

            // When neither a distance nor a fee came out, no position is added and the
            // calculation's own hint is shown if there is one.
            if (fee.OneWayKm <= 0 && fee.RecommendedFee <= 0)
            {
                AppDialog.Show(string.IsNullOrWhiteSpace(fee.CalculationHint)
                    ? "Wegegeld konnte offline nicht ermittelt werden."
                    : fee.CalculationHint,
                    "Offline-Wegegeld", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Adds the fee as a position with code "WEG", with quantity and factor 1, so its total
            // equals the recommended fee.
            _servicePositions.Add(new BehandlungPosition
            {
                Ziffer = "WEG",
                LeistungText = string.IsNullOrWhiteSpace(fee.BillingTitle) ? "Wegegeld / Anfahrt" : fee.BillingTitle,
                Einzelpreis = fee.RecommendedFee,
                Menge = 1,
                Faktor = 1
            });
            BillingExpander.IsExpanded = true;
            UpdateBillingSummaryUi();
            // The note uses the split count reported by the result. A result might read "12.3 km
            // einfach = 8.50 € · Aufteilung 1/3".
            string splitNote = fee.SplitCount > 1 ? $" · Aufteilung 1/{fee.SplitCount}" : string.Empty;
            string estNote = fee.IsEstimated ? " (Offline-Schätzung)" : string.Empty;
            SheetSaveFeedbackText.Text = $"🚗 Wegegeld übernommen: {fee.OneWayKm:0.0} km einfach{estNote} = {fee.RecommendedFee:0.00} €{splitNote}";
            SheetSaveFeedbackText.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            AppDialog.Show("Fehler bei der Offline-Wegegeld-Berechnung: " + ex.Message, "Wegegeld", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnCalcWegegeld.IsEnabled = true;
        }
    }

    private async void BtnFinishAndInvoice_Click(object sender, RoutedEventArgs e)
    {
        // Takes the snapshots before the sheet conversion, so the invoice receives the positions
        // and diagnosis as they were at the click, whatever the conversion does to the live state.
        var positionsCopy = _servicePositions.ToList();
        var diagCopy = _sessionDiagnose;

        bool converted = await ConvertSheetAsync(asDocumentation: true, triggeredFromTablet: false, askClearPrompt: false);
        // If the conversion fails, the window stays open and no invoice is requested.
        if (!converted) return;

        _isClosingAfterDraftSave = true;

        // A callback supplied by the opener takes precedence. Otherwise the patients view model
        // from the service container creates the invoice. If neither exists, the window closes
        // without an invoice.
        if (_onCreateInvoiceRequested != null)
        {
            _onCreateInvoiceRequested(positionsCopy, diagCopy);
        }
        else
        {
            var patientVm = App.Services?.GetService<PatientsViewModel>();
            if (patientVm != null)
            {
                await patientVm.CreateInvoiceFromSessionAsync(_patient.Id, positionsCopy, diagCopy);
            }
        }

        Close();
    }

    /// <summary>
    /// Übernimmt Ausfüllhilfe wie in der Patienten-Akte ist bereits Notiz; hier Komfort für das offene Blatt.
    /// </summary>
    public void AppendNoteFromAkte(string text)
    {
        // Blank text is ignored. Otherwise the text is appended, a minimized window is restored
        // and the window is brought to the front.
        if (string.IsNullOrWhiteSpace(text)) return;
        AppendTextToSheet(text.Trim());
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Standard-Zusatzkennzeichen für EBM-Diagnosen: G (gesichert), V (Verdacht), Z (Zustand nach), A (Ausschluss).</summary>
    private string GetSelectedDiagnoseCertaintyCode()
    {
        // Returns the trimmed Tag of the selected item, or "G" when nothing is selected or the Tag
        // is not a string.
        if (CmbDiagnoseCertainty?.SelectedItem is ComboBoxItem item &&
            item.Tag is string tag)
            return tag.Trim();
        return "G";
    }

    private void BtnApplyDiagCertainty_Click(object sender, RoutedEventArgs e)
    {
        // Each certainty button carries its letter in its Tag.
        if (sender is not FrameworkElement fe || fe.Tag is not string tag)
            return;

        var code = tag.Trim().ToUpperInvariant();
        if (CmbDiagnoseCertainty != null)
        {
            // Selects the combo box entry whose Tag matches the button's code, ignoring case, so
            // that both controls agree.
            foreach (var comboItem in CmbDiagnoseCertainty.Items)
            {
                if (comboItem is ComboBoxItem cbi && string.Equals(cbi.Tag as string, code, StringComparison.OrdinalIgnoreCase))
                {
                    CmbDiagnoseCertainty.SelectedItem = cbi;
                    break;
                }
            }
        }

        var raw = (TxtSessionDiagnose?.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw)) return;

        // Splits the diagnosis on ';' and drops blank parts.
        var segments = raw.Split(';').Select(p => p.Trim()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (segments.Count == 0) return;
        // By default the last diagnosis is changed. While the box has keyboard focus, the number
        // of ';' before the caret picks the segment instead. For example, a caret inside "R52" in
        // "M54.5 G - Rückenschmerz; R52" gives index 1.
        int idx = segments.Count - 1;
        if (TxtSessionDiagnose != null && TxtSessionDiagnose.IsKeyboardFocused)
        {
            int caret = Math.Clamp(TxtSessionDiagnose.CaretIndex, 0, TxtSessionDiagnose.Text.Length);
            idx = Math.Clamp(TxtSessionDiagnose.Text.Substring(0, caret).Count(ch => ch == ';'), 0, segments.Count - 1);
        }
        segments[idx] = ApplyCertaintyToSingleDiagnosis(segments[idx], code);

        // Rejoins the segments with "; ", which also normalizes the spacing between diagnoses.
        SetSessionDiagnoseText(string.Join("; ", segments));
        UpdateBillingSummaryUi();
        Interlocked.Increment(ref _sheetVersion);
    }

    /// <summary>Setzt G/V/Z/A am Ende einer Diagnose (Code und Kurztext).</summary>
    private static string ApplyCertaintyToSingleDiagnosis(string segment, string cert)
    {
        string s = (segment ?? string.Empty).Trim();
        // Blank input, or a blank certainty, returns the trimmed segment unchanged.
        if (string.IsNullOrWhiteSpace(s) || string.IsNullOrWhiteSpace(cert)) return s;

        // Matches a code made of a letter, two digits and an optional one- or two-digit decimal
        // part, an optional old marker (bare or in parentheses), a dash and text. For example,
        // "m54.5 v - Rückenschmerz" with G becomes "M54.5 G - Rückenschmerz", replacing the old
        // marker.
        var codeText = Regex.Match(s,
            @"^([A-Z]\d{2}(?:\.\d{1,2})?)\s*(?:[GVZA]\b|\([GVZA]\))?\s*-\s*(.+)$",
            RegexOptions.IgnoreCase);
        if (codeText.Success)
            return $"{codeText.Groups[1].Value.ToUpperInvariant()} {cert} - {codeText.Groups[2].Value.Trim()}";

        // Matches a code without text. For example, "R52(V)" with G becomes "R52 G".
        var codeOnly = Regex.Match(s,
            @"^([A-Z]\d{2}(?:\.\d{1,2})?)\s*(?:[GVZA]\b|\([GVZA]\))?$",
            RegexOptions.IgnoreCase);
        if (codeOnly.Success)
            return codeOnly.Groups[1].Value.ToUpperInvariant() + " " + cert;

        // Free text without a code loses a trailing parenthesized marker and gets the new one. For
        // example, "Kopfschmerz (V)" with G becomes "Kopfschmerz (G)".
        var stripped = Regex.Replace(s, @"\s*\([GVZA]\)\s*$", string.Empty, RegexOptions.IgnoreCase).Trim();
        return stripped + " (" + cert + ")";
    }

    /// <summary>
    /// Opens the patient's pass cards to stamp or manage them. Like in the patient file, pass cards
    /// are a Premium feature.
    /// </summary>
    private async void BtnSessionPassCard_Click(object sender, RoutedEventArgs e)
    {
        // Opens only when the patients view model reports IsLaborUnlocked as true. A missing view
        // model is blocked too.
        if (App.Services?.GetService<PatientsViewModel>()?.IsLaborUnlocked != true)
        {
            AppDialog.Show("5er-/10er-Karten & Behandlungsserien sind ab der Premium-Edition verfügbar.",
                "Premium-Funktion", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var win = new PatientPassCardWindow(_patient, _databaseService) { Owner = this };
        win.ShowDialog();
        // Runs after the modal dialog has closed, so any stamping done in it is reported to the
        // parent.
        await NotifyParentAboutDocumentationChangeAsync();
    }

    /// <summary>
    /// Opens a new prescription for the patient. The session data reloads when it closes, so new
    /// medications show in the Spickzettel.
    /// </summary>
    private void BtnOpenRezeptFromSession_Click(object sender, RoutedEventArgs e)
    {
        var builder = new RezeptBuilderWindow(_patient, null, _databaseService) { Owner = this };
        // The builder opens non-modally, and the patient data is reloaded whenever it closes.
        builder.Closed += async (_, _) => await LoadAllPatientDataAsync();
        builder.Show();
    }

    private void UpdateSessionPassCardButtonUi()
    {
        if (TxtSessionPassCardLabel == null) return;
        try
        {
            // Picks the first PassCard note that parses and can still be redeemed. Notes that fail
            // to parse are skipped. For example, a card with 3 of 10 used shows "Karte stempeln
            // (3/10)".
            var activeCard = _allNotes
                .Where(n => n.Kategorie == "PassCard")
                .Select(PassCardService.ParseFromNote)
                .Where(c => c != null)
                .Cast<PassCardModel>()
                .FirstOrDefault(c => c.CanRedeem);
            if (activeCard != null)
            {
                TxtSessionPassCardLabel.Text = $"Karte stempeln ({activeCard.UsedCount}/{activeCard.TotalSessions})";
                BtnSessionPassCard.ToolTip = $"Aktive Karte: {activeCard.Title} ({activeCard.ProgressText}) – Klicken zum Abstempeln oder Verwalten";
            }
            else
            {
                TxtSessionPassCardLabel.Text = "Karte stempeln";
                BtnSessionPassCard.ToolTip = "5er-/10er-Karten & Behandlungsserien des Patienten öffnen oder neu anlegen";
            }
        }
        catch
        {
            // On any failure only the label is reset, and the tooltip keeps its previous text.
            TxtSessionPassCardLabel.Text = "Karte stempeln";
        }
    }

    /// <summary>Öffnet die Schnellauswahl, um innerhalb desselben Behandlungsfensters zu einem anderen Patienten zu wechseln.</summary>
    private async void BtnQuickSwitchPatient_Click(object sender, RoutedEventArgs e)
    {
        // Clicking while the popup is open closes it instead of reloading the list.
        if (PopupQuickSwitchPatient.IsOpen)
        {
            PopupQuickSwitchPatient.IsOpen = false;
            return;
        }
        try
        {
            var all = await _databaseService.GetAllPatientsAsync();
            // Lists every non-archived patient except the current one, sorted by last name and
            // then first name.
            _quickSwitchAllPatients = all
                .Where(p => !p.IsArchived && !string.Equals(p.Id, _patient.Id, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Nachname)
                .ThenBy(p => p.Vorname)
                .Select(p =>
                {
                    var parts = new List<string>();
                    // The sub-label joins the parts that are present, such as "KN 1042 · 57 J.".
                    // The number is left out when it is 0 or less, and the age when there is no
                    // birthday.
                    if (p.Kundennummer > 0) parts.Add($"KN {p.Kundennummer}");
                    if (p.Geburtstag.HasValue)
                    {
                        int age = CalculateAge(p.Geburtstag.Value.Date, DateTime.Today);
                        parts.Add($"{age} J.");
                    }
                    return new QuickSwitchPatientItemVm
                    {
                        Patient = p,
                        DisplayName = p.DisplayName,
                        SearchBlob = $"{p.Nachname} {p.Vorname} {p.Firma} {p.Kundennummer}",
                        SubLabel = string.Join(" · ", parts)
                    };
                })
                .ToList();
        }
        catch
        {
            // If loading fails, the popup still opens, with an empty list.
            _quickSwitchAllPatients = new List<QuickSwitchPatientItemVm>();
        }

        TxtQuickSwitchSearch.Text = string.Empty;
        ApplyQuickSwitchFilter();
        PopupQuickSwitchPatient.IsOpen = true;
        // Focus is posted at Input priority so that it runs after the popup has opened and the
        // search box can take focus.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => TxtQuickSwitchSearch.Focus());
    }

    private void TxtQuickSwitchSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Re-filters the loaded list on each keystroke, with no database query.
        ApplyQuickSwitchFilter();
    }

}
