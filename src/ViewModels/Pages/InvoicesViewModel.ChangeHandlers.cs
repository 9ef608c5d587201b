/*
 * Reacts to property changes on the invoice page view model through the generated partial
 * On...Changed hooks. Choosing a patient resets archive preview and pass-card feedback, then
 * either loads that patient's catalogue, past diagnoses and pass cards on the dispatcher or clears
 * every patient-bound collection. Typing in the patient search rebuilds FilteredPatients and may
 * set SelectedPatient, which re-enters OnSelectedPatientChanged. The shared _isLoadingDraft flag
 * stops both handlers from overwriting a draft being loaded, while invoice, text and discount
 * changes recompute tax mode, plausibility or totals.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class InvoicesViewModel : ObservableObject
    {

        private bool _isHandlingPassCardTemplateEditModeChange;

        partial void OnSelectedPatientChanged(PatientEntity? value)
        {
            // Entwurf verwerfen, wenn der gewählte Patient nicht mehr zum
            // vorbereiteten Entwurf passt.
            if (value != null && _pendingPreparedPatient != null && value.Id != _pendingPreparedPatient.Id)
            {
                _pendingPreparedPatient = null;
            }

            IsArchivePreviewOpen = false;
            ArchivePreviewInvoice = null;
            ArchivePreviewItems.Clear();
            _lastRedeemedPassCardInInvoice = null;
            RedeemedPassCardFeedbackText = string.Empty;
            RedeemedPassCardSubText = string.Empty;
            if (value != null)
            {
                // Both flags follow the patient's stored alternative recipient, so the alternative
                // address is preselected whenever one exists.
                HasAlternativeAddress = value.HasAlternativeInvoiceRecipient;
                UseAlternativeAddress = value.HasAlternativeInvoiceRecipient;
                // The returned operation is discarded, so this handler returns and refreshes the
                // drafts hint and address before the three loads, which run one after another,
                // have finished.
                _ = Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await UpdateLeistungenKatalogAsync();
                    await LoadPastDiagnosesAsync();
                    await LoadPatientPassCardsAsync();
                });
            }
            else
            {
                HasAlternativeAddress = false;
                UseAlternativeAddress = false;
                PastDiagnoses.Clear();
                PatientQuickComplaintChips.Clear();
                // The Has... properties are computed from the collections and get no notification
                // from Clear, so they are raised by hand.
                OnPropertyChanged(nameof(HasPatientQuickComplaintChips));
                PatientArchiveInvoices.Clear();
                PatientActivePassCards.Clear();
                SelectedPatientActivePassCard = null;
                OnPropertyChanged(nameof(HasPatientArchiveInvoices));
                OnPropertyChanged(nameof(HasPatientActivePassCard));
                OnPropertyChanged(nameof(HasMultiplePatientActivePassCards));
                IsPatientArchiveVisible = false; // Kein Patient => Archiv schließen

                // Nur wenn wir nicht gerade einen Entwurf laden, Leistungen auf Standard-Kategorie zurücksetzen
                if (!_isLoadingDraft)
                {
                    _ = UpdateLeistungenKatalogAsync();
                }
            }

            // Clearing the dismissal before the refresh makes the open-drafts hint show again for
            // each newly chosen patient, including none.
            _isPatientOpenDraftsHintDismissed = false;
            RefreshPatientOpenDraftsHint();
            UpdateAnzeigeAnschrift();
        }

        partial void OnSearchPatientTextChanged(string? value)
        {
            // Null becomes an empty string, so an empty or whitespace search lists all patients.
            string trimmed = value?.Trim() ?? "";

            // Entspricht der Suchtext dem Namen des gewählten Patienten,
            // nicht erneut filtern.
            if (SelectedPatient != null
                && SelectedPatient.DisplayName.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
            {
                // The comparison ignores case, so typing "müller, anna" for a selected "Müller,
                // Anna" leaves the list and selection untouched.
                return;
            }

            FilteredPatients.Clear();

            // A patient matches when the text appears anywhere in DisplayName, Vorname or
            // Nachname, ignoring case; "mül" matches "Müller" by Nachname.
            IEnumerable<PatientEntity> matches = string.IsNullOrWhiteSpace(trimmed)
                ? _allPatients
                : _allPatients.Where(p => p.DisplayName.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(p.Vorname)
                        && p.Vorname.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(p.Nachname)
                        && p.Nachname.Contains(trimmed, StringComparison.OrdinalIgnoreCase)));

            // Results are ordered by Nachname, then Vorname, before refilling the list.
            foreach (PatientEntity match in matches
                .OrderBy(p => p.Nachname)
                .ThenBy(p => p.Vorname))
            {
                FilteredPatients.Add(match);
            }

            // Während eines Entwurf-Ladevorgangs nicht automatisch einen Patienten
            // auswählen, das würde den geladenen Entwurf überschreiben.
            if (!_isLoadingDraft)
            {
                _pendingPreparedPatient = null;
                // Only a full, case-insensitive match of DisplayName selects a patient; partial
                // text like "Mül" sets SelectedPatient to null, which clears the patient's data
                // through OnSelectedPatientChanged.
                SelectedPatient = string.IsNullOrWhiteSpace(trimmed)
                    ? null
                    : FilteredPatients.FirstOrDefault(p =>
                        p.DisplayName.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
            }
        }

        partial void OnSelectedInvoiceChanged(InvoiceEntity? oldValue, InvoiceEntity? newValue)
        {
            // Wenn eine Rechnung geladen wird, die bereits eine Steuerbefreiung hat, die MwSt.-Berechnung sofort anpassen
            if (newValue != null && !string.IsNullOrWhiteSpace(newValue.UmsatzsteuerBefreiung))
            {
                // The normalised value is written back to the entity first, so the taxable check
                // and later saves both see the same form.
                newValue.UmsatzsteuerBefreiung = NormalizeUmsatzsteuerBefreiung(newValue.UmsatzsteuerBefreiung);
                ApplyVat = IsTaxableMode(newValue.UmsatzsteuerBefreiung);
            }

            // SelectedTaxMode Property muss aktualisiert werden, damit die Checkboxen korrekt gesetzt werden
            OnPropertyChanged(nameof(SelectedTaxMode));
        }

        partial void OnZusatzTextChanged(string value)
        {
            // Any change to the additional text reruns the fee plausibility check.
            CheckGebuehPlausibility();
        }

        partial void OnUseAlternativeAddressChanged(bool value)
        {
            UpdateAnzeigeAnschrift();
        }

        /// <summary>
        /// Editing the discount amount or switching between percent and fixed value both recompute
        /// the total at once.
        /// </summary>
        partial void OnRabattEingabeChanged(string value) => CalculateTotal();
        partial void OnIsRabattProzentChanged(bool value) => CalculateTotal();
    }
}
