namespace PraxismanagerV2.ViewModels.Pages;

/// <summary>
/// A service offered as course template in the appointment editor: from the fee catalogue, the
/// online portal or the practice's own services.
/// </summary>
public class CourseCatalogOption
{
    public string Title { get; set; } = string.Empty;
    public string Ziffer { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>Where the option comes from, e.g. "Online-Portal" or "Leistung".</summary>
    public string SourceTag { get; set; } = string.Empty;
    public bool IsCustom { get; set; }
    public string DisplayName { get; set; } = string.Empty;

    public override string ToString() => DisplayName;
}
