/*
 * Part of the invoices page view model that resets the editor for a new invoice, loads held drafts
 * back into it, and runs the payment-method overlay that ends in saving.
 * CreateNewInvoiceInternalAsync and LoadDraftAsync both fill SelectedInvoice and the editor state,
 * including patient, tax mode, discount, items and pass cards. Both finish by refreshing the
 * service catalogue and calling CalculateTotal. A hint counts the selected patient's other held
 * drafts in HeldInvoices, and can open the newest one or start a collective invoice. An archive
 * preview loads an old invoice's items and can copy its billable lines into the current invoice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class InvoicesViewModel : ObservableObject
    {
        // =====================================================================================
        // LOGIK: NEUE RECHNUNG ERSTELLEN & ZAHLUNG
        // =====================================================================================

        private async Task CreateNewInvoiceInternalAsync()
        {
            // Patient selection, search text and displayed address are cleared first, so nothing
            // from the previously edited invoice carries over.
            SelectedPatient = null;
            SearchPatientText = string.Empty;
            HasAlternativeAddress = false;
            UseAlternativeAddress = false;
            AnzeigeAnschrift = string.Empty;
            var praxisSettings = GetPraxisSettings();

            // The "MAIN" profile is refreshed from the current practice settings, so its tax
            // exemption never lags behind a settings change.
            var mainProfile = AvailableProfiles.FirstOrDefault(p => p.Id == "MAIN");
            if (mainProfile != null)
            {
                mainProfile.UmsatzsteuerBefreiung = NormalizeUmsatzsteuerBefreiung(praxisSettings.UmsatzsteuerBefreiung);
            }

            SelectedProfile = AvailableProfiles.FirstOrDefault();

            // If the first profile is "MAIN", or there are no profiles, the practice setting
            // decides the tax mode; any other first profile uses its own exemption value.
            var initialTaxMode = (SelectedProfile != null && SelectedProfile.Id != "MAIN")
                ? NormalizeUmsatzsteuerBefreiung(SelectedProfile.UmsatzsteuerBefreiung)
                : NormalizeUmsatzsteuerBefreiung(praxisSettings.UmsatzsteuerBefreiung);

            var initialHideBehandlung = praxisSettings.DefaultHideBehandlungsdatum;

            // A new invoice gets a 32-hex-digit id (Guid "N" format) and the placeholder number
            // "ENTWURF", with today as both invoice and treatment date. ProfilId falls back to
            // "MAIN" when no profile exists, and Zahlart falls back to "Rechnung" when the payment
            // method list is empty.
            SelectedInvoice = new InvoiceEntity
            {
                Id = Guid.NewGuid().ToString("N"),
                RechnungsNummer = "ENTWURF",
                RechnungsDatum = DateTime.Today,
                BehandlungsDatum = DateTime.Today,
                ProfilId = SelectedProfile?.Id ?? "MAIN",
                UmsatzsteuerBefreiung = initialTaxMode,
                HideBehandlungsdatum = initialHideBehandlung,
                Zahlart = AvailablePaymentMethods.FirstOrDefault()?.Name ?? "Rechnung"
            };

            // NEU: Snapshot-Daten aus Session in die Rechnung übernehmen
            if (PraxismanagerV2.Core.AppSession.IsUltra && PraxismanagerV2.Core.AppSession.CurrentUser != null)
            {
                // The role defaults to "Behandler" when the user has none. The name is DisplayName
                // unless it is blank or whitespace, in which case Username is used.
                SelectedInvoice.Snapshot_DocumentRole = PraxismanagerV2.Core.AppSession.CurrentUser.DocumentRole ?? "Behandler";
                SelectedInvoice.Snapshot_DocumentName = !string.IsNullOrWhiteSpace(PraxismanagerV2.Core.AppSession.CurrentUser.DisplayName)
                    ? PraxismanagerV2.Core.AppSession.CurrentUser.DisplayName
                    : PraxismanagerV2.Core.AppSession.CurrentUser.Username;
                SelectedInvoice.Snapshot_HideDocumentRole = PraxismanagerV2.Core.AppSession.CurrentUser.HideOnDocuments;
            }

            // The ICD search is tied to the invoice date's year, so it follows RechnungsDatum.
            IcdSearch.CurrentInvoiceYear = SelectedInvoice.RechnungsDatum.Year;
            IcdSearch.SearchText = string.Empty;
            IcdSearch.SelectedIcd = null;

            ZusatzText = string.Empty;
            PastDiagnoses.Clear();
            PatientQuickComplaintChips.Clear();
            // Derived flags such as HasPatientQuickComplaintChips are raised by hand after their
            // backing collections change, as is done again for the pass card flags below.
            OnPropertyChanged(nameof(HasPatientQuickComplaintChips));
            // VAT is applied only when the chosen exemption value counts as taxable, and
            // SelectedTaxMode is notified so the UI picks up the new mode.
            ApplyVat = IsTaxableMode(SelectedInvoice.UmsatzsteuerBefreiung);
            OnPropertyChanged(nameof(SelectedTaxMode));

            IsB2bInvoice = false;
            RabattEingabe = "0";
            IsRabattProzent = false;
            HideBehandlungsdatum = initialHideBehandlung;
            CurrentInvoiceItems.Clear();
            _isPatientOpenDraftsHintDismissed = false;
            // With SelectedPatient now null and the dismissal cleared, this call hides the drafts
            // hint.
            RefreshPatientOpenDraftsHint();
            _appliedAppointments.Clear();

            IsPassCardInvoice = false;
            _pendingExistingPassCard = null;
            // Pass card fields go back to their defaults: 10 sessions and the matching title.
            PassCardTotalSessions = 10;
            PassCardTitle = "10er-Karte Behandlung";
            PassCardRedeemFirstImmediately = false;
            // The flag is held true only while the quick template is cleared, bracketing this
            // programmatic reset.
            _isApplyingQuickPassCardTemplate = true;
            SelectedQuickPassCardTemplate = null;
            _isApplyingQuickPassCardTemplate = false;
            _lastRedeemedPassCardInInvoice = null;
            RedeemedPassCardFeedbackText = string.Empty;
            RedeemedPassCardSubText = string.Empty;
            PatientActivePassCards.Clear();
            SelectedPatientActivePassCard = null;
            OnPropertyChanged(nameof(HasPatientActivePassCard));
            OnPropertyChanged(nameof(HasMultiplePatientActivePassCards));

            PlausibilityWarnings.Clear();

            // The catalogue is refreshed before totals; with no items left, CalculateTotal starts
            // the new invoice from zero.
            await UpdateLeistungenKatalogAsync();
            CalculateTotal();
        }

        [RelayCommand]
        private void ShowPaymentOverlay()
        {
            // A patient name that was typed but never picked is resolved first, so the saved
            // invoice can still carry the patient.
            TryResolvePatientFromSearchText();

            // An invoice without items never opens the overlay; a 3-second error snackbar is shown
            // instead.
            if (!CurrentInvoiceItems.Any())
            {
                _snackbarService.Show("Fehler", "Die Rechnung enthält keine abrechenbaren Leistungen.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(3));
                return;
            }

            IsPaymentOverlayVisible = true;
        }

        [RelayCommand]
        private void CancelPaymentSelection()
        {
            IsPaymentOverlayVisible = false;
        }

        [RelayCommand]
        private async Task ConfirmPaymentAndSaveAsync(PaymentMethodItem methodItem)
        {
            // A null or disabled method is ignored, and the overlay then stays open.
            if (methodItem == null || !methodItem.IsEnabled) return;
            string selectedPayment = methodItem.Name;
            // The chosen payment method is written before saving, so the saved invoice carries it.
            // Saving runs only if SaveInvoiceCommand allows execution.
            if (SelectedInvoice != null) SelectedInvoice.Zahlart = selectedPayment;
            IsPaymentOverlayVisible = false;
            if (SaveInvoiceCommand.CanExecute(null)) await SaveInvoiceCommand.ExecuteAsync(null);
        }

        [RelayCommand]
        public async Task EditDraftAsync(InvoiceEntity draft)
        {
            if (draft == null) return;
            await LoadDraftAsync(draft);
        }

        [RelayCommand]
        public async Task DeleteDraftAsync(InvoiceEntity draft)
        {
            if (draft == null) return;
            // After deleting, all data is reloaded so the draft lists no longer show the removed
            // invoice.
            await _databaseService.DeleteInvoiceAsync(draft);
            await LoadDataAsync();
        }

        public async Task LoadDraftAsync(InvoiceEntity draft)
        {
            // The previous flag value is kept so that, in nested calls, only the outermost call
            // resets _isLoadingDraft in the finally block.
            bool wasInit = _isLoadingDraft;
            _isLoadingDraft = true;
            try
            {
                // Data is reloaded when the draft's patient is missing from the cached list, or
                // when the cache is empty. The database lookup below covers a patient still not
                // found after that.
                if (!string.IsNullOrWhiteSpace(draft.PatientId) && !_allPatients.Any(p => p.Id == draft.PatientId))
                {
                    await LoadDataAsync();
                }
                else if (!_allPatients.Any())
                {
                    await LoadDataAsync();
                }

                var matched = _allPatients.FirstOrDefault(p => p.Id == draft.PatientId);
                if (matched == null && !string.IsNullOrWhiteSpace(draft.PatientId))
                {
                    matched = await _databaseService.GetPatientAsync(draft.PatientId);
                }

                // If no patient is found, both the pending prepared patient and the selection are
                // cleared, so the draft opens without a patient.
                if (matched != null)
                {
                    SelectPreparedPatient(matched);
                }
                else
                {
                    _pendingPreparedPatient = null;
                    SelectedPatient = null;
                }

                // Opening a draft always moves its invoice date to today; the ICD year set further
                // down follows that date.
                draft.RechnungsDatum = DateTime.Today;
                SelectedInvoice = draft;
                OnPropertyChanged(nameof(SelectedInvoice));
                _isPatientOpenDraftsHintDismissed = false;
                RefreshPatientOpenDraftsHint();
                
                // The draft's profile is looked up by id, falling back to the first available
                // profile.
                SelectedProfile = AvailableProfiles.FirstOrDefault(p => p.Id == draft.ProfilId) ?? AvailableProfiles.FirstOrDefault();

                // A blank exemption is filled from the selected profile, or from the practice
                // settings if no profile is selected; a non-blank one is only normalized.
                if (string.IsNullOrWhiteSpace(draft.UmsatzsteuerBefreiung))
                {
                    draft.UmsatzsteuerBefreiung = NormalizeUmsatzsteuerBefreiung(SelectedProfile?.UmsatzsteuerBefreiung ?? GetPraxisSettings().UmsatzsteuerBefreiung);
                }
                else
                {
                    draft.UmsatzsteuerBefreiung = NormalizeUmsatzsteuerBefreiung(draft.UmsatzsteuerBefreiung);
                }

                // A draft with a nonzero stored VAT sum keeps VAT on, even when its exemption
                // value alone would turn it off.
                ApplyVat = IsTaxableMode(draft.UmsatzsteuerBefreiung) || draft.SummeMwSt != 0;
                OnPropertyChanged(nameof(SelectedTaxMode));
                await UpdateLeistungenKatalogAsync();

                ZusatzText = draft.ZusatzText;
                RabattEingabe = draft.RabattWert.ToString();
                IsRabattProzent = draft.IsRabattProzent;
                IsB2bInvoice = draft.IsB2b;
                HideBehandlungsdatum = draft.HideBehandlungsdatum;
                IcdSearch.CurrentInvoiceYear = draft.RechnungsDatum.Year;

                var dbItems = await _databaseService.GetInvoiceItemsAsync(draft.Id);
                CurrentInvoiceItems.Clear();

                // Items are ordered by their Id string. Date header rows (Ziffer "TERMIN" or a
                // single space) get their text normalized against the draft's tax mode and VAT
                // sum.
                foreach (var item in dbItems.OrderBy(i => i.Id))
                {
                    if (item.Ziffer == "TERMIN" || item.Ziffer == " ")
                    {
                        item.LeistungText = CreateSammelrechnungWindow.NormalizeDateHeaderText(item.LeistungText, draft.UmsatzsteuerBefreiung, draft.SummeMwSt);
                    }

                    // Listeners are attached before each item is added to CurrentInvoiceItems.
                    AttachItemListeners(item);
                    CurrentInvoiceItems.Add(item);
                }

                // Tax-dependent texts are updated after all items are present, and the totals are
                // then recalculated over the full list.
                UpdateTaxDependentTexts(draft.UmsatzsteuerBefreiung);

                CalculateTotal();
            }
            finally { if (!wasInit) _isLoadingDraft = false; }
        }

        private void SelectPreparedPatient(PatientEntity matched)
        {
            if (matched == null) return;
            // FilteredPatients is rebuilt when it lacks this exact instance, or when it is
            // narrower than a non-empty _allPatients. It is sorted by surname, then first name,
            // and the matched patient is appended if absent, for example after a direct database
            // lookup.
            if (FilteredPatients != null && (!FilteredPatients.Any(p => ReferenceEquals(p, matched)) || (_allPatients.Count > 0 && FilteredPatients.Count != _allPatients.Count)))
            {
                FilteredPatients.Clear();
                foreach (var p in _allPatients.OrderBy(p => p.Nachname).ThenBy(p => p.Vorname)) FilteredPatients.Add(p);
                if (!FilteredPatients.Any(p => p.Id == matched.Id)) FilteredPatients.Add(matched);
            }
            // The instance held in FilteredPatients is preferred, so the selection refers to the
            // same object the list shows.
            var preparedPatient = FilteredPatients?.FirstOrDefault(p => p.Id == matched.Id) ?? matched;
            _pendingPreparedPatient = preparedPatient;
            SelectedPatient = preparedPatient;
            SearchPatientText = preparedPatient.DisplayName;
            UpdateAnzeigeAnschrift();
            IsPatientPopupOpen = false;
        }

        private void TryResolvePatientFromSearchText()
        {
            // Resolution happens only when exactly one patient's DisplayName equals the trimmed
            // text, ignoring case; two patients with the same name leave the selection empty.
            if (SelectedPatient != null || string.IsNullOrWhiteSpace(SearchPatientText))
                return;

            var trimmed = SearchPatientText.Trim();
            var exactMatches = _allPatients
                .Where(p => p.DisplayName.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (exactMatches.Count == 1)
            {
                SelectedPatient = FilteredPatients?.FirstOrDefault(p => p.Id == exactMatches[0].Id) ?? exactMatches[0];
                UpdateAnzeigeAnschrift();
            }
        }

        // NEU: Archiv-Tab für die ausgewählte Patientenakte.
        public bool HasPatientArchiveInvoices => PatientArchiveInvoices.Count > 0;

        [RelayCommand]
        private async Task OpenArchiveInvoicePreviewAsync(InvoiceEntity? inv)
        {
            if (inv == null || _databaseService == null) return;
            // Closing first makes the later true assignment a real change, even if a preview was
            // already open.
            if (IsArchivePreviewOpen) IsArchivePreviewOpen = false;

            ArchivePreviewInvoice = inv;
            var items = await _databaseService.GetInvoiceItemsAsync(inv.Id);
            ArchivePreviewItems.Clear();
            // Null entries and "ADD_BUTTON" rows are left out of the preview.
            if (items != null)
                foreach (var x in items.Where(x => x != null && x.Ziffer != "ADD_BUTTON"))
                    ArchivePreviewItems.Add(x);
            IsArchivePreviewOpen = true;
        }

        [RelayCommand]
        private void CloseArchiveInvoicePreview()
        {
            IsArchivePreviewOpen = false;
        }

        [RelayCommand]
        private void ApplyArchiveInvoiceItems()
        {
            if (ArchivePreviewItems == null || !ArchivePreviewItems.Any()) return;

            int added = 0;
            foreach (var src in ArchivePreviewItems)
            {
                if (src == null || src.Ziffer == "ADD_BUTTON") continue;
                // Termin- / Spacer-Zeilen werden bewusst nicht mit übernommen —
                // nur abrechenbare Leistungs-Positionen.
                if (src.Ziffer == "TERMIN" || src.Ziffer == " " || src.Ziffer == "  ") continue;

                // Copies get new ids and the current invoice's id, or an empty id if none is open.
                // Only Ziffer, text, unit price, factor and quantity are carried over.
                var copy = new InvoiceItemEntity
                {
                    Id = Guid.NewGuid().ToString("N"),
                    InvoiceId = SelectedInvoice?.Id ?? string.Empty,
                    Ziffer = src.Ziffer,
                    LeistungText = src.LeistungText,
                    Einzelpreis = src.Einzelpreis,
                    Faktor = src.Faktor,
                    Menge = src.Menge
                };
                AttachItemListeners(copy);
                CurrentInvoiceItems.Add(copy);
                added++;
            }

            CalculateTotal();
            // Both the preview and the patient archive panel are closed, returning the user to the
            // invoice.
            IsArchivePreviewOpen = false;
            IsPatientArchiveVisible = false;

            // The success snackbar appears only when at least one position was copied.
            if (added > 0)
            {
                _snackbarService.Show(
                    "Leistungen übernommen",
                    $"{added} Position(en) wurden in die neue Rechnung übernommen.",
                    ControlAppearance.Success,
                    new SymbolIcon(SymbolRegular.DocumentAdd24),
                    TimeSpan.FromSeconds(3)
                );
            }
        }

        private void RefreshPatientOpenDraftsHint()
        {
            // The hint stays hidden after a dismissal, or while no patient with a non-blank id is
            // selected.
            if (_isPatientOpenDraftsHintDismissed
                || SelectedPatient == null
                || string.IsNullOrWhiteSpace(SelectedPatient.Id))
            {
                HasPatientOpenDraftsHint = false;
                PatientOpenDraftsHintText = string.Empty;
                return;
            }

            var currentInvId = SelectedInvoice?.Id ?? string.Empty;
            // Candidate drafts belong to the selected patient, are not canceled, and are not the
            // invoice currently open. They are sorted newest treatment date first, with creation
            // time as the tie-breaker.
            var drafts = HeldInvoices
                .Where(i => i.PatientId == SelectedPatient.Id && !i.IsCanceled && i.Id != currentInvId)
                .OrderByDescending(i => i.BehandlungsDatum)
                .ThenByDescending(i => i.CreatedAt)
                .ToList();

            if (drafts.Count == 0)
            {
                HasPatientOpenDraftsHint = false;
                PatientOpenDraftsHintText = string.Empty;
                return;
            }

            HasPatientOpenDraftsHint = true;
            var latest = drafts[0];
            // One draft yields "1 Entwurf offen (date)", and several yield the count plus
            // "zuletzt" and the newest treatment date, formatted dd.MM.yyyy.
            PatientOpenDraftsHintText = drafts.Count == 1
                ? $"1 Entwurf offen ({latest.BehandlungsDatum:dd.MM.yyyy})"
                : $"{drafts.Count} Entwürfe offen (zuletzt {latest.BehandlungsDatum:dd.MM.yyyy})";
        }

        [RelayCommand]
        private async Task OpenLatestPatientDraftFromHintAsync()
        {
            if (SelectedPatient == null) return;

            var currentInvId = SelectedInvoice?.Id ?? string.Empty;
            // The same filter and ordering as the hint are used, so this opens the draft whose
            // date the hint shows.
            var latest = HeldInvoices
                .Where(i => i.PatientId == SelectedPatient.Id && !i.IsCanceled && i.Id != currentInvId)
                .OrderByDescending(i => i.BehandlungsDatum)
                .ThenByDescending(i => i.CreatedAt)
                .FirstOrDefault();

            if (latest != null)
            {
                await LoadDraftAsync(latest);
            }
        }

        [RelayCommand]
        private async Task OpenPatientSammelrechnungFromHintAsync()
        {
            if (SelectedPatient == null) return;

            var preferredProfilId = SelectedInvoice?.ProfilId ?? "MAIN";
            // Unlike the hint, the open invoice is not excluded here. Drafts on the current
            // profile come first (a missing ProfilId counts as "MAIN"), then the earliest
            // treatment date.
            var latestDraft = HeldInvoices
                .Where(i => i.PatientId == SelectedPatient.Id && !i.IsCanceled)
                .OrderByDescending(i => string.Equals(i.ProfilId ?? "MAIN", preferredProfilId, StringComparison.OrdinalIgnoreCase))
                .ThenBy(i => i.BehandlungsDatum)
                .FirstOrDefault();

            if (latestDraft != null)
            {
                await CreateSammelrechnungAsync(latestDraft);
            }
        }

        [RelayCommand]
        private void DismissPatientOpenDraftsHint()
        {
            // The dismissal lasts until a new invoice is started or a draft is loaded, since both
            // reset this flag.
            _isPatientOpenDraftsHintDismissed = true;
            HasPatientOpenDraftsHint = false;
        }

        // Lädt die einlösbaren Passkarten des ausgewählten Patienten.
        private async System.Threading.Tasks.Task LoadPatientPassCardsAsync()
        {
            var patient = SelectedPatient;
            // Without a patient, a patient id or a database service, the card list and selection
            // are emptied and the derived flags are raised.
            if (patient == null || string.IsNullOrWhiteSpace(patient.Id) || _databaseService == null)
            {
                PatientActivePassCards.Clear();
                SelectedPatientActivePassCard = null;
                OnPropertyChanged(nameof(HasPatientActivePassCard));
                OnPropertyChanged(nameof(HasMultiplePatientActivePassCards));
                return;
            }

            List<PassCardModel> all;
            List<PassCardModel> active;
            try
            {
                // The patient id is captured before awaiting. If the selection changes during the
                // load, the stale result is discarded and the lists are left untouched.
                var patientId = patient.Id;
                all = await PassCardService.GetPassCardsForPatientAsync(_databaseService, patientId);
                if (SelectedPatient == null || SelectedPatient.Id != patientId)
                    return;

                // Only cards that can still be redeemed are listed.
                active = all.Where(c => c.CanRedeem).ToList();

                // The previously selected card stays selected if it is still listed; otherwise the
                // first card is selected, or null if none remain.
                var prevCardId = SelectedPatientActivePassCard?.Id;
                PatientActivePassCards.Clear();
                foreach (var c in active) PatientActivePassCards.Add(c);
                SelectedPatientActivePassCard = PatientActivePassCards.FirstOrDefault(c => c.Id == prevCardId)
                                                 ?? PatientActivePassCards.FirstOrDefault();
                OnPropertyChanged(nameof(HasPatientActivePassCard));
                OnPropertyChanged(nameof(HasMultiplePatientActivePassCards));
            }
            catch { /* Karten optional */ }
        }
    }
}
