namespace PraxismanagerV2.Core.Models;

/// <summary>
/// One line of a printed course participant list.
/// </summary>
public class CourseParticipantPrintRow
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Contact { get; set; } = string.Empty;
    public string Attendance { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
    public bool IsPaid { get; set; }
    public string Notes { get; set; } = string.Empty;
}
