using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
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
}
