/*
 * Plain data holder that pairs a display name and a main flag with a StammdatenProfil instance.
 */
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Views.Windows
{
    public class EditorProfileDropdownItem
    {
        public string DisplayName { get; set; } = string.Empty;
        public bool IsMain { get; set; }
        public StammdatenProfil ProfilModel { get; set; }
    }
}
