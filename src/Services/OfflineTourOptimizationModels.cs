/*
 * Data shapes for a day's tour plan, written as plain mutable classes with public get/set
 * properties and no behaviour, so every value comes from the code that fills them. An
 * OfflineTourPlanResult holds a list of OfflineTourStop, a list of OfflineTourLeg, an optional
 * OfflineTourReturnLeg and an optional OfflineTourOptimization, which in turn lists
 * OfflineTourSuggestedSlot entries. Strings start as empty strings and lists start as empty lists,
 * so a freshly built object has no null strings or null lists. Only the nullable coordinates and
 * the two optional objects can be null.
 */
using System.Collections.Generic;

namespace PraxismanagerV2.Services;

/// <summary>
/// Every string property defaults to string.Empty, so a stop whose fields were never filled can
/// still be read without null checks on its strings.
/// </summary>
public sealed class OfflineTourStop
{
    public int Order { get; set; }
    public string AppointmentId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string PatientId { get; set; } = string.Empty;
    public string PatientName { get; set; } = string.Empty;
    public string LocationLabel { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string AddressKey { get; set; } = string.Empty;
    public string StartTime { get; set; } = string.Empty;
    public string EndTime { get; set; } = string.Empty;
    public int DurationMinutes { get; set; }
    /// <summary>
    /// Defaults to true, so a stop counts as a house call unless the filling code sets it to false.
    /// </summary>
    public bool IsHouseCall { get; set; } = true;
    public bool GeocodeOk { get; set; }
    public bool IsEstimated { get; set; }
    /// <summary>
    /// Lat and Lon are nullable and stay null until assigned, so consumers must handle a stop that
    /// has no coordinates.
    /// </summary>
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public double StoredKm { get; set; }
    public double LegDistanceKm { get; set; }
    public int LegDurationMin { get; set; }
    public int BufferBeforeMin { get; set; }
    public string GeocodeSource { get; set; } = string.Empty;
    public string LegDistanceSource { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "ok"; no other values are defined here, so the set of allowed statuses is decided
    /// by the code that assigns it.
    /// </summary>
    public string BufferStatus { get; set; } = "ok";
    public double OneWayKmFromPractice { get; set; }
    /// <summary>
    /// Fee values use decimal, unlike the double distances, so sums of money avoid binary
    /// floating-point rounding.
    /// </summary>
    public decimal RecommendedTravelFee { get; set; }
    /// <summary>
    /// Starts at 1 rather than 0, so a stop with no grouping applied still counts itself.
    /// </summary>
    public int SameAddressGroupCount { get; set; } = 1;
    public string BillingTitle { get; set; } = string.Empty;
    public string FeeCalculationHint { get; set; } = string.Empty;
}

public sealed class OfflineTourLeg
{
    public int FromOrder { get; set; }
    public int ToOrder { get; set; }
    public string FromLabel { get; set; } = string.Empty;
    public string ToLabel { get; set; } = string.Empty;
    public double DistanceKm { get; set; }
    public int DurationMin { get; set; }
    public int AvailableGapMin { get; set; }
    public int BufferMin { get; set; }
    /// <summary>
    /// Uses the same "ok" default as the stop's BufferStatus.
    /// </summary>
    public string BufferStatus { get; set; } = "ok";
    public bool IsEstimated { get; set; }
}

public sealed class OfflineTourReturnLeg
{
    public double DistanceKm { get; set; }
    public int DurationMin { get; set; }
    public bool IsEstimated { get; set; }
}

public sealed class OfflineTourSuggestedSlot
{
    public int SuggestedOrder { get; set; }
    public string AppointmentId { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string PatientName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string SuggestedStartTime { get; set; } = string.Empty;
    public string SuggestedEndTime { get; set; } = string.Empty;
    public string CurrentStartTime { get; set; } = string.Empty;
    public string CurrentEndTime { get; set; } = string.Empty;
    public int DriveFromPrevMin { get; set; }
    public bool IsHouseCall { get; set; } = true;
    public bool IsFixedTime { get; set; }
}

public sealed class OfflineTourOptimization
{
    public bool IsBetterThanCurrent { get; set; }
    /// <summary>
    /// Starts as an empty list; nothing here checks that its entries are valid indices into any
    /// stop list.
    /// </summary>
    public List<int> OrderOriginalIndices { get; set; } = new();
    public List<OfflineTourSuggestedSlot> SuggestedSchedule { get; set; } = new();
    public double OptimizedTotalKm { get; set; }
    public int OptimizedTotalMin { get; set; }
    public double SavedKm { get; set; }
    public int SavedMin { get; set; }
    public string SummaryText { get; set; } = string.Empty;
}

public sealed class OfflineTourPlanResult
{
    public string DateIso { get; set; } = string.Empty;
    public string StartAddress { get; set; } = string.Empty;
    public bool StartGeocoded { get; set; }
    public double? StartLat { get; set; }
    public double? StartLon { get; set; }
    public string StartGeoSource { get; set; } = string.Empty;
    public List<OfflineTourStop> Stops { get; set; } = new();
    public List<OfflineTourLeg> Legs { get; set; } = new();
    public int StopCount { get; set; }
    public int HouseCallCount { get; set; }
    public int ConflictCount { get; set; }
    public int TightCount { get; set; }
    public int MissingAddressCount { get; set; }
    public int EstimatedStopsCount { get; set; }
    public double TotalDistanceKm { get; set; }
    public int TotalDriveMinutes { get; set; }
    public decimal TotalRecommendedFees { get; set; }
    /// <summary>
    /// Stays null until set, so consumers must check it before reading its distance or duration.
    /// </summary>
    public OfflineTourReturnLeg? ReturnToStart { get; set; }
    /// <summary>
    /// Stays null when no optimization object has been attached.
    /// </summary>
    public OfflineTourOptimization? Optimization { get; set; }
    public string SummaryNote { get; set; } = string.Empty;
}
