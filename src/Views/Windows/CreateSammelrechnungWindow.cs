/*
 * Shows a patient's held-back invoices in a selectable grid, keeps a running gross total of the
 * checked rows, and on confirmation turns the selection into one or more collective-invoice
 * batches. The static helpers all go through NormalizeTax, which reduces each invoice's tax label
 * and VAT sum to one of three canonical strings. BtnGenerate_Click passes the selection to
 * ResolveDraftBatches. That method either builds a single batch, perhaps after a Yes/No/Cancel
 * prompt against the profile default, or opens a code-built dialog for mixed categories. Callers
 * read ResultSelectedInvoices and ResultBatches after the window closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.Views.Windows
{
    /// <summary>
    /// Auswahldialog für Sammelrechnungen am Patienten-Profil.
    /// Zeigt alle zurückgehaltenen Rechnungen des Patienten an.
    /// </summary>
    public partial class CreateSammelrechnungWindow : FluentWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Only the AllSelected setter raises this event in the code shown.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Filled once in the constructor and bound to the grid; UpdateTotal and BtnGenerate_Click
        /// read IsSelected from these items.
        /// </summary>
        public ObservableCollection<SelectableInvoiceItem> Invoices { get; set; } = new();
        
        private bool _allSelected = true;
        /// <summary>
        /// Starts true, and the setter pushes its value onto every item. Nothing else in this class
        /// writes _allSelected, so toggling single rows does not change it.
        /// </summary>
        public bool AllSelected
        {
            get => _allSelected;
            set
            {
                _allSelected = value;
                foreach (var inv in Invoices)
                    inv.IsSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllSelected)));
            }
        }

        /// <summary>
        /// Assigned in BtnGenerate_Click before the tax question is resolved, so it is already
        /// filled even when the user then cancels that question.
        /// </summary>
        public List<InvoiceEntity> ResultSelectedInvoices { get; private set; } = new();

        /// <summary>
        /// Pro Rechnungsart (Heilpraktiker-Anteil, § 19-Anteil, befreit) entsteht
        /// nach <see cref="ResolveDraftBatches"/> je eine eigene Sammelrechnung.
        /// </summary>
        public List<SammelrechnungBatch> ResultBatches { get; private set; } = new();

        /// <summary>
        /// Used only by ResolveDraftBatches when all selected drafts share one tax category.
        /// </summary>
        private readonly string? _defaultProfileTax;

        public CreateSammelrechnungWindow(PatientEntity patient, List<InvoiceEntity> heldInvoices, string? defaultProfileTax = null)
        {
            InitializeComponent();

            _defaultProfileTax = defaultProfileTax;

            // WPF rejects a window as its own owner, so the main window becomes the owner only
            // when it exists and is a different window.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
            {
                Owner = Application.Current.MainWindow;
            }

            // Makes bindings in this window's markup resolve against this instance's properties,
            // such as AllSelected.
            DataContext = this;
            txtTitle.Text = $"Sammelrechnung für {patient.DisplayName}";

            // Invoices are sorted by treatment date ascending. This order carries into
            // ResultSelectedInvoices and into the batch produced for a single tax category.
            foreach (var inv in heldInvoices.OrderBy(i => i.BehandlungsDatum))
            {
                Invoices.Add(new SelectableInvoiceItem(inv, this));
            }
            
            dgInvoices.ItemsSource = Invoices;
            // Shows the initial total, which covers the items as initially selected.
            UpdateTotal();
        }

        // Normalisiert verschiedene Bezeichnungen ('§ 19 Kleinunternehmer',
        // 'Keine Besteuerung', 'Heilpraktiker / § 4 Nr. 14') auf drei
        // kanonische Werte.
        public static string NormalizeTax(string? value, decimal summeMwSt = 0m)
        {
            // A nonzero VAT sum overrides whatever label is stored. For example, value
            // "Heilpraktiker" with summeMwSt 3.80 yields "Keine Befreiung". Null, blank or
            // unrecognised labels fall through to the Heilpraktiker value, so the result is always
            // one of three strings.
            if (summeMwSt != 0m) return "Keine Befreiung";
            if (string.IsNullOrWhiteSpace(value)) return "Heilpraktiker (§ 4 Nr. 14 UStG)";
            if (value.Contains("Keine", StringComparison.OrdinalIgnoreCase)) return "Keine Befreiung";
            // Runs after the "Keine" test, and the bare substring "19" matches anywhere in the
            // text, so both "§ 19 Kleinunternehmer" and "Kleinunternehmer (§ 19 UStG)" land here.
            if (value.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase) || value.Contains("19", StringComparison.OrdinalIgnoreCase)) return "Kleinunternehmer (§ 19 UStG)";
            if (value.Contains("Heilpraktiker", StringComparison.OrdinalIgnoreCase) || value.Contains("4 Nr. 14", StringComparison.OrdinalIgnoreCase)) return "Heilpraktiker (§ 4 Nr. 14 UStG)";
            return "Heilpraktiker (§ 4 Nr. 14 UStG)";
        }

        /// <summary>
        /// The default arm covers the Heilpraktiker case, the only canonical value not listed
        /// explicitly.
        /// </summary>
        public static string GetTaxShortDisplay(string? value, decimal summeMwSt = 0m)
        {
            var canon = NormalizeTax(value, summeMwSt);
            return canon switch
            {
                "Kleinunternehmer (§ 19 UStG)" => "§ 19 Kleinunternehmer",
                "Keine Befreiung" => "19 % MwSt.",
                _ => "§ 4 Heilbehandlung"
            };
        }

        /// <summary>
        /// True for the § 19 and no-exemption categories, the two that NormalizeTax does not map to
        /// the Heilpraktiker value.
        /// </summary>
        public static bool IsNonMedicalTax(string? value, decimal summeMwSt = 0m)
        {
            var canon = NormalizeTax(value, summeMwSt);
            return canon == "Kleinunternehmer (§ 19 UStG)" || canon == "Keine Befreiung";
        }

        public static string GetDateHeaderPrefix(string? value, decimal summeMwSt = 0m)
        {
            return IsNonMedicalTax(value, summeMwSt) ? "Termin vom" : "Behandlung vom";
        }

        /// <summary>
        /// Swaps a leading "Behandlung vom " or "Termin vom " for the prefix that fits the tax
        /// category. For example, "  Behandlung vom 03.05. " with tax "Keine Befreiung" becomes
        /// "Termin vom 03.05.". Both prefixes need their trailing space to match, and the
        /// comparison ignores case.
        /// </summary>
        public static string NormalizeDateHeaderText(string? existingText, string tax, decimal summeMwSt = 0m)
        {
            if (string.IsNullOrWhiteSpace(existingText))
                return string.Empty;

            var prefix = GetDateHeaderPrefix(tax, summeMwSt);
            var trimmed = existingText.Trim();
            
            if (trimmed.StartsWith("Behandlung vom ", StringComparison.OrdinalIgnoreCase))
                return prefix + " " + trimmed.Substring("Behandlung vom ".Length).Trim();
            if (trimmed.StartsWith("Termin vom ", StringComparison.OrdinalIgnoreCase))
                return prefix + " " + trimmed.Substring("Termin vom ".Length).Trim();
                
            // Text without a known prefix is returned as passed in, untrimmed.
            return existingText;
        }

        /// <summary>
        /// Ermittelt die Besteuerung der ausgewählten Entwürfe und – falls davon
        /// mehr als eine vertreten ist – lässt den Nutzer wählen, ob getrennte
        /// Sammelrechnungen je Rechnungsart erstellt werden sollen (empfohlener Pfad)
        /// oder alle Entwürfe einheitlich mit einer der vorhandenen Besteuerungen
        /// abgerechnet werden.
        /// </summary>
        public static List<SammelrechnungBatch>? ResolveDraftBatches(Window owner, List<InvoiceEntity>? selectedDrafts, string? defaultProfileTax = null)
        {
            // An empty or missing selection returns null, the same value a user cancellation
            // produces.
            if (selectedDrafts == null || !selectedDrafts.Any()) return null;

            // Besteuerung kommt aus den Entwürfen
            var groupsByTax = selectedDrafts
                .GroupBy(d => NormalizeTax(d.UmsatzsteuerBefreiung, d.SummeMwSt))
                .ToList();

            if (groupsByTax.Count > 1)
            {
                // Gemischter Fall: getrennte Sammelrechnungen (empfohlen) oder einheitliche Besteuerung
                return ShowMixedTaxResolutionDialog(owner, selectedDrafts, groupsByTax);
            }

            // Exactly one group exists here, so its key is the tax category shared by every draft.
            var commonDraftTax = groupsByTax[0].Key;

            if (!string.IsNullOrWhiteSpace(defaultProfileTax))
            {
                // The profile default is normalized with a zero VAT sum, so only its label decides
                // its category.
                var normalizedProfile = NormalizeTax(defaultProfileTax, 0m);
                if (!string.Equals(commonDraftTax, normalizedProfile, StringComparison.OrdinalIgnoreCase))
                {
                    var result = AppDialog.Show(
                        $"Die ausgewählten Entwürfe wurden mit der Besteuerung „{commonDraftTax}“ gespeichert (Standard im Profil ist „{normalizedProfile}“).\n\n" +
                        $"Soll die im Entwurf gespeicherte Besteuerung „{commonDraftTax}“ für die Sammelrechnung übernommen werden?\n\n" +
                        $"• Ja = „{commonDraftTax}“ übernehmen (Empfohlen)\n" +
                        $"• Nein = Profil-Standard „{normalizedProfile}“ verwenden",
                        "Besteuerung der Sammelrechnung",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

                    // Cancel and None both abort with null, so dismissing the prompt without an
                    // answer counts as cancelling.
                    if (result == MessageBoxResult.Cancel || result == MessageBoxResult.None)
                        return null;

                    if (result == MessageBoxResult.No)
                        commonDraftTax = normalizedProfile;
                }
            }

            // The batch holds the very list passed in, in its given order; No replaces only the
            // tax category, not the drafts.
            return new List<SammelrechnungBatch>
            {
                new SammelrechnungBatch { Invoices = selectedDrafts, UmsatzsteuerBefreiung = commonDraftTax }
            };
        }

        /// <summary>
        /// Builds a modal window in code. The button handlers write into the captured chosenResult,
        /// which stays null if the window is closed through its title bar.
        /// </summary>
        private static List<SammelrechnungBatch>? ShowMixedTaxResolutionDialog(Window? owner, List<InvoiceEntity> allSelectedDrafts, List<IGrouping<string, InvoiceEntity>> groups)
        {
            List<SammelrechnungBatch>? chosenResult = null;

            // FindResource throws when a key is missing, so the application resources must define
            // both brushes used here and the secondary brush used below.
            var dlg = new Wpf.Ui.Controls.FluentWindow
            {
                Title = "Unterschiedliche Besteuerung in Entwürfen",
                Width = 560,
                Height = 440,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner ?? Application.Current?.MainWindow,
                ResizeMode = ResizeMode.NoResize,
                ExtendsContentIntoTitleBar = true,
                WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.Mica,
                Background = (System.Windows.Media.Brush)Application.Current.FindResource("ApplicationBackgroundBrush"),
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextFillColorPrimaryBrush")
            };

            // Row 0 holds the TitleBar, which is needed because ExtendsContentIntoTitleBar draws
            // content into the title area; row 1 takes the remaining height.
            var rootGrid = new System.Windows.Controls.Grid();
            rootGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var titleBar = new Wpf.Ui.Controls.TitleBar
            {
                Title = dlg.Title!
            };
            System.Windows.Controls.Grid.SetRow(titleBar, 0);
            rootGrid.Children.Add(titleBar);

            var panel = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(22, 10, 22, 20)
            };
            System.Windows.Controls.Grid.SetRow(panel, 1);
            rootGrid.Children.Add(panel);

            // Erklärung
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Die ausgewählten Entwürfe enthalten unterschiedliche Besteuerungsarten:",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });

            var infoStack = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(0, 0, 0, 14)
            };
            // One summary line per category, with its draft count and gross sum at two decimals,
            // e.g. "• 2x Kleinunternehmer (§ 19 UStG) (120,00 €)".
            foreach (var g in groups)
            {
                var sum = g.Sum(x => x.SummeBrutto);
                infoStack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = $"• {g.Count()}x {g.Key} ({sum:N2} €)",
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(4, 2, 0, 2)
                });
            }
            panel.Children.Add(infoStack);

            // Empfohlener Pfad: getrennte Sammelrechnungen je Rechnungsart
            var btnSplit = new Wpf.Ui.Controls.Button
            {
                Content = $"✅ Getrennte Sammelrechnungen erstellen ({groups.Count} Rechnungen – Empfohlen)",
                Appearance = Wpf.Ui.Controls.ControlAppearance.Primary,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new Thickness(14, 10, 14, 10),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 16)
            };
            btnSplit.Click += (_, _) =>
            {
                // Produces one batch per category, with each batch's invoices re-sorted by
                // treatment date.
                chosenResult = groups
                    .Select(g => new SammelrechnungBatch
                    {
                        Invoices = g.OrderBy(i => i.BehandlungsDatum).ToList(),
                        UmsatzsteuerBefreiung = g.Key
                    })
                    .ToList();
                dlg.DialogResult = true;
                dlg.Close();
            };
            panel.Children.Add(btnSplit);

            // Trennlinie / Optionslabel
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Oder falls ein Entwurf versehentlich falsch gespeichert wurde – alle einheitlich abrechnen als:",
                FontSize = 12.5,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextFillColorSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // Auswahl einer einheitlichen Besteuerungsart
            var grid = new System.Windows.Controls.Grid
            {
                Margin = new Thickness(0, 0, 0, 18)
            };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

            var cmbUnifiedTax = new System.Windows.Controls.ComboBox
            {
                MinHeight = 36
            };
            // These strings equal NormalizeTax's three outputs, so the dominant group key is
            // always found and the taxOptions[0] fallback is not reached from grouped data.
            var taxOptions = new[]
            {
                "Heilpraktiker (§ 4 Nr. 14 UStG)",
                "Kleinunternehmer (§ 19 UStG)",
                "Keine Befreiung"
            };
            foreach (var opt in taxOptions)
                cmbUnifiedTax.Items.Add(opt);

            // Standard: Besteuerung mit den meisten Entwürfen
            var dominantTax = groups.OrderByDescending(g => g.Count()).First().Key;
            cmbUnifiedTax.SelectedItem = taxOptions.FirstOrDefault(o => o == dominantTax) ?? taxOptions[0];
            System.Windows.Controls.Grid.SetColumn(cmbUnifiedTax, 0);
            grid.Children.Add(cmbUnifiedTax);

            var btnUnify = new Wpf.Ui.Controls.Button
            {
                Content = "Einheitlich zusammenfassen",
                Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary,
                MinHeight = 36,
                Padding = new Thickness(14, 6, 14, 6)
            };
            btnUnify.Click += (_, _) =>
            {
                // Falls back to the preselected dominant category if the combo box holds no
                // string.
                var chosen = (cmbUnifiedTax.SelectedItem as string) ?? dominantTax;
                // All drafts go into a single batch in their original selection order, without the
                // date sort used by the split path.
                chosenResult = new List<SammelrechnungBatch>
                {
                    new SammelrechnungBatch { Invoices = allSelectedDrafts, UmsatzsteuerBefreiung = chosen }
                };
                dlg.DialogResult = true;
                dlg.Close();
            };
            System.Windows.Controls.Grid.SetColumn(btnUnify, 2);
            grid.Children.Add(btnUnify);

            panel.Children.Add(grid);

            // Abbrechen
            var btnCancel = new Wpf.Ui.Controls.Button
            {
                Content = "Abbrechen",
                Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Padding = new Thickness(18, 6, 18, 6)
            };
            btnCancel.Click += (_, _) =>
            {
                chosenResult = null;
                dlg.DialogResult = false;
                dlg.Close();
            };
            panel.Children.Add(btnCancel);

            dlg.Content = rootGrid;
            // ShowDialog blocks until one of the handlers or the title bar closes the window;
            // chosenResult, not DialogResult, tells the caller the outcome.
            dlg.ShowDialog();

            // Nutzer hat entweder eine Auswahl getroffen oder abgebrochen
            return chosenResult;
        }

        /// <summary>
        /// Public so selection changes can refresh it; an empty selection shows 0.00 in the current
        /// culture's number format.
        /// </summary>
        public void UpdateTotal()
        {
            decimal total = Invoices.Where(i => i.IsSelected).Sum(i => i.Invoice.SummeBrutto);
            txtTotal.Text = $"{total:N2} €";
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // Collects the selected entities in grid order before checking that at least one is
            // selected.
            ResultSelectedInvoices = Invoices.Where(i => i.IsSelected).Select(i => i.Invoice).ToList();

            if (!ResultSelectedInvoices.Any())
            {
                AppDialog.Show("Bitte wähle mindestens eine Rechnung aus.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Besteht die Auswahl aus Rechnungen unterschiedlicher Besteuerung, entscheidet der Nutzer,
            // ob die jeweiligen Rechnungsarten je Sammelrechnung getrennt bleiben.
            var batches = ResolveDraftBatches(this, ResultSelectedInvoices, _defaultProfileTax);
            // A null result means the tax question was cancelled. The window stays open so the
            // user can change the selection and try again.
            if (batches == null || !batches.Any())
            {
                // Nutzer hat abgebrochen – nichts weiter zu tun.
                return;
            }

            // ResultBatches is set only here, just before the window closes with a positive
            // result.
            ResultBatches = batches;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Leaves ResultBatches empty, so callers must check DialogResult before using the results.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// Eintrag einer Sicherungsdatei für die Auswahl.
    /// </summary>
    public class BackupItem
    {
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public DateTime CreationTime { get; set; }
        /// <summary>
        /// Formats the creation time as day.month.year hour:minute, followed by "Uhr" and the file
        /// name in parentheses.
        /// </summary>
        public string DisplayText => $"{CreationTime:dd.MM.yyyy HH:mm} Uhr ({FileName})";
    }
}
