/*
 * Lets the user add a travel fee (Wegegeld) to the current invoice and manages the invoice's item
 * list. CalculateWegegeldAsync gathers the selected patient, that day's appointments, the start
 * and visit addresses, the one-way km and how many house calls share the address. It computes an
 * offline fee, loads matching GebüH codes and opens a dialog built in code. From there the user
 * either applies the free practice fee through ApplyFreeTravelFee or adds one GebüH code as an
 * item; both paths then recalculate the total. Rows whose Ziffer is one space, two spaces or
 * "TERMIN" act as block headers, which both ApplyFreeTravelFee and SortInvoiceItems depend on. All
 * methods share SelectedPatient, SelectedInvoice and CurrentInvoiceItems.
 */
using System;
using Wpf.Ui.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class InvoicesViewModel : ObservableObject
    {
        [RelayCommand]
        private async Task CalculateWegegeldAsync()
        {
            // Without a patient there is no address or stored distance to work from, so the
            // command stops with an information dialog.
            if (SelectedPatient == null)
            {
                AppDialog.Show("Bitte wähle zuerst einen Patienten für die Rechnung aus.", "Patient fehlt", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            try
            {
                var praxis = GetPraxisSettings();
                // The invoice's treatment date selects the day, or today if no invoice is
                // selected; .Date drops the time so the comparison with StartTime.Date below
                // matches whole days.
                var targetDay = (SelectedInvoice?.BehandlungsDatum ?? DateTime.Today).Date;

                // Loads all appointments and filters them in memory: proposals, titles containing
                // "[STORNIERT]" in any casing, and other days are dropped. This list feeds both
                // the fallback appointment lookup and the same-address count.
                var dayAppointments = (await _databaseService.GetAllAppointmentsAsync())
                    .Where(a => !a.IsProposal
                        && !((a.Titel ?? string.Empty).Contains("[STORNIERT]", StringComparison.OrdinalIgnoreCase))
                        && a.StartTime.Date == targetDay)
                    .ToList();

                // Fallback chain for the appointment that supplies location, address and km. It
                // tries an applied house call for this patient first, then any applied appointment
                // for the patient, then the patient's appointments that day. In that last case
                // OrderByDescending on the bool puts house calls first, and the earliest start
                // time breaks ties. The result may be null.
                var targetApt = _appliedAppointments.FirstOrDefault(a => a.IsHouseCall && string.Equals(a.PatientId, SelectedPatient.Id, StringComparison.OrdinalIgnoreCase))
                              ?? _appliedAppointments.FirstOrDefault(a => string.Equals(a.PatientId, SelectedPatient.Id, StringComparison.OrdinalIgnoreCase))
                              ?? dayAppointments
                                  .Where(a => string.Equals(a.PatientId, SelectedPatient.Id, StringComparison.OrdinalIgnoreCase))
                                  .OrderByDescending(a => a.IsHouseCall)
                                  .ThenBy(a => a.StartTime)
                                  .FirstOrDefault();

                // A blank appointment LocationId falls back to the invoice's location, which may
                // also be null; the start address below depends on it.
                var locationId = !string.IsNullOrWhiteSpace(targetApt?.LocationId)
                    ? targetApt.LocationId
                    : SelectedInvoice?.LocationId;

                var offlineStartAddress = OfflineTourRoutingService.GetEffectiveStartAddress(praxis, locationId);

                // An appointment's own VisitAddress is used only when it is a house call with a
                // non-blank address. Otherwise the patient's address is built instead.
                var visitAddress = targetApt != null && targetApt.IsHouseCall && !string.IsNullOrWhiteSpace(targetApt.VisitAddress)
                    ? targetApt.VisitAddress.Trim()
                    : OfflineTourRoutingService.BuildPatientAddress(SelectedPatient);

                // A positive distance stored on the patient wins over the appointment's km. If
                // neither is known, 0.0 is passed and CalculateTravelFeeForVisit decides how to
                // handle it.
                var oneWayFromPatientOrEvent = SelectedPatient.EntfernungKm > 0
                    ? SelectedPatient.EntfernungKm
                    : targetApt?.EntfernungKm ?? 0.0;

                // Stays at 1 unless splitting is enabled and more than one house call that day
                // shares the address. Zero or one match keeps 1, so the value is never 0.
                var sameAddrCount = 1;
                if (praxis.TravelSplitSameAddress && !string.IsNullOrWhiteSpace(visitAddress))
                {
                    var normDest = OfflineTourRoutingService.NormalizeAddressKey(visitAddress);
                    // Addresses are compared by their normalized key, so small spelling
                    // differences can still match. The count includes the target appointment
                    // itself when it is one of those house calls; for example, three house calls
                    // at the same building give sameAddrCount = 3.
                    var shared = dayAppointments.Count(a => a.IsHouseCall
                        && !string.IsNullOrWhiteSpace(a.VisitAddress)
                        && string.Equals(OfflineTourRoutingService.NormalizeAddressKey(a.VisitAddress), normDest, StringComparison.Ordinal));
                    if (shared > 1) sameAddrCount = shared;
                }

                // Copy of the practice settings with TravelStartAddress replaced by the
                // location-specific start. Only the listed properties carry over to the
                // calculation.
                var calcPraxis = new PracticeSettingsModel
                {
                    TravelStartAddress = offlineStartAddress,
                    Strasse = praxis.Strasse,
                    PlzOrt = praxis.PlzOrt,
                    TravelRatePerKm = praxis.TravelRatePerKm,
                    TravelBaseFee = praxis.TravelBaseFee,
                    TravelFreeKm = praxis.TravelFreeKm,
                    TravelChargeBothWays = praxis.TravelChargeBothWays,
                    TravelSplitSameAddress = praxis.TravelSplitSameAddress,
                    TravelBillingTextTemplate = praxis.TravelBillingTextTemplate
                };

                var offlineFee = OfflineTourRoutingService.CalculateTravelFeeForVisit(
                    calcPraxis,
                    visitAddress,
                    oneWayFromPatientOrEvent,
                    sameAddrCount);

                // Loaded before the dialog opens; an empty list hides the GebüH option in the
                // dialog.
                var gebuehTravelCodes = LoadGebuehTravelCodes();
                ShowTravelFeeSelectionDialog(calcPraxis, offlineStartAddress, visitAddress, sameAddrCount, offlineFee, gebuehTravelCodes);
            }
            catch (Exception ex)
            {
                AppDialog.Show("Fehler bei der Offline-Wegegeld-Berechnung: " + ex.Message, "Wegegeld", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns codes whose Ziffer is 9, 10 or a sub-number of either, plus any code whose
        /// Leistung mentions Wegegeld or Hausbesuch. The filter runs in the database. AsEnumerable
        /// moves the sort into memory, because the statement-lambda sort key cannot become an
        /// expression tree.
        /// </summary>
        private static List<GebuehCode> LoadGebuehTravelCodes()
        {
            try
            {
                using var db = new GebuehDbContext();
                return db.GebuehCodes
                    .Where(c => c.Ziffer == "9" || c.Ziffer.StartsWith("9.") || c.Ziffer == "10" || c.Ziffer.StartsWith("10.")
                        || EF.Functions.Like(c.Leistung, "%Wegegeld%") || EF.Functions.Like(c.Leistung, "%Hausbesuch%"))
                    .AsEnumerable()
                    .OrderBy(c =>
                    {
                        // Commas become dots, so "10,1" and "10.1" both parse to 10.1 and sort
                        // after "9". Non-numeric Ziffern get 999999 and go last, ordered among
                        // themselves by the ThenBy string comparison.
                        var normZ = (c.Ziffer ?? string.Empty).Replace(",", ".").Trim();
                        return double.TryParse(normZ, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var zNum)
                            ? zNum
                            : 999999;
                    })
                    .ThenBy(c => c.Ziffer)
                    .ToList();
            }
            catch
            {
                // Any failure, such as an unreachable GebüH database, yields an empty list so the
                // travel-fee dialog still opens with only the free option.
                return new List<GebuehCode>();
            }
        }

        /// <summary>
        /// Builds and shows a modal dialog in code. The user can correct the one-way km, choose
        /// between the free practice fee and a GebüH code, and decide whether to store the km on
        /// the patient. Nothing is written to the invoice unless the apply button is clicked.
        /// </summary>
        private void ShowTravelFeeSelectionDialog(
            PracticeSettingsModel calcPraxis,
            string startAddr,
            string visitAddr,
            int sameAddrCount,
            OfflineTravelFeeResult initialFee,
            List<GebuehCode> gebuehTravelCodes)
        {
            // Used only to show the km with a decimal comma; input is read back below by turning
            // commas into dots and parsing invariantly, so "12,5" becomes 12.5.
            var deCulture = CultureInfo.GetCultureInfo("de-DE");
            // Theme brushes come from application resources, with fixed colors used when the
            // resource or Application.Current is missing.
            var accentBrush = (System.Windows.Application.Current?.TryFindResource("TextFillColorPrimaryBrush") as System.Windows.Media.Brush)
                           ?? System.Windows.Media.Brushes.Black;
            var mutedBrush = (System.Windows.Application.Current?.TryFindResource("TextFillColorSecondaryBrush") as System.Windows.Media.Brush)
                          ?? System.Windows.Media.Brushes.Gray;
            var cardBrush = (System.Windows.Application.Current?.TryFindResource("CardBackgroundFillColorDefaultBrush") as System.Windows.Media.Brush)
                         ?? System.Windows.Media.Brushes.WhiteSmoke;
            var borderBrush = (System.Windows.Application.Current?.TryFindResource("ControlStrokeColorDefaultBrush") as System.Windows.Media.Brush)
                           ?? System.Windows.Media.Brushes.LightGray;
            var dialogBgBrush = (System.Windows.Application.Current?.TryFindResource("ApplicationBackgroundBrush") as System.Windows.Media.Brush)
                             ?? System.Windows.Media.Brushes.White;

            // Owned by the main window and centered on it. SizeToContent sizes the window to the
            // panel within the 460–560 width limits.
            var win = new System.Windows.Window
            {
                Title = "Offline-Wegegeld berechnen",
                Owner = System.Windows.Application.Current?.MainWindow,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                MinWidth = 460,
                MaxWidth = 560,
                Background = dialogBgBrush
            };

            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"🚗 Wegegeld für {SelectedPatient?.DisplayName}",
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = accentBrush,
                Margin = new Thickness(0, 0, 0, 10)
            });

            var infoBox = new System.Windows.Controls.Border
            {
                Background = cardBrush,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 12)
            };
            var infoText = new System.Windows.Controls.StackPanel();
            infoText.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"Start: {(string.IsNullOrWhiteSpace(startAddr) ? "Nicht hinterlegt" : startAddr)}",
                FontSize = 11.5,
                Foreground = mutedBrush,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            infoText.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"Ziel: {(string.IsNullOrWhiteSpace(visitAddr) ? "Keine Patientenadresse hinterlegt" : visitAddr)}",
                FontSize = 11.5,
                Foreground = accentBrush,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0)
            });
            infoBox.Child = infoText;
            panel.Children.Add(infoBox);

            var kmRow = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 10) };
            kmRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            kmRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(110) });

            var kmLabelStack = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            kmLabelStack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Einfache Entfernung (km):",
                FontSize = 12,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = accentBrush
            });
            // The subtitle tells the user whether the km in the box was estimated offline or came
            // from stored road km, as reported by IsEstimated on the initial result.
            kmLabelStack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = initialFee.IsEstimated
                    ? "100 % offline geschätzt (PLZ/Koordinaten) – bei Bedarf exakt korrigieren"
                    : "Gespeicherte Straßen-km geladen",
                FontSize = 10.5,
                Foreground = mutedBrush
            });
            System.Windows.Controls.Grid.SetColumn(kmLabelStack, 0);
            kmRow.Children.Add(kmLabelStack);

            // A km value of 0 or less leaves the box empty instead of showing "0,0".
            var txtKm = new System.Windows.Controls.TextBox
            {
                Text = initialFee.OneWayKm > 0 ? initialFee.OneWayKm.ToString("0.0", deCulture) : string.Empty,
                FontSize = 13,
                FontWeight = System.Windows.FontWeights.Bold,
                Padding = new Thickness(8, 5, 8, 5),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(txtKm, 1);
            kmRow.Children.Add(txtKm);
            panel.Children.Add(kmRow);

            // The free practice fee is the default choice, and it is also what gets applied
            // whenever the GebüH path cannot be taken.
            var rbFree = new System.Windows.Controls.RadioButton
            {
                Content = "Freie Praxis-Wegepauschale (Ziffer \"WEG\")",
                IsChecked = true,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = accentBrush,
                Margin = new Thickness(0, 2, 0, 4)
            };
            var txtFreePreview = new System.Windows.Controls.TextBlock
            {
                FontSize = 11.5,
                Foreground = mutedBrush,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(22, 0, 0, 10)
            };
            panel.Children.Add(rbFree);
            panel.Children.Add(txtFreePreview);

            // The GebüH option and its panel are collapsed when no travel codes were loaded,
            // leaving only the free option.
            var rbGebueh = new System.Windows.Controls.RadioButton
            {
                Content = "GebüH-Position (Ziffer 9 / 10.x) übernehmen",
                IsChecked = false,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = accentBrush,
                Margin = new Thickness(0, 2, 0, 4),
                Visibility = gebuehTravelCodes.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed
            };
            var gebuehPanel = new System.Windows.Controls.Grid
            {
                Margin = new Thickness(22, 0, 0, 10),
                Visibility = gebuehTravelCodes.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed
            };
            gebuehPanel.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            gebuehPanel.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(8) });
            gebuehPanel.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(68) });

            // Each entry pairs the code with its display label. DisplayMemberPath shows the label,
            // and the apply handler reads the code back from SelectedItem as a KeyValuePair.
            var cbGebueh = new System.Windows.Controls.ComboBox
            {
                ItemsSource = gebuehTravelCodes.Select(c => new KeyValuePair<GebuehCode, string>(c, $"{c.Ziffer} – {c.Leistung} ({c.Betrag:N2} €)")).ToList(),
                DisplayMemberPath = "Value",
                SelectedIndex = gebuehTravelCodes.Count > 0 ? 0 : -1,
                FontSize = 11.5
            };
            System.Windows.Controls.Grid.SetColumn(cbGebueh, 0);
            gebuehPanel.Children.Add(cbGebueh);

            // The quantity is free text; the apply handler replaces values that are unparsable,
            // zero or negative with 1.
            var txtGebuehMenge = new System.Windows.Controls.TextBox
            {
                Text = "1",
                FontSize = 12,
                Padding = new Thickness(6, 4, 6, 4),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right,
                ToolTip = "Anzahl / Menge (z. B. gefahrene km oder Zonen)"
            };
            System.Windows.Controls.Grid.SetColumn(txtGebuehMenge, 2);
            gebuehPanel.Children.Add(txtGebuehMenge);

            panel.Children.Add(rbGebueh);
            panel.Children.Add(gebuehPanel);

            // Pre-checked only when the patient has no stored distance yet and the calculation
            // produced km, so an existing stored value is not overwritten by default.
            var chkSaveKm = new System.Windows.Controls.CheckBox
            {
                Content = "Entfernung (km) dauerhaft beim Patienten speichern",
                IsChecked = SelectedPatient != null && SelectedPatient.EntfernungKm <= 0 && initialFee.OneWayKm > 0,
                FontSize = 11.5,
                Foreground = accentBrush,
                Margin = new Thickness(0, 2, 0, 14)
            };
            panel.Children.Add(chkSaveKm);

            // Recalculates the free-fee text from the km currently typed, so the preview follows
            // each edit. Text that cannot be parsed counts as 0 km. The result is shown in
            // txtFreePreview.
            void RefreshPreview()
            {
                var kmValue = double.TryParse((txtKm.Text ?? string.Empty).Replace(",", ".").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var k) ? k : 0;
                var previewParams = new PracticeSettingsModel
                {
                    TravelStartAddress = calcPraxis.TravelStartAddress,
                    TravelRatePerKm = calcPraxis.TravelRatePerKm,
                    TravelBaseFee = calcPraxis.TravelBaseFee,
                    TravelFreeKm = calcPraxis.TravelFreeKm,
                    TravelChargeBothWays = calcPraxis.TravelChargeBothWays,
                    TravelSplitSameAddress = calcPraxis.TravelSplitSameAddress,
                    TravelBillingTextTemplate = calcPraxis.TravelBillingTextTemplate
                };
                var preview = OfflineTourRoutingService.CalculateTravelFeeForVisit(previewParams, visitAddr, kmValue, sameAddrCount);
                txtFreePreview.Text = preview.TravelDescription;
            }

            // Every km edit refreshes the preview; the radio handlers only swap which details
            // panel is visible.
            txtKm.TextChanged += (_, _) => RefreshPreview();
            rbFree.Checked += (_, _) =>
            {
                gebuehPanel.Visibility = System.Windows.Visibility.Collapsed;
                txtFreePreview.Visibility = System.Windows.Visibility.Visible;
            };
            rbGebueh.Checked += (_, _) =>
            {
                gebuehPanel.Visibility = System.Windows.Visibility.Visible;
                txtFreePreview.Visibility = System.Windows.Visibility.Collapsed;
            };
            // Fills the preview once before the window opens, because the TextChanged handler has
            // not fired for the initial text.
            RefreshPreview();

            var btnRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            var btnCancel = new Wpf.Ui.Controls.Button
            {
                Content = "Abbrechen",
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(14, 6, 14, 6)
            };
            // Setting DialogResult on a window opened with ShowDialog closes it; false means
            // nothing was applied.
            btnCancel.Click += (_, _) => win.DialogResult = false;

            var btnApply = new Wpf.Ui.Controls.Button
            {
                Content = "Position übernehmen",
                Appearance = Wpf.Ui.Controls.ControlAppearance.Primary,
                Padding = new Thickness(16, 6, 16, 6)
            };
            // Reads the km again at click time, so the value applied is the one last typed, not
            // the initial estimate.
            btnApply.Click += (_, _) =>
            {
                var kmValue = double.TryParse((txtKm.Text ?? string.Empty).Replace(",", ".").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var k) ? k : 0;
                var invo = SelectedInvoice;

                // The GebüH path needs both the radio checked and a selected pair. If either is
                // missing, the else branch applies the free fee instead.
                if (rbGebueh.IsChecked == true && cbGebueh.SelectedItem is KeyValuePair<GebuehCode, string> selected)
                {
                    var code = selected.Key;
                    // Quantity rules: "0" or "-2" become 1, unparsable text such as "abc" becomes
                    // 1, and "2,5" becomes 2.5.
                    if (double.TryParse((txtGebuehMenge.Text ?? string.Empty).Replace(",", ".").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var menge) && menge <= 0)
                    {
                        menge = 1;
                    }
                    else if (!double.TryParse((txtGebuehMenge.Text ?? string.Empty).Replace(",", ".").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out menge))
                    {
                        menge = 1;
                    }

                    // Price and factor come from the code. The km only appears in the description
                    // text and does not change the amount.
                    var newItem = new InvoiceItemEntity
                    {
                        Ziffer = code.Ziffer,
                        LeistungText = $"{code.Leistung} (km: {kmValue:0.0} km, {code.Faktor:0.0}-fach)",
                        Einzelpreis = (decimal)code.Betrag,
                        Faktor = (decimal)code.Faktor,
                        Menge = menge > 0 ? (decimal)menge : 1
                    };
                    // Listeners make later edits of quantity, price, factor or Ziffer update the
                    // total. The new row goes to the end of the list, unlike the free fee, which
                    // goes to the top.
                    AttachItemListeners(newItem);
                    CurrentInvoiceItems.Add(newItem);
                }
                else
                {
                    ApplyFreeTravelFee(calcPraxis, visitAddr, kmValue, sameAddrCount);
                }

                // The km is stored only when the box is checked and the value is positive. The
                // save is not awaited, so the dialog closes without waiting for it.
                if (chkSaveKm.IsChecked == true && SelectedPatient != null && kmValue > 0)
                {
                    SelectedPatient.EntfernungKm = kmValue;
                    _ = _databaseService.SavePatientAsync(SelectedPatient);
                }

                // The total is recalculated before the dialog closes, so the invoice already
                // reflects the new rows.
                CalculateTotal();
                win.DialogResult = true;
            };

            btnRow.Children.Add(btnCancel);
            btnRow.Children.Add(btnApply);
            panel.Children.Add(btnRow);

            win.Content = panel;
            // Blocks until a button sets DialogResult or the user closes the window.
            win.ShowDialog();
        }

        /// <summary>
        /// The free practice fee: a WEG row with the recommended fee, above zero-price header rows
        /// that hold the route and the calculation.
        /// </summary>
        internal void ApplyFreeTravelFee(PracticeSettingsModel calcPraxis, string visitAddr, double kmValue, int sameAddrCount)
        {
            // Recomputes the fee from the given km, so the rows match what the dialog preview
            // showed for the same input.
            var preview = OfflineTourRoutingService.CalculateTravelFeeForVisit(
                new PracticeSettingsModel
                {
                    TravelStartAddress = calcPraxis.TravelStartAddress,
                    TravelRatePerKm = calcPraxis.TravelRatePerKm,
                    TravelBaseFee = calcPraxis.TravelBaseFee,
                    TravelFreeKm = calcPraxis.TravelFreeKm,
                    TravelChargeBothWays = calcPraxis.TravelChargeBothWays,
                    TravelSplitSameAddress = calcPraxis.TravelSplitSameAddress,
                    TravelBillingTextTemplate = calcPraxis.TravelBillingTextTemplate
                },
                visitAddr,
                kmValue,
                sameAddrCount);
            // Removes earlier WEG rows and every header row (one space, two spaces or "TERMIN"),
            // including headers that did not come from a travel fee. This prevents duplicates when
            // the fee is applied twice. ToList snapshots the matches so the collection is not
            // changed while it is being enumerated.
            foreach (var oldItem in CurrentInvoiceItems.Where(i => i.Ziffer?.Equals("WEG", StringComparison.OrdinalIgnoreCase) == true
                                            || i.Ziffer == " " || i.Ziffer == "  " || i.Ziffer == "TERMIN").ToList())
            {
                CurrentInvoiceItems.Remove(oldItem);
            }
            // Each '|'-separated part of the description becomes a zero-price row with Ziffer " ".
            // For example, "Route A | 2 x 12 km" gives two rows, and blank parts are dropped.
            var travelItems = preview.TravelDescription
                .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(text => new InvoiceItemEntity { Ziffer = " ", LeistungText = text.Trim(), Einzelpreis = 0m, Faktor = 1.0m, Menge = 1 })
                .Where(item => !string.IsNullOrWhiteSpace(item.LeistungText))
                .ToList();
            // Inserting at 0 from the last row to the first keeps the parts in their original
            // order. The WEG row inserted next goes above all of them. These rows are added
            // without AttachItemListeners.
            for (var i = travelItems.Count - 1; i >= 0; i--) CurrentInvoiceItems.Insert(0, travelItems[i]);
            CurrentInvoiceItems.Insert(0, new InvoiceItemEntity
            {
                Ziffer = "WEG",
                LeistungText = $"Freie Praxis-Wegepauschale ({preview.OneWayKm:0.0} km)",
                Einzelpreis = preview.RecommendedFee,
                Faktor = 1.0m,
                Menge = 1
            });
        }
        /// <summary>
        /// Hooks an item so edits to quantity, price, factor or Ziffer recalculate the total, while
        /// text edits only run the GebüH plausibility check.
        /// </summary>
        private void AttachItemListeners(InvoiceItemEntity item)
        {
            item.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(InvoiceItemEntity.Menge) ||
                    e.PropertyName == nameof(InvoiceItemEntity.Einzelpreis) ||
                    e.PropertyName == nameof(InvoiceItemEntity.Faktor) ||
                    e.PropertyName == nameof(InvoiceItemEntity.Ziffer))
                {
                    CalculateTotal();
                }
                else if (e.PropertyName == nameof(InvoiceItemEntity.LeistungText))
                {
                    CheckGebuehPlausibility();
                }
            };
        }

        [RelayCommand]
        private void RemoveItem(InvoiceItemEntity item)
        {
            // A null parameter does nothing; otherwise the row is removed and the total refreshed.
            if (item != null)
            {
                CurrentInvoiceItems.Remove(item);
                CalculateTotal();
            }
        }

        /// <summary>
        /// Splits the list into blocks, each starting at a header row, and sorts billable rows
        /// inside each block while keeping headers and block order.
        /// </summary>
        [RelayCommand]
        private void SortInvoiceItems()
        {
            var sortedList = new ObservableCollection<InvoiceItemEntity>();
            var currentBlock = new List<InvoiceItemEntity>();
            InvoiceItemEntity currentHeader = null;

            // Rows before the first header form a block with no header. For example, the WEG row
            // that ApplyFreeTravelFee puts on top stays first.
            foreach (var item in CurrentInvoiceItems)
            {
                if (item.Ziffer == " " || item.Ziffer == "  " || item.Ziffer == "TERMIN")
                {
                    // A block is flushed at every header, even when it is empty but has a header.
                    // This keeps consecutive headers such as the travel-fee description rows, in
                    // order.
                    if (currentBlock.Any() || currentHeader != null)
                    {
                        AddSortedBlock(sortedList, currentHeader, currentBlock);
                        currentBlock.Clear();
                    }
                    currentHeader = item;
                }
                else
                {
                    currentBlock.Add(item);
                }
            }

            // The last block has no following header to trigger it, so it is flushed here.
            if (currentBlock.Any() || currentHeader != null)
            {
                AddSortedBlock(sortedList, currentHeader, currentBlock);
            }

            // The sorted rows are copied back into the same collection instance instead of
            // assigning the new one.
            CurrentInvoiceItems.Clear();
            foreach (var item in sortedList)
            {
                CurrentInvoiceItems.Add(item);
            }

            CalculateTotal();
            _snackbarService.Show("Sortiert", "Die Rechnungspositionen wurden nach Ziffern geordnet.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.ArrowSort24), TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// Appends one block: its header if any, then rows with a Ziffer sorted numerically, then
        /// rows with a blank Ziffer at the end.
        /// </summary>
        private void AddSortedBlock(ObservableCollection<InvoiceItemEntity> list, InvoiceItemEntity header, List<InvoiceItemEntity> items)
        {
            if (header != null)
            {
                list.Add(header);
            }
            
            var billable = items.Where(i => !string.IsNullOrWhiteSpace(i.Ziffer)).ToList();
            var descriptions = items.Where(i => string.IsNullOrWhiteSpace(i.Ziffer)).ToList();

            // Sort billable items by Ziffer numeric value if possible
            var sortedBillable = billable.OrderBy(l => 
            {
                // Ziffer is never blank here because billable excludes such rows. For example, a
                // block with Ziffern "10", "WEG" and "1,2" becomes 1.2, 10, WEG. Non-numeric
                // values get 999999, and the stable OrderBy keeps their relative order.
                var normZ = l.Ziffer.Replace(",", ".");
                return double.TryParse(normZ, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var num) ? num : 999999;
            }).ToList();

            foreach (var bItem in sortedBillable) list.Add(bItem);
            foreach (var dItem in descriptions) list.Add(dItem);
        }
    }
}
