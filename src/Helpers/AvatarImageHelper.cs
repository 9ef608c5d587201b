using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace PraxismanagerV2.Helpers;

/// <summary>
/// Wandelt gespeicherte Base64-Bilddaten in ein eingefrorenes
/// <see cref="BitmapImage"/> um — geeignet für Bindings, ToolTips und andere Kontexte.
/// </summary>
public static class AvatarImageHelper
{
    public static System.Windows.Media.ImageSource? FromBase64(string? b64)
    {
        if (string.IsNullOrWhiteSpace(b64)) return null;
        try
        {
            // Avatare werden mit bis zu ~256 px erstellt; größere Bilder werden beim
            // Dekodieren begrenzt, damit manipulierte Riesenbilder das Laden nicht blockieren.
            const int maxDecodePx = 512;
            var bytes = Convert.FromBase64String(b64);
            var bitmap = new BitmapImage();
            int originalWidth = 0;
            try
            {
                using var metaStream = new MemoryStream(bytes);
                // Reads only the header for the width. If this fails, the width stays 0 and the
                // image decodes at full size.
                originalWidth = BitmapFrame.Create(metaStream,
                    BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None).PixelWidth;
            }
            catch { }

            // A fresh stream is needed because the header probe consumed and disposed the first
            // one.
            using var stream = new MemoryStream(bytes);
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so disposing the stream afterwards is
            // fine.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            if (originalWidth > maxDecodePx)
                bitmap.DecodePixelWidth = maxDecodePx;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // Invalid Base64 or undecodable image data yields no image rather than an exception.
            return null;
        }
    }

    /// <summary>
    /// Liest die vom Nutzer ausgewählte Bilddatei, beschneidet sie in der Mitte auf ein
    /// quadratisches Format und skaliert sie auf <paramref name="size"/> × <paramref name="size"/> Pixel,
    /// damit die gespeicherten Avatare klein und gleich bleiben.
    /// Gibt Base64-kodiertes JPEG (Qualität 85) zurück, oder <c>null</c> bei Fehlern.
    /// </summary>
    public static string? CreateAvatarBase64(string filePath, int size = 256)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the file fully during EndInit, so the file is not held open.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // A relative path throws here, which ends in a null result.
            bitmap.UriSource   = new Uri(filePath);
            bitmap.EndInit();
            bitmap.Freeze();

            int srcW = bitmap.PixelWidth;
            int srcH = bitmap.PixelHeight;
            int square = Math.Min(srcW, srcH);

            // Zentriert auf quadratisches Format beschneiden
            int x = (srcW - square) / 2;
            // Example: 800×600 gives square 600, x 100, y 0. Only the longer side is trimmed.
            int y = (srcH - square) / 2;
            var cropped = new CroppedBitmap(bitmap, new System.Windows.Int32Rect(x, y, square, square));

            // Auf Zielgröße skalieren
            double scale = (double)size / square;
            var transformed = new TransformedBitmap(cropped, new System.Windows.Media.ScaleTransform(scale, scale));

            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(transformed));

            using var ms = new MemoryStream();
            encoder.Save(ms);
            return Convert.ToBase64String(ms.ToArray());
        }
        catch
        {
            return null;
        }
    }
}
