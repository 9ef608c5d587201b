/*
 * Groups permission rows under a title and icon; Items is get-only, so rows are added in place and
 * bound lists update.
 */
using System.Collections.ObjectModel;
namespace PraxismanagerV2.ViewModels.Pages;

public class PermissionGroupViewModel
{
    public string Title { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
    public ObservableCollection<PermissionItemViewModel> Items { get; } = [];
}
