/*
 * Holds a named color preset as a display name and a hex color string.
 */
namespace PraxismanagerV2.ViewModels
{
    public class ColorPreset
    {
        public string Name { get; set; } = string.Empty;
        public string Hex { get; set; } = string.Empty;
    }
}
