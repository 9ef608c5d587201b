/*
 * Holds a license check result; the lowercase and snake_case property names let a default JSON
 * mapping match keys spelled exactly the same. Text fields start empty.
 */
namespace PraxismanagerV2.ViewModels.Pages;

public class LicenseApiResponse
{
    public bool valid { get; set; }
    
    public string tier { get; set; } = string.Empty;
    
    public string expires_at { get; set; } = string.Empty;
    
    public string message { get; set; } = string.Empty;
    
    public string order_id { get; set; } = string.Empty;
}
