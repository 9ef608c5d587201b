/*
 * Lightweight display wrappers for the patient briefing window, each turning raw values or
 * entities into ready-made strings, brushes and Visibility values that the view can bind to
 * directly. Brushes built here are frozen or taken from application resources. The Visibility
 * properties are computed on every read from their string fields, so they always follow the
 * current text. BriefingSwitcherItem is the only wrapper whose look changes after creation: its
 * pill brushes and font weight are empty until SetSelected is called.
 */
using PraxismanagerV2.Core.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace PraxismanagerV2.Views.Windows;

// =====================
// Wrapper-Klasse für Patient-Switcher
// =====================

public class BriefingSwitcherItem
{
    public string PatientId { get; set; }
    public string PatientDisplayName { get; set; }
    public string TimeText { get; set; }
    public string ShortTitleText { get; set; }
    public AppointmentEntity Appointment { get; set; }

    /// <summary>
    /// Collapsed for null, empty or whitespace-only text, so an item without a short title takes no
    /// space in the pill.
    /// </summary>
    public Visibility HasShortTitleVisibility => !string.IsNullOrWhiteSpace(ShortTitleText) ? Visibility.Visible : Visibility.Collapsed;

    // Binding-Properties für den Button-Style (ändern sich bei Selected)
    public Brush PillBackground { get; private set; }
    public Brush PillBorderBrush { get; private set; }
    public Brush TimeBadgeBackground { get; private set; }
    public Brush TimeBadgeForeground { get; private set; }
    public FontWeight NameFontWeight { get; private set; }

    /// <summary>
    /// None of these properties raise change notifications, so call this before the item is bound,
    /// or rebind afterwards; until the first call the brushes are null and the font weight is the
    /// default.
    /// </summary>
    public void SetSelected(bool isSelected)
    {
        // Each brush is looked up in the application resources and falls back to a fixed frozen
        // brush when there is no Application, the key is missing or the resource is not a Brush;
        // the tint fallback is the accent green with a low alpha.
        Brush accentTintBrush = Application.Current?.TryFindResource("NdAccentTintBrush") as Brush ?? PatientBriefingWindow.CreateFrozenBrush("#242E6B47");
        Brush accentBrush = Application.Current?.TryFindResource("NdAccentBrush") as Brush ?? PatientBriefingWindow.CreateFrozenBrush("#2E6B47");
        Brush greenGradient = Application.Current?.TryFindResource("NdGreenGradient") as Brush ?? PatientBriefingWindow.CreateFrozenBrush("#2E6B47");

        if (isSelected)
        {
            PillBackground = accentTintBrush;
            PillBorderBrush = accentBrush;
            TimeBadgeBackground = greenGradient;
            TimeBadgeForeground = Brushes.White;
            NameFontWeight = FontWeights.Bold;
        }
        else
        {
            PillBackground = Brushes.Transparent;
            // A new frozen brush is created on every unselected call rather than shared.
            PillBorderBrush = PatientBriefingWindow.CreateFrozenBrush("#33888888");
            TimeBadgeBackground = accentTintBrush;
            TimeBadgeForeground = accentBrush;
            NameFontWeight = FontWeights.Medium;
        }
    }
}

// =====================
// Wrapper-Klasse für die visuell hervorgehobenen Tags im Briefing
// =====================
public class BriefingTagBadge
{
    public string Name { get; set; } = string.Empty;
    public Brush BackgroundBrush { get; set; } = Brushes.Transparent;
    public Brush BorderBrush { get; set; } = Brushes.Gray;
    public Brush ForegroundBrush { get; set; } = Brushes.Gray;

    /// <summary>
    /// Any parse failure (null, malformed or unknown text) falls back to the default green instead
    /// of throwing. All three brushes share the parsed RGB values; for example "#FF0000" gives a
    /// background of ARGB(40,255,0,0), a border of ARGB(110,255,0,0) and a solid red foreground.
    /// The alpha of the input is kept only for the foreground.
    /// </summary>
    public static BriefingTagBadge Create(string name, string hexColor)
    {
        Color color;
        try
        {
            color = (Color)ColorConverter.ConvertFromString(hexColor);
        }
        catch
        {
            color = Color.FromRgb(90, 143, 105); // Standard Grün
        }

        SolidColorBrush bgBrush = new SolidColorBrush(Color.FromArgb(40, color.R, color.G, color.B)); // ~15% Alpha
        bgBrush.Freeze();

        SolidColorBrush borderBrush = new SolidColorBrush(Color.FromArgb(110, color.R, color.G, color.B)); // ~43% Alpha
        borderBrush.Freeze();

        SolidColorBrush fgBrush = new SolidColorBrush(color);
        fgBrush.Freeze();

        return new BriefingTagBadge
        {
            Name = name,
            BackgroundBrush = bgBrush,
            BorderBrush = borderBrush,
            ForegroundBrush = fgBrush
        };
    }
}

// =====================
// Wrapper-Klasse für die Rechnungen im Briefing
// =====================

public class BriefingInvoiceRow
{
    public string Description { get; set; } = string.Empty;

    // Zeigt Betrag + Status-Text kompakt (z.B. "65.89 EUR (In Prüfung)")
    public string AmountAndStatus { get; set; } = string.Empty;

    // Status-Farben für die Badge
    public Brush StatusBrush { get; set; } = Brushes.Orange;
    public Brush StatusBgBrush { get; set; } = Brushes.Transparent;
    public Brush StatusBorderBrush { get; set; } = Brushes.Transparent;
}

// =====================
// Wrapper-Klasse für die Todos im Briefing
// =====================

public class BriefingTodoItem
{
    /// <summary>
    /// Defaults to a new entity so TaskName can be read on an instance built without FromEntity.
    /// </summary>
    public TodoEntity Entity { get; set; } = new TodoEntity();

    /// <summary>
    /// Read live from the entity, while IsCompleted, DueText and DueBrush are snapshots taken in
    /// FromEntity.
    /// </summary>
    public string TaskName => Entity.TaskName;

    public bool IsCompleted { get; set; }
    public string DueText { get; set; } = string.Empty;
    public Brush DueBrush { get; set; } = Brushes.Gray;

    public static BriefingTodoItem FromEntity(TodoEntity entity)
    {
        bool isOverdue = entity.DueDate.Date < DateTime.Today;
        bool isToday = entity.DueDate.Date == DateTime.Today;

        string dueText = isOverdue
            ? $"Überfällig ({entity.DueDate:dd.MM.})"
            : (isToday ? "Heute" : entity.DueDate.ToString("dd.MM."));

        return new BriefingTodoItem
        {
            Entity = entity,
            IsCompleted = entity.IsCompleted,
            DueText = dueText,
            DueBrush = PatientBriefingWindow.CreateFrozenBrush(isOverdue ? "#EF4444" : (isToday ? "#D97706" : "#64748B"))
        };
    }
}

// =====================
// Wrapper-Klasse für Labor-Werte im Briefing
// =====================

public class BriefingLabItem
{
    public int SortPriority { get; set; }
    public string ParameterName { get; set; } = string.Empty;
    public string SubInfoText { get; set; } = string.Empty;     // z.B. "20.11.2025 • Referenz: 70-110"
    public string ValueWithTrend { get; set; } = string.Empty;  // z.B. "126 ▲"
    public string CopyText { get; set; } = string.Empty;

    public Brush RowBackground { get; set; } = Brushes.Transparent;
    public Brush RowBorderBrush { get; set; } = Brushes.Transparent;

    public Brush BadgeBackground { get; set; } = Brushes.Transparent;
    public Brush BadgeForeground { get; set; } = Brushes.White;
}

public class BriefingMedicationItem
{
    public string Praeparat         { get; set; } = string.Empty;
    public string TypeLabel         { get; set; } = string.Empty;
    public string DosageDisplay     { get; set; } = string.Empty;
    public string SubNote           { get; set; } = string.Empty;

    /// <summary>
    /// The three Visibility properties hide the type label, dosage and sub note whenever the
    /// matching text is null, empty or whitespace.
    /// </summary>
    public Visibility HasTypeLabelVisibility =>
        !string.IsNullOrWhiteSpace(TypeLabel)
            ? Visibility.Visible : Visibility.Collapsed;

    public Visibility HasDosageVisibility =>
        !string.IsNullOrWhiteSpace(DosageDisplay)
            ? Visibility.Visible : Visibility.Collapsed;

    public Visibility HasSubNoteVisibility =>
        !string.IsNullOrWhiteSpace(SubNote)
            ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>
/// Option-Wrapper für die Pass-Karten-ComboBox im PassCard-Screen.
/// </summary>
public class PassCardPresetOption
{
    public string DisplayTitle           { get; set; } = string.Empty;
    public string SuggestedName          { get; set; } = string.Empty;
    public string Ziffer                 { get; set; } = "EIGEN";
    public decimal UnitPrice             { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add items without a null check unless the list is
    /// replaced.
    /// </summary>
    public List<PassCardItemModel> Items { get; set; } = new();
    public bool IsEmpty                  { get; set; }
    public PassCardTemplate SourcePassCardTemplate { get; set; }
}
