/*
 * Workstation list row; CanRemove is the negation of IsCurrent, so the current machine is never
 * offered for removal.
 */
namespace PraxismanagerV2.ViewModels.Pages;

public class WorkstationItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string LastSeenText { get; set; } = string.Empty;
    public bool IsCurrent { get; set; }
    public bool CanRemove => !IsCurrent;
}
