/*
 * Handles the invoice page's stamp-card (pass card) mode. It switches the mode on and off behind a
 * Premium check, sets the session count and title, and loads a stamp-card template into the
 * current invoice's diagnosis, line items and additional text. The commands share
 * IsPassCardInvoice, PassCardTotalSessions, PassCardTitle and SelectedQuickPassCardTemplate, and
 * the banner properties turn this state into text. Every programmatic assignment of
 * SelectedQuickPassCardTemplate is wrapped in the _isApplyingQuickPassCardTemplate flag, which is
 * set just before the assignment and cleared just after. Applying a template replaces all current
 * invoice items and recalculates the totals.
 */
using System;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class InvoicesViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private readonly IDatabaseService _databaseService;
        private readonly ISnackbarService _snackbarService;
        private readonly IPdfGenerationService _pdfService;
        private readonly IEmailService _emailService;
        private bool _isLoadingDraft;
        private PatientEntity? _pendingPreparedPatient;
        private System.Threading.CancellationTokenSource? _searchCts;

        [ObservableProperty] private PatientEntity? _selectedPatient;
        [ObservableProperty] private bool _isPastDiagnosesVisible;
        [ObservableProperty] private InvoiceItemEntity? _selectedInvoiceItem;
        [ObservableProperty] private bool _hasAlternativeAddress;
        [ObservableProperty] private bool _useAlternativeAddress;
        [ObservableProperty] private bool _isRabattProzent;
        [ObservableProperty] private bool _applyVat;
        [ObservableProperty] private bool _isB2bInvoice;
        [ObservableProperty] private bool _hideBehandlungsdatum;
        [ObservableProperty] private decimal _totalNetto;
        [ObservableProperty] private decimal _totalVat;
        [ObservableProperty] private decimal _totalBrutto;
        [ObservableProperty] private InvoiceTemplate? _selectedEditTemplate;
        [ObservableProperty] private bool _isPaymentOverlayVisible;
        
        // Flag, um Setter-Nebeneffekte (automatisches Speichern) während des Ladens der UI-Einstellung zu verhindern
        private bool _suppressOpenPdfSettingSave = false;

        [ObservableProperty] private LeistungItem? _selectedLeistungSearch;
        [ObservableProperty] private bool _isLeistungPopupOpen;
        [ObservableProperty] private bool _isPatientPopupOpen;
        [ObservableProperty] private bool _isTemplateOverlayVisible;
        [ObservableProperty] private bool _isTemplateLeistungPopupOpen;
        [ObservableProperty] private decimal _templateTotal;
        [ObservableProperty] private bool _isSammelrechnungOverlayVisible;
        [ObservableProperty] private bool _hasPatientOpenDraftsHint;
        private bool _isPatientOpenDraftsHintDismissed;
        [ObservableProperty] private StammdatenProfil _selectedProfile = null!;
        [ObservableProperty] private bool _showProfileSelector;
        [ObservableProperty] private bool _isPremium;
        [ObservableProperty] private bool _isUltra;
        
        // --- Premium-Stempelkarte / Serienkarte ---
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PassCardInvoiceBannerTitle))]
        [NotifyPropertyChangedFor(nameof(PassCardInvoiceBannerDetail))]
        private bool _isPassCardInvoice;
        
        /// <summary>
        /// Starts as true, and it picks which of the two PassCardInvoiceBannerDetail texts is
        /// shown, so a new card defaults to having its first session stamped right away.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PassCardInvoiceBannerTitle))]
        [NotifyPropertyChangedFor(nameof(PassCardInvoiceBannerDetail))]
        private bool _passCardRedeemFirstImmediately = true;
        /// <summary>
        /// Cleared by DisablePassCardMode together with the mode flag.
        /// </summary>
        private PassCardModel? _pendingExistingPassCard;
        
        // --- Stempelkarten-/Serienkarten-Vorlagen ---
        [ObservableProperty] private PassCardTemplate? _selectedEditPassCardTemplate;
        [ObservableProperty] private bool _isPassCardTemplateLeistungPopupOpen;
        [ObservableProperty] private decimal _passCardTemplateTotal;
        [ObservableProperty] private bool _isPassCardTemplateOverlayVisible;
        /// <summary>
        /// Schutz-Flag, solange SelectedQuickPassCardTemplate programmatisch gesetzt wird,
        /// damit die Auswahl keine erneute Übernahme der Vorlage auslöst.
        /// </summary>
        private bool _isApplyingQuickPassCardTemplate;

        [ObservableProperty] private PassCardTemplate? _selectedQuickPassCardTemplate;
        [ObservableProperty] private PassCardModel? _selectedPatientActivePassCard;
        private PassCardModel? _lastRedeemedPassCardInInvoice;
        private bool _isReloadingTemplates;
        private bool _hasLoadedPassCardTemplates;
        
        [ObservableProperty] private bool _isPatientArchiveVisible;
        [ObservableProperty] private bool _isArchivePreviewOpen;
        [ObservableProperty] private InvoiceEntity? _archivePreviewInvoice;

        public bool HasPatientQuickComplaintChips => PatientQuickComplaintChips.Count > 0;
        public bool HasPassCardTemplates => PassCardTemplates.Count > 0;
        /// <summary>
        /// Stays false while redeem feedback text is present, even if the patient has active cards.
        /// </summary>
        public bool HasPatientActivePassCard => PatientActivePassCards.Count > 0 && !HasRedeemedPassCardFeedback;
        public bool HasMultiplePatientActivePassCards => PatientActivePassCards.Count > 1;
        public bool HasRedeemedPassCardFeedback => !string.IsNullOrWhiteSpace(RedeemedPassCardFeedbackText);

        // Dynamische Info-Banner-Titel
        public string PassCardInvoiceBannerTitle => $"🎟️ Neue Stempelkarte wird mit dieser Rechnung angelegt: „{(string.IsNullOrWhiteSpace(PassCardTitle) ? $"{PassCardTotalSessions}er-Karte" : PassCardTitle)}“ ({PassCardTotalSessions} Sitzungen)";
        /// <summary>
        /// Worked example for 10 sessions with immediate redemption: "1 / 10 eingelöst – noch 9
        /// offen". Math.Max keeps the open count at 0 or more when the session count is 0.
        /// </summary>
        public string PassCardInvoiceBannerDetail => PassCardRedeemFirstImmediately
            ? $"Beim Abschließen der Rechnung wird die Karte automatisch in der Patientenakte aktiviert und die 1. Sitzung direkt abgestempelt (1 / {PassCardTotalSessions} eingelöst – noch {Math.Max(0, PassCardTotalSessions - 1)} offen)."
            : $"Beim Abschließen der Rechnung wird die Karte automatisch mit Status 0 / {PassCardTotalSessions} eingelöst (noch {PassCardTotalSessions} offen) in der Patientenakte aktiviert.";

        [RelayCommand]
        private void TogglePassCardMode()
        {
            // Non-Premium users get only a Caution snackbar, and no mode state changes.
            if (!IsPremium)
            {
                _snackbarService.Show("Premium-Funktion", "5er-/10er-Karten & Behandlungsserien sind ab der Premium-Edition verfügbar.",
                    ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Lock24), TimeSpan.FromSeconds(4));
                return;
            }

            IsPassCardInvoice = !IsPassCardInvoice;
            
            // A title is set only when switching on with an empty title, so a title the user typed
            // is kept. For example, 5 sessions gives "5er-Karte Behandlung".
            if (IsPassCardInvoice && string.IsNullOrWhiteSpace(PassCardTitle))
            {
                PassCardTitle = $"{PassCardTotalSessions}er-Karte Behandlung";
            }

            // Schnell-Vorlagen-Zustand zurücksetzen, wenn Stempelkarten-Modus deaktiviert wird
            if (!IsPassCardInvoice)
            {
                // The guard is true only for this single assignment, so later user selections are
                // handled normally again.
                _isApplyingQuickPassCardTemplate = true;
                SelectedQuickPassCardTemplate = null;
                _isApplyingQuickPassCardTemplate = false;
            }
        }

        [RelayCommand]
        private void DisablePassCardMode()
        {
            // Unlike the toggle, this has no Premium check and always ends in the disabled state.
            // It also drops any pending existing card.
            IsPassCardInvoice = false;
            _pendingExistingPassCard = null;
            
            // Schnell-Vorlagen-Zustand zurücksetzen
            _isApplyingQuickPassCardTemplate = true;
            SelectedQuickPassCardTemplate = null;
            _isApplyingQuickPassCardTemplate = false;
        }

        [RelayCommand]
        private void SetPassCardSessions(string countStr)
        {
            // Non-numeric input and counts below 2 are ignored, so "1" or "abc" leaves the
            // sessions and title unchanged.
            if (int.TryParse(countStr, out int count) && count >= 2)
            {
                var old = PassCardTotalSessions;
                PassCardTotalSessions = count;
                // The title is replaced only if it is empty or still begins with the text
                // generated for the old count. For example, going from 5 to 10 turns "5er-Karte
                // Behandlung" into "10er-Karte Behandlung", while a custom title such as
                // "Rücken-Serie" is kept.
                if (string.IsNullOrWhiteSpace(PassCardTitle) || PassCardTitle.StartsWith($"{old}er-Karte"))
                {
                    PassCardTitle = $"{count}er-Karte Behandlung";
                }
            }
        }

        [RelayCommand]
        private void ApplyPassCardTemplateToInvoice(PassCardTemplate? tpl)
        {
            // A template passed as the command parameter takes precedence over the one selected in
            // the editor. If both are null, the command does nothing.
            var selected = tpl ?? SelectedEditPassCardTemplate;
            if (selected == null) return;

            if (!IsPremium)
            {
                _snackbarService.Show("Premium-Funktion", "5er-/10er-Karten sind ab der Premium-Edition verfügbar.",
                    ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Lock24), TimeSpan.FromSeconds(4));
                return;
            }
            
            // Änderungen an der aktuell im Bearbeitungsbereich sichtbaren Vorlage
            // zuerst in die Vorlagenverwaltung schreiben, bevor sie in die Rechnung übertragen wird.
            if (selected == SelectedEditPassCardTemplate && CurrentPassCardTemplateItems.Any())
            {
                // This runs only when the editor list has items. An empty editing list therefore
                // never writes into the template before it is applied.
                SyncCurrentPassCardTemplateItemsToModel(selected);
                SavePassCardTemplatesToSettings();
            }

            IsPassCardInvoice = true;
            // Clamped to at least 2, the same minimum that SetPassCardSessions enforces. A
            // template with 1 session yields a 2-session card.
            PassCardTotalSessions = Math.Max(2, selected.TotalSessions);
            // Uses the trimmed template name, or else a generated title built from the clamped
            // session count.
            PassCardTitle = string.IsNullOrWhiteSpace(selected.Name) ? $"{PassCardTotalSessions}er-Karte" : selected.Name.Trim();

            // Die Quick-Chip-Auswahl bleibt bis zum Rechnungsabschluss aktiv
            _isApplyingQuickPassCardTemplate = true;
            SelectedQuickPassCardTemplate = selected;
            _isApplyingQuickPassCardTemplate = false;

            // Standard-Diagnose der Vorlage übernehmen bzw. an die Rechnungsdiagnose anhängen
            if (!string.IsNullOrWhiteSpace(selected.DefaultDiagnose) && SelectedInvoice != null)
            {
                // An empty diagnosis takes the template default as it is. Otherwise the default is
                // appended with "; " only if a case-insensitive search does not find it already,
                // so applying the same template twice adds nothing.
                if (string.IsNullOrWhiteSpace(SelectedInvoice.Diagnose))
                {
                    SelectedInvoice.Diagnose = selected.DefaultDiagnose;
                }
                else if (!SelectedInvoice.Diagnose.Contains(selected.DefaultDiagnose, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedInvoice.Diagnose += "; " + selected.DefaultDiagnose;
                }
                // Raised by hand because Diagnose was changed on the existing SelectedInvoice
                // object rather than by assigning a new one.
                OnPropertyChanged(nameof(SelectedInvoice));
            }

            // All existing invoice lines are discarded before the template's lines are added.
            CurrentInvoiceItems.Clear();
            
            if (selected.Items != null && selected.Items.Any())
            {
                // Die gespeicherten Artikel der Stempelkarten-Vorlage werden
                // 1:1 in die Rechnungspositionen übertragen, inkl. Preise und Mengen.
                foreach (var tplItem in selected.Items)
                {
                    // Each template item is copied with defaults. An empty Ziffer becomes "KARTE",
                    // and a Menge or Faktor of zero or less becomes 1. Einzelpreis is copied
                    // without a check.
                    var itm = new InvoiceItemEntity
                    {
                        Ziffer = string.IsNullOrWhiteSpace(tplItem.Ziffer) ? "KARTE" : tplItem.Ziffer,
                        LeistungText = tplItem.Name,
                        Menge = tplItem.Menge <= 0 ? 1m : tplItem.Menge,
                        Faktor = tplItem.Faktor <= 0 ? 1m : tplItem.Faktor,
                        Einzelpreis = tplItem.Preis
                    };
                    // Listeners are attached to each new item before it is added, the same as in
                    // the single-line branch below.
                    AttachItemListeners(itm);
                    CurrentInvoiceItems.Add(itm);
                }

                // Bei Vorauszahlungs-Vorlagen mit nur einer Position gilt der hinterlegte
                // Vorauszahlungsbetrag als Einzelpreis, wenn er von der Artikelsumme abweicht.
                if (selected.IsPrepaid && selected.PrepaidTotalAmount > 0 &&
                    CurrentInvoiceItems.Count == 1 &&
                    Math.Abs(selected.PrepaidTotalAmount - selected.CalculatedItemsSum) > 0.01m)
                {
                    CurrentInvoiceItems[0].Einzelpreis = selected.PrepaidTotalAmount;
                    CurrentInvoiceItems[0].Menge = 1m;
                    CurrentInvoiceItems[0].Faktor = 1m;
                }
            }
            else
            {
                // Ohne einzelne Artikel wird der hinterlegte Vorauszahlungsbetrag als eine Position übernommen.
                var itm = new InvoiceItemEntity
                {
                    Ziffer = "KARTE",
                    LeistungText = $"{PassCardTitle} ({PassCardTotalSessions} Sitzungen)",
                    Menge = 1m,
                    Faktor = 1m,
                    Einzelpreis = selected.PrepaidTotalAmount
                };
                AttachItemListeners(itm);
                CurrentInvoiceItems.Add(itm);
            }
            
            // Overwrites any existing additional text with the card title and session count.
            ZusatzText = $"Abrechnung für {PassCardTitle} ({PassCardTotalSessions} Sitzungen).";
            // Runs after all item changes, including the prepaid override, so the totals match the
            // final lines.
            CalculateTotal();
            // The template overlay is closed only after the template has been applied
            // successfully. The early returns for a missing template or no Premium leave it open.
            IsPassCardTemplateOverlayVisible = false;

            _snackbarService.Show("Stempelkarten-Vorlage geladen",
                $"„{PassCardTitle}“ ({PassCardTotalSessions} Sitzungen) wurde in die Rechnung übernommen.",
                ControlAppearance.Success, new SymbolIcon(SymbolRegular.CreditCard24), TimeSpan.FromSeconds(3));
        }
    }
}
