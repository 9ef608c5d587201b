using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PraxismanagerV2.Core.Models;
using System.Collections.ObjectModel;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class InvoicesViewModel : ObservableObject
    {
        #region invoice header stats

        // Total VAT
        [ObservableProperty]
        private decimal _totalVat;

        [ObservableProperty]
        private decimal _totalBrutto;

        #endregion

        #region Leistungen

        [ObservableProperty]
        private ObservableCollection<LeistungItem> _allLeistungen = new();

        [ObservableProperty]
        private ObservableCollection<InvoiceTemplate> _invoiceTemplates = new();

        [ObservableProperty]
        private InvoiceTemplate? _selectedEditTemplate;

        #endregion

        #region Payment

        [ObservableProperty]
        private ObservableCollection<PaymentMethodItem> _availablePaymentMethods = new();

        #endregion

        #region AvailablePatients

        [ObservableProperty]
        private ObservableCollection<PatientEntity> _patients = new();

        #endregion
        [ObservableProperty]
        private bool _isPaymentOverlayVisible;

        [ObservableProperty]
        private bool _openPdfAfterSaveInvoice = true;

        /// <summary>
        /// Every change, including one made by loading a stored value that differs from the current
        /// one, is written back at once as "True" or "False".
        /// </summary>
        partial void OnOpenPdfAfterSaveInvoiceChanged(bool value) =>
            _settingsService.SaveSetting(SettingsService.KeyOpenPdfAfterSaveInvoice, value.ToString());

        #region Leistungen Search

        [ObservableProperty]
        private ObservableCollection<LeistungItem> _filteredLeistungenSearch = new();

        [ObservableProperty]
        private LeistungItem? _selectedLeistungSearch;

        [ObservableProperty]
        private string _leistungSearchText = "";

        partial void OnLeistungSearchTextChanged(string value)
        {
            // Filtering runs off the UI thread; only the collection update is sent back, because a
            // bound ObservableCollection must be changed on the dispatcher thread.
            Task.Run(() =>
            {
                // A null query counts as empty. Trimming and lowercasing both sides makes the
                // match case-insensitive on number and description, so "ab" finds "AB1".
                var q = (value ?? "").Trim().ToLower();
                // An empty or whitespace-only query lists the whole catalogue.
                var results = string.IsNullOrWhiteSpace(q)
                    ? AllLeistungen.ToList()
                    : AllLeistungen
                        .Where(t => t.Ziffer.ToLower().Contains(q) || t.Beschreibung.ToLower().Contains(q))
                        .ToList();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The existing collection is cleared and refilled rather than replaced, so
                    // bindings keep the same instance.
                    FilteredLeistungenSearch.Clear();
                    foreach (var item in results)
                        FilteredLeistungenSearch.Add(item);
                });
            });
        }

        [ObservableProperty]
        private bool _isLeistungPopupOpen;

        [ObservableProperty]
        private bool _isPatientPopupOpen;

        // --- Template Overlay ---
        [ObservableProperty]
        private bool _isTemplateOverlayVisible;

        [ObservableProperty]
        private ObservableCollection<InvoiceItemEntity> _currentTemplateItems = new();

        [ObservableProperty]
        private string _templateLeistungSearchText = "";

        /// <summary>
        /// Same filter as the main search, but it fills the list for the template overlay's popup.
        /// </summary>
        partial void OnTemplateLeistungSearchTextChanged(string value)
        {
            Task.Run(() =>
            {
                var q = (value ?? "").Trim().ToLower();
                var results = string.IsNullOrWhiteSpace(q)
                    ? AllLeistungen.ToList()
                    : AllLeistungen
                        .Where(t => t.Ziffer.ToLower().Contains(q) || t.Beschreibung.ToLower().Contains(q))
                        .ToList();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    FilteredTemplateLeistungenSearch.Clear();
                    foreach (var item in results)
                        FilteredTemplateLeistungenSearch.Add(item);
                });
            });
        }

        [ObservableProperty]
        private bool _isTemplateLeistungPopupOpen;

        [ObservableProperty]
        private ObservableCollection<LeistungItem> _filteredTemplateLeistungenSearch = new();

        [ObservableProperty]
        private decimal _templateTotal;

        #endregion

        #region Collective Invoice

        [ObservableProperty]
        private bool _isSammelrechnungOverlayVisible;

        [ObservableProperty]
        private ObservableCollection<SelectableAppointment> _unbilledAppointments = new();

        // held Invoices

        [ObservableProperty]
        private ObservableCollection<InvoiceEntity> _heldInvoices = new();

        [ObservableProperty]
        private bool _hasPatientOpenDraftsHint;

        [ObservableProperty]
        private string _patientOpenDraftsHintText = "";

        #endregion Collective Invoice

        #region Payment Methods

        [ObservableProperty]
        private ObservableCollection<StammdatenProfil> _availableProfiles = new();

        [ObservableProperty]
        private StammdatenProfil? _selectedProfile;

        #endregion

        [ObservableProperty]
        private bool _showProfileSelector;

        [ObservableProperty]
        private bool _isPremium;

        [ObservableProperty]
        private bool _isUltra;

        /// <summary>
        /// The banner title and detail are derived from this flag, so changing it also raises their
        /// change notifications and their bindings refresh.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PassCardInvoiceBannerTitle))]
        [NotifyPropertyChangedFor(nameof(PassCardInvoiceBannerDetail))]
        private bool _isPassCardInvoice;
    }
}
