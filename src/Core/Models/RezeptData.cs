/*
 * Holds a prescription's issue date, its QR-link setting and its items, and lays the items out on
 * A6 pages by estimated height. SplitIntoA6Pages syncs each item, copies the QR setting onto it,
 * and measures it with EstimateA6ItemHeight. That method builds the height from CountWrappedLines
 * counts. Items fill the current page until the next one would push it past the limit.
 */
namespace PraxismanagerV2.Core.Models;

using System;
using System.Collections.Generic;

public class RezeptData
{
    /// <summary>
    /// Set when the instance is created, with the time part at midnight.
    /// </summary>
    public DateTime Ausstellungsdatum { get; set; } = DateTime.Today;
    public bool ShowLinksAsQrCode { get; set; }

    public List<RezeptItem> Items { get; set; } = new();

    /// <summary>
    /// Verteilt Positionen auf A6-Seiten.
    /// </summary>
    public List<List<RezeptItem>> SplitIntoA6Pages(double maxPageContentHeight = 295)
    {
        var pages = new List<List<RezeptItem>>();
        var currentPage = new List<RezeptItem>();
        double currentHeight = 0;

        // Null or empty input still yields one empty page, so callers always get at least one page
        // to render.
        if (Items == null || Items.Count == 0)
        {
            pages.Add(currentPage);
            return pages;
        }

        foreach (var item in Items)
        {
            // Null entries are skipped and add no height.
            if (item == null)
                continue;

            // Changes each item before it is measured, so the estimate sees its synced fields and
            // current QR flag.
            item.SyncLegacyAndSchemaFields();
            item.ShowQrInPreview = ShowLinksAsQrCode;
            double itemHeight = EstimateA6ItemHeight(item, ShowLinksAsQrCode);

            // The Count guard lets an item taller than the limit sit alone on a page instead of
            // leaving an empty page behind. With the limit at 295 and items of 200 and 120, the
            // sum of 320 exceeds it, so the second item starts a new page.
            if (currentPage.Count > 0 && currentHeight + itemHeight > maxPageContentHeight)
            {
                pages.Add(currentPage);
                currentPage = new List<RezeptItem>();
                currentHeight = 0;
            }

            currentPage.Add(item);
            currentHeight += itemHeight;
        }

        // Adds the last open page. The pages.Count == 0 case covers input whose items were all
        // null, which yields one empty page.
        if (currentPage.Count > 0 || pages.Count == 0)
            pages.Add(currentPage);

        return pages;
    }

    public static double EstimateA6ItemHeight(RezeptItem item, bool showLinksAsQrCode = false)
    {
        // The product name always counts at least one 14-unit line at 34 characters per line. For
        // example, 40 characters give 2 lines and a height of 28.
        double leftHeight = Math.Max(1, CountWrappedLines(item.Praeparat, 34)) * 14;
        if (!string.IsNullOrWhiteSpace(item.FormMengeDisplay))
            leftHeight += Math.Max(1, CountWrappedLines(item.FormMengeDisplay, 42)) * 10.5 + 1;
        if (!string.IsNullOrWhiteSpace(item.ZusammensetzungDisplay))
            leftHeight += CountWrappedLines(item.ZusammensetzungDisplay, 42) * 10.5 + 2;

        double rightHeight = 0;
        if (!string.IsNullOrWhiteSpace(item.PZN))
            rightHeight += 10;
        if (!string.IsNullOrWhiteSpace(item.KurzDosierungRechtsDisplay))
            rightHeight += CountWrappedLines(item.KurzDosierungRechtsDisplay, 24) * 11;

        // A QR code is used only when a link resolves, and it raises the right column to at least
        // 28.
        bool showQr = showLinksAsQrCode
            && !string.IsNullOrWhiteSpace(RezeptItem.ResolveEffectiveLink(item.Link, item.VollstaendigeHinweiseDisplay));
        if (showQr)
            rightHeight = Math.Max(rightHeight, 28);

        double fullWidthHeight = 0;
        if (!string.IsNullOrWhiteSpace(item.LangDosierungFullWidthDisplay))
            fullWidthHeight += CountWrappedLines(item.LangDosierungFullWidthDisplay, 64) * 10.5 + 2;
        if (!string.IsNullOrWhiteSpace(item.VollstaendigeHinweiseDisplay))
            fullWidthHeight += CountWrappedLines(item.VollstaendigeHinweiseDisplay, 66) * 10 + 2;
        // The link is printed as text only when it is not shown as a QR code.
        if (!showQr && !string.IsNullOrWhiteSpace(item.LinkDisplay))
            fullWidthHeight += CountWrappedLines(item.LinkDisplay, 72) * 9 + 1.5;

        // The two columns sit side by side, so only the taller one counts. Full-width rows and 10
        // units of padding are added on top. A 40-character name plus a PZN gives max(28, 10) + 0
        // + 10 = 38.
        return Math.Max(leftHeight, rightHeight) + fullWidthHeight + 10;
    }

    internal static int CountWrappedLines(string text, int charsPerLine)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        // Blank lines are dropped. A whitespace-only line survives the split, trims to length 0,
        // and still counts as 1 through Math.Max. A 70-character line at 34 per line gives
        // ceil(2.06) = 3.
        var lines = text.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        int count = 0;
        foreach (var line in lines)
            count += Math.Max(1, (int)Math.Ceiling((double)line.Trim().Length / charsPerLine));
        return count;
    }
}
