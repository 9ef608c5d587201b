/*
 * Adds two QuestPDF extensions: one turns a small set of Markdown-style emphasis markers into
 * styled text spans, the other renders a document to bytes and hands them to SafeFile for writing.
 * MarkdownText splits the input on emphasis markers, strips each marker pair and appends one span
 * per piece to the same descriptor, which it returns for chaining.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using System;
using System.Text.RegularExpressions;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Services
{
    public static class QuestPdfMarkdownHelper
    {
        /// <summary>
        /// Markers are matched only within one line, because the regex dot does not cross line
        /// breaks; an unclosed marker such as a lone "*" stays in the plain text.
        /// </summary>
        public static TextDescriptor MarkdownText(this TextDescriptor textDescriptor, string markdown, string defaultColor = "#333333")
        {
            if (string.IsNullOrWhiteSpace(markdown))
                return textDescriptor;

            // The capturing group makes Regex.Split keep each matched token in the result, and the
            // alternatives run longest first so "***x***" is not taken as "**" plus "*". Example:
            // "Hallo **Welt** und *du*" splits into "Hallo ", "**Welt**", " und ", "*du*" and a
            // trailing "", which the loop skips.
            var parts = Regex.Split(markdown, @"(\*\*\*__.*?__\*\*\*|__\*\*\*.*?\*\*\*__|__\*\*.*?\*\*__|\*\*__.*?__\*\*|\*\*\*.*?\*\*\*|\*\*.*?\*\*|__.*?__|\*.*?\*)");
            
            foreach (var part in parts)
            {
                if (string.IsNullOrEmpty(part)) continue;

                bool isBold = false;
                bool isItalic = false;
                bool isUnderline = false;

                string text = part;

                // 1. Check combos and explicit tags
                if (text.StartsWith("***") && text.EndsWith("***") && text.Length >= 6)
                {
                    isBold = true;
                    isItalic = true;
                    text = text.Substring(3, text.Length - 6);
                }
                else if (text.StartsWith("**") && text.EndsWith("**") && text.Length >= 4)
                {
                    isBold = true;
                    text = text.Substring(2, text.Length - 4);
                }
                else if (text.StartsWith("*") && text.EndsWith("*") && text.Length >= 2)
                {
                    isItalic = true;
                    text = text.Substring(1, text.Length - 2);
                }

                // Underlines (only triggers if it's explicitly wrapped at the start/end)
                if (text.StartsWith("__") && text.EndsWith("__") && text.Length >= 4)
                {
                    isUnderline = true;
                    text = text.Substring(2, text.Length - 4);
                }

                // Check for bold/italic tags left inside an underline
                if (!isBold && !isItalic)
                {
                    if (text.StartsWith("***") && text.EndsWith("***") && text.Length >= 6)
                    {
                        isBold = true;
                        isItalic = true;
                        text = text.Substring(3, text.Length - 6);
                    }
                    else if (text.StartsWith("**") && text.EndsWith("**") && text.Length >= 4)
                    {
                        isBold = true;
                        text = text.Substring(2, text.Length - 4);
                    }
                    else if (text.StartsWith("*") && text.EndsWith("*") && text.Length >= 2)
                    {
                        isItalic = true;
                        text = text.Substring(1, text.Length - 2);
                    }
                }

                // Every piece gets the default colour, and bold is rendered as SemiBold.
                var span = textDescriptor.Span(text).FontColor(defaultColor);
                
                if (isBold) span = span.SemiBold();
                if (isItalic) span = span.Italic();
                if (isUnderline) span = span.Underline();
            }

            return textDescriptor;
        }

        /// <summary>
        /// Renders the whole document into memory first, then returns whatever string
        /// SafeFile.WritePdfBytesSafe gives back for the target path.
        /// </summary>
        public static string GeneratePdfSafe(this IDocument document, string targetPath)
        {
            byte[] pdfBytes = document.GeneratePdf();
            return SafeFile.WritePdfBytesSafe(targetPath, pdfBytes);
        }
    }
}
