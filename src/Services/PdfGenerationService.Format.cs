using System;
using System.Linq;

namespace PraxismanagerV2.Services;

public partial class PdfGenerationService
{
    // Amount without currency sign; callers add " €" where the column does not say it.
    private static string FormatCurrency(decimal v) => $"{v:N2}";

    private static string FormatEuro(decimal v) => PdfFormatCurrency(v);

    private static string FormatPercent(decimal v) => PdfFormatPercentage(v);

    private static string NonBreakingText(string text) => ApplyNbsps(text);

    private static string? JoinValues(string sep, params string?[] items) => PdfJoin(sep, items);

    private static string CleanText(string? text) => text?.Trim() ?? string.Empty;

    // The signed-in user's display name; the practice owner when nobody is signed in.
    private string GetActiveDoctor()
    {
        var user = PraxismanagerV2.Core.AppSession.CurrentUser;
        return !string.IsNullOrWhiteSpace(user?.DisplayName) ? user.DisplayName : GetPraxisSettings().Inhaber;
    }
}
