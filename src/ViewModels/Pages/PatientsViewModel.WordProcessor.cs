/*
 * Holds the billing line item used while editing, whose total updates as its inputs change, plus
 * plain data classes for storing a treatment with its positions. It also provides a one-way
 * converter that shows stored file names without their extension, and a selectable color chip for
 * filtering documents by tag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Views.Windows;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.ViewModels.Pages;

/// <summary>
/// Editable billing line. Gesamt is computed, so the price, quantity and factor setters raise its
/// change notification to refresh bound totals, e.g. 10 × 2 × 1.5 = 30.
/// </summary>
public class BehandlungPosition : ObservableObject
{
    private string _ziffer = string.Empty;
    public string Ziffer { get => _ziffer; set => SetProperty(ref _ziffer, value); }
    
    private string _leistungText = string.Empty;
    public string LeistungText { get => _leistungText; set => SetProperty(ref _leistungText, value); }
    
    private decimal _einzelpreis;
    public decimal Einzelpreis { get => _einzelpreis; set { SetProperty(ref _einzelpreis, value); OnPropertyChanged(nameof(Gesamt)); } }
    
    /// <summary>
    /// Quantity and factor start at 1, so a new position totals exactly its unit price.
    /// </summary>
    private decimal _menge = decimal.One;
    public decimal Menge { get => _menge; set { SetProperty(ref _menge, value); OnPropertyChanged(nameof(Gesamt)); } }
    
    private decimal _faktor = decimal.One;
    public decimal Faktor { get => _faktor; set { SetProperty(ref _faktor, value); OnPropertyChanged(nameof(Gesamt)); } }
    
    public decimal Gesamt => Einzelpreis * Menge * Faktor;
}

/// <summary>
/// GesamtBetrag is stored as given and is not recomputed from Positionen. Datum defaults to the
/// creation time.
/// </summary>
public class BehandlungData
{
    public List<BehandlungPositionData> Positionen { get; set; } = new();
    public string Diagnose { get; set; } = string.Empty;
    public string Notizen { get; set; } = string.Empty;
    public DateTime Datum { get; set; } = DateTime.Now;
    public decimal GesamtBetrag { get; set; }
}

/// <summary>
/// Plain mirror of BehandlungPosition without change notifications and without a computed total.
/// </summary>
public class BehandlungPositionData
{
    public string Ziffer { get; set; } = string.Empty;
    public string LeistungText { get; set; } = string.Empty;
    public decimal Einzelpreis { get; set; }
    public decimal Menge { get; set; } = decimal.One;
    public decimal Faktor { get; set; } = decimal.One;
}

/// <summary>
/// Non-string values pass through unchanged. ConvertBack throws, so bindings must be one-way.
/// </summary>
public class RemoveExtensionConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is string fileName)
            return PraxismanagerV2.Helpers.CloudDocumentNoteHelper.ExtractDisplayFileName(fileName, stripExtension: true);
        return value;
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

public partial class DocumentColorFilterChip : ObservableObject
{
    public string Key { get; set; } = string.Empty;   // "ALL" oder Tag-Name
    public string Label { get; set; } = string.Empty;
    public string ColorHex { get; set; } = "#64748B";  // für Dropdown-Punkt
    public Brush DotBrush { get; set; } = Brushes.SlateGray;
    /// <summary>
    /// The "ALL" key is matched case-insensitively and marks the chip that hides its color dot.
    /// </summary>
    public bool IsAll => string.Equals(Key, "ALL", StringComparison.OrdinalIgnoreCase);
    public Visibility DotVisibility => IsAll ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The toolkit generates an IsSelected property with change notification from this field.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
