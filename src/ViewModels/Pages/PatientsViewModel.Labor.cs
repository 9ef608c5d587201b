/*
 * Imports values from scanned lab report files into the selected patient's lab sheet. A preview
 * window shows the scanned items and returns the user's selection and options. Each selected item
 * is then merged into LabRows: it is matched by trimmed, case-insensitive name. A unit mismatch is
 * resolved by converting, by adopting the new unit, or by creating a separate "Name (unit)" row.
 * Unmatched items become new rows placed inside their category group. Saving is suppressed during
 * the bulk edit via _isSuppressingLabSave and done once at the end, followed by optional archiving
 * of the originals and a summary snackbar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using WpfApplication = System.Windows.Application;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui.Controls;
using System.Xml.Serialization;
using System.Net.Mail;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;


namespace PraxismanagerV2.ViewModels.Pages
{
    // ═══════════════════════════════════════════════════════════════
    //  Laborwerte — Logic (dynamic columns, linked norm ranges)
    // ═══════════════════════════════════════════════════════════════
    public partial class PatientsViewModel
    {
        /// <summary>
        /// Entry point for dropped or chosen lab report files. Any exception from the preview or
        /// the merge is reported in an error dialog and not rethrown.
        /// </summary>
        public async Task ScanAndPreviewLabFilesAsync(IEnumerable<string> filePaths)
        {
            // Returns silently when no patient is selected or CanSaveData refuses.
            if (SelectedPatient == null || !CanSaveData()) return;
            // Null, blank and non-existent paths are filtered out. If nothing remains, the method
            // returns without opening any window.
            var files = filePaths?.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)).ToList();
            if (files == null || files.Count == 0) return;

            try
            {
                // Close on-screen scanning progress window first
                if (LabImportPreviewWindow.ActiveInstance != null)
                {
                    // An open scanning progress window is cancelled first. Failures while doing so
                    // are ignored so that the import can continue.
                    try { LabImportPreviewWindow.ActiveInstance.CancelFromBackground(); } catch { }
                }

                // The patient is captured now, so that a selection change while the dialog is open
                // can be detected afterwards.
                var patientAtImport = this.SelectedPatient;
                var currentRows = LabRows.ToList();

                // The window receives a new list holding the current row objects, not the live
                // LabRows collection.
                var previewWin = new LabImportPreviewWindow(files, currentRows, patientAtImport);
                try
                {
                    // The window is owned by the main window only when that window is loaded and
                    // visible. Errors here are ignored and leave the window unowned.
                    var mainWin = WpfApplication.Current?.MainWindow;
                    if (mainWin != null && mainWin.IsLoaded && mainWin.IsVisible)
                        previewWin.Owner = mainWin;
                }
                catch { }

                // Both a failed or cancelled wait and a missing confirmation end the import
                // without changes.
                if (!await previewWin.ShowAndWaitAsync()) return;
                if (!previewWin.IsConfirmed) return;

                var selectedItems = previewWin.GetSelectedItems();
                if (selectedItems.Count == 0) return;

                // If the user switched patients while the dialog was open, the original patient is
                // reselected and reloaded. This happens before any row is touched, so values land
                // in that patient's sheet.
                if (!(this.SelectedPatient != null && this.SelectedPatient.Id == patientAtImport.Id))
                {
                    this.SelectedPatient = patientAtImport;
                    await LoadPatientDataAsync(patientAtImport.Id);
                }

                var importDate = previewWin.SelectedDate.Date;
                var colLabel = previewWin.ColumnLabel;
                var overwrite = previewWin.OverwriteNormRanges;
                var importAllDates = previewWin.ImportAllDates;
                var saveOriginal = previewWin.SaveOriginalToDocuments;
                var scannedFilePaths = previewWin.ScannedFilePaths;

                // Autosave is suppressed for the whole merge so that the row changes below do not
                // each trigger a save. The finally block clears the flag even on error.
                _isSuppressingLabSave = true;
                var touchedColumnIds = new HashSet<string>();
                // The cache is shared by all column lookups through ref and records every column
                // id used. That count later decides the wording of the summary message.
                var labImportCache = new MultiLabImportCache { touchedColumnIds = touchedColumnIds };
                LabMeasurementColumn EnsureLabColumn(DateTime date, string? label) => GetOrCreateLabColumnForDate(date, label, ref labImportCache);

                LabMeasurementColumn firstColResult;
                try
                {
                    var cleanupColDate = importDate;
                    // The column for the chosen report date (with the user's label) is created or
                    // fetched first. Every item's primary value goes into this column.
                    var cleanupColResult = EnsureLabColumn(cleanupColDate, colLabel);
                    firstColResult = cleanupColResult;

                    // Remove any existing rows with corrupted/truncated legacy parameter names
                    // (they are completely wrong and will be replaced by the corrected new scan)
                    var corruptedRows = LabRows.Where(r => PraxismanagerV2.Services.LabReportScannerService.IsCorruptedLegacyParameterName(r.Name)).ToList();
                    // Rows whose names the scanner service flags are dropped. Their change handler
                    // is detached before removal, so they stop reacting to edits.
                    foreach (var crow in corruptedRows)
                    {
                        crow.PropertyChanged -= OnLabRowPropertyChanged;
                        LabRows.Remove(crow);
                    }

                    foreach (var item in selectedItems)
                    {
                        // Normalize parameter name and unit
                        string cleanParamName = item.ParameterName.Trim();
                        // The scanned unit is normalised for this parameter. The item's unit is
                        // replaced only when normalisation yields something non-blank.
                        var normalizedScanUnit = PraxismanagerV2.Services.LabReportScannerService.NormalizeUnit(item.Unit ?? string.Empty, cleanParamName);
                        if (!string.IsNullOrWhiteSpace(normalizedScanUnit)) item.Unit = normalizedScanUnit;

                        // Only the first row whose trimmed name matches case-insensitively is
                        // used.
                        var existingRow = LabRows.FirstOrDefault(r => string.Equals(r.Name?.Trim(), cleanParamName, StringComparison.OrdinalIgnoreCase));

                        // Unit reconciliation runs only when both the existing row and the scan
                        // have a unit. The existing unit is normalised and stored back first.
                        if (existingRow != null && !string.IsNullOrWhiteSpace(existingRow.Unit) && !string.IsNullOrWhiteSpace(item.Unit))
                        {
                            var normalizedExistingUnit = PraxismanagerV2.Services.LabReportScannerService.NormalizeUnit(existingRow.Unit, cleanParamName);
                            existingRow.Unit = normalizedExistingUnit;

                            // A conflict exists only when the row already holds at least one
                            // non-blank value and the two units are not equivalent. Otherwise the
                            // scan is merged as is.
                            if (existingRow.Values.Any(kv => !string.IsNullOrWhiteSpace(kv.Value)) &&
                                !PraxismanagerV2.Services.LabReportScannerService.AreUnitsEquivalent(normalizedExistingUnit, normalizedScanUnit))
                            {
                                bool alwaysConvert = false;

                                if (LabRangeEvaluator.TryParseLabDecimal(existingRow.NormMax, out decimal existingNormMax) && existingNormMax > 0 &&
                                    LabRangeEvaluator.TryParseLabDecimal(item.NormMax, out decimal newNormMax) && newNormMax > 0)
                                {
                                    // The ratio of the norm maxima decides whether the scanned
                                    // unit is adopted without asking. For example, existing 100
                                    // and new 120 give 1.2, which is within 0.7–1.4. Existing 5.5
                                    // and new 100 give about 18, which leads to asking or a
                                    // separate row.
                                    decimal ratio = newNormMax / existingNormMax;
                                    if (ratio >= 0.7m && ratio <= 1.4m)
                                    {
                                        // Norm ranges are of comparable magnitude: silently adopt the scanned unit.
                                        alwaysConvert = true;
                                    }
                                }

                                // The value shown in the question is the item's own value, or else
                                // the first non-blank dated value, or else empty.
                                string firstValue = !string.IsNullOrWhiteSpace(item.Value) ? item.Value : (item.ValuesByDate?.Values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty);

                                // The trial conversion only decides whether a choice can be
                                // offered. A failed conversion leads to the adopt-or-separate-row
                                // branches below.
                                if (PraxismanagerV2.Services.LabReportScannerService.TryConvertLabValue(cleanParamName, firstValue, normalizedScanUnit, normalizedExistingUnit, out var convertedTest))
                                {
                                    if (alwaysConvert)
                                    {
                                        // The row switches to the scanned unit. Its earlier values
                                        // are not converted here, and the general merge below
                                        // writes the scanned value unconverted.
                                        existingRow.Unit = normalizedScanUnit;
                                    }
                                    else
                                    {
                                        var msg = $"Für „{cleanParamName}“ verwendet der neue Befund die Einheit „{normalizedScanUnit}“, während in der Tabelle bisher „{normalizedExistingUnit}“ verwendet wird.\n\n" +
                                                  $"Soll der neue Wert automatisch auf die bestehende Einheit umgerechnet werden?\n\n" +
                                                  $"• Ja (Umrechnen): {firstValue} {normalizedScanUnit}  →  {convertedTest} {normalizedExistingUnit}\n" +
                                                  $"• Nein (Zweite Zeile): Eigene Zeile „{cleanParamName} ({normalizedScanUnit})“ anlegen";

                                        // "Yes" converts the scanned values into the existing
                                        // unit. "No" falls through to a separate row named with
                                        // the scanned unit in brackets.
                                        if (AppDialog.Show(msg, "Abweichende Einheit erkannt", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                                        {
                                            // Convert scanned value into existing row's standard unit before applying to columns
                                            if (!string.IsNullOrWhiteSpace(item.Value))
                                            {
                                                if (PraxismanagerV2.Services.LabReportScannerService.TryConvertLabValue(cleanParamName, item.Value, normalizedScanUnit, normalizedExistingUnit, out var convertedVal))
                                                {
                                                    // The converted value goes into the report-date
                                                    // column. If this particular value fails to convert,
                                                    // the raw trimmed value is stored instead.
                                                    existingRow.Values[firstColResult.Id] = convertedVal;
                                                }
                                                else
                                                {
                                                    existingRow.Values[firstColResult.Id] = item.Value.Trim();
                                                }
                                            }

                                            // Optional: If multi-date import is enabled, convert historical dates as well
                                            if (importAllDates && item.ValuesByDate != null && item.ValuesByDate.Count > 0)
                                            {
                                                // Other report dates are written in date order, each
                                                // in its own column. The import date and blank
                                                // values are skipped because the primary value
                                                // already covers that date.
                                                foreach (var kv in item.ValuesByDate.OrderBy(k => k.Key))
                                                {
                                                    if (kv.Key.Date == importDate) continue;
                                                    if (string.IsNullOrWhiteSpace(kv.Value)) continue;

                                                    var colRes = EnsureLabColumn(kv.Key.Date, colLabel);
                                                    if (PraxismanagerV2.Services.LabReportScannerService.TryConvertLabValue(cleanParamName, kv.Value, normalizedScanUnit, normalizedExistingUnit, out var convHist))
                                                        existingRow.Values[colRes.Id] = convHist;
                                                    else
                                                        existingRow.Values[colRes.Id] = kv.Value.Trim();
                                                }
                                            }
                                            // Skipping the general merge means the existing row's
                                            // unit, norm and optimal ranges stay unchanged for a
                                            // converted item.
                                            continue;
                                        }

                                        // Force creation of new separate row with bracketed unit, bypassing merge
                                        cleanParamName = $"{cleanParamName} ({normalizedScanUnit})";
                                        // A row already named "Name (unit)" is reused. If none
                                        // exists, existingRow becomes null and a new row is
                                        // created below.
                                        existingRow = LabRows.FirstOrDefault(r => string.Equals(r.Name?.Trim(), cleanParamName, StringComparison.OrdinalIgnoreCase));
                                    }
                                }
                                else if (alwaysConvert)
                                {
                                    // With comparable norm ranges but no conversion available, the
                                    // row still adopts the scanned unit.
                                    existingRow.Unit = normalizedScanUnit;
                                }
                                else
                                {
                                    // Not convertible (e.g. mmol vs mg/dl) -> Two separate rows to avoid wrong radar arithmetic
                                    cleanParamName = $"{cleanParamName} ({normalizedScanUnit})";
                                    // Units that cannot be converted get their own "Name (unit)"
                                    // row, so values in different units never share one row.
                                    existingRow = LabRows.FirstOrDefault(r => string.Equals(r.Name?.Trim(), cleanParamName, StringComparison.OrdinalIgnoreCase));
                                }
                            }
                        }

                        if (existingRow != null)
                        {
                            var row = existingRow;
                            // A blank scanned value never clears a value already in the
                            // report-date column.
                            if (!string.IsNullOrWhiteSpace(item.Value))
                                row.Values[firstColResult.Id] = item.Value.Trim();

                            // Unit and norm limits are replaced only when overwriting is enabled
                            // or the field is empty, and only by non-blank scanned text.
                            if (overwrite || string.IsNullOrWhiteSpace(row.Unit))
                                if (!string.IsNullOrWhiteSpace(item.Unit)) row.Unit = item.Unit.Trim();

                            if (overwrite || string.IsNullOrWhiteSpace(row.NormMin))
                                if (!string.IsNullOrWhiteSpace(item.NormMin)) row.NormMin = item.NormMin.Trim();

                            if (overwrite || string.IsNullOrWhiteSpace(row.NormMax))
                                if (!string.IsNullOrWhiteSpace(item.NormMax)) row.NormMax = item.NormMax.Trim();

                            // Optimal limits are filled only when empty. Otherwise only the
                            // compatibility check below can change them.
                            if (string.IsNullOrWhiteSpace(row.OptMin) && !string.IsNullOrWhiteSpace(item.OptMin)) row.OptMin = item.OptMin.Trim();
                            if (string.IsNullOrWhiteSpace(row.OptMax) && !string.IsNullOrWhiteSpace(item.OptMax)) row.OptMax = item.OptMax.Trim();

                            // Validate optimal range consistently
                            if (overwrite && !string.IsNullOrWhiteSpace(row.NormMin) && !string.IsNullOrWhiteSpace(row.NormMax) &&
                                !PraxismanagerV2.Services.LabReportScannerService.IsOptimalRangeCompatible(row.NormMin, row.NormMax, row.OptMin, row.OptMax, row.Unit, row.Unit))
                            {
                                // When overwriting leaves an optimal range that does not fit the
                                // norm range, both optimal limits are reset to the scanned ones,
                                // which may be empty.
                                row.OptMin = item.OptMin?.Trim() ?? string.Empty;
                                row.OptMax = item.OptMax?.Trim() ?? string.Empty;
                            }
                        }
                        else
                        {
                            // Use the scanned category, falling back to a general group
                            string detectedColName = string.IsNullOrWhiteSpace(item.Category) ? "Allgemein" : item.Category.Trim();
                            // Scanned categories are used as row groups. Blank becomes
                            // "Allgemein", and "Hormone & Nebenniere" is folded into "Hormone".
                            if (string.Equals(detectedColName, "Hormone & Nebenniere", StringComparison.OrdinalIgnoreCase))
                                detectedColName = "Hormone";

                            var vals = new Dictionary<string, string>();
                            if (!string.IsNullOrWhiteSpace(item.Value)) vals[firstColResult.Id] = item.Value.Trim();

                            var newRow = new LabParameterRow
                            {
                                Id = Guid.NewGuid().ToString("N"),
                                Category = detectedColName,
                                Name = cleanParamName,
                                Unit = item.Unit?.Trim() ?? string.Empty,
                                NormMin = item.NormMin?.Trim() ?? string.Empty,
                                NormMax = item.NormMax?.Trim() ?? string.Empty,
                                OptMin = item.OptMin?.Trim() ?? string.Empty,
                                OptMax = item.OptMax?.Trim() ?? string.Empty,
                                Values = vals
                            };

                            // The new row gets the same change handler as loaded rows before it is
                            // added to the collection.
                            AttachLabRowHandler(newRow);

                            // Insert contiguously into matching category group (immediately after)
                            int lastIdx = -1;
                            // Searching from the end finds the last row of the same category,
                            // compared trimmed and case-insensitively.
                            for (int i = LabRows.Count - 1; i >= 0; i--)
                            {
                                if (string.Equals(LabRows[i].Category?.Trim(), detectedColName, StringComparison.OrdinalIgnoreCase))
                                {
                                    lastIdx = i;
                                    break;
                                }
                            }

                            // The new row is placed right after its group. For example, with rows
                            // [A, A, B], a new A goes to index 2. A new B, whose group is already
                            // last, and a row with an unknown category are appended.
                            if (lastIdx >= 0 && lastIdx < LabRows.Count - 1)
                            {
                                LabRows.Insert(lastIdx + 1, newRow);
                            }
                            else
                            {
                                LabRows.Add(newRow);
                            }

                            // Pointing existingRow at the new row lets the historical-date
                            // spreading below fill the same row.
                            existingRow = newRow;
                        }

                        // Import Multiple Historical Dates = true: Spread the REST of the visits across columns
                        if (importAllDates && item.ValuesByDate != null && item.ValuesByDate.Count > 0)
                        {
                            // Historical dates are spread only when multi-date import is on. Each
                            // date gets its own column, created as needed, and values are written
                            // without unit conversion on this path.
                            foreach (var kv in item.ValuesByDate.OrderBy(k => k.Key))
                            {
                                if (kv.Key.Date == importDate) continue;
                                if (string.IsNullOrWhiteSpace(kv.Value)) continue;

                                var colRes = EnsureLabColumn(kv.Key.Date, colLabel);
                                existingRow.Values[colRes.Id] = kv.Value.Trim();
                            }
                        }
                    }

                    // Calculated properties are refreshed once, and then listeners are told the
                    // sheet structure (rows or columns) changed.
                    UpdateLabCalculatedProperties();
                    LabSheetStructureChanged?.Invoke();
                }
                finally
                {
                    // The flag is cleared before the single save below, so that save is not
                    // suppressed.
                    _isSuppressingLabSave = false;
                }

                // The sheet is saved once here, after all edits. An exception from the merge skips
                // this save and goes straight to the error dialog.
                await PersistLabSheetAsync();

                int saveCount = 0;
                // The original scans are archived only when requested and paths exist. The report
                // date is passed along with them.
                if (saveOriginal && scannedFilePaths?.Count > 0)
                {
                    saveCount = await ArchiveScannedFilesToPatientDocumentsAsync(scannedFilePaths, importDate);
                }

                var saveInfo = saveCount > 0 ? " · Originalbefund in Dokumente gespeichert." : string.Empty;
                // When more than one column was used, the message names the number of report
                // dates. Otherwise it names the display date of the report-date column. The count
                // is always the number of selected items.
                string bottomMsg = touchedColumnIds.Count > 1
                    ? $"{selectedItems.Count} Parameter über {touchedColumnIds.Count} Befunddaten eingetragen{saveInfo}"
                    : $"{selectedItems.Count} Werte für den {firstColResult.DisplayDate} eingetragen{saveInfo}";

                // The snackbar is skipped when no snackbar service is available.
                _snackbarService?.Show(
                    "Laborwerte übernommen",
                    bottomMsg,
                    ControlAppearance.Success,
                    new SymbolIcon(SymbolRegular.Checkmark24, 14),
                    TimeSpan.FromSeconds(3));
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. Rows changed before a failure stay in the
                // in-memory sheet.
                AppDialog.Show(
                    "Beim automatischen Einlesen des Befunds ist ein Fehler aufgetreten:\n\n" + ex.Message,
                    "Scan-Fehler",
                    System.Windows.MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
