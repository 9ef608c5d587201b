/*
 * Shared helpers for the patients page view model. Static string normalizers turn blanks and
 * placeholders into null or a dash, and QuestPDF functions style the table cells of reports.
 * GetOrCreateLabColumnForDate finds or inserts a date-ordered column in LabColumns and records its
 * id in a cache passed by ref, so the caller can collect every column an import touched. Two
 * nested types hold that import state and the display data for a suspected duplicate patient pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        /// <summary>
        /// Static, so these cached values are shared by every instance of the view model.
        /// </summary>
        private static List<FormCategoryModel> _cachedCategories = null;
        private static string _cachedColor = "#3A5A40";
        private static DateTime _cachedCategoriesAt = DateTime.MinValue;

        // Standard-Kategorien für Laborwerte.
        public static readonly string[] StandardLabCategories = new[]
        {
            "Blutbild & Entzündung",
            "Schilddrüse",
            "Hormone",
            "Mikronährstoffe",
            "Stoffwechsel & Organe",
            "Darm & Stuhl",
            "Urin & Stoffwechsel",
            "Vitalwerte",
            "Allgemein"
        };

        /// <summary>
        /// Group 1 captures one of five note types in brackets, matched case-insensitively. Group 2
        /// captures the optional rest of the line after an optional "Titel:" prefix, so "[Notiz]
        /// Titel: Kontrolle" gives "Notiz" and "Kontrolle".
        /// </summary>
        private static readonly Regex s_noteHeaderRegex = new(@"^\[(Notiz|Telefonat|Beratung|Verlauf|Befund)\](?:\s*(?:Titel:\s*)?(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches a separator of one or two line breaks, then "--- Nachtrag vom", a dd.MM.yyyy
        /// date with an optional HH:mm time, an optional "Uhr", "---" and a newline. Group 1
        /// captures the date and time text.
        /// </summary>
        private static readonly Regex s_noteNachtragSplitRegex = new(@"(?:\r?\n){1,2}---\s*Nachtrag vom\s*(\d{2}\.\d{2}\.\d{4}(?:,?\s*\d{2}:\d{2})?)\s*(?:Uhr)?\s*---\r?\n", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Returns null for null, whitespace, "-" or "Keine Angabe" in any case. Any other value is
        /// returned untrimmed.
        /// </summary>
        internal static string? NullIfEmptyOrPlaceholder(string? val)
        {
            if (string.IsNullOrWhiteSpace(val)) return null;
            var trimmed = val.Trim();
            if (trimmed == "-" || trimmed.Equals("Keine Angabe", StringComparison.OrdinalIgnoreCase)) return null;
            return val;
        }

        /// <summary>
        /// Drops blank and placeholder items and joins the rest, returning null instead of an empty
        /// string. For example, ", " with ("-", "Berlin", "") gives "Berlin".
        /// </summary>
        internal static string? JoinNonEmpty(string sep, params string[] items) => 
            items.Select(NullIfEmptyOrPlaceholder).Where(x => !string.IsNullOrWhiteSpace(x)).ToList() is var l && l.Any() ? string.Join(sep, l) : null;

        /// <summary>
        /// Sucht die Spalte zum angegebenen Datum oder legt eine neue an, falls noch keine
        /// für diesen Tag existiert. Die optionale Bezeichnung wird beim Anlegen gesetzt
        /// und ergänzt eine leere Bezeichnung einer bestehenden Spalte.
        /// </summary>
        private LabMeasurementColumn GetOrCreateLabColumnForDate(DateTime date, string? labelForDate, ref MultiLabImportCache cache)
        {
            var day = date.Date;
            // Matches on the calendar day only, so times are ignored, and the first matching
            // column wins.
            var existing = LabColumns.FirstOrDefault(c => c.Date.Date == day);
            if (existing != null)
            {
                // Only fills an empty label and never overwrites an existing one.
                if (string.IsNullOrWhiteSpace(existing.Label) && !string.IsNullOrWhiteSpace(labelForDate))
                    existing.Label = labelForDate;
                // The caller must initialize touchedColumnIds first, because a default struct
                // holds a null set.
                cache.touchedColumnIds.Add(existing.Id);
                return existing;
            }
            var col = new LabMeasurementColumn { Id = Guid.NewGuid().ToString("N"), Date = day, Label = labelForDate };
            AttachLabColumnHandler(col);
            var idx = 0;
            while (idx < LabColumns.Count && LabColumns[idx].Date <= day) idx++;
            LabColumns.Insert(idx, col);
            cache.touchedColumnIds.Add(col.Id);
            return col;
        }

        internal static string ValueOrDash(string? val)
        {
            string t = (val ?? string.Empty).Trim();
            // Blank or null input gives an en dash, not a hyphen.
            return !string.IsNullOrEmpty(t) ? t : "–";
        }

        internal static IContainer HeaderCellStyle(IContainer container) => container.Background("#F3F6F3").BorderBottom(1).BorderColor("#9CA3AF").PaddingVertical(5).PaddingHorizontal(4);

        internal static IContainer BodyCellStyle(IContainer container) => container.BorderBottom(0.5f).BorderColor("#E5E7EB").PaddingVertical(6).PaddingHorizontal(4).AlignMiddle();

        internal static IContainer HighlightHeaderCellStyle(IContainer container) => container.Background("#FEF3C7").BorderBottom(1).BorderColor("#D97706").PaddingVertical(5).PaddingHorizontal(4);

        internal static IContainer HighlightBodyCellStyle(IContainer container) => container.BorderBottom(0.5f).BorderColor("#E5E7EB").PaddingVertical(6).PaddingHorizontal(4).AlignMiddle();

        /// <summary>
        /// Null becomes "", so the key is safe to use in lookups.
        /// </summary>
        internal static string NormalizeKey(string? s) => (s ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// Keeps only characters that char.IsDigit accepts, so "+49 (0) 30" becomes "49030".
        /// </summary>
        internal static string DigitsOnly(string? s) => new string((s ?? string.Empty).Where(char.IsDigit).ToArray());

        /// <summary>Ids of the lab columns an import wrote to or reused.</summary>
        private struct MultiLabImportCache
        {
            public HashSet<string> touchedColumnIds;
        }

        private sealed class DuplicatePatientPairItem
        {
            public PatientEntity Source { get; init; }

            public PatientEntity Target { get; init; }

            public string DisplayText
            {
                get
                {
                    // A missing birthday shows as "ohne Geb." instead of a date.
                    string sourceBirth = Source.Geburtstag.HasValue ? $"*{Source.Geburtstag.Value:dd.MM.yyyy}" : "ohne Geb.";
                    string targetBirth = Target.Geburtstag.HasValue ? $"*{Target.Geburtstag.Value:dd.MM.yyyy}" : "ohne Geb.";
                    return $"{Source.DisplayName} ({sourceBirth})  ⇄  {Target.DisplayName} ({targetBirth})   —   {Reason}";
                }
            }

            public string Reason { get; init; } = string.Empty;
        }
    }
}
