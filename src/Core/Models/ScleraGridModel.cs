namespace PraxismanagerV2.Core.Models;

// Eight areas of the localisation grid: a label (e.g. "Oz: ...") and the recorded findings.
public class ScleraGridModel
{
    /// <summary>
    /// Each label and each findings text may be null. Nothing here fills or checks them, so an area
    /// never set reads as null.
    /// </summary>
    public string? Area1Label { get; set; }
    public string? Area1Data { get; set; }
    public string? Area2Label { get; set; }
    public string? Area2Data { get; set; }
    public string? Area3Label { get; set; }
    public string? Area3Data { get; set; }
    public string? Area4Label { get; set; }
    public string? Area4Data { get; set; }
    public string? Area5Label { get; set; }
    public string? Area5Data { get; set; }
    public string? Area6Label { get; set; }
    public string? Area6Data { get; set; }
    public string? Area7Label { get; set; }
    public string? Area7Data { get; set; }
    public string? Area8Label { get; set; }
    public string? Area8Data { get; set; }
}
