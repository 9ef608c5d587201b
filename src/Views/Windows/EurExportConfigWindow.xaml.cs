/*
 * Collects the settings for an income-surplus export: a period, a business profile and, for the
 * ULTRA licence tier only, a practitioner filter. The results are exposed as read-only properties
 * that callers should read only after DialogResult is true. The constructor fills the year and
 * month lists, sets a default custom range from 1 January to today, and loads profiles
 * synchronously from the settings JSON. Practitioner loading starts without being awaited, so that
 * combo box can still be empty when the window first shows. BtnStart_Click turns the chosen radio
 * option into StartDate, EndDate and FileSuffix, then adds the practitioner to the suffix.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Views.Windows
{
    public partial class EurExportConfigWindow : FluentWindow
    {
        /// <summary>
        /// BtnStart_Click compares against this exact text to map the entry back to "ALL", so it
        /// must stay identical to the first entry added in LoadPractitionersAsync.
        /// </summary>
        private const string AllPractitionersLabel = "Alle Behandler (\u0047esamtpraxis)";
        /// <summary>
        /// Listed only when at least one counted invoice has no document name; selecting it yields
        /// "UNASSIGNED" and an "Ohne_Zuordnung_" file prefix.
        /// </summary>
        private const string UnassignedPractitionerLabel = "Ohne Zuordnung";

        /// <summary>
        /// StartDate, EndDate and FileSuffix are assigned only in BtnStart_Click, right before
        /// DialogResult is set to true.
        /// </summary>
        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }
        public string FileSuffix { get; private set; } = string.Empty;

        // Ausgewählter Profil-Filter. "ALL" = alle Geschäftszweige zusammengefasst
        public string SelectedProfileId { get; private set; } = "ALL";
        /// <summary>
        /// Keeps "Alle" when no profile object is selected at confirm time.
        /// </summary>
        public string SelectedProfileName { get; private set; } = "Alle";

        // v10.0.1: Behandler-Filter ("ALL" = Gesamtpraxis, sonst der Anzeigename/DocumentName)
        public string SelectedPractitioner { get; private set; } = "ALL";

        /// <summary>
        /// The text "Alle Behandler" is also treated as a preselection meaning all practitioners.
        /// </summary>
        public string SelectedPractitionerDisplay { get; private set; } = "Alle Behandler";

        // Steuerliche Anonymisierung; Default `= true` als konservativer Fallback, falls die Checkbox fehlt.
        public bool IsTaxRedacted { get; private set; } = true;

        public EurExportConfigWindow(string defaultYear, string? preselectedPractitioner = null)
        {
            InitializeComponent();

            var year = DateTime.Today.Year;
            
            // Ten years, counting back from the current one, go into both year combos; in 2025
            // that is 2025 down to 2016. If defaultYear is not among these strings, nothing is
            // selected and BtnStart_Click falls back to the current year.
            for (int i = 0; i < 10; i++)
            {
                var y = (year - i).ToString();
                CmbYear.Items.Add(y);
                CmbMonthYear.Items.Add(y);
            }
            CmbYear.SelectedItem = defaultYear;
            CmbMonthYear.SelectedItem = defaultYear;

            // MonthNames has a trailing empty 13th entry; the whitespace filter leaves 12 names,
            // so index + 1 equals the month number.
            var monthNames = CultureInfo.GetCultureInfo("de-DE").DateTimeFormat.MonthNames;
            foreach (var m in monthNames) 
            {
                if (!string.IsNullOrWhiteSpace(m)) CmbMonth.Items.Add(m);
            }
            CmbMonth.SelectedIndex = DateTime.Today.Month - 1;

            DpStart.SelectedDate = new DateTime(year, 1, 1);
            DpEnd.SelectedDate = DateTime.Today;

            LoadProfiles();
            // Not awaited. If the user confirms before loading finishes, the practitioner
            // selection falls back to all.
            _ = LoadPractitionersAsync(preselectedPractitioner);
        }

        /// <summary>
        /// List order is the "ALL" entry, then "MAIN" when the settings contain practice data, then
        /// the stored additional profiles in file order.
        /// </summary>
        private void LoadProfiles()
        {
            var list = new List<StammdatenProfil>();
            list.Add(new StammdatenProfil { Id = "ALL", ProfilName = "Alle Geschäftszweige zusammengefasst" });

            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
            if (File.Exists(path))
            {
                // A missing, unreadable or malformed settings file leaves only the "ALL" entry.
                try
                {
                    var opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var s = JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(path), opt);
                    if (s?.Praxis != null)
                    {
                        var hauptName = string.IsNullOrWhiteSpace(s.Praxis.PraxisName) ? "Hauptprofil" : $"Hauptprofil ({s.Praxis.PraxisName})";
                        list.Add(new StammdatenProfil { Id = "MAIN", ProfilName = hauptName });

                        if (s.Praxis.ZusatzProfile != null)
                        {
                            foreach (var z in s.Praxis.ZusatzProfile) list.Add(z);
                        }
                    }
                }
                catch { }
            }

            CmbProfile.ItemsSource = list;
            CmbProfile.SelectedIndex = 0; // Default: Alle
        }

        // v10.0.1: Behandler-Liste befüllen (Gesamtpraxis + Ohne Zuordnung + Benutzer + Taxierende).
        // Nur ULTRA-Tier bekommt das Panel; andere Tiers sehen nichts davon.
        private async Task LoadPractitionersAsync(string? preselectedPractitioner)
        {
            // The session flag is checked first and the licence tier second. An exception while
            // reading the licence leaves the flag false, which hides the panel.
            var isUb = AppSession.IsUltra;
            if (!isUb)
            {
                try
                {
                    var lic = AppLicenseManager.GetCurrentLicense();
                    isUb = string.Equals(lic.LicenseTier, "ULTRA", StringComparison.OrdinalIgnoreCase);
                }
                catch { /* konservativ */ }
            }

            if (!isUb)
            {
                PnlPractitioner.Visibility = Visibility.Collapsed;
                return;
            }

            PnlPractitioner.Visibility = Visibility.Visible;

            // Case-insensitive, so names that differ only in case collapse to the first spelling
            // added.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hasUnassigned = false;

            try
            {
                if (App.Services?.GetService(typeof(IDatabaseService)) is IDatabaseService db)
                {
                    var users = await db.GetAllUsersAsync();
                    foreach (var u in users)
                    {
                        // Display name is preferred over username; users with neither, and "System
                        // Admin", are skipped.
                        var dn = string.IsNullOrWhiteSpace(u.DisplayName) ? (u.Username?.Trim() ?? "") : u.DisplayName.Trim();
                        if (string.IsNullOrWhiteSpace(dn) || string.Equals(dn, "System Admin", StringComparison.OrdinalIgnoreCase)) continue;
                        names.Add(dn);
                    }

                    // Held-back invoices and drafts are ignored. A blank document name only sets
                    // the unassigned flag and never adds a name.
                    foreach (var inv in (await db.GetAllInvoicesAsync()).Where(i => !i.IsZurueckgehalten && i.RechnungsNummer != "ENTWURF"))
                    {
                        if (string.IsNullOrWhiteSpace(inv.Snapshot_DocumentName)) hasUnassigned = true;
                        else names.Add(inv.Snapshot_DocumentName.Trim());
                    }
                }
            }
            catch { }

            var items = new List<string> { AllPractitionersLabel };
            // Final order: the all-practitioners label first, the names sorted by current culture,
            // then the unassigned label last if needed.
            items.AddRange(names.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase));
            if (hasUnassigned) items.Add(UnassignedPractitionerLabel);

            CmbPractitioner.ItemsSource = items;

            // A preselection that is empty or means "all" is ignored. Otherwise it is matched
            // trimmed and case-insensitively, and any miss falls through to index 0.
            if (!string.IsNullOrWhiteSpace(preselectedPractitioner) &&
                !string.Equals(preselectedPractitioner, "Alle Behandler", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(preselectedPractitioner, "ALL", StringComparison.OrdinalIgnoreCase))
            {
                var match = items.FirstOrDefault(x => string.Equals(x, preselectedPractitioner.Trim(), StringComparison.OrdinalIgnoreCase));
                if ((match != null))
                {
                    CmbPractitioner.SelectedItem = match;
                    return;
                }
            }
            CmbPractitioner.SelectedIndex = 0;
        }

        private void RadioButtons_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while XAML is still initialising, before the window is loaded, so
            // enabling controls is skipped until then.
            if (!IsLoaded) return;
            CmbYear.IsEnabled = RbYear.IsChecked == true;
            CmbMonth.IsEnabled = RbMonth.IsChecked == true;
            CmbMonthYear.IsEnabled = RbMonth.IsChecked == true;
            DpStart.IsEnabled = RbCustom.IsChecked == true;
            DpEnd.IsEnabled = RbCustom.IsChecked == true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            if (RbYear.IsChecked == true)
            {
                // Whole year: 1 January to 31 December, and the suffix is just the year, e.g.
                // "2024".
                var y = CmbYear.SelectedItem?.ToString() ?? DateTime.Today.Year.ToString();
                var year = int.Parse(y);
                StartDate = new DateTime(year, 1, 1);
                EndDate = new DateTime(year, 12, 31);
                FileSuffix = year.ToString();
            }
            else if (RbMonth.IsChecked == true)
            {
                var y = CmbMonthYear.SelectedItem?.ToString() ?? DateTime.Today.Year.ToString();
                var year = int.Parse(y);
                // Relies on the 12-entry month list. For February 2024, DaysInMonth gives 29, so
                // the range is 2024-02-01 to 2024-02-29 with suffix "Februar_2024".
                int month = CmbMonth.SelectedIndex + 1;
                
                StartDate = new DateTime(year, month, 1);
                EndDate = new DateTime(year, month, DateTime.DaysInMonth(year, month));
                
                FileSuffix = $"{CmbMonth.SelectedItem}_{year}";
            }
            else if (RbCustom.IsChecked == true)
            {
                // Missing dates default to today. A start after the end shows a warning and
                // returns without setting DialogResult, so the dialog stays open.
                StartDate = DpStart.SelectedDate ?? DateTime.Today;
                EndDate = DpEnd.SelectedDate ?? DateTime.Today;

                if (StartDate > EndDate)
                {
                    AppDialog.Show("Das Startdatum darf nicht nach dem Enddatum liegen.", "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // Day and month only, e.g. 1 March to 15 April gives "0103_1504"; the year is not
                // included.
                FileSuffix = $"{StartDate:ddMM}_{EndDate:ddMM}";
            }

            if (CmbProfile.SelectedItem is StammdatenProfil prof)
            {
                SelectedProfileId = prof.Id;
                SelectedProfileName = prof.ProfilName;
            }

            // v10.0.1: Behandler-Auswahl übernehmen (nur wenn Panel sichtbar ist)
            if (PnlPractitioner.Visibility == Visibility.Visible && CmbPractitioner.SelectedItem is string pracSel && !string.IsNullOrWhiteSpace(pracSel))
            {
                // Each practitioner branch prefixes the period suffix, so the practitioner appears
                // before the period in the file name.
                if (string.Equals(pracSel, AllPractitionersLabel, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedPractitioner = "ALL";
                    SelectedPractitionerDisplay = "Alle Behandler";
                }
                else if (string.Equals(pracSel, UnassignedPractitionerLabel, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedPractitioner = "UNASSIGNED";
                    SelectedPractitionerDisplay = UnassignedPractitionerLabel;
                    FileSuffix = $"Ohne_Zuordnung_{FileSuffix}";
                }
                else
                {
                    SelectedPractitioner = pracSel;
                    SelectedPractitionerDisplay = pracSel;
                    // Invalid file-name characters and spaces become underscores, e.g. "A B/C"
                    // becomes "A_B_C", giving a suffix like "A_B_C_2024".
                    var safe = new string(pracSel.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c).ToArray());
                    FileSuffix = $"{safe}_{FileSuffix}";
                }
            }
            else
            {
                // Reached when the panel is hidden (non-ULTRA) or nothing is selected; the suffix
                // is left unprefixed.
                SelectedPractitioner = "ALL";
                SelectedPractitionerDisplay = "Alle Behandler";
            }

            // Anonymisierung lesen. Im Hub gibt es die Checkbox immer; falls aus irgendeinem Grund
            // null, ist der Default true, damit der Export entpersonalisiert.
            IsTaxRedacted = ChkRedactTaxData?.IsChecked ?? true;

            DialogResult = true;
        }
    }
}
