/*
 * Defines what a batch-invoice dialog returns: the chosen invoices plus a VAT-exemption text that
 * defaults to the Heilpraktiker clause. A wrapper adds a checkbox flag to each invoice and reports
 * every selection change to its owning window so the total is recalculated.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Views.Windows
{
    /// <summary>
    /// Daten, die vom Sammelrechnung-Dialog zurückgegeben werden.
    /// </summary>
    public class SammelrechnungBatch
    {
        public List<InvoiceEntity> Invoices { get; set; } = new List<InvoiceEntity>();
        public string UmsatzsteuerBefreiung { get; set; } = "Heilpraktiker (§ 4 Nr. 14 UStG)";
    }

    /// <summary>
    /// ViewModel für eine Rechnung im Sammelrechnung-Dialog (mit IsSelected für Checkbox)
    /// </summary>
    public class SelectableInvoiceItem : ObservableObject
    {
        public InvoiceEntity Invoice { get; set; }
        /// <summary>
        /// The label comes from the window's static helper; a null Invoice passes a null exemption
        /// and 0 VAT.
        /// </summary>
        public string TaxShortDisplay => CreateSammelrechnungWindow.GetTaxShortDisplay(Invoice?.UmsatzsteuerBefreiung, Invoice?.SummeMwSt ?? 0m);

        /// <summary>
        /// Starts true, so every invoice counts toward the total until unchecked.
        /// </summary>
        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                SetProperty(ref _isSelected, value);
                // Runs on every assignment, after the new value is stored, so UpdateTotal sees the
                // current flag; a null ParentWindow skips it.
                ParentWindow?.UpdateTotal();
            }
        }

        public CreateSammelrechnungWindow ParentWindow { get; set; }

        public SelectableInvoiceItem(InvoiceEntity inv, CreateSammelrechnungWindow parent)
        {
            Invoice = inv;
            ParentWindow = parent;
        }
    }
}
