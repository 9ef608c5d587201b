/*
 * Holds the small view models, display models and WPF value converters behind a patient details
 * page. Each category edit item builds one swatch per palette entry and gives it a back-reference.
 * Selecting a swatch writes the owner's ColorHex, and the change handler re-raises PreviewBrush
 * and refreshes every swatch's IsSelected. The two timeline converters fill in a missing end year
 * from the end age, or the reverse, and format the result as a range. Note display items build
 * clipboard text from category, title, body and the non-empty Nachträge.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.ViewModels.Pages;

/// <summary>Eine wählbare Farbe in der Inline-Palette pro Kategorie.</summary>
public partial class DocumentColorSwatchItem : ObservableObject
{
    public string Hex { get; init; } = "#14B8A6";
    public string Name { get; init; } = string.Empty;
    public System.Windows.Media.Brush SwatchBrush { get; init; } = System.Windows.Media.Brushes.Teal;
    public DocumentColorCategoryEditItem? Owner { get; init; }
    /// <summary>
    /// Computed on every read with a case-insensitive comparison, so "#14b8a6" counts as selected
    /// for a stored "#14B8A6"; with no Owner, the comparison is against null and yields false.
    /// </summary>
    public bool IsSelected => string.Equals(Owner?.ColorHex, Hex, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Because IsSelected stores nothing, the binding only updates when this is called, which the
    /// owner does for every swatch after each ColorHex change.
    /// </summary>
    public void Refresh() => OnPropertyChanged(nameof(IsSelected));

    [RelayCommand]
    private void Select()
    {
        // Relies on Owner being set, as the category constructor does; going through the generated
        // ColorHex setter is what runs OnColorHexChanged and refreshes the sibling swatches.
        Owner!.ColorHex = Hex;
    }
}

/// <summary>Anzeige-/Bearbeitungsmodell für eine Dokumentation-Kategorie in den Einstellungen.</summary>
public partial class DocumentColorCategoryEditItem : ObservableObject
{
    public string Key { get; }
    public bool IsBuiltIn { get; }
    public string Placeholder { get; }

    /// <summary>Sichtbarkeit des Löschen-Buttons: für built-in Kategorien Collapsed.</summary>
    public Visibility DeleteButtonVisibility => IsBuiltIn ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Farben, die in der Inline-Palette angezeigt werden.</summary>
    public List<DocumentColorSwatchItem> Swatches { get; }

    [ObservableProperty]
    private string _label;

    [ObservableProperty]
    private string _colorHex;

    /// <summary>Wird von CommunityToolkit.Mvvm aufgerufen, wenn <see cref="ColorHex"/> gesetzt wird.</summary>
    partial void OnColorHexChanged(string value)
    {
        // PreviewBrush is derived from ColorHex and has no backing field, so its change
        // notification has to be raised by hand here.
        OnPropertyChanged(nameof(PreviewBrush));
        foreach (var sw in Swatches)
            sw.Refresh();
    }

    public System.Windows.Media.Brush PreviewBrush =>
        DocumentColorCategoryHelper.CreateDotBrush(ColorHex);

    public DocumentColorCategoryEditItem(string key, string label, string colorHex, bool isBuiltIn, string placeholder)
    {
        Key         = key;
        _label      = label;
        // Assigning the backing field directly skips OnColorHexChanged, which matters because
        // Swatches is still null at this point and the loop over it would fail.
        _colorHex   = DocumentColorCategoryHelper.NormalizeHex(colorHex, "#14B8A6");
        IsBuiltIn   = isBuiltIn;
        Placeholder = placeholder;
        // Built after _colorHex is set, with Owner = this on each swatch, so every swatch can
        // compute IsSelected against the normalized colour as soon as it is bound.
        Swatches    = DocumentColorCategoryHelper.Palette
            .Select(p => new DocumentColorSwatchItem
            {
                Hex        = p.Hex,
                Name       = p.Name,
                SwatchBrush= DocumentColorCategoryHelper.CreateDotBrush(p.Hex),
                Owner      = this
            })
            .ToList();
    }
}

public partial class DokuNachtragItem : ObservableObject
{
    /// <summary>
    /// Each instance gets a fresh GUID in "N" format, which is 32 hex digits without hyphens,
    /// unless a caller overwrites it.
    /// </summary>
    [ObservableProperty]
    private string _id = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Uses local time at construction, and this value later appears in the Nachtrag header of
    /// CleanCopyText.
    /// </summary>
    [ObservableProperty]
    private DateTime _erstelltAm = DateTime.Now;

    [ObservableProperty]
    private string _text = string.Empty;

    [ObservableProperty]
    private bool _isLocked;
}

public class DokuHistoryItem
{
    public DateTime Date { get; set; }
    /// <summary>
    /// The "MMMM" month name follows the current thread culture.
    /// </summary>
    public string DisplayDate => Date.ToString("dd. MMMM yyyy");
    public string Text { get; set; } = string.Empty;
    public ObservableCollection<string> Images { get; set; } = new();
}

public class PatientAppointmentDisplayModel
{
    public AppointmentEntity Appointment { get; set; } = new AppointmentEntity();

    /// <summary>
    /// The computed display properties are excluded from System.Text.Json, so only Appointment is
    /// written out.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPast => Appointment.EndTime < DateTime.Now;

    /// <summary>
    /// Returns false when Appointment is null, thanks to the null-conditional access.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsAbgerechnet => Appointment?.IsAbgerechnet ?? false;

    [System.Text.Json.Serialization.JsonIgnore]
    public string ToggleBilledMenuHeader =>
        this.IsAbgerechnet
            ? "↩️ Als offen freigeben (Nicht abgerechnet)"
            : "✅ Als abgerechnet markieren";

    [System.Text.Json.Serialization.JsonIgnore]
    public string StatusText =>
        this.Appointment.IsAbgerechnet ? "Abgerechnet" : "Offen";

    [System.Text.Json.Serialization.JsonIgnore]
    public string StatusColor =>
        this.Appointment.IsAbgerechnet ? "#2E7D32" : "#D97706";
}

/// <summary>Voreingestellte Farbe im Zeitleisten-Dialog.</summary>
public class TimelinePhaseColorOption
{
    public string Label { get; init; } = string.Empty;
    public string Hex { get; init; } = "#0EA5E9";
}

// ==========================================
// ANZEIGE-CONVERTER
// ==========================================

/// <summary>
/// Formatiert das Alter bzw. die Altersspanne eines Zeitleisten-Eintrags.
/// </summary>
public class TimelineAgeDisplayConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is TimelineEventModel model)
        {
            // Example: CalculatedAge 30, CalculatedYear 2000, EndYear 2005 and no EndAge give
            // yearDiff 5, then endAge 35, and the result "30–35 J.".
            int startAge = model.CalculatedAge;
            int? endAge = model.EndAge;

            // The derivation only runs when no explicit EndAge exists and the start year is known,
            // meaning greater than 0; a zero or negative difference leaves endAge null.
            if (!endAge.HasValue && model.EndYear.HasValue && model.CalculatedYear > 0)
            {
                int yearDiff = model.EndYear.Value - model.CalculatedYear;
                if (yearDiff > 0)
                {
                    endAge = startAge + yearDiff;
                }
            }

            // An end age equal to or below the start age falls through to the single-age text, for
            // example "30 Jahre".
            if (endAge.HasValue && endAge.Value > startAge)
            {
                return $"{startAge}–{endAge.Value} J.";
            }

            return $"{startAge} Jahre";
        }
        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Binding.DoNothing leaves the source untouched, so this display is read-only even in a
        // two-way binding.
        return System.Windows.Data.Binding.DoNothing;
    }
}

/// <summary>
/// Formatiert das Jahr-Feld sauber als Jahres-Spannbreite oder einzelnes Jahr.
/// </summary>
public class TimelineYearDisplayConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is TimelineEventModel model)
        {
            int startYear = model.CalculatedYear;
            int? endYear = model.EndYear;

            if (!endYear.HasValue && model.EndAge.HasValue)
            {
                if (model.EndAge.Value > model.CalculatedAge && startYear > 0)
                {
                    // Example: CalculatedYear 2000, CalculatedAge 30 and EndAge 35 give endYear
                    // 2005, which is formatted below as "2000–2005".
                    endYear = startYear + (model.EndAge.Value - model.CalculatedAge);
                }
            }

            if (endYear.HasValue && endYear.Value > startYear && startYear > 0)
            {
                return $"{startYear}–{endYear.Value}";
            }
            else
            {
                // A start year of 0 or less is treated as unknown and shown as "–", even if an end
                // year is present.
                if (startYear <= 0)
                {
                    return "–";
                }
                return startYear.ToString();
            }
        }
        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return System.Windows.Data.Binding.DoNothing;
    }
}

/// <summary>
/// Sicherer Hex-Konverter: Gibt bei leeren oder ungültigen Hex-Werten einen blauen Fallback-Brush zurück.
/// </summary>
public class HexToBrushSafeConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is string hex && !string.IsNullOrWhiteSpace(hex))
        {
            try
            {
                // ColorConverter.ConvertFromString throws on unparseable text such as "#ZZZ", and
                // the empty catch turns that into the fallback brush below.
                var brush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
                // Freezing makes the brush immutable, so WPF can share it without tracking
                // changes.
                brush.Freeze();
                return brush;
            }
            catch
            {
                // Fallback
            }
        }
        // Also returned for null, non-string or whitespace-only input.
        return System.Windows.Media.Brushes.SteelBlue;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return System.Windows.Data.Binding.DoNothing;
    }
}

// ==========================================
// DOKUMENTATIONS-KATEGORIEN UND MODELLE
// ==========================================

/// <summary>
/// Repräsentiert eine Badge-Auswahl (Chip) im DokuFilterBar der Patientendokumentation.
/// Unterstützt eine reaktive Anzahl-Anzeige (Count) für den Chip "Alle".
/// </summary>
public partial class NoteCategoryChipItem : ObservableObject
{
    public string Key { get; init; } = "Notiz";
    public string Label { get; init; } = "Notiz";
    public string Icon { get; init; } = "📝";
    public string AccentHex { get; init; } = "#5A8F69";

    [ObservableProperty]
    private bool _isSelected = false;

    /// <summary>
    /// NotifyPropertyChangedFor makes each Count change refresh DisplayLabel as well; for example,
    /// the "Alle" chip with Count 12 shows "Alle (12)" after its icon, while a Count of 0 drops the
    /// number.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayLabel))]
    private int _count = 0;

    /// <summary>Gibt den Anzeige-Text zurück: beim Chip "Alle" mit Anzahl, z.B. "Alle (12)", sonst nur Icon und Label.</summary>
    public string DisplayLabel => Key == "Alle" && Count > 0
        ? $"{Icon} {Label} ({Count})"
        : $"{Icon} {Label}";
}

/// <summary>
/// Repräsentiert einen einzelnen Eintrag in einem Notizblock inkl. zeitgestempelter Nachträge.
/// </summary>
public partial class PatientNoteDisplayItem : ObservableObject
{
    public PatientNoteEntity Note { get; init; } = new PatientNoteEntity();
    public bool IsLocked { get; init; }
    /// <summary>
    /// Read from Note on each access, so replacing Note through init also changes this value.
    /// </summary>
    public DateTime CreatedAt => Note.CreatedAt;
    public string Category { get; init; } = "Notiz";
    public string CategoryIcon { get; init; } = "📝";
    public string CategoryBadgeText => $"{CategoryIcon} {Category}";

    public string Title { get; init; } = string.Empty;
    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);

    public string BodyText { get; init; } = string.Empty;

    /// <summary>Sperrzustand umkehren für XAML-Bindings (IsUnlocked).</summary>
    public bool IsUnlocked => !IsLocked;

    // Chronologische Nachträge
    [ObservableProperty]
    private bool _isAddingNachtrag = false;

    [ObservableProperty]
    private string _newNachtragText = string.Empty;

    public List<DokuNachtragItem> Nachtraege { get; init; } = new();
    /// <summary>
    /// Nachtraege is a plain List, so adding to it raises no notification and HasNachtraege is only
    /// re-read when the item is rebound.
    /// </summary>
    public bool HasNachtraege => Nachtraege != null && Nachtraege.Count > 0;

    /// <summary>
    /// Sauberer Block-Text für die Zwischenablage (ohne Badges, ohne Nachtrags-Box, mit Nachträgen).
    /// </summary>
    public string CleanCopyText
    {
        // Example: Category "Befund", blank Title and BodyText "x" yield "[Befund]" on one line
        // and "x" on the next; the default category "Notiz" is never prefixed.
        get
        {
            var sb = new System.Text.StringBuilder();

            // Falls eine Kategorie hinterlegt ist (außer Standard Notiz), hinzufügen
            if (!string.IsNullOrWhiteSpace(Category) && Category != "Notiz")
            {
                sb.Append($"[{Category}] ");
            }

            if (!string.IsNullOrWhiteSpace(Title))
            {
                sb.AppendLine(Title.Trim());
            }
            else if (sb.Length > 0)
            {
                // Without a title, this line break still puts the body below the category prefix
                // instead of beside it.
                sb.AppendLine();
            }

            if (!string.IsNullOrWhiteSpace(BodyText))
            {
                sb.Append(BodyText.Trim());
            }

            // Nachträge anhängen
            if (Nachtraege != null && Nachtraege.Count > 0)
            {
                foreach (var n in Nachtraege)
                {
                    if (!string.IsNullOrWhiteSpace(n.Text))
                    {
                        // The two line breaks leave one blank line between the body and each
                        // Nachtrag block; Nachträge with blank text are skipped entirely.
                        sb.AppendLine().AppendLine();
                        sb.Append($"--- Nachtrag vom {n.ErstelltAm:dd.MM.yyyy, HH:mm} Uhr ---\n{n.Text.Trim()}");
                    }
                }
            }

            // The final Trim strips the trailing space of a lone "[Kategorie] " prefix and any
            // leading or trailing line breaks.
            return sb.ToString().Trim();
        }
    }
    
    /// <summary>
    /// Defaults to transparent, so the badge shows no colour unless the creator supplies one.
    /// </summary>
    public Brush BadgeBackground { get; init; } = Brushes.Transparent;
    public Brush BadgeBorderBrush { get; init; } = Brushes.Transparent;
    public Brush BadgeForeground { get; init; } = Brushes.Gray;
}
