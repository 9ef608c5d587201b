/*
 * Pairs a display label with practice settings; neither property starts out null.
 */
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Views.Windows
{
    public class ProfileDropdownItem
    {
        public string DisplayName { get; set; } = string.Empty;
        public PracticeSettingsModel PraxisModel { get; set; } = new PracticeSettingsModel();
    }
}
