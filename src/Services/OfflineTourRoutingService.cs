using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services;

/// <summary>
/// Addresses and travel fees of house calls, worked out without any routing server: the distance
/// is the one stored on the patient or the appointment.
/// </summary>
public static class OfflineTourRoutingService
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>"Street No, PLZ City" from the patient's address fields; empty parts are left out.</summary>
    public static string BuildPatientAddress(PatientEntity? patient)
    {
        if (patient == null) return string.Empty;
        var street = string.Join(" ", new[] { patient.Strasse, patient.Hausnummer }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
        var city = string.Join(" ", new[] { patient.PLZ, patient.Ort }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
        return string.Join(", ", new[] { street, city }.Where(s => s.Length > 0));
    }

    /// <summary>
    /// Where a tour starts: the address of the given practice location, else the travel start
    /// address of the settings, else the practice address.
    /// </summary>
    public static string GetEffectiveStartAddress(PracticeSettingsModel? praxis, string? locationId)
    {
        if (praxis == null) return string.Empty;
        if (!string.IsNullOrWhiteSpace(locationId))
        {
            var location = praxis.Locations?.FirstOrDefault(l => string.Equals(l.Id, locationId, StringComparison.Ordinal));
            if (location != null && !string.IsNullOrWhiteSpace(location.DisplayAddress))
                return location.DisplayAddress;
        }
        if (!string.IsNullOrWhiteSpace(praxis.TravelStartAddress))
            return praxis.TravelStartAddress.Trim();
        return string.Join(", ", new[] { praxis.Strasse, praxis.PlzOrt }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
    }

    /// <summary>
    /// A key under which two spellings of one address compare equal: lower case, "straße" as
    /// "str", no punctuation, single blanks.
    /// </summary>
    public static string NormalizeAddressKey(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return string.Empty;
        var key = address.Trim().ToLowerInvariant().Replace("ß", "ss");
        key = Regex.Replace(key, @"strasse\b|str\.", "str");
        key = Regex.Replace(key, @"[^\p{L}\p{N}]+", " ");
        return key.Trim();
    }

    /// <summary>
    /// The travel fee of one visit: base fee plus rate per km over the free kilometres, both ways
    /// when so set, shared among the visits at the same address that day.
    /// </summary>
    public static OfflineTravelFeeResult CalculateTravelFeeForVisit(PracticeSettingsModel praxis, string? visitAddress, double oneWayKm, int sameAddressCount, string? startAddressOverride = null)
    {
        var result = new OfflineTravelFeeResult { SplitCount = Math.Max(1, sameAddressCount) };
        var start = !string.IsNullOrWhiteSpace(startAddressOverride) ? startAddressOverride.Trim() : GetEffectiveStartAddress(praxis, null);

        if (oneWayKm <= 0)
        {
            if (!string.IsNullOrWhiteSpace(visitAddress) && !string.IsNullOrEmpty(start)
                && NormalizeAddressKey(visitAddress) == NormalizeAddressKey(start))
            {
                result.CalculationHint = "Der Besuchsort ist die Startadresse: keine Anfahrt.";
            }
            else
            {
                result.CalculationHint = "Keine Entfernung hinterlegt: bitte die Kilometer beim Patienten oder am Termin eintragen.";
            }
            result.TravelDescription = result.CalculationHint;
            return result;
        }

        result.OneWayKm = Math.Round(oneWayKm, 1);
        decimal billedKm = (decimal)oneWayKm * (praxis.TravelChargeBothWays ? 2 : 1);
        decimal chargeableKm = Math.Max(0m, billedKm - praxis.TravelFreeKm);
        decimal fee = praxis.TravelBaseFee + chargeableKm * praxis.TravelRatePerKm;
        if (result.SplitCount > 1) fee /= result.SplitCount;
        result.RecommendedFee = Math.Round(fee, 2, MidpointRounding.AwayFromZero);

        var template = string.IsNullOrWhiteSpace(praxis.TravelBillingTextTemplate) ? "Wegegeld / Anfahrt ({KM} km)" : praxis.TravelBillingTextTemplate;
        result.BillingTitle = template.Replace("{KM}", result.OneWayKm.ToString("0.0", De));
        result.CalculationHint = string.Format(De, "{0:0.0} km einfach{1}, davon {2:0.0} km berechnet × {3:0.00} € + {4:0.00} € Grundgebühr{5} = {6:0.00} €",
            result.OneWayKm,
            praxis.TravelChargeBothWays ? " (Hin- und Rückweg)" : string.Empty,
            chargeableKm,
            praxis.TravelRatePerKm,
            praxis.TravelBaseFee,
            result.SplitCount > 1 ? $", geteilt durch {result.SplitCount}" : string.Empty,
            result.RecommendedFee);
        result.TravelDescription = string.Join(" | ", new[]
        {
            string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(visitAddress) ? string.Empty : $"Anfahrt: {start} → {visitAddress.Trim()}",
            result.CalculationHint
        }.Where(s => s.Length > 0));
        return result;
    }

    /// <summary>
    /// The plan of one day's tour from the start address (of the filtered location, else the
    /// practice): the appointments in time order, each with its address, the stored one-way
    /// kilometres, the travel fee worked out as on the invoice page and the gap to the stop
    /// before, plus counts and totals. With no geocoding or routing a leg's kilometres are known
    /// only between stops at one address or from and to the start (the stored distance); any
    /// other figure stays empty and its stop counts as estimated.
    /// </summary>
    public static OfflineTourPlanResult BuildDayPlan(PracticeSettingsModel praxis, DateTime date,
        IEnumerable<AppointmentEntity> dayAppointments, IReadOnlyDictionary<string, PatientEntity> patients, string? locationFilter)
    {
        var plan = new OfflineTourPlanResult
        {
            DateIso = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            StartAddress = GetEffectiveStartAddress(praxis, locationFilter),
            SummaryNote = "Kilometer wie beim Patienten oder am Termin hinterlegt (einfache Strecke ab Start); ohne Geocoding und Online-Routing bleiben fehlende Werte leer."
        };

        // The day's appointments as the invoice page takes them: proposals and cancelled ones are
        // left out, here and in the same-address count.
        var day = dayAppointments
            .Where(a => a != null && a.StartTime.Date == date.Date && !a.IsProposal
                && !(a.Titel ?? string.Empty).Contains("[STORNIERT]", StringComparison.OrdinalIgnoreCase))
            .ToList();

        string startKey = NormalizeAddressKey(plan.StartAddress);
        // The place before each stop: its address key and its one-way km from the start (0 at the
        // start itself, null when unknown).
        string prevKey = startKey;
        double? prevKm = 0;
        DateTime? prevEnd = null;
        int prevAfterBuffer = 0;
        string prevLabel = "Start";

        foreach (var a in day
            .Where(a => string.IsNullOrEmpty(locationFilter) || string.Equals(a.LocationId, locationFilter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.StartTime))
        {
            patients.TryGetValue(a.PatientId ?? string.Empty, out var patient);
            var location = praxis.Locations?.FirstOrDefault(l => string.Equals(l.Id, a.LocationId, StringComparison.Ordinal));
            var stopStart = GetEffectiveStartAddress(praxis, a.LocationId);
            var stop = new OfflineTourStop
            {
                Order = plan.Stops.Count + 1,
                AppointmentId = a.Id,
                Title = a.Titel ?? string.Empty,
                PatientId = a.PatientId ?? string.Empty,
                PatientName = patient?.DisplayName ?? string.Empty,
                LocationLabel = !string.IsNullOrWhiteSpace(location?.Name) ? location.Name : a.IsHouseCall ? "Hausbesuch" : "Praxis",
                // House calls go to the visit address, else the patient's; other appointments are
                // at their location.
                Address = !a.IsHouseCall ? stopStart
                    : !string.IsNullOrWhiteSpace(a.VisitAddress) ? a.VisitAddress.Trim() : BuildPatientAddress(patient),
                StartTime = a.StartTime.ToString("HH:mm", CultureInfo.InvariantCulture),
                EndTime = a.EndTime.ToString("HH:mm", CultureInfo.InvariantCulture),
                DurationMinutes = (int)(a.EndTime - a.StartTime).TotalMinutes,
                IsHouseCall = a.IsHouseCall
            };
            stop.AddressKey = NormalizeAddressKey(stop.Address);

            double? kmFromStart = null;
            if (stop.IsHouseCall)
            {
                // As on the invoice page: the patient's kilometres win over the appointment's, and
                // the fee is shared among the day's house calls at the same visit address.
                stop.StoredKm = patient?.EntfernungKm > 0 ? patient.EntfernungKm : a.EntfernungKm;
                int sameAddrCount = 1;
                if (praxis.TravelSplitSameAddress && stop.AddressKey.Length > 0)
                {
                    int shared = day.Count(d => d.IsHouseCall && !string.IsNullOrWhiteSpace(d.VisitAddress)
                        && string.Equals(NormalizeAddressKey(d.VisitAddress), stop.AddressKey, StringComparison.Ordinal));
                    if (shared > 1) sameAddrCount = shared;
                }
                var fee = CalculateTravelFeeForVisit(praxis, stop.Address, stop.StoredKm, sameAddrCount, stopStart);
                stop.SameAddressGroupCount = fee.SplitCount;
                stop.OneWayKmFromPractice = fee.OneWayKm;
                stop.RecommendedTravelFee = fee.RecommendedFee;
                stop.BillingTitle = fee.BillingTitle;
                stop.FeeCalculationHint = fee.CalculationHint;
                if (stop.StoredKm > 0) kmFromStart = stop.StoredKm;
            }
            if (stop.AddressKey.Length > 0 && stop.AddressKey == startKey) kmFromStart = 0;

            double? legKm = LegKm(prevKey, prevKm, stop.AddressKey, kmFromStart);
            stop.LegDistanceKm = legKm ?? 0;
            stop.LegDistanceSource = legKm == null ? string.Empty : legKm == 0 ? "gleiche Adresse" : "hinterlegte km";

            // Without drive times the whole gap is the buffer: an overlap is a conflict, a gap
            // shorter than the appointments' own buffers ([BUF:] after the previous one and before
            // this one) is tight.
            if (prevEnd.HasValue)
            {
                stop.BufferBeforeMin = (int)(a.StartTime - prevEnd.Value).TotalMinutes;
                stop.BufferStatus = stop.BufferBeforeMin < 0 ? "conflict"
                    : stop.BufferBeforeMin < prevAfterBuffer + AppointmentBuffers.Parse(a.Notizen).Before ? "tight"
                    : "ok";
            }
            stop.IsEstimated = legKm == null || (stop.IsHouseCall && kmFromStart == null);

            string label = stop.PatientName.Length > 0 ? stop.PatientName : stop.Title;
            plan.Legs.Add(new OfflineTourLeg
            {
                FromOrder = stop.Order - 1,
                ToOrder = stop.Order,
                FromLabel = prevLabel,
                ToLabel = label,
                DistanceKm = stop.LegDistanceKm,
                AvailableGapMin = stop.BufferBeforeMin,
                BufferMin = stop.BufferBeforeMin,
                BufferStatus = stop.BufferStatus,
                IsEstimated = legKm == null
            });
            plan.Stops.Add(stop);
            prevKey = stop.AddressKey;
            prevKm = kmFromStart;
            prevEnd = a.EndTime;
            prevAfterBuffer = AppointmentBuffers.Parse(a.Notizen).After;
            prevLabel = label;
        }

        if (plan.Stops.Count > 0)
        {
            double? backKm = LegKm(prevKey, prevKm, startKey, 0);
            plan.ReturnToStart = new OfflineTourReturnLeg { DistanceKm = backKm ?? 0, IsEstimated = backKm == null };
        }
        plan.StopCount = plan.Stops.Count;
        plan.HouseCallCount = plan.Stops.Count(s => s.IsHouseCall);
        plan.ConflictCount = plan.Stops.Count(s => s.BufferStatus == "conflict");
        plan.TightCount = plan.Stops.Count(s => s.BufferStatus == "tight");
        plan.MissingAddressCount = plan.Stops.Count(s => s.Address.Length == 0);
        plan.EstimatedStopsCount = plan.Stops.Count(s => s.IsEstimated);
        plan.TotalDistanceKm = Math.Round(plan.Stops.Sum(s => s.LegDistanceKm) + (plan.ReturnToStart?.DistanceKm ?? 0), 1);
        plan.TotalRecommendedFees = plan.Stops.Sum(s => s.RecommendedTravelFee);
        return plan;
    }

    /// <summary>
    /// Kilometres between two places known only by address key and one-way km from the start:
    /// 0 at one address, the stored km when one end is the start, otherwise unknown (null).
    /// </summary>
    private static double? LegKm(string fromKey, double? fromKm, string toKey, double? toKm)
    {
        if (fromKey.Length > 0 && fromKey == toKey) return 0;
        if (fromKm == 0) return toKm;
        if (toKm == 0) return fromKm;
        return null;
    }
}
