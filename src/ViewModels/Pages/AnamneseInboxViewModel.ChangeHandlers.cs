/*
 * Reacts to changes of the page's observable properties by re-running filters, starting async
 * reloads or switching the active form profile. The handlers are partial methods that the
 * CommunityToolkit source generator calls from property setters. Switching profiles uses shared
 * state (_activeProfileBacking, _isSyncingFormProfile) so that edits to the form configuration are
 * written back to the outgoing profile before the incoming one is applied.
 */
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AnamneseInboxViewModel : ObservableObject
    {
        private static readonly HttpClient _httpClient = new();
        /// <summary>
        /// Four fixed profiles, each with a key, display label, form title and subtitle shown to
        /// the person filling in the form.
        /// </summary>
        private static readonly (string Key, string Label, string FormTitle, string Subtitle)[] HumanProfileDefinitions =
        {
            ("Allgemein", "Allgemein (Erwachsene)", "Gesundheitsfragebogen", "Bitte nehmen Sie sich vor Ihrem Termin kurz Zeit für die folgenden Angaben."),
            ("Kinder", "Kinder & Jugendliche", "Anamnesebogen Kinder & Jugendliche", "Bitte füllen Sie diesen Bogen vor dem ersten Termin für Ihr Kind bzw. gemeinsam aus."),
            ("Schmerz", "Schmerz & Bewegungsapparat", "Anamnesebogen Schmerz & Bewegungsapparat", "Schwerpunkt auf aktuellem Beschwerdeverlauf, Lokalisation, Auslösern und Beweglichkeit."),
            ("Psyche", "Psychotherapie & Stress", "Anamnesebogen Psyche, Schlaf & Stress", "Vertrauliche Vorbereitung für Ihr Gespräch zu Belastungen, Schlaf, Umfeld und Ressourcen.")
        };
        /// <summary>
        /// The generator turns these fields into public HasOpenTreatments and OpenTreatmentsCount
        /// properties that raise change notifications.
        /// </summary>
        [ObservableProperty]
        private bool _hasOpenTreatments;
        [ObservableProperty]
        private int _openTreatmentsCount;

        partial void OnShowInactiveCompanionsChanged(bool value)
        {
            ApplyCompanionFilter();
        }

        partial void OnCompanionSearchTextChanged(string value)
        {
            ApplyCompanionFilter();
        }

        partial void OnShowSignedContractsChanged(bool value)
        {
            // The task is discarded, so the setter returns before loading finishes.
            _ = LoadContractsAsync();
        }

        partial void OnSelectedInboxItemChanged(WebAnamneseDto? value)
        {
            // Passes the new item directly rather than re-reading the property, so the rebuild
            // works on the item that triggered this change.
            _ = RebuildSelectedInboxDynamicViewAsync(value);
        }

        partial void OnSelectedFormProfileChanged(AnamneseFormProfileModel? value)
        {
            // Raised before the guard so the dependent property updates even during a programmatic
            // sync.
            OnPropertyChanged(nameof(IsSpecificProfileSelected));

            // While syncing, the profile is set from code, so the save and apply steps below are
            // skipped.
            if (_isSyncingFormProfile)
                return;

            // Must run before applying the new profile, which overwrites FormConfig, or unsaved
            // edits to the old profile would be lost.
            PersistFormConfigToProfile(_activeProfileBacking);

            foreach (var profile in FormConfig.FormProfiles)
                profile.IsSelected = ReferenceEquals(profile, value);

            _activeProfileBacking = value;
            ApplyProfileToFormConfig(value);
        }

        partial void OnOpenTreatmentSearchTextChanged(string value)
        {
            ApplyOpenTreatmentFilter();
        }
    }
}
