/*
 * Holds part of the inbox page's view-model state, plus a command that discards a patient's cached
 * open treatment after a Yes/No confirmation. The command deletes the patient's notes of category
 * "OffeneBehandlung", reloads the open-treatment list, refreshes the patients page if it shows the
 * same patient, and then shows a snackbar. The observable fields cover the companion, contract,
 * web-anamnesis, pending and open-treatment views, each with a tab header that starts at a count
 * of zero.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui.Controls;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AnamneseInboxViewModel : ObservableObject
    {
        [RelayCommand]
        private async Task DeleteOpenTreatmentAsync(OpenTreatmentOverviewItem item)
        {
            // A null parameter falls back to the currently selected open treatment; if that is
            // also null, the command does nothing.
            if (item == null) item = SelectedOpenTreatmentItem;
            if (item == null) return;

            var result = AppDialog.Show(
                $"Möchtest du die zwischengespeicherte offene Behandlung für „{item.PatientName}“ vom {item.TreatmentDate:dd.MM.yyyy} wirklich verwerfen und löschen?",
                "Offene Behandlung verwerfen",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            // Any answer other than Yes cancels before anything is deleted.
            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                var notes = await _db.GetNotesForPatientAsync(item.PatientId);
                // Every note of this category for the patient is removed, not just one, so all
                // cached open treatments of that patient go at once; the category match is an
                // exact string comparison.
                foreach (var n in notes.Where(x => x.Kategorie == "OffeneBehandlung"))
                    await _db.DeletePatientNoteAsync(n);

                // Reloading after the deletions lets the list drop the discarded entry.
                await LoadOpenTreatmentsAsync();

                // With no service provider or no registered PatientsViewModel, this is null and
                // the refresh is skipped.
                var patientsVm = App.Services?.GetService<PatientsViewModel>();
                if (patientsVm?.SelectedPatient != null && patientsVm.SelectedPatient.Id == item.PatientId)
                {
                    // Only reloaded when the patients page is showing this same patient, so its
                    // data no longer contains the deleted notes.
                    await patientsVm.LoadDataCommand.ExecuteAsync(null);
                }

                _snackbar.Show("Verworfen",
                    $"Die offene Behandlung für {item.PatientName} wurde entfernt.",
                    Wpf.Ui.Controls.ControlAppearance.Info,
                    new SymbolIcon(SymbolRegular.DeleteDismiss24),
                    TimeSpan.FromSeconds(3));
            }
            catch { }
        }

        /// <summary>Aktuell ausgewählter Datensatz im Companion-Overview.</summary>
        [ObservableProperty]
        private CompanionOverviewItem? _selectedCompanionItem;

        /// <summary>
        /// The count in parentheses starts at zero.
        /// </summary>
        [ObservableProperty]
        private string _companionTabHeader = "📱 Companion-Anmeldelink öffnen (0)";

        [ObservableProperty]
        private bool _companionsEmpty;

        /// <summary>True = unterzeichnete Verträge auch anzeigen (Default: nur Offene).</summary>
        [ObservableProperty]
        private bool _showSignedContracts;

        [ObservableProperty]
        private string _contractTabHeader = "📋 Einwilligungserklärungen (0)";

        [ObservableProperty]
        private bool _contractsEmpty;

        [ObservableProperty]
        private ObservableCollection<WebAnamneseDto> _inboxItems = new();

        [ObservableProperty]
        private ObservableCollection<PendingAnamneseModel> _pendingItems = new();

        [ObservableProperty]
        private WebAnamneseDto? _selectedInboxItem;

        [ObservableProperty]
        private ObservableCollection<DynamicCategoryItem> _selectedInboxDynamicView = new();

        [ObservableProperty]
        private bool _hasSelectedInboxMasterDataMismatch;

        [ObservableProperty]
        private AnamneseFormProfileModel? _selectedFormProfile;

        // ── Offene Behandlungen Tab ───────────────────────────────────────────

        [ObservableProperty]
        private ObservableCollection<OpenTreatmentOverviewItem> _openTreatmentItems = new();

        [ObservableProperty]
        private OpenTreatmentOverviewItem? _selectedOpenTreatmentItem;

        /// <summary>
        /// Follows the same header pattern, with the open-treatment count in parentheses.
        /// </summary>
        [ObservableProperty]
        private string _treatmentTabHeader = "🦷 Offene Behandlungsübergaben (0)";

        [ObservableProperty]
        private bool _openTreatmentsEmpty;
    }
}
