/*
 * Holds the observable state of the invoice editor: patient search, the current draft and its
 * positions, invoice and pass-card templates, held drafts, plausibility warnings and the archive
 * preview. It also holds the commands that stamp, annotate and undo sessions on a patient's active
 * pass cards. The constructor attaches change handlers so that totals, hints and ICD diagnoses
 * update automatically when the collections or the ICD selections change. Redeem, zero-position
 * and undo share `_lastRedeemedPassCardInInvoice`, so undo and the zero position only work on a
 * card stamped earlier in this view model. `PrepareForPrepaidPassCardAsync` builds a complete new
 * invoice from a prepaid card, reusing the normal creation path first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class InvoicesViewModel : ObservableObject
    {
        // ==========================================
        // ZUSTAND
        // ==========================================

        [ObservableProperty]
        private string _searchPatientText = string.Empty;

        /// <summary>
        /// Separate search instance for the invoice editor; the constructor commits each non-null
        /// `SelectedIcd` from it as the invoice diagnosis.
        /// </summary>
        public IcdSearchViewModel IcdSearch { get; } = new IcdSearchViewModel();

        [ObservableProperty]
        private ObservableCollection<PatientEntity> _filteredPatients = new();

        [ObservableProperty]
        private ObservableCollection<string> _pastDiagnoses = new();

        /// <summary>
        /// The attribute re-raises `HasPatientQuickComplaintChips` only when a new collection is
        /// assigned, not when chips are added to or removed from the existing one.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPatientQuickComplaintChips))]
        private ObservableCollection<InvoiceQuickComplaintChip> _patientQuickComplaintChips = new();

        /// <summary>
        /// Until a real draft is loaded or created, the editor binds to this placeholder invoice,
        /// so `SelectedInvoice` is not null at startup.
        /// </summary>
        [ObservableProperty]
        private InvoiceEntity _selectedInvoice = new InvoiceEntity
        {
            RechnungsNummer = "ENTWURF",
            Zahlart = "Rechnung"
        };

        [ObservableProperty]
        private ObservableCollection<InvoiceItemEntity> _currentInvoiceItems = new();

        [ObservableProperty]
        private string _zusatzText = string.Empty;

        // Preview binding property
        [ObservableProperty]
        private string _anzeigeAnschrift = string.Empty;

        // ==========================================
        // RECHNUNGS-VORLAGEN (VORÜBERGEHEND)
        // ==========================================
        [ObservableProperty]
        private string _rabattEingabe = "0"; // String Binding für die Wertschutz Textbox
        [ObservableProperty]
        private ObservableCollection<LeistungItem> _allLeistungen = new();

        [ObservableProperty]
        private ObservableCollection<InvoiceTemplate> _invoiceTemplates = new();

        [ObservableProperty]
        private ObservableCollection<PaymentMethodItem> _availablePaymentMethods = new();

        [ObservableProperty]
        private ObservableCollection<PatientEntity> _patients = new();

        [ObservableProperty]
        private bool _openPdfAfterSaveInvoice = true;

        [ObservableProperty]
        private ObservableCollection<LeistungItem> _filteredLeistungenSearch = new();

        [ObservableProperty]
        private string _leistungSearchText = string.Empty;

        // Summary-Overlay Properties
        [ObservableProperty]
        private ObservableCollection<InvoiceItemEntity> _currentTemplateItems = new();

        [ObservableProperty]
        private string _templateLeistungSearchText = string.Empty;

        [ObservableProperty]
        private ObservableCollection<LeistungItem> _filteredTemplateLeistungenSearch = new();

        [ObservableProperty]
        private ObservableCollection<SelectableAppointment> _unbilledAppointments = new();

        [ObservableProperty]
        private ObservableCollection<InvoiceEntity> _heldInvoices = new();

        [ObservableProperty]
        private string _patientOpenDraftsHintText = string.Empty;

        [ObservableProperty]
        private ObservableCollection<StammdatenProfil> _availableProfiles = new();

        /// <summary>
        /// A change re-raises both banner properties, so the pass-card banner text follows the
        /// session count and the title.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PassCardInvoiceBannerTitle))]
        [NotifyPropertyChangedFor(nameof(PassCardInvoiceBannerDetail))]
        private int _passCardTotalSessions = 10;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PassCardInvoiceBannerTitle))]
        [NotifyPropertyChangedFor(nameof(PassCardInvoiceBannerDetail))]
        private string _passCardTitle = "10er-Karte Behandlung";

        /// <summary>
        /// Kept apart from `IcdSearch`, so that choosing a code while editing pass-card templates
        /// goes to `CommitPassCardTemplateDiagnose` and not into the open invoice.
        /// </summary>
        public IcdSearchViewModel PassCardTemplateIcdSearch { get; } = new IcdSearchViewModel();

        /// <summary>
        /// `HasPassCardTemplates` is raised here only on reassignment; the constructor also raises
        /// it on every add or remove.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPassCardTemplates))]
        private ObservableCollection<PassCardTemplate> _passCardTemplates = new();

        [ObservableProperty]
        private ObservableCollection<InvoiceItemEntity> _currentPassCardTemplateItems = new();

        [ObservableProperty]
        private string _passCardTemplateLeistungSearchText = string.Empty;

        [ObservableProperty]
        private ObservableCollection<LeistungItem> _filteredPassCardTemplateLeistungenSearch = new();

        // ==========================================
        // AKTIVE BEHANDLUNGSSERIEN (Stempelkarten) DES PATIENTEN
        // ==========================================

        /// <summary>
        /// Aktuell geladene, nicht abgeschlossene Behandlungsserien des in der Rechnung gewählten Patienten.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPatientActivePassCard))]
        [NotifyPropertyChangedFor(nameof(HasMultiplePatientActivePassCards))]
        private ObservableCollection<PassCardModel> _patientActivePassCards = new();

        /// <summary>
        /// Einmaliger Bestätigungshinweis (z. B. „Sitzung 4/10 abgestempelt“) nach dem Einlösen aus der Rechnung heraus.
        /// Wird beim Laden eines neuen Entwurfs/Neuanlegen zurückgesetzt.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasRedeemedPassCardFeedback))]
        [NotifyPropertyChangedFor(nameof(HasPatientActivePassCard))]
        private string _redeemedPassCardFeedbackText = string.Empty;

        /// <summary>
        /// Second line of the redeem feedback. It is set together with
        /// `RedeemedPassCardFeedbackText` after a stamp and cleared together with it on undo.
        /// </summary>
        [ObservableProperty]
        private string _redeemedPassCardSubText = string.Empty;

        /// <summary>
        /// Live-Plausibilitäts-Hinweise (fehlende Rechnungsangaben, unplausible Leistungen etc.),
        /// die unter dem Positionseditor im Editor angezeigt und per Klick direkt behoben werden können.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<PlausibilityWarning> _plausibilityWarnings = new();

        private int _lastPassCardTemplateSessions = 10;

        /// <summary>
        /// Die letzten Rechnungen des aktuell ausgewählten Patienten aus dem übergreifenden Archiv.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<InvoiceEntity> _patientArchiveInvoices = new();

        /// <summary>
        /// Die Leistungspositionen der aktuell im Dropdown-Menü ausgewählten Archivrechnung (Vorschau).
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<InvoiceItemEntity> _archivePreviewItems = new();

        /// <summary>
        /// Services are stored before any handler is attached. The handlers are bound to the
        /// collection instances created by the field initializers, so the shown code changes these
        /// collections in place with `Clear` and `Add` rather than assigning new ones.
        /// </summary>
        public InvoicesViewModel(IDatabaseService databaseService, ISnackbarService snackbarService, IPdfGenerationService pdfService, IEmailService emailService)
        {
            _databaseService = databaseService;
            _snackbarService = snackbarService;
            _pdfService = pdfService;
            _emailService = emailService;

            // Any add, remove or clear on the editor positions recomputes the invoice total,
            // including the adds made during card preparation.
            CurrentInvoiceItems.CollectionChanged += (s, e) => CalculateTotal();
            CurrentTemplateItems.CollectionChanged += (s, e) => CalculateTemplateTotal();
            HeldInvoices.CollectionChanged += (s, e) => RefreshPatientOpenDraftsHint();

            CurrentPassCardTemplateItems.CollectionChanged += (s, e) => CalculatePassCardTemplateTotal();

            // The `NotifyPropertyChangedFor` attribute on the field does not cover item changes,
            // so `HasPassCardTemplates` is raised here for every collection change.
            PassCardTemplates.CollectionChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(HasPassCardTemplates));
            };

            // ICD-Auswahl als Diagnose übernehmen
            IcdSearch.PropertyChanged += (s, e) =>
            {
                // Only a non-null selection is committed; clearing the ICD selection leaves the
                // existing diagnosis untouched.
                if (e.PropertyName == nameof(IcdSearch.SelectedIcd) && IcdSearch.SelectedIcd != null)
                {
                    CommitDiagnose(IcdSearch.SelectedIcd);
                }
            };

            PassCardTemplateIcdSearch.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(PassCardTemplateIcdSearch.SelectedIcd) && PassCardTemplateIcdSearch.SelectedIcd != null)
                {
                    CommitPassCardTemplateDiagnose(PassCardTemplateIcdSearch.SelectedIcd);
                }
            };
        }

        /// <summary>
        /// Gate for write actions. A `LicenseTier` of exactly "FREE" shows the read-only dialog and
        /// returns false; any other tier value lets saving continue.
        /// </summary>
        private bool CanSaveData()
        {
            if (GetPraxisSettings().LicenseTier == "FREE")
            {
                AppDialog.Show(
                    "Dein Testzeitraum (bzw. deine Lizenz) ist abgelaufen. SolreTo befindet sich nun im schreibgeschützten Lesemodus.\n\nDu kannst weiterhin alte Rechnungen und Dokumentationen aufrufen, drucken und exportieren. Das Anlegen neuer Daten ist gesperrt.\n\nBitte wechsle in die Einstellungen, um einen gültigen Lizenzschlüssel einzugeben.",
                    "Lesemodus aktiv",
                    System.Windows.MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        // ==========================================
        // PREMIUM: OVERLAY-STEUERUNG (NUR IN MEMORY)
        // ==========================================

        [RelayCommand]
        private void OpenTemplateOverlay()
        {
            // Non-premium users get a caution snackbar, and the overlay stays closed.
            if (!IsPremium)
            {
                _snackbarService.Show(
                    "Premium-Upgrade",
                    "Das Erstellen und Verwalten von Leistungsketten ist ein Feature der Premium-Version.",
                    ControlAppearance.Caution,
                    new SymbolIcon(SymbolRegular.Star24), TimeSpan.FromSeconds(4));
                return;
            }

            IsTemplateOverlayVisible = true;
            // Opens with the first template selected, or none when the list is empty. The template
            // total is then recomputed for that selection.
            SelectedEditTemplate = InvoiceTemplates.FirstOrDefault();
            CalculateTemplateTotal();
        }

        [RelayCommand]
        private void CloseTemplateOverlay()
        {
            // Templates are persisted before the overlay is hidden and the selection is cleared,
            // so edits made in the overlay are not dropped on close.
            SaveTemplatesToSettings();
            IsTemplateOverlayVisible = false;
            SelectedEditTemplate = null;
        }

        /// <summary>
        /// Stempelt eine Sitzung auf der übergebenen bzw. gewählten aktiven Behandlungsserie des Patienten ab,
        /// zeigt den Bestätigungshinweis an und legt bei Vorkasse-Karten in einem leeren Editor die
        /// 0,00-Euro-Informationsposition an.
        /// </summary>
        [RelayCommand]
        private async Task RedeemActivePassCardInInvoiceAsync(PassCardModel cardParam = null)
        {
            // An explicit command parameter wins over the card chosen in the patient's card
            // selector. Without a card, patient or database the command silently does nothing.
            var card = cardParam ?? SelectedPatientActivePassCard;
            if (card == null || SelectedPatient == null || _databaseService == null) return;

            // The stamp is dated on the invoice's treatment date. It falls back to today when
            // there is no invoice or no date.
            var sessionDate = SelectedInvoice?.BehandlungsDatum ?? DateTime.Today;

            // Stempelt die Karte; bei nicht vorausbezahlten Serien wird dabei ein
            // Rechnungs-Entwurf für die spätere Sammelrechnung hinterlegt.
            var linkedAppt = _appliedAppointments.FirstOrDefault();
            var (success, message, linkedInvoice) = await PassCardService.RedeemSessionAsync(
                _databaseService, card, SelectedPatient, sessionDate, linkedAppt);

            // On failure the service's message is shown as a caution, and no feedback, position or
            // reload happens.
            if (!success)
            {
                _snackbarService.Show("Hinweis", message, ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Info16), TimeSpan.FromSeconds(4));
                return;
            }

            // Remembered so that `AddRedeemedPassCardZeroPosition` and
            // `UndoRedeemedPassCardInInvoiceAsync` act on this same card.
            _lastRedeemedPassCardInInvoice = card;
            // The counts are read from the card after the service call. If the card then reports 4
            // used, 10 total and 6 remaining, the feedback reads "4. Sitzung … (4 / 10 eingelöst –
            // noch 6 offen)".
            int used = card.UsedCount;
            int total = card.TotalSessions;
            int rem = card.RemainingCount;

            RedeemedPassCardFeedbackText = $"✅ Stempelkarte eingelöst: {used}. Sitzung auf „{card.Title}“ wurde abgestempelt ({used} / {total} eingelöst – noch {rem} offen)";

            // For prepaid cards a blank `LinkedInvoiceNumber` yields "bereits abgerechnet";
            // otherwise "Rechnung" followed by that number is shown.
            RedeemedPassCardSubText = card.IsPrepaid
                ? $"Vorkasse-Karte ({(string.IsNullOrWhiteSpace(card.LinkedInvoiceNumber) ? "bereits abgerechnet" : "Rechnung " + card.LinkedInvoiceNumber)}) · Eingelöst für den {sessionDate:dd.MM.yyyy}. Du kannst optional einen 0,00 € Einlösungs-Vermerk auf diese Rechnung setzen oder den Stempel rückgängig machen."
                : $"Behandlungsserie · Für den Termin am {sessionDate:dd.MM.yyyy} wurde automatisch ein Rechnungs-Entwurf für die spätere Sammelrechnung hinterlegt.";

            // Bei Vorkasse-Karten wird der Einlösungs-Vermerk als 0,00-Euro-Position angelegt,
            // sofern der Editor noch keine Positionen enthält.
            if (card.IsPrepaid && !CurrentInvoiceItems.Any())
                AddRedeemedPassCardZeroPosition();

            // Wurde ein Entwurf in der Datenbank angelegt, die zurückgehaltenen Rechnungen neu laden.
            if (linkedInvoice != null)
            {
                // The held list is rebuilt in place from all invoices: held and not canceled,
                // newest `RechnungsDatum` first. Each `Add` also re-runs the open-drafts hint
                // through the constructor's handler.
                var all = await _databaseService.GetAllInvoicesAsync();
                HeldInvoices.Clear();
                foreach (var inv in all.Where(i => i.IsZurueckgehalten && !i.IsCanceled).OrderByDescending(i => i.RechnungsDatum))
                    HeldInvoices.Add(inv);
            }

            // Online-Stempelkarte beim Kunden aktualisieren
            await CompanionRemoteService.RefreshCompanionIfActiveAsync(_databaseService, SelectedPatient);

            // Reloading the patient's cards afterwards lets the card list and the banner show the
            // new stamp count.
            await LoadPatientPassCardsAsync();

            _snackbarService.Show(
                "Sitzung eingelöst",
                $"Sitzung {used}/{total} auf „{card.Title}“ abgestempelt (noch {rem} offen).",
                ControlAppearance.Success,
                new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(4));
        }

        /// <summary>
        /// Fügt die 0,00-Euro-Informationsposition für den letzten Kartenstempel in den Editor ein.
        /// Nutzt die zuletzt eingelöste Karte; als Fallback die gewählte aktive Karte des Patienten.
        /// </summary>
        [RelayCommand]
        private void AddRedeemedPassCardZeroPosition()
        {
            // Falls back to the currently selected active card when nothing has been redeemed here
            // yet; with neither, no position is added.
            var card = _lastRedeemedPassCardInInvoice ?? SelectedPatientActivePassCard;
            if (card == null) return;

            var sessionDate = SelectedInvoice?.BehandlungsDatum ?? DateTime.Today;
            // `Math.Max` keeps the session number at least 1. A card with `UsedCount` 0 and 10
            // sessions still reads "Einlösung 1./10.".
            int sessionNo = Math.Max(1, card.UsedCount);
            // The prepaid invoice reference is appended only when the card carries a linked
            // invoice number; otherwise the suffix is empty.
            var voucherNr = !string.IsNullOrWhiteSpace(card.LinkedInvoiceNumber) ? $", Vorkasse-Rechnung {card.LinkedInvoiceNumber}" : "";

            // A single informational position priced at 0, so it appears on the invoice without
            // changing the total. The undo command finds it again by its `Ziffer`, its price and
            // the card title.
            var pos = new InvoiceItemEntity
            {
                Ziffer = "KARTE",
                LeistungText = $"Einlösung {sessionNo}./{card.TotalSessions}. Sitzung aus „{card.Title}“ vom {sessionDate:dd.MM.yyyy} (bereits per Karte beglichen{voucherNr} – noch {card.RemainingCount} offen)",
                Menge = 1m,
                Faktor = 1m,
                Einzelpreis = 0m
            };

            // Listeners are attached before the add, so later edits to this position also
            // recompute the total.
            AttachItemListeners(pos);
            CurrentInvoiceItems.Add(pos);

            // Diagnose aus der Karteneinstellung, falls im Editor noch leer
            if (!string.IsNullOrWhiteSpace(card.Diagnose) && SelectedInvoice != null && string.IsNullOrWhiteSpace(SelectedInvoice.Diagnose))
            {
                // The card's diagnosis only fills an empty invoice diagnosis. `SelectedInvoice` is
                // raised by hand because setting a member of the entity does not notify the view.
                SelectedInvoice.Diagnose = card.Diagnose;
                OnPropertyChanged(nameof(SelectedInvoice));
            }

            CalculateTotal();
        }

        /// <summary>
        /// Nimmt den letzten Kartenstempel auf diese Rechnung zurück (rückwirkend korrigieren).
        /// </summary>
        [RelayCommand]
        private async Task UndoRedeemedPassCardInInvoiceAsync()
        {
            // Only a card stamped in this view model can be undone; after a successful undo the
            // reference is cleared, so a second undo does nothing until the next stamp.
            var card = _lastRedeemedPassCardInInvoice;
            if (card == null || _databaseService == null) return;

            // Editor and feedback are changed only when the service reports success; otherwise the
            // command ends silently.
            if (await PassCardService.UndoLastSessionAsync(_databaseService, card))
            {
                // 0,00-Euro-Einlösungsposition entfernen, falls sie im Editor hinzugefügt wurde
                var undoPos = CurrentInvoiceItems.FirstOrDefault(i =>
                    i.Ziffer == "KARTE" &&
                    i.Einzelpreis == 0m &&
                    i.LeistungText.Contains(card.Title, StringComparison.OrdinalIgnoreCase));
                if (undoPos != null)
                {
                    // Only the first matching zero position is removed, even if several positions
                    // mention the same card title.
                    CurrentInvoiceItems.Remove(undoPos);
                    CalculateTotal();
                }

                _lastRedeemedPassCardInInvoice = null;
                RedeemedPassCardFeedbackText = string.Empty;
                RedeemedPassCardSubText = string.Empty;

                // Online-Stempelkarte beim Kunden aktualisieren
                if (SelectedPatient != null)
                    await CompanionRemoteService.RefreshCompanionIfActiveAsync(_databaseService, SelectedPatient);

                await LoadPatientPassCardsAsync();

                // The counts shown are read after the undo. A card at 4 of 10 would then show
                // "(3/10 eingelöst)" if the service lowered `UsedCount` by one.
                _snackbarService.Show(
                    "Stempel zurückgenommen",
                    $"Der letzte Stempel auf „{card.Title}“ wurde rückgängig gemacht ({card.UsedCount}/{card.TotalSessions} eingelöst).",
                    ControlAppearance.Info,
                    new SymbolIcon(SymbolRegular.ArrowUndo16), TimeSpan.FromSeconds(3));
            }
        }

        /// <summary>
        /// These helpers re-run the search handlers with the current text, refreshing results (for
        /// example after a data reload) without the text having to change.
        /// </summary>
        public void TriggerPatientSearch() => OnSearchPatientTextChanged(SearchPatientText);
        public void TriggerLeistungSearch() => OnLeistungSearchTextChanged(LeistungSearchText);
        public void TriggerTemplateLeistungSearch() => OnTemplateLeistungSearchTextChanged(TemplateLeistungSearchText);
        public void TriggerPassCardTemplateLeistungSearch() => OnPassCardTemplateLeistungSearchTextChanged(PassCardTemplateLeistungSearchText);


        /// <summary>
        /// Patient cache used by the search. `PrepareForPrepaidPassCardAsync` reloads all data only
        /// when the requested patient's Id is missing here.
        /// </summary>
        private List<PatientEntity> _allPatients = new();
        /// <summary>
        /// Appointments applied to the current draft; redeeming passes the first of them to the
        /// pass-card service as the linked appointment.
        /// </summary>
        private List<AppointmentEntity> _appliedAppointments = new();

        /// <summary>
        /// Legt eine neue Rechnung für eine Vorkasse-Behandlungsserie an und übernimmt
        /// Patient, Profil, Steuerangaben, Diagnose und Positionen der Karte.
        /// </summary>
        public async Task PrepareForPrepaidPassCardAsync(PatientEntity patient, PassCardModel card)
        {
            // Without a patient, no invoice is prepared at all.
            if (patient == null)
                return;

            // Stored before loading and creating, so the pending patient is already set while
            // those calls run.
            _pendingPreparedPatient = patient;

            if (!_allPatients.Any(p => p.Id == patient.Id))
                await LoadDataAsync();

            // The normal creation path resets the editor first; everything below overwrites its
            // defaults with the card's data.
            await CreateNewInvoiceInternalAsync();

            // Prefers the cached instance with the same Id, so the selection matches the objects
            // in the patient lists; otherwise the passed object is used.
            var loaded = _allPatients.FirstOrDefault(p => p.Id == patient.Id) ?? patient;

            SelectPreparedPatient(loaded);

            // Diese Behandlungsserien-Karte als Verknüpfungsrezept für den späteren
            // finalen Speicherlauf hinterlegen.
            _pendingExistingPassCard = card;

            IsPassCardInvoice = true;
            PassCardTotalSessions = card.TotalSessions;
            PassCardTitle = card.Title;
            // The card already exists, so no session is stamped immediately when this invoice is
            // saved.
            PassCardRedeemFirstImmediately = false;

            // The previous flag value is saved and restored in `finally`, so an exception or an
            // outer loading state is not lost while profile and tax mode are applied.
            bool wasLoadingDraft = _isLoadingDraft;
            _isLoadingDraft = true;
            try
            {
                if (!string.IsNullOrWhiteSpace(card.ProfilId))
                {
                    // An unknown `ProfilId` falls back to the first available profile. The invoice
                    // keeps the card's id if no profile exists at all.
                    SelectedProfile = AvailableProfiles.FirstOrDefault(p => p.Id == card.ProfilId)
                                      ?? AvailableProfiles.FirstOrDefault();
                    SelectedInvoice.ProfilId = SelectedProfile?.Id ?? card.ProfilId;
                }

                if (!string.IsNullOrWhiteSpace(card.UmsatzsteuerBefreiung))
                {
                    // The exemption text is normalized first, and `ApplyVat` is then derived from
                    // the normalized value.
                    SelectedInvoice.UmsatzsteuerBefreiung = NormalizeUmsatzsteuerBefreiung(card.UmsatzsteuerBefreiung);
                    ApplyVat = IsTaxableMode(SelectedInvoice.UmsatzsteuerBefreiung);
                }
            }
            finally
            {
                _isLoadingDraft = wasLoadingDraft;
            }

            // A card without a diagnosis leaves whatever diagnosis the new invoice already has.
            if (!string.IsNullOrWhiteSpace(card.Diagnose))
                SelectedInvoice.Diagnose = card.Diagnose;
            OnPropertyChanged(nameof(SelectedInvoice));

            // Positions are copied into new entities, so editing the invoice does not change the
            // card's own items.
            CurrentInvoiceItems.Clear();

            if (card.Items != null && card.Items.Any())
            {
                foreach (var it in card.Items)
                {
                    var invItem = new InvoiceItemEntity
                    {
                        Ziffer = it.Ziffer,
                        LeistungText = it.LeistungText,
                        Menge = it.Menge,
                        Faktor = it.Faktor,
                        Einzelpreis = it.Einzelpreis
                    };

                    AttachItemListeners(invItem);
                    CurrentInvoiceItems.Add(invItem);
                }
            }
            else
            {
                // Without stored items, the card becomes one position priced at its prepaid total.
                // A card titled "10er-Karte Behandlung" with 10 sessions reads "10er-Karte
                // Behandlung (10 Termine)".
                var fallback = new InvoiceItemEntity
                {
                    Ziffer = "KARTE",
                    LeistungText = $"{card.Title} ({card.TotalSessions} Termine)",
                    Menge = 1m,
                    Faktor = 1m,
                    Einzelpreis = card.PrepaidTotalPrice
                };

                AttachItemListeners(fallback);
                CurrentInvoiceItems.Add(fallback);
            }

            // The online booking code is added to the text only when the card has one.
            ZusatzText = card.HasCode
                ? $"Abrechnung für {card.Title} ({card.TotalSessions} Sitzungen · Online-Buchungscode: {card.Code})."
                : $"Abrechnung für {card.Title} ({card.TotalSessions} Sitzungen).";

            CalculateTotal();
        }

        /// <summary>
        /// True only when the tier is Ultra and the current session is master.
        /// </summary>
        public bool IsUltraAndMaster => IsUltra && AppSession.IsMaster;

        /// <summary>
        /// Recomputed on every read: any position whose `Ziffer` is a single space or "TERMIN"
        /// marks the invoice as a Sammelrechnung.
        /// </summary>
        public bool IsSammelrechnung => CurrentInvoiceItems.Any(i => i.Ziffer == " " || i.Ziffer == "TERMIN");
    }
}
