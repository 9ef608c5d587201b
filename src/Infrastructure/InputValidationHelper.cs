namespace PraxismanagerV2.Infrastructure;

public static class InputValidationHelper
{
    /// <summary>True, wenn jedes Zeichen im 7-Bit-ASCII-Bereich liegt (auch für einen leeren Text).</summary>
    public static bool IsAsciiString(string? text) => text == null || text.All(c => c <= 0x7F);
}
