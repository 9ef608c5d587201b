using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class SettingsViewModel
    {
        /// <summary>
        /// Crop of document previews to a page format: 0 = off, 1 = A4, 2 = A5.
        /// </summary>
        public int SourceCropFormat { get; set; }

        /// <summary>
        /// The settings as the program holds them (the one SettingsViewModel of the DI container).
        /// </summary>
        public static SettingsViewModel LoadPersisted() => App.Services.GetRequiredService<SettingsViewModel>();
    }
}
