/*
 * Filters the patient list shown in a quick-switch popup and moves the open treatment session to
 * another patient. Typing in the search box narrows the list, Enter or a list selection starts a
 * switch, Down moves focus into the list, and Escape closes the popup. A switch saves the current
 * draft, runs the data-changed callback, clears per-session draft and sheet state, then loads the
 * new patient. The _isSwitchingPatient flag keeps a second switch from starting while one is
 * running.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Views.Windows;

public partial class TreatmentSessionWindow : Wpf.Ui.Controls.FluentWindow
{
    private void ApplyQuickSwitchFilter()
    {
        if (LstQuickSwitchPatients == null)
        {
            return;
        }
        var q = (TxtQuickSwitchSearch?.Text ?? string.Empty).Trim();
        // A blank query shows the first 80 patients. Otherwise the list keeps patients whose
        // SearchBlob or DisplayName contains the query, ignoring case, also capped at 80.
        List<QuickSwitchPatientItemVm> filtered = string.IsNullOrWhiteSpace(q)
            ? _quickSwitchAllPatients!.Take(80).ToList()
            : _quickSwitchAllPatients!
                .Where(x => x.SearchBlob.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                            x.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Take(80)
                .ToList();

        // Selection is cleared before the items are replaced. The selection handler ignores a null
        // item, so clearing it does not start a switch.
        LstQuickSwitchPatients.SelectedItem = null;
        LstQuickSwitchPatients.ItemsSource = filtered;
    }

    private async void TxtQuickSwitchSearch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            PopupQuickSwitchPatient.IsOpen = false;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // Enter switches to the first entry in the list. Handled is set only when a switch
            // starts, so an empty list lets the key pass through.
            if (LstQuickSwitchPatients.Items.Count > 0 && LstQuickSwitchPatients.Items[0] is QuickSwitchPatientItemVm vm)
            {
                e.Handled = true;
                await SwitchSessionToPatientAsync(vm.Patient);
            }
            return;
        }

        if (e.Key == Key.Down)
        {
            if (LstQuickSwitchPatients.Items.Count > 0)
            {
                LstQuickSwitchPatients.Focus();
                e.Handled = true;
            }
        }
    }

    private async void LstQuickSwitchPatients_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isSwitchingPatient)
        {
            return;
        }

        if (LstQuickSwitchPatients.SelectedItem is QuickSwitchPatientItemVm item && item.Patient != null)
        {
            await SwitchSessionToPatientAsync(item.Patient);
        }
    }

    private async Task SwitchSessionToPatientAsync(PatientEntity nextPatient)
    {
        // Nothing happens for null, for a switch already running, or for the patient already open.
        // Ids are compared ignoring case.
        if (nextPatient == null || _isSwitchingPatient || string.Equals(nextPatient.Id, _patient.Id, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The flag is set before the first await so that handlers firing during the switch return
        // early.
        _isSwitchingPatient = true;
        PopupQuickSwitchPatient.IsOpen = false;
        try
        {
            // The draft is flushed while _patient still points to the old patient.
            await FlushAutoSaveDraftAsync();
            if (_onDataChangedCallback != null)
            {
                try
                {
                    await _onDataChangedCallback();
                }
                catch
                {
                    // ignore callback issues to keep switching robust
                }
            }

            CloseInlineDocumentPreview();
            ResetSheetAndBillingSessionState();

            // Saved-draft baselines are reset so the next patient's edits are not compared against
            // the old patient's draft.
            _openDraftNote = null;
            _initialDraftLoaded = false;
            _lastSavedDraftText = string.Empty;
            _lastSavedDraftMarkerState = string.Empty;
            _lastSavedDraftDate = DateTime.Today;
            _lastSavedDraftBillingFingerprint = string.Empty;
            _lastSaveFeedbackBanner = string.Empty;
            SheetSaveFeedbackText.Visibility = Visibility.Collapsed;

            // Fresh patient session starts on today's date.
            TreatmentDatePicker.SelectedDate = DateTime.Today;

            // _patient must be set before the header and data loads, since they read it.
            _patient = nextPatient;
            PopulatePatientHeader();
            await LoadAllPatientDataAsync();

            System.Threading.Interlocked.Increment(ref _sheetVersion);
            System.Threading.Interlocked.Increment(ref _dataVersion);
        }
        finally
        {
            // The flag is cleared even when loading throws, so later switches are not blocked.
            _isSwitchingPatient = false;
        }
    }
}
