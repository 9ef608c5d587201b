/*
 * Observable form setting in which timeline display starts switched on.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.Core.Models;

public partial class FormSettingsModel : ObservableObject
{
    [ObservableProperty]
    private bool _showTimeline = true;
}
