/*
 * Plain data holder for a card's grid column, start and end in hours, and its lane out of Lanes,
 * which defaults to one.
 */
namespace PraxismanagerV2.Views.Controls.Calendar;

/// <summary>Position einer Terminkarte im Kalendergitter.</summary>
public sealed class CalCardPlacement
{
    public int Column { get; set; }

    public double StartHours { get; set; }

    public double EndHours { get; set; }

    public int Lane { get; set; }

    public int Lanes { get; set; } = 1;
}
