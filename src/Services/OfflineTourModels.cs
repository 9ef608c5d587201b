/*
 * Data objects for travel-fee calculation on tours: one input per appointment with its address,
 * times and stored distance, and one result with distance, fee, split count and text for the
 * invoice.
 */
namespace PraxismanagerV2.Services;

public sealed class OfflineTourAppointmentInput
{
    public string AppointmentId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string PatientId { get; set; } = string.Empty;
    public string PatientName { get; set; } = string.Empty;
    public string VisitLocationName { get; set; } = string.Empty;
    public string VisitAddress { get; set; } = string.Empty;
    public string StartTime { get; set; } = string.Empty;
    public string EndTime { get; set; } = string.Empty;
    /// <summary>
    /// New inputs count as house calls unless set otherwise.
    /// </summary>
    public bool IsHouseCall { get; set; } = true;
    public int DurationMinutes { get; set; }
    public double StoredKm { get; set; }
}

public sealed class OfflineTravelFeeResult
{
    public double OneWayKm { get; set; }
    public bool IsEstimated { get; set; }
    public decimal RecommendedFee { get; set; }
    /// <summary>
    /// Defaults to 1 when the fee is not shared across appointments.
    /// </summary>
    public int SplitCount { get; set; } = 1;
    public string BillingTitle { get; set; } = string.Empty;
    /// <summary>
    /// Explains how the fee was reached, separate from the route lines in TravelDescription.
    /// </summary>
    public string CalculationHint { get; set; } = string.Empty;
    /// <summary>The recommended fee as a double, as the invoice editor reads it.</summary>
    public double Amount => (double)RecommendedFee;
    /// <summary>Route and calculation as text lines separated by '|'.</summary>
    public string TravelDescription { get; set; } = string.Empty;
}
