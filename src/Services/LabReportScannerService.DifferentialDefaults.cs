/*
 * Finds the paired definition of a lab parameter in another unit and picks default reference
 * limits for a measured unit. Percent results for the five white-cell types get fixed limits;
 * otherwise the definition's own limits apply only when the units are equivalent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PraxismanagerV2.Services;

public static partial class LabReportScannerService
{
    private static KnownLabParameterDef? TryFindAbsoluteDifferentialDef(string canonicalName, List<KnownLabParameterDef> definitions)
    {
        // The switch matches the exact, case-sensitive name. The two vitamin D entries point at
        // each other, so either one finds its partner.
        string? targetAbsName = canonicalName switch
        {
            "Neutrophile Granulozyten" => "Neutrophile absolut",
            "Lymphozyten" => "Lymphozyten absolut",
            "Monozyten" => "Monozyten absolut",
            "Eosinophile Granulozyten" => "Eosinophile absolut",
            "Basophile Granulozyten" => "Basophile absolut",
            "HbA1c" => "HbA1c (IFCC)",
            "Vitamin D (25-OH)" => "Vitamin D (25-OH, nmol/L)",
            "Vitamin D (25-OH, nmol/L)" => "Vitamin D (25-OH)",
            _ => null
        };

        if (targetAbsName == null)
        {
            return null;
        }

        // This lookup ignores case. It returns null when no definition has the target name.
        return definitions.FirstOrDefault(d => string.Equals(d.CanonicalName, targetAbsName, StringComparison.OrdinalIgnoreCase));
    }

    private static (string, string) GetDefaultNormRangeForUnit(KnownLabParameterDef def, string actualUnit)
    {
        // The percent check runs before the unit comparison, so "Lymphozyten absolut" measured in
        // "%" also gets 17–47 through the substring match.
        if (string.Equals(actualUnit, "%", StringComparison.OrdinalIgnoreCase))
        {
            string c = def.CanonicalName.ToLowerInvariant();
            if (c.Contains("neutrophile")) return ("40", "75");
            if (c.Contains("lymphozyten")) return ("17", "47");
            if (c.Contains("monozyten")) return ("4", "12");
            // The limits are strings with comma decimals, such as "0,5".
            if (c.Contains("eosinophile")) return ("0,5", "7");
            if (c.Contains("basophile")) return ("0", "1,5");
        }

        if (AreUnitsEquivalent(actualUnit, def.DefaultUnit))
        {
            return (def.NormMin, def.NormMax);
        }

        // When the units differ, an empty pair means there are no limits.
        return (string.Empty, string.Empty);
    }
}
