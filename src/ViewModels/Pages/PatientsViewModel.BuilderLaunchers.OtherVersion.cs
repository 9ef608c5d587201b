/*
 * Opens the treatment-plan builder and the prescription builder for a patient as modeless windows.
 * Both methods follow the same path: reuse a matching open window, otherwise load categories from
 * _firebaseService, build the window with a view model from App.Services, register it with a
 * parent window, size and center it, then show it. Once it closes, the patient's data and
 * medications are reloaded only if that patient is still selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        /// <summary>
        /// Oeffnet den "Neuer Therapieplan"-Builder fuer einen Patienten.
        /// <paramref name="preselectBefundIds"/> werden vorab ausgewaehlt.
        /// <paramref name="onClosedExtra"/> ermoeglicht Zusatz-Aktionen nach dem Reload.
        /// </summary>
        private async Task OpenPlanBuilderAsync(string patientId,
            PatientNoteEntity? existingPlan,
            IEnumerable<string>? preselectBefundIds,
            Func<PlanBuilderWindow, Task>? onClosedExtra)
        {
            // An empty id returns without opening anything.
            if (string.IsNullOrEmpty(patientId)) return;

            // Nur ein Plan-Builder pro Patient offen, nicht zwei parallel.
            var existing = System.Windows.Application.Current.Windows
                .OfType<PlanBuilderWindow>()
                .FirstOrDefault(w => string.Equals(w.PatientId, patientId, StringComparison.OrdinalIgnoreCase)
                                     && (existingPlan == null || string.Equals(w.ExistingNoteId, existingPlan.Id, StringComparison.OrdinalIgnoreCase)));
            // With no existingPlan, any plan builder for this patient matches, whatever note it
            // edits. With an existingPlan, only the window on that note id matches, compared
            // case-insensitively.
            if (existing != null)
            {
                existing.Activate();
                return;
            }

            var allCats = await _firebaseService.GetCategoriesAsync();
            // The view model is null if the service is missing or of another type. openInEditMode
            // is true exactly when an existingPlan is given.
            var builder = new PlanBuilderWindow(patientId, allCats,
                root: App.Services.GetService(typeof(PraxismanagerV2.ViewModels.Windows.PlanBuilderViewModel)) as PraxismanagerV2.ViewModels.Windows.PlanBuilderViewModel,
                preselectBefundIds: preselectBefundIds,
                openInEditMode: existingPlan != null);
            Window parentWindow = Application.Current.MainWindow;
            // If MainWindow is unusable, the parent falls back to the first other open window,
            // which may be null.
            if (parentWindow == null || parentWindow == builder) parentWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w != builder);

            WindowAttachedLauncher.Register(Application.Current, parentWindow, builder);

            // Manual placement lets the fitting and centering below decide the position.
            builder.WindowStartupLocation = WindowStartupLocation.Manual;
            WpfVisualTreeNavigation.FitWindowToWorkArea(builder);
            builder.Closed += async (_, _) =>
            {
                // Unlike the window lookup, this id check is case-sensitive.
                if (SelectedPatient?.Id == patientId)
                {
                    // Data is reloaded before medications, one after the other.
                    await LoadPatientDataAsync(patientId);
                    await LoadMedicationsAsync(patientId);
                }

                // The extra callback runs after any reload, and also when another patient is now
                // selected.
                if (onClosedExtra != null)
                    await onClosedExtra(builder);
            };
            WpfVisualTreeNavigation.CenterWindowOnOwner(builder);
            // Show does not block, so the method returns while the builder stays open.
            builder.Show();
        }

        /// <summary>Oeffnet den freien Rezept-Builder fuer einen Patienten (neu oder Bearbeiten).</summary>
        private async Task OpenRezeptBuilderAsync(string patientId, PatientNoteEntity? existingPlan)
        {
            if (string.IsNullOrEmpty(patientId)) return;

            // Unlike the plan builder, a request with no existingPlan matches only a window with
            // an empty ExistingNoteId. A new prescription therefore never reuses a window that is
            // editing a note.
            var existing = System.Windows.Application.Current.Windows
                .OfType<RezeptBuilderWindow>()
                .FirstOrDefault(w => string.Equals(w.PatientId, patientId, StringComparison.OrdinalIgnoreCase)
                                     && (existingPlan == null ? string.IsNullOrEmpty(w.ExistingNoteId)
                                                              : string.Equals(w.ExistingNoteId, existingPlan.Id, StringComparison.OrdinalIgnoreCase)));
            if (existing != null) { existing.Activate(); return; }

            var allCats = await _firebaseService.GetCategoriesAsync();
            var builder = new RezeptBuilderWindow(patientId, allCats,
                root: App.Services.GetService(typeof(PraxismanagerV2.ViewModels.Windows.RezeptBuilderViewModel)) as PraxismanagerV2.ViewModels.Windows.RezeptBuilderViewModel);
            Window parentWindow = Application.Current.MainWindow;
            if (parentWindow == null || parentWindow == builder)
                parentWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w != builder);

            WindowAttachedLauncher.Register(Application.Current, parentWindow, builder);
            builder.WindowStartupLocation = WindowStartupLocation.Manual;
            WpfVisualTreeNavigation.FitWindowToWorkArea(builder);
            // This handler has no extra callback; it only reloads.
            builder.Closed += async (_, _) =>
            {
                if (SelectedPatient?.Id == patientId)
                {
                    await LoadPatientDataAsync(patientId);
                    await LoadMedicationsAsync(patientId);
                }
            };

            WpfVisualTreeNavigation.CenterWindowOnOwner(builder);
            builder.Show();
        }
    }
}
