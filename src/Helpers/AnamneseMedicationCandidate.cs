using System.ComponentModel;

namespace PraxismanagerV2.Helpers;

/// <summary>
/// Ausgelesene (potentielle) Medikation aus einer abgeschlossenen
/// Online-Anamnese — für die Bestätigungs-Checkliste.
/// </summary>
public class AnamneseMedicationCandidate : INotifyPropertyChanged
{
    /// <summary>
    /// Auswahl in der Checkliste, standardmäßig angehakt.
    /// </summary>
    private bool _isSelected = true;
    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Raising only on a real change keeps repeated setter calls from re-notifying bound
            // checkboxes.
            if (_isSelected != value)
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }

    /// <summary>Präparatname wie in der Anamnese erfasst.</summary>
    public string Praeparat { get; set; } = string.Empty;

    /// <summary>Dosierung als Freitext.</summary>
    public string Dosierung { get; set; } = string.Empty;
    /// <summary>
    /// Whitespace-only text counts as absent, matching the check in SubtitleDisplay.
    /// </summary>
    public bool HasDosierung => !string.IsNullOrWhiteSpace(Dosierung);

    /// <summary>Zeitangaben zur Einnahme als Freitext.</summary>
    public string TimeInfo { get; set; } = string.Empty;
    public bool HasTimeInfo => !string.IsNullOrWhiteSpace(TimeInfo);

    /// <summary>Kompakte gemeinsame Zusatzzeile (Dosierung · Einnahme ·
    /// „Bereits in Akte").</summary>
    public string SubtitleDisplay
    {
        // Rebuilt on every read. For example, Dosierung " 1-0-1 ", TimeInfo "abends" and
        // AlreadyInRecord give "1-0-1 · abends · Bereits in Akte"; all blank gives an empty
        // string.
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Dosierung))
                parts.Add(Dosierung.Trim());
            if (!string.IsNullOrWhiteSpace(TimeInfo))
                parts.Add(TimeInfo.Trim());
            if (AlreadyInRecord)
                parts.Add("Bereits in Akte");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// True exactly when at least one part is present.
    /// </summary>
    public bool HasSubtitle => !string.IsNullOrWhiteSpace(SubtitleDisplay);

    public bool IsEndedInPast { get; set; }
    public bool AlreadyInRecord { get; set; }

    /// <summary>
    /// Quellbezeichnung für die Checkliste.
    /// </summary>
    public string SourceLabel { get; set; } = "Medikament";

    public string Bemerkung { get; set; } = string.Empty;
}
