using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.Views.Controls.Calendar;

/// <summary>
/// Editable copy of a room in the "Räume verwalten" overlay; Swatches offers the palette colours.
/// </summary>
public partial class RoomEditItem : ObservableObject
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _colorHex = string.Empty;

    [ObservableProperty]
    private bool _isActive = true;

    /// <summary>Set for a newly added row, so its name box takes the focus once it is loaded.</summary>
    public bool FocusOnLoad { get; set; }

    public IReadOnlyList<RoomSwatch> Swatches { get; }

    public RoomEditItem()
    {
        Swatches = RoomsCalendarView.Palette.Select(p => new RoomSwatch(this, p.Hex, p.Name)).ToList();
    }
}

/// <summary>One palette colour button of a room row; Owner is the row it colours.</summary>
public sealed record RoomSwatch(RoomEditItem Owner, string Hex, string Name);
