/*
 * Defines the data types behind a body map view: layer and gender choices, view entries with a
 * live marker count, and the marker itself. BodyMarker holds a position, number, free text, color
 * and layer, and turns them into brushes, labels and visibilities for data binding. A pain score
 * of the form "7/10" is read from the description with a regular expression, and
 * UpsertPainScaleDescription writes it back as an "NRS n/10" prefix. Every setter that changes a
 * stored value also raises PropertyChanged for the derived properties that depend on it, so
 * bindings refresh together.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace PraxismanagerV2.Views.Windows;

/// <summary>
/// An immutable key/label pair with value equality.
/// </summary>
public sealed record BodyMapLayerOption(string Key, string Label);

/// <summary>
/// DisplayTitle puts the emoji before the short name, e.g. "👤 " followed by ShortName when no emoji
/// is set.
/// </summary>
public sealed class BodyMapGenderOption
{
    public string Key { get; init; } = string.Empty;
    public string ShortName { get; init; } = string.Empty;
    public string Emoji { get; init; } = "👤";
    public string DisplayTitle => $"{Emoji} {ShortName}";
}

/// <summary>
/// Only MarkerCount can change after construction; the other properties are init-only.
/// </summary>
public sealed class BodyMapViewItem : System.ComponentModel.INotifyPropertyChanged
{
    private int _markerCount;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string StorageKey { get; init; } = string.Empty;
    public string ViewCode { get; init; } = string.Empty;
    public string GenderGroup { get; init; } = "shared";
    public string Title { get; init; } = string.Empty;
    public string OverlayLabel { get; init; } = string.Empty;
    public string LegendTitle { get; init; } = string.Empty;
    public string ResourceRelativePath { get; init; } = string.Empty;
    public string FallbackResourceRelativePath { get; init; } = string.Empty;
    public bool IsLegacy { get; init; }

    public int MarkerCount
    {
        get => _markerCount;
        set
        {
            // Equal values return early, so bindings are not notified without a change.
            if (_markerCount == value)
            {
                return;
            }

            _markerCount = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(MarkerCount)));
            // HasMarkersVisibility is computed from the count, so it has to be announced together
            // with it.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HasMarkersVisibility)));
        }
    }

    public Visibility HasMarkersVisibility => _markerCount > 0 ? Visibility.Visible : Visibility.Collapsed;
}

public class BodyMarker : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Eleven entries indexed by pain score 0 to 10, running from green at low scores to dark red
    /// at high ones.
    /// </summary>
    private static readonly string[] PainScaleColorPalette =
    [
        "#16A34A", "#16A34A", "#22C55E", "#65A30D", "#CA8A04", "#D97706",
        "#EA580C", "#DC2626", "#DC2626", "#B91C1C", "#991B1B"
    ];
    /// <summary>
    /// Finds a score 0–10 followed by "/10", with an optional Schmerz, NRS or VAS prefix and any
    /// case; the lookarounds reject neighbouring digits, dots or slashes, so "12/10", "3.5/10" and
    /// "5/100" do not match; "10" is tried before single digits so "10/10" yields 10.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PainScoreMatchRegex = new(
        @"(?<![/\d.])(?:(?:Schmerz|NRS|VAS)\s*)?(10|[0-9])\s*/\s*10(?![/\d.])",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Matches a leading score that must start with Schmerz, NRS or VAS, plus an optional bracketed
    /// note and a dash or colon separator, e.g. "NRS 4/10 – " at the start of "NRS 4/10 – Knie".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PainPrefixStripRegex = new(
        @"^(?:Schmerz|NRS|VAS)\s*(?:10|[0-9])\s*/\s*10(?:\s*\([^)]*\))?\s*(?:[–\-:]\s*)?",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Matches a description that is nothing but a score, e.g. "6/10" or "VAS 6/10 (abends)"; the
    /// keyword is optional here.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PainStandaloneStripRegex = new(
        @"^(?:(?:Schmerz|NRS|VAS)\s*)?(?:10|[0-9])\s*/\s*10(?:\s*\([^)]*\))?\s*$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    private string _description = string.Empty;
    /// <summary>
    /// The default color applies to new markers; the Color setter uses a different value when given
    /// blank input.
    /// </summary>
    private string _color = "#5A8F69";
    private string _layer = string.Empty;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Kurzinterne Angabe, zu welcher Ansicht dieser Marker ursprünglich gehört.</summary>
    [JsonIgnore]
    internal string ViewCodeHint { get; set; } = string.Empty;

    public double X { get; set; }
    public double Y { get; set; }
    private int _number;
    /// <summary>
    /// Notifies on every set, even when the number does not change.
    /// </summary>
    public int Number
    {
        get => _number;
        set
        {
            _number = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Number)));
        }
    }
    /// <summary>
    /// Null is stored as an empty string, and a change also announces all four pain badge
    /// properties, since they are parsed from this text.
    /// </summary>
    public string Description
    {
        get => _description;
        set
        {
            var normalizedValue = value ?? string.Empty;
            if (!string.Equals(_description, normalizedValue, StringComparison.Ordinal))
            {
                _description = normalizedValue;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Description)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CurrentPainScore)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PainScaleBadgeText)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PainScaleBadgeBrush)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PainScaleBadgeVisibility)));
            }
        }
    }

    private bool _isPainScaleOpen;

    /// <summary>
    /// Pure UI state for the pain scale toggle; marked JsonIgnore so it is not written with the
    /// marker data.
    /// </summary>
    [JsonIgnore]
    public bool IsPainScaleOpen
    {
        get => _isPainScaleOpen;
        set
        {
            if (_isPainScaleOpen != value)
            {
                _isPainScaleOpen = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPainScaleOpen)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PainScaleBarVisibility)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PainScaleToggleBackground)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PainScaleToggleForeground)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PainScaleToggleBorderBrush)));
            }
        }
    }

    [JsonIgnore] public Visibility PainScaleBarVisibility => _isPainScaleOpen ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The closed-state background keeps the opaque RGB of its hex value but CreateBrush replaces
    /// the alpha with 36.
    /// </summary>
    [JsonIgnore] public Brush PainScaleToggleBackground => _isPainScaleOpen ? CreateBrush("#2F5E4E", 255) : CreateBrush("#1E64748B", 36);
    [JsonIgnore] public Brush PainScaleToggleForeground => _isPainScaleOpen ? Brushes.White : CreateBrush("#334155", 255);
    [JsonIgnore] public Brush PainScaleToggleBorderBrush => _isPainScaleOpen ? CreateBrush("#2F5E4E", 255) : CreateBrush("#94A3B8", 180);
    /// <summary>
    /// Re-parses the description on every read; the badge text, brush and visibility all go through
    /// this.
    /// </summary>
    [JsonIgnore] public int? CurrentPainScore => TryParsePainScore(_description, out var score) ? score : (int?)null;
    [JsonIgnore] public Visibility PainScaleBadgeVisibility => CurrentPainScore.HasValue ? Visibility.Visible : Visibility.Collapsed;
    [JsonIgnore] public string PainScaleBadgeText => CurrentPainScore is int score ? $"{score}/10" : string.Empty;
    /// <summary>
    /// The clamp keeps the index inside the eleven-entry palette.
    /// </summary>
    [JsonIgnore] public Brush PainScaleBadgeBrush => CurrentPainScore is int score
        ? CreateBrush(PainScaleColorPalette[Math.Clamp(score, 0, 10)], 255)
        : Brushes.Transparent;

    /// <summary>
    /// Only the first match counts, so in "NRS 7/10 – was 5/10" the score is 7.
    /// </summary>
    public static bool TryParsePainScore(string description, out int score)
    {
        score = 0;
        if (string.IsNullOrWhiteSpace(description))
        {
            return false;
        }

        var match = PainScoreMatchRegex.Match(description);
        if (!match.Success)
        {
            return false;
        }

        // The range check keeps the contract explicit even though the pattern only captures 0 to
        // 10.
        if (int.TryParse(match.Groups[1].Value, out var parsed) && parsed >= 0 && parsed <= 10)
        {
            score = parsed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Removes an existing leading score and, when a score is given, puts "NRS n/10" in front of
    /// the rest; e.g. "NRS 4/10 – Knie" with 7 becomes "NRS 7/10 – Knie".
    /// </summary>
    public static string UpsertPainScaleDescription(string? existingDescription, int? score)
    {
        var raw = existingDescription ?? string.Empty;
        // A score-only text is dropped entirely; otherwise only a keyword-led prefix is removed,
        // so "Knie 5/10" keeps its "5/10".
        var stripped = PainStandaloneStripRegex.IsMatch(raw.Trim())
            ? string.Empty
            : PainPrefixStripRegex.Replace(raw, string.Empty).Trim();

        // A null score removes the prefix, e.g. "NRS 4/10 – Knie" becomes "Knie".
        if (score is null)
        {
            return stripped;
        }

        // Out-of-range scores are clamped, so 12 is written as "NRS 10/10".
        var value = Math.Clamp(score.Value, 0, 10);
        var display = $"NRS {value}/10";
        // With no remaining text the result is just the score, e.g. "6/10" with 3 becomes "NRS
        // 3/10".
        return string.IsNullOrWhiteSpace(stripped) ? display : $"{display} – {stripped}";
    }

    public string Color
    {
        get => _color;
        set
        {
            // Blank input becomes "#EF4444", which ResolveColorLabel maps to the pain/inflammation
            // label; other values are only trimmed, not checked.
            var normalizedValue = string.IsNullOrWhiteSpace(value) ? "#EF4444" : value.Trim();
            if (_color != normalizedValue)
            {
                _color = normalizedValue;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Color)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(MarkerBrush)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(MarkerCanvasBrush)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ColorLabel)));
            }
        }
    }

    /// <summary>
    /// Freitext-Layer des Markers, z. B. Skelett, Organe, Nerven, Gedanken oder ein eigener Name.
    /// </summary>
    public string Layer
    {
        // Trimmed and null-safe; a change also announces the badge text and visibility, which
        // depend on the layer.
        get => _layer;
        set
        {
            var normalizedValue = value?.Trim() ?? string.Empty;
            if (!string.Equals(_layer, normalizedValue, StringComparison.Ordinal))
            {
                _layer = normalizedValue;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Layer)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(LayerBadgeText)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(LayerBadgeVisibility)));
            }
        }
    }

    /// <summary>
    /// Marker darf als Geist-Skelett im Funktionsbild angezeigt werden.
    /// </summary>
    public bool GhostSkeleton { get; set; }

    /// <summary>
    /// The short label comes from a static helper on BodyMapWindow.
    /// </summary>
    [JsonIgnore]
    public string LayerBadgeText => BodyMapWindow.GetLayerShortLabel(_layer);

    [JsonIgnore]
    public Visibility LayerBadgeVisibility => string.IsNullOrWhiteSpace(_layer) ? Visibility.Collapsed : Visibility.Visible;

    [JsonIgnore]
    public Brush MarkerBrush => CreateBrush(_color, 255);

    /// <summary>
    /// Same color as MarkerBrush but with alpha 230, slightly see-through.
    /// </summary>
    [JsonIgnore]
    public Brush MarkerCanvasBrush => CreateBrush(_color, 230);

    [JsonIgnore]
    public string ColorLabel => ResolveColorLabel(_color);

    public static string ResolveColorLabel(string? hex)
    {
        // Comparison ignores case and surrounding spaces; any color outside the four listed
        // values, including the default green, gets the generic finding/note label.
        return (hex ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "#EF4444" => "Schmerz / Entzündung",
            "#F59E0B" => "Blockade / Verspannung",
            "#3B82F6" => "Befund / Narbe",
            "#10B981" => "Behandelt / Akupunktur",
            _ => "Befund / Notiz"
        };
    }

    /// <summary>
    /// Uses only the RGB of the parsed color and always applies the given alpha, even when the hex
    /// string has its own alpha.
    /// </summary>
    private static Brush CreateBrush(string? hex, byte alpha)
    {
        try
        {
            // ColorConverter throws on text it cannot parse; the empty catch sends that case to
            // the fallback below.
            if (!string.IsNullOrWhiteSpace(hex) &&
                ColorConverter.ConvertFromString(hex.Trim()) is System.Windows.Media.Color color)
            {
                // Frozen brushes cannot be changed afterwards and can be shared, so each call
                // hands out a fixed value.
                var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, color.R, color.G, color.B));
                brush.Freeze();
                return brush;
            }
        }
        catch
        {
        }

        // Fallback RGB 90/143/105 is the same color as the default #5A8F69, with the requested
        // alpha.
        var fallback = new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, 90, 143, 105));
        fallback.Freeze();
        return fallback;
    }
}
