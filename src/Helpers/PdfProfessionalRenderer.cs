using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace PraxismanagerV2.Helpers;

/// <summary>
/// Renders every page of a PDF file into a frozen bitmap (Windows PDF renderer), for previews.
/// </summary>
public static class PdfProfessionalRenderer
{
    /// <summary>
    /// One bitmap per page in page order, rendered at the given DPI (page sizes are in 1/96 inch).
    /// </summary>
    public static List<BitmapSource> RenderAllPages(string pdfPath, int dpi)
        => RenderAllPagesAsync(pdfPath, dpi).GetAwaiter().GetResult();

    private static async Task<List<BitmapSource>> RenderAllPagesAsync(string pdfPath, int dpi)
    {
        var pages = new List<BitmapSource>();
        using var stream = File.OpenRead(pdfPath);
        using var ras = stream.AsRandomAccessStream();
        var pdfDoc = await PdfDocument.LoadFromStreamAsync(ras);
        for (uint pi = 0; pi < pdfDoc.PageCount; pi++)
        {
            using var page = pdfDoc.GetPage(pi);
            using var ms = new InMemoryRandomAccessStream();
            var options = new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Max(1, Math.Round(page.Size.Width * dpi / 96.0)),
                DestinationHeight = (uint)Math.Max(1, Math.Round(page.Size.Height * dpi / 96.0))
            };
            await page.RenderToStreamAsync(ms, options);
            ms.Seek(0);

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = ms.AsStream();
            bitmap.EndInit();
            bitmap.Freeze();
            pages.Add(bitmap);
        }
        return pages;
    }
}
