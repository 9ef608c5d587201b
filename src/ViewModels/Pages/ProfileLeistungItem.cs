/*
 * One service row of a billing profile, with code, name, standard price and custom flag as
 * observable properties. CustomPrice is written by hand so that a real change first raises
 * property notification and then calls the OnCustomPriceChanged callback with the new value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class ProfileLeistungItem : ObservableObject
{
    [ObservableProperty] private string _ziffer = string.Empty;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private decimal _standardPreis;
    [ObservableProperty] private bool _isCustom;

    private decimal? _customPrice;
    public decimal? CustomPrice
    {
        get => _customPrice;
        set
        {
            // SetProperty returns false when the value is unchanged, so 12.50 to 12.50 calls
            // nothing, while null to 12.50 notifies and calls back.
            if (SetProperty(ref _customPrice, value))
            {
                OnCustomPriceChanged?.Invoke(this, value);
            }
        }
    }

    /// <summary>
    /// A single assignable delegate rather than an event: assigning replaces any earlier handler,
    /// and null means no callback.
    /// </summary>
    public Action<ProfileLeistungItem, decimal?>? OnCustomPriceChanged { get; set; }
}
