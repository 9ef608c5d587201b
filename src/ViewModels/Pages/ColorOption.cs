/*
 * Named color entry pairing a display name with a hex string, both starting empty.
 */
namespace PraxismanagerV2.ViewModels.Pages;

public class ColorOption
{
    public string Name { get; set; } = string.Empty;
    public string Hex { get; set; } = string.Empty;
}
