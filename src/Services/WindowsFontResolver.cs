/*
 * Supplies PDFsharp with font bytes read from the Windows fonts folder. ResolveTypeface encodes
 * the requested style into a face key, and GetFont maps that key back to a Segoe UI file, whatever
 * family was requested.
 */
using System;
using System.IO;
using PdfSharp.Fonts;

namespace PraxismanagerV2.Services
{
    public class WindowsFontResolver : IFontResolver
    {
        public string DefaultFontName => "Segoe UI";

        public byte[] GetFont(string faceName)
        {
            string fontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            string fontPath = Path.Combine(fontsFolder, "segoeui.ttf");

            // Bold is checked first, so a bold-italic key such as "Segoe UIBoldItalic" gets the
            // bold file.
            if (faceName.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0)
                fontPath = Path.Combine(fontsFolder, "segoeuib.ttf");
            else if (faceName.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) >= 0)
                fontPath = Path.Combine(fontsFolder, "segoeuii.ttf");

            if (File.Exists(fontPath))
            {
                return File.ReadAllBytes(fontPath);
            }

            // Fallback
            string arialPath = Path.Combine(fontsFolder, "arial.ttf");
            if (File.Exists(arialPath))
                return File.ReadAllBytes(arialPath);

            // When neither the chosen file nor the Arial file exists, an empty array is returned.
            return new byte[0];
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            string key = familyName;
            if (isBold) key += "Bold";
            if (isItalic) key += "Italic";
            // Appends Bold, then Italic, so GetFont can read the style back from the key.
            return new FontResolverInfo(key);
        }
    }
}
