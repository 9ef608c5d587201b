/*
 * Named theme color preset whose Hex defaults to #10B981; both values are fixed after
 * initialization.
 */
namespace PraxismanagerV2.ViewModels.Pages;

public class ThemeColorPreset
{
    public string Hex { get; init; } = "#10B981";
    public string Name { get; init; } = string.Empty;
}
