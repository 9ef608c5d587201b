/*
 * Billing profile choice with an Id and display text, defaulting to the MAIN profile.
 */
namespace PraxismanagerV2.ViewModels.Pages;

public class BillingProfileOption
{
    public string Id { get; set; } = "MAIN";
    public string DisplayName { get; set; } = "Hauptpraxis (Standard)";
}
