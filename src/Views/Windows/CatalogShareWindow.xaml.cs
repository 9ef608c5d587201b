/*
 * Builds a dialog that shares either the user's invoice templates (chains) or their custom fee
 * codes with colleagues, and sends the selection through CatalogShareService. The constructor
 * picks the mode from shareType. It then fills _allItems with entry view models and their default
 * selection, copies them into the bound filtered list, and starts loading active colleagues in the
 * background. Selection flags live on the entry objects, so filtering only changes which entries
 * are shown, while sending reads the full list. After closing, the caller reads SentCount and
 * RecipientSummary, and DialogResult is true only when at least one share was sent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Views.Windows
{
    /// <summary>
    /// Dialog zum Teilen eigener Leistungen bzw. Leistungsketten mit Mitarbeitern.
    /// Liefert ueber <see cref="SentCount"/> und <see cref="RecipientSummary"/> ein
    /// Feedback fuer den aufrufenden Bereich.
    /// </summary>
    public partial class CatalogShareWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Only the exact value "chain" selects template mode; every other value, including null,
        /// falls into the custom-service branch.
        /// </summary>
        private readonly string _shareType;
        /// <summary>
        /// Master list of every entry; it is filled once in the constructor and is the source for
        /// filtering and for sending.
        /// </summary>
        private readonly List<CatalogShareEntryVm> _allItems = new List<CatalogShareEntryVm>();
        /// <summary>
        /// Bound to LbShareItems and rebuilt on each filter change; it holds the same instances as
        /// _allItems, so ticking an entry here updates the master list too.
        /// </summary>
        private readonly ObservableCollection<CatalogShareEntryVm> _filteredItems = new ObservableCollection<CatalogShareEntryVm>();
        private readonly ObservableCollection<CatalogShareUserVm> _users = new ObservableCollection<CatalogShareUserVm>();

        public int SentCount { get; private set; }
        public string RecipientSummary { get; private set; } = string.Empty;

        public CatalogShareWindow(string shareType,
            IEnumerable<InvoiceTemplate> chains, InvoiceTemplate? preselectedChain,
            IEnumerable<GebuehCode> services, GebuehCode? preselectedService)
        {
            InitializeComponent();

            // The main window becomes the owner only when it exists and is not this window, since
            // a window cannot own itself.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
            {
                this.Owner = Application.Current.MainWindow;
            }

            _shareType = shareType;

            LbShareItems.ItemsSource = _filteredItems;
            LbUsers.ItemsSource = _users;

            if (_shareType == "chain")
            {
                this.Title = "Leistungsketten mit Mitarbeitern teilen";
                TxtDialogTitle.Text = "Leistungsketten mit Mitarbeitern teilen";
                TxtDialogSubtitle.Text = "Wähle die Leistungskette(n) und die Mitarbeiter aus. Der Mitarbeiter erhält eine Anfrage über die Glocke (Ja / Nein).";
                TxtItemsHeader.Text = "1. Leistungsketten auswählen";

                foreach (var chain in chains ?? Enumerable.Empty<InvoiceTemplate>())
                {
                    // A null Items list yields 0 positions and a 0 sum; otherwise the sum is price
                    // times factor times quantity, e.g. items (10, 2.3, 1) and (5, 1, 2) give 23 +
                    // 10 = 33.00 €.
                    int positions = chain.Items?.Count ?? 0;
                    decimal sum = chain.Items?.Sum(i => i.Preis * i.Faktor * i.Menge) ?? 0m;
                    // Matching by non-empty Id as well as by reference lets a different object
                    // representing the same chain still count as preselected.
                    bool isSel = preselectedChain != null
                                 && (ReferenceEquals(chain, preselectedChain)
                                     || (!string.IsNullOrEmpty(chain.Id) && chain.Id == preselectedChain.Id));
                    _allItems.Add(new CatalogShareEntryVm
                    {
                        IsSelected = isSel,
                        PrimaryText = string.IsNullOrWhiteSpace(chain.Name) ? "Unbenannte Kette" : chain.Name!,
                        SecondaryText = $"{positions} Position(en) · {sum:N2} €",
                        Chain = chain
                    });
                }

                // If no chain matched the preselection, the first one is ticked so the dialog
                // opens with a usable default; the service branch has no such fallback.
                if (_allItems.Count > 0 && !_allItems.Any(i => i.IsSelected))
                {
                    _allItems[0].IsSelected = true;
                }
            }
            else
            {
                this.Title = "Eigene Leistungen mit Mitarbeitern teilen";
                TxtDialogTitle.Text = "Eigene Leistungen mit Mitarbeitern teilen";
                TxtDialogSubtitle.Text = "Markiere einzelne oder alle eigenen Leistungen und wähle die Mitarbeiter aus, die sie über die Glocke annehmen sollen.";
                TxtItemsHeader.Text = "1. Eigene Leistungen markieren";

                // Only codes flagged IsCustom are offered; an empty result leaves the list empty.
                var custom = (services ?? Enumerable.Empty<GebuehCode>()).Where(s => s.IsCustom).ToList();
                bool anyPreselected = custom.Any(s => s.IsSelected);
                foreach (var s in custom)
                {
                    // If any custom service already carries IsSelected from the caller, those
                    // flags win and preselectedService is ignored; otherwise only the preselected
                    // service is ticked, matched by reference or by non-zero Id.
                    bool isSel = anyPreselected
                        ? s.IsSelected
                        : (preselectedService != null && (ReferenceEquals(s, preselectedService)
                            || (s.Id != 0 && s.Id == preselectedService.Id)));
                    string zifferTxt = string.IsNullOrWhiteSpace(s.Ziffer) ? "–" : s.Ziffer;
                    _allItems.Add(new CatalogShareEntryVm
                    {
                        IsSelected = isSel,
                        PrimaryText = zifferTxt + " · " + s.Leistung,
                        SecondaryText = $"Standard-Faktor: {s.Faktor:0.0} · Betrag: {s.Betrag:N2} €",
                        Service = s
                    });
                }
            }

            ApplyItemFilter();
            // Not awaited, so the constructor returns while users load and the user list fills in
            // later.
            LoadTeamUsersAsync();
        }

        private async System.Threading.Tasks.Task LoadTeamUsersAsync()
        {
            try
            {
                // Without a resolvable database service the method returns early, leaving the user
                // list empty and the hint at its default visibility.
                var db = App.Services?.GetService(typeof(IDatabaseService)) as IDatabaseService;
                if (db == null) return;
                var users = await db.GetAllUsersAsync();
                var myId = AppSession.CurrentUser?.Id ?? string.Empty;
                var myName = AppSession.CurrentUser?.Username ?? string.Empty;
                // Keeps active users except the current one, compared by Id or by username,
                // case-insensitively; a blank own Id or name disables that part of the check.
                var list = users
                    .Where(u => u.IsActive)
                    .Where(u => (string.IsNullOrWhiteSpace(myId) || !string.Equals(u.Id, myId, StringComparison.OrdinalIgnoreCase))
                                && (string.IsNullOrWhiteSpace(myName) || !string.Equals(u.Username, myName, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(u => u.ShownName)
                    .ToList();

                _users.Clear();
                foreach (var u in list)
                {
                    // A colleague is preselected only when exactly one candidate exists.
                    _users.Add(new CatalogShareUserVm { User = u, IsSelected = list.Count == 1 });
                }
                TxtNoUsersHint.Visibility = _users.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
            }
        }

        private void ApplyItemFilter()
        {
            // A null filter text is treated as empty, and surrounding spaces are ignored.
            var q = (TxtFilterItems.Text ?? string.Empty).Trim();
            _filteredItems.Clear();
            IEnumerable<CatalogShareEntryVm> src = _allItems;
            // Matches case-insensitively as a substring of either line, so a search on the amount
            // text also works; an empty query shows everything.
            if (!string.IsNullOrWhiteSpace(q))
            {
                src = src.Where(i =>
                    i.PrimaryText.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || i.SecondaryText.Contains(q, StringComparison.OrdinalIgnoreCase));
            }
            foreach (var item in src)
            {
                _filteredItems.Add(item);
            }
        }

        private void TxtFilterItems_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyItemFilter();
        }

        /// <summary>
        /// Ticks only the entries currently visible under the filter.
        /// </summary>
        private void BtnSelectAllItems_Click(object sender, RoutedEventArgs e)
        {
            foreach (var i in _filteredItems)
            {
                i.IsSelected = true;
            }
        }

        /// <summary>
        /// Unlike select-all, this clears every entry, including ones hidden by the filter.
        /// </summary>
        private void BtnDeselectAllItems_Click(object sender, RoutedEventArgs e)
        {
            foreach (var i in _allItems)
            {
                i.IsSelected = false;
            }
        }

        private void BtnToggleAllUsers_Click(object sender, RoutedEventArgs e)
        {
            // If any user is unticked, all become ticked; if all are already ticked, all are
            // cleared.
            bool newState = _users.Any(u => !u.IsSelected);
            foreach (var u in _users)
            {
                u.IsSelected = newState;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private async void BtnShareNow_Click(object sender, RoutedEventArgs e)
        {
            // Reads from _allItems, so entries ticked earlier but now hidden by the filter are
            // still sent.
            var selectedItems = _allItems.Where(i => i.IsSelected).ToList();
            if (selectedItems.Count == 0)
            {
                AppDialog.Show(
                    _shareType == "chain"
                        ? "Bitte wähle mindestens eine Leistungskette zum Teilen aus."
                        : "Bitte markiere mindestens eine eigene Leistung zum Teilen.",
                    "Auswahl fehlt", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectedUsers = _users.Where(u => u.IsSelected).Select(u => u.User).ToList();
            if (selectedUsers.Count == 0)
            {
                AppDialog.Show("Bitte wähle mindestens einen Mitarbeiter aus, mit dem du teilen möchtest.",
                    "Mitarbeiter auswählen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabled while the send is awaited so a second click cannot start a duplicate send.
            BtnShareNow.IsEnabled = false;
            try
            {
                if (_shareType == "chain")
                {
                    // Entries without a chain are skipped, so only real templates reach the
                    // service.
                    var chains = selectedItems.Where(i => i.Chain != null).Select(i => i.Chain!).ToList();
                    SentCount = await CatalogShareService.SendShareChainsAsync(chains, selectedUsers);
                }
                else
                {
                    var services = selectedItems.Where(i => i.Service != null).Select(i => i.Service!).ToList();
                    SentCount = await CatalogShareService.SendShareServicesAsync(services, selectedUsers);
                }

                // Each recipient appears by ShownName, falling back to Username when the display
                // name is blank.
                RecipientSummary = string.Join(", ", selectedUsers.Select(u =>
                    !string.IsNullOrWhiteSpace(u.ShownName) ? u.ShownName! : u.Username));

                // A service result of zero closes the dialog with a false result so the caller can
                // tell nothing was sent.
                this.DialogResult = SentCount > 0;
                this.Close();
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with its selections intact, so the user can
                // retry.
                AppDialog.Show("Fehler beim Teilen: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and failure alike; after a successful Close this only touches
                // the closed window's button.
                BtnShareNow.IsEnabled = true;
            }
        }
    }
}
