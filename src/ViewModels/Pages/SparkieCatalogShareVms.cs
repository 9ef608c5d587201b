/*
 * Two observable row models for a catalog-sharing view: one wraps a user and derives its display
 * texts, the other holds a fee chain or a single fee code with two display lines. Both expose a
 * generated IsSelected property that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages
{
    /// <summary>Zeile in der „Kollegen“-Liste der Katalog-Teilen-Ansicht.</summary>
    public partial class CatalogShareUserVm : ObservableObject
    {
        public UserEntity User { get; set; } = new();

        /// <summary>
        /// Falls back to Username when ShownName is null, empty or whitespace. Subtitle falls back
        /// from JobTitle to RoleLabel in the same way.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(User.ShownName) ? User.Username : User.ShownName!;
        public string Subtitle => string.IsNullOrWhiteSpace(User.JobTitle) ? User.RoleLabel : User.JobTitle!;
        public string Initials => User.Initials;

        [ObservableProperty]
        private bool _isSelected;
    }

    /// <summary>Eine Gebührenkette oder eine einzelne Gebührenziffer in der Katalog-Teilen-Ansicht.</summary>
    public partial class CatalogShareEntryVm : ObservableObject
    {
        public InvoiceTemplate? Chain { get; set; }
        public GebuehCode? Service { get; set; }
        public string PrimaryText { get; set; } = string.Empty;
        public string SecondaryText { get; set; } = string.Empty;

        [ObservableProperty]
        private bool _isSelected;
    }
}
