namespace PraxismanagerV2.Core.Utilities;

public static class PatientDataHelper
{
    // The practitioner's name as printed on documents: one line, single spaces, never null.
    public static string SanitizeDoctorName(string? name) =>
        string.Join(" ", (name ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
