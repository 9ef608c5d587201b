/*
 * Keeps two observable result lists in step with two search boxes. When either search text
 * changes, its partial hook filters AllLeistungen by Ziffer or Name on a thread-pool task. It then
 * replaces the bound collection's contents on the UI dispatcher. The two hooks differ only in
 * which collection they fill.
 */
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

        #endregion

        #region Leistungen

        #endregion

        #region Payment

        #endregion

        #region AvailablePatients

        #endregion

        #region Leistungen Search

        partial void OnLeistungSearchTextChanged(string value)
        {
            Task.Run(() =>
            {
                // Lowercasing both the query and the fields makes the match case-insensitive, and
                // null text is treated as empty.
                var q = (value ?? "").Trim().ToLower();
                // Empty or whitespace-only input yields the whole catalogue. For example, "ab"
                // keeps any entry whose Ziffer or Name contains "ab" in any casing.
                var results = string.IsNullOrWhiteSpace(q)
                    ? AllLeistungen.ToList()
                    : AllLeistungen
                        .Where(t => t.Ziffer.ToLower().Contains(q) || t.Name.ToLower().Contains(q))
                        .ToList();

                // The bound collection is changed on the dispatcher thread, and Invoke blocks the
                // worker until the refill finishes.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    FilteredLeistungenSearch.Clear();
                    foreach (var item in results)
                        FilteredLeistungenSearch.Add(item);
                });
            });
        }

        /// <summary>
        /// Same filter as above, but it feeds the template list.
        /// </summary>
        partial void OnTemplateLeistungSearchTextChanged(string value)
        {
            Task.Run(() =>
            {
                var q = (value ?? "").Trim().ToLower();
                var results = string.IsNullOrWhiteSpace(q)
                    ? AllLeistungen.ToList()
                    : AllLeistungen
                        .Where(t => t.Ziffer.ToLower().Contains(q) || t.Name.ToLower().Contains(q))
                        .ToList();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    FilteredTemplateLeistungenSearch.Clear();
                    foreach (var item in results)
                        FilteredTemplateLeistungenSearch.Add(item);
                });
            });
        }

        #endregion

        #region Collective Invoice

        #endregion Collective Invoice

        #region Payment Methods

        #endregion
    }
}
