/*
 * Gradient choice with a key and a label, both fixed after initialization; the key defaults to
 * "Keiner".
 */
namespace PraxismanagerV2.ViewModels.Pages;

public class GradientOption
{
    public string Key { get; init; } = "Keiner";
    public string Label { get; init; } = string.Empty;
}
