/*
 * Holds one medication entry of a patient, both as a row of the PatientMedications table and as a
 * bindable object that raises PropertyChanged for itself and for the derived display properties
 * each change affects. The stored Dosierung text is a schema line followed by free hint text on
 * the next line. RezeptItem.BuildSchemaLine builds the schema line from the four Schema slots,
 * Einheit and Einnahmezeitpunkt. Changing any of these inputs rebuilds Dosierung and keeps the
 * current hint. DosierungHinweis gets the hint by stripping the schema line, and setting it writes
 * the combined text back. EnsureSchemaParsed normalises the backing fields directly and fills the
 * schema slots from Dosierung when they are blank, so it raises no notifications.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PraxismanagerV2.Core.Models;

[Table("PatientMedications")]
public class PatientMedicationEntity : INotifyPropertyChanged
{
    /// <summary>
    /// Id defaults to a new GUID in "N" format (32 hex digits, no hyphens), so a fresh instance has
    /// a key before it is saved.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Key]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string PatientId { get; set; } = string.Empty;

    private string _kategorie = "Medikament";
    /// <summary>
    /// Kategorie never reads as blank: a null or whitespace value on get or set falls back to
    /// "Medikament". A change also notifies IsMischung and TypDisplay, which are derived from it.
    /// </summary>
    public string Kategorie
    {
        get => string.IsNullOrWhiteSpace(_kategorie) ? "Medikament" : _kategorie;
        set
        {
            _kategorie = string.IsNullOrWhiteSpace(value) ? "Medikament" : value;
            OnPropertyChanged(nameof(Kategorie));
            OnPropertyChanged(nameof(IsMischung));
            OnPropertyChanged(nameof(TypDisplay));
        }
    }

    private string _praeparat = string.Empty;
    /// <summary>
    /// Every text setter in this class except Kategorie stores null as an empty string.
    /// </summary>
    public string Praeparat { get => _praeparat; set { _praeparat = value ?? string.Empty; OnPropertyChanged(nameof(Praeparat)); } }
    private string _pzn = string.Empty;
    public string PZN { get => _pzn; set { _pzn = value ?? string.Empty; OnPropertyChanged(nameof(PZN)); } }
    private string _darreichungsform = string.Empty;
    public string Darreichungsform { get => _darreichungsform; set { _darreichungsform = value ?? string.Empty; OnPropertyChanged(nameof(Darreichungsform)); } }
    private string _menge = string.Empty;
    public string Menge { get => _menge; set { _menge = value ?? string.Empty; OnPropertyChanged(nameof(Menge)); } }
    private string _einheit = string.Empty;
    /// <summary>
    /// Einheit is part of both the schema line and SchemaDisplay, so changing it refreshes
    /// SchemaDisplay and rebuilds Dosierung.
    /// </summary>
    public string Einheit { get => _einheit; set { _einheit = value ?? string.Empty; OnPropertyChanged(nameof(Einheit)); OnPropertyChanged(nameof(SchemaDisplay)); UpdateDosierungWhenSchemaChanged(); } }
    private string _applikation = string.Empty;
    public string Applikation { get => _applikation; set { _applikation = value ?? string.Empty; OnPropertyChanged(nameof(Applikation)); } }

    private string _schemaMo = string.Empty;
    /// <summary>
    /// Each of the four schema slots rebuilds Dosierung on change and keeps the hint. Assigning
    /// several slots in a row rebuilds once per assignment.
    /// </summary>
    public string SchemaMo { get => _schemaMo; set { _schemaMo = value ?? string.Empty; OnPropertyChanged(nameof(SchemaMo)); OnPropertyChanged(nameof(SchemaDisplay)); UpdateDosierungWhenSchemaChanged(); } }
    private string _schemaMi = string.Empty;
    public string SchemaMi { get => _schemaMi; set { _schemaMi = value ?? string.Empty; OnPropertyChanged(nameof(SchemaMi)); OnPropertyChanged(nameof(SchemaDisplay)); UpdateDosierungWhenSchemaChanged(); } }
    private string _schemaAb = string.Empty;
    public string SchemaAb { get => _schemaAb; set { _schemaAb = value ?? string.Empty; OnPropertyChanged(nameof(SchemaAb)); OnPropertyChanged(nameof(SchemaDisplay)); UpdateDosierungWhenSchemaChanged(); } }
    private string _schemaNa = string.Empty;
    public string SchemaNa { get => _schemaNa; set { _schemaNa = value ?? string.Empty; OnPropertyChanged(nameof(SchemaNa)); OnPropertyChanged(nameof(SchemaDisplay)); UpdateDosierungWhenSchemaChanged(); } }
    private string _einnahmezeitpunkt = string.Empty;
    /// <summary>
    /// Einnahmezeitpunkt feeds BuildSchemaLine but not SchemaDisplay, so only the Dosierung rebuild
    /// follows.
    /// </summary>
    public string Einnahmezeitpunkt { get => _einnahmezeitpunkt; set { _einnahmezeitpunkt = value ?? string.Empty; OnPropertyChanged(nameof(Einnahmezeitpunkt)); UpdateDosierungWhenSchemaChanged(); } }

    /// <summary>
    /// Rebuilds _dosierung as "schema line, newline, hint", or as just one of the two when the
    /// other is empty. The hint comes from the edit buffer if the user is typing into
    /// DosierungHinweis, otherwise from the old Dosierung, so a schema change keeps an in-progress
    /// hint.
    /// </summary>
    private void UpdateDosierungWhenSchemaChanged()
    {
        var existingHint = _editingDosierungHinweis != null
            ? ExtractHinweisFromDosierung(_editingDosierungHinweis)
            : ExtractHinweisFromDosierung(_dosierung);

        var schemaLine = RezeptItem.BuildSchemaLine(SchemaMo, SchemaMi, SchemaAb, SchemaNa, Einheit, Einnahmezeitpunkt);

        if (!string.IsNullOrEmpty(schemaLine))
            _dosierung = string.IsNullOrWhiteSpace(existingHint) ? schemaLine : schemaLine + Environment.NewLine + existingHint;
        else
            _dosierung = existingHint;

        OnPropertyChanged(nameof(Dosierung));
        // While a hint is being edited, its getter returns the unchanged buffer, so no
        // notification is raised for it.
        if (_editingDosierungHinweis == null)
            OnPropertyChanged(nameof(DosierungHinweis));
        OnPropertyChanged(nameof(DosierungTableDisplay));
    }

    private string _dosierung = string.Empty;
    public string Dosierung
    {
        get => _dosierung;
        set
        {
            // Assigning Dosierung directly discards any pending hint edit, so DosierungHinweis is
            // derived again from the new text.
            _dosierung = value ?? string.Empty;
            _editingDosierungHinweis = null;
            OnPropertyChanged(nameof(Dosierung));
            OnPropertyChanged(nameof(DosierungHinweis));
            OnPropertyChanged(nameof(DosierungTableDisplay));
        }
    }

    /// <summary>
    /// Raw text last typed into DosierungHinweis; null means the hint is derived from _dosierung.
    /// The Dosierung setter and EnsureSchemaParsed clear it.
    /// </summary>
    private string? _editingDosierungHinweis;

    /// <summary>Hinweisfeld: kompakter Text ohne Schema-Zeile.</summary>
    private string ExtractHinweisFromDosierung(string sourceText)
    {
        // Works on the text returned by CollapseRepeatedDosierungText; blank input yields an empty
        // hint.
        var normalized = RezeptItem.CollapseRepeatedDosierungText(sourceText);
        if (string.IsNullOrWhiteSpace(normalized)) return string.Empty;

        var hasSchema = !string.IsNullOrWhiteSpace(SchemaMo)
                     || !string.IsNullOrWhiteSpace(SchemaMi)
                     || !string.IsNullOrWhiteSpace(SchemaAb)
                     || !string.IsNullOrWhiteSpace(SchemaNa);

        var hasTime    = !string.IsNullOrWhiteSpace(Einnahmezeitpunkt);

        // Three forms of the schema line are compared: with unit and time, with unit only, and
        // with neither, so a line written before Einheit or Einnahmezeitpunkt was set still
        // matches.
        var schemaLine        = RezeptItem.BuildSchemaLine(SchemaMo, SchemaMi, SchemaAb, SchemaNa, Einheit, Einnahmezeitpunkt);
        var schemaLineNoPart  = RezeptItem.BuildSchemaLine(SchemaMo, SchemaMi, SchemaAb, SchemaNa, Einheit, null);
        var schemaLineBase    = RezeptItem.BuildSchemaLine(SchemaMo, SchemaMi, SchemaAb, SchemaNa, null, null);

        // Turns CRLF and lone CR into LF, trims each line and drops blank ones.
        var lines = normalized
            .Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();

        // Leading lines that are a schema line as a whole are removed one by one. The first line
        // that is not is checked once for a schema prefix, and then the loop ends, so later lines
        // are never stripped.
        while (lines.Count > 0)
        {
            var first = lines[0];

            // Vollständig reine Schema-Zeile: entfernen
            bool isFullSchema =
                (!string.IsNullOrEmpty(schemaLine) && string.Equals(first, schemaLine, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(schemaLineNoPart) && string.Equals(first, schemaLineNoPart, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(schemaLineBase) && string.Equals(first, schemaLineBase, StringComparison.OrdinalIgnoreCase));
            // && binds tighter than ||, so the IsPureSchemaLine test counts only when a schema
            // slot or time is set, while an exact match of one of the three forms removes the line
            // in any case.
            if (isFullSchema || (hasSchema || hasTime) && RezeptItem.IsPureSchemaLine(first))
            {
                lines.RemoveAt(0);
                continue;
            }

            // Präfix-Schema am Anfang einer Zeile (z. B. "1-0-1-0 Tablette auf nüchternen Magen")
            var schemaPrefix = string.Empty;
            // A prefix needs strictly more text after it; an exact match was handled above.
            if (!string.IsNullOrEmpty(schemaLine) && first.StartsWith(schemaLine, StringComparison.OrdinalIgnoreCase) && first.Length > schemaLine.Length)
                schemaPrefix = schemaLine;
            else if (!string.IsNullOrEmpty(schemaLineNoPart) && first.StartsWith(schemaLineNoPart, StringComparison.OrdinalIgnoreCase) && first.Length > schemaLineNoPart.Length)
                schemaPrefix = schemaLineNoPart;
            else if (hasSchema)
            {
                // Fallback for a differently formatted schema: three or four dash-separated
                // amounts, each an integer or a value with ".", "," or "/", plus an optional unit
                // word with an optional bracketed suffix. The lookahead requires whitespace
                // followed by "(", "-", "·", ":" or ",", or else a "·", so "1-0-1 täglich" does
                // not match and stays whole.
                var m = Regex.Match(first,
                    @"^\d+(?:[.,/]\d+)?\s*-\s*\d+(?:[.,/]\d+)?\s*-\s*\d+(?:[.,/]\d+)?(?:\s*-\s*\d+(?:[.,/]\d+)?)?(?:\s+[A-Za-zÄÖÜäöüßµ%./\-]+(?:\([A-Za-zÄÖÜäöüß/]+\))?)?(?=\s+[(\-·:,]|\s*·)");
                if (m.Success && m.Length < first.Length) schemaPrefix = m.Value;
            }

            if (string.IsNullOrEmpty(schemaPrefix))
                break;

            // Leading separators left after the prefix are trimmed. For example, "1-0-1-0 Tabl. ·
            // nüchtern" taken through the regex branch leaves "nüchtern".
            var remainder = first.Substring(schemaPrefix.Length).TrimStart(' ', '\t', '·', ',', ':');
            if (string.IsNullOrWhiteSpace(remainder))
                lines.RemoveAt(0);
            else
                lines[0] = remainder;
            break;
        }

        // Remaining lines are joined with " · ", and any Environment.NewLine produced by the final
        // collapse is replaced the same way, so the returned hint is a single line.
        var result = string.Join(" · ", lines.Where(l => !string.IsNullOrWhiteSpace(l)));
        return RezeptItem.CollapseRepeatedDosierungText(result).Replace(Environment.NewLine, " · ");
    }

    [NotMapped]
    [JsonIgnore]
    public string DosierungHinweis
    {
        // While editing, the getter returns the raw buffer, so a bound text box keeps what the
        // user typed instead of the normalised form.
        get => _editingDosierungHinweis ?? ExtractHinweisFromDosierung(_dosierung);
        set
        {
            // The raw text is kept for display, while _dosierung gets the normalised hint placed
            // behind the current schema line.
            var raw = value ?? string.Empty;
            _editingDosierungHinweis = raw;
            var normalizedHint = ExtractHinweisFromDosierung(raw);

            var schemaLine = RezeptItem.BuildSchemaLine(SchemaMo, SchemaMi, SchemaAb, SchemaNa, Einheit, Einnahmezeitpunkt);

            // Without a schema line, the trimmed raw text becomes Dosierung as it is.
            if (!string.IsNullOrEmpty(schemaLine))
                _dosierung = string.IsNullOrWhiteSpace(normalizedHint) ? schemaLine : schemaLine + Environment.NewLine + normalizedHint;
            else
                _dosierung = raw.Trim();

            // DosierungHinweis itself is not raised, which leaves the edit buffer in the bound
            // control untouched.
            OnPropertyChanged(nameof(Dosierung));
            OnPropertyChanged(nameof(DosierungTableDisplay));
        }
    }

    [NotMapped]
    [JsonIgnore]
    public string DosierungTableDisplay
    {
        get
        {
            // The time is put in front unless the hint already contains it, ignoring case. For
            // example, time "morgens" with hint "nüchtern" gives "morgens · nüchtern", while the
            // hint "morgens nüchtern" is returned unchanged. With no hint, the time alone is
            // returned.
            var hint = DosierungHinweis.Trim();
            var time = (Einnahmezeitpunkt ?? string.Empty).Trim();

            // Uhrzeit vorne einsetzen, Hinweis dahinter
            if (!string.IsNullOrEmpty(time))
            {
                if (string.IsNullOrEmpty(hint))
                    return time;
                if (!hint.Contains(time, StringComparison.OrdinalIgnoreCase))
                    return time + " · " + hint;
            }

            return hint;
        }
    }

    private string _bemerkung = string.Empty;
    public string Bemerkung { get => _bemerkung; set { _bemerkung = value ?? string.Empty; OnPropertyChanged(nameof(Bemerkung)); } }

    private string _zusammensetzung = string.Empty;
    public string Zusammensetzung { get => _zusammensetzung; set { _zusammensetzung = value ?? string.Empty; OnPropertyChanged(nameof(Zusammensetzung)); OnPropertyChanged(nameof(HasZusammensetzung)); } }

    private string _link = string.Empty;
    public string Link { get => _link; set { _link = value ?? string.Empty; OnPropertyChanged(nameof(Link)); OnPropertyChanged(nameof(HasLink)); } }

    private bool _isEigenmedikation;
    public bool IsEigenmedikation { get => _isEigenmedikation; set { _isEigenmedikation = value; OnPropertyChanged(nameof(IsEigenmedikation)); OnPropertyChanged(nameof(TypDisplay)); } }
    private bool _isBedarfsmedikation;
    public bool IsBedarfsmedikation { get => _isBedarfsmedikation; set { _isBedarfsmedikation = value; OnPropertyChanged(nameof(IsBedarfsmedikation)); OnPropertyChanged(nameof(TypDisplay)); } }

    public DateTime VerordnetAm { get => _verordnetAm; set { _verordnetAm = value; OnPropertyChanged(nameof(VerordnetAm)); } }

    private DateTime _verordnetAm = DateTime.Today;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    private bool _isActive = true;
    public bool IsActive { get => _isActive; set { _isActive = value; OnPropertyChanged(nameof(IsActive)); } }

    private string _vermerk = string.Empty;
    public string Vermerk { get => _vermerk; set { _vermerk = value ?? string.Empty; OnPropertyChanged(nameof(Vermerk)); OnPropertyChanged(nameof(HasVermerk)); } }

    [NotMapped]
    [JsonIgnore]
    public bool IsMischung
    {
        // True for the Kategorie "Mischung", for any Kategorie containing Tinktur, Rezeptur or
        // Mischung, and for any entry with a Zusammensetzung but no PZN. The setter writes only
        // "Mischung" or "Medikament", so setting false leaves the result true while the
        // Zusammensetzung-without-PZN rule holds.
        get => string.Equals(Kategorie, "Mischung", StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(Kategorie) && (Kategorie.Contains("Tinktur", StringComparison.OrdinalIgnoreCase) ||
                                                          Kategorie.Contains("Rezeptur", StringComparison.OrdinalIgnoreCase) ||
                                                          Kategorie.Contains("Mischung", StringComparison.OrdinalIgnoreCase)))
            || (!string.IsNullOrWhiteSpace(Zusammensetzung) && string.IsNullOrWhiteSpace(PZN));
        set => Kategorie = value ? "Mischung" : "Medikament";
    }

    [NotMapped]
    [JsonIgnore]
    public bool HasZusammensetzung => !string.IsNullOrWhiteSpace(Zusammensetzung);

    [NotMapped]
    [JsonIgnore]
    public bool HasVermerk => !string.IsNullOrWhiteSpace(Vermerk);

    [NotMapped]
    [JsonIgnore]
    public bool HasLink => !string.IsNullOrWhiteSpace(Link);

    [NotMapped]
    [JsonIgnore]
    public string TypDisplay
    {
        get
        {
            // The order settles overlaps: Eigenmedikation comes before Mischung, and Mischung
            // before Bedarfsmedikation. Everything else is Dauermedikation.
            if (IsEigenmedikation) return "Eigenmedikation";
            if (IsMischung) return "Tinktur / Mischung";
            if (IsBedarfsmedikation) return "Bedarfsmedikation";
            return "Dauermedikation";
        }
    }

    [NotMapped]
    [JsonIgnore]
    public string SchemaDisplay
    {
        get
        {
            // Empty when all four slots are blank. Otherwise a blank Mo, Mi or Ab becomes "0", and
            // Na is appended only when it is set and not "0". For example, Mo "1", Ab "1" and
            // Einheit "Tabl." give "1-0-1 Tabl."; adding Na "1" gives "1-0-1-1 Tabl.".
            if (string.IsNullOrWhiteSpace(SchemaMo) && string.IsNullOrWhiteSpace(SchemaMi) &&
                string.IsNullOrWhiteSpace(SchemaAb) && string.IsNullOrWhiteSpace(SchemaNa))
                return string.Empty;
            var mo = string.IsNullOrWhiteSpace(SchemaMo) ? "0" : SchemaMo.Trim();
            var mi = string.IsNullOrWhiteSpace(SchemaMi) ? "0" : SchemaMi.Trim();
            var ab = string.IsNullOrWhiteSpace(SchemaAb) ? "0" : SchemaAb.Trim();
            var na = string.IsNullOrWhiteSpace(SchemaNa) || SchemaNa.Trim() == "0" ? "" : $"-{SchemaNa.Trim()}";
            var result = $"{mo}-{mi}-{ab}{na}";
            if (!string.IsNullOrWhiteSpace(Einheit))
                result += $" {Einheit.Trim()}";
            return result;
        }
    }

    /// <summary>
    /// Normalises the entity in place through the backing fields without notifications. The steps
    /// run in order because each later step reads fields that earlier steps change.
    /// </summary>
    public void EnsureSchemaParsed()
    {
        _editingDosierungHinweis = null;
        // Writes a derived Mischung status into _kategorie, so Kategorie itself then reads
        // "Mischung".
        if (IsMischung && !string.Equals(_kategorie, "Mischung", StringComparison.OrdinalIgnoreCase))
            _kategorie = "Mischung";
        // "(n)" als Einnahmezeitpunkt → wird an die Einheit angehängt: "Tabl.(n)"
        if (string.Equals(_einnahmezeitpunkt?.Trim(), "n", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(_einheit) && !_einheit.Contains('('))
        {
            // Runs only if Einheit has no "(" yet, which keeps a repeated call from appending the
            // suffix twice.
            _einheit = _einheit.Trim() + "(n)";
            _einnahmezeitpunkt = string.Empty;
        }
        // Langer Klammer-Hinweis im Zeitfeld → in Dosierung umleiten
        if (!string.IsNullOrWhiteSpace(_einnahmezeitpunkt) && _einnahmezeitpunkt.Trim().Length > 40)
        {
            // A time value longer than 40 characters moves into Dosierung in brackets, on a new
            // line, unless Dosierung already contains that text.
            var hint = "(" + _einnahmezeitpunkt.Trim() + ")";
            _einnahmezeitpunkt = string.Empty;
            if (string.IsNullOrWhiteSpace(_dosierung) || !_dosierung.Contains(hint, StringComparison.OrdinalIgnoreCase))
                _dosierung = string.IsNullOrWhiteSpace(_dosierung) ? hint : _dosierung.Trim() + Environment.NewLine + hint;
        }
        // Dosierung normalisieren (Doppel-Anteile und Duplikate entfernen)
        if (!string.IsNullOrWhiteSpace(_dosierung))
            _dosierung = RezeptItem.CollapseRepeatedDosierungText(_dosierung);

        // The schema slots take priority: Dosierung is parsed into them only when all four are
        // blank. Parsed values are adopted only if Mo, Mi or Ab came out non-empty, and unit and
        // time fill only blank fields.
        var hasSeparateSchema = !string.IsNullOrWhiteSpace(SchemaMo) || !string.IsNullOrWhiteSpace(SchemaMi) ||
                                !string.IsNullOrWhiteSpace(SchemaAb) || !string.IsNullOrWhiteSpace(SchemaNa);

        if (!hasSeparateSchema && !string.IsNullOrWhiteSpace(Dosierung))
        {
            RezeptItem.TryParseDosierungDetails(Dosierung, out var mo, out var mi, out var ab, out var na, out var einheit, out var einnahmezeitpunkt);
            if (!string.IsNullOrEmpty(mo) || !string.IsNullOrEmpty(mi) || !string.IsNullOrEmpty(ab))
            {
                _schemaMo = mo;
                _schemaMi = mi;
                _schemaAb = ab;
                _schemaNa = na;
                if (string.IsNullOrWhiteSpace(_einheit) && !string.IsNullOrWhiteSpace(einheit))
                    _einheit = einheit;
                if (string.IsNullOrWhiteSpace(_einnahmezeitpunkt) && !string.IsNullOrWhiteSpace(einnahmezeitpunkt))
                    _einnahmezeitpunkt = einnahmezeitpunkt;
            }
        }
        else
        {
            // Wenn Schema-Felder befüllt sind: Schema-Zeile vorn, Hinweis dahinter – kein Duplikat
            if (hasSeparateSchema || !string.IsNullOrWhiteSpace(Einnahmezeitpunkt))
            {
                // The else branch rebuilds Dosierung as schema line plus extracted hint, which
                // removes a schema line already duplicated in the text.
                var hint = ExtractHinweisFromDosierung(_dosierung);
                var schemaLine = RezeptItem.BuildSchemaLine(SchemaMo, SchemaMi, SchemaAb, SchemaNa, Einheit, Einnahmezeitpunkt);
                _dosierung = string.IsNullOrEmpty(schemaLine) ? hint
                    : string.IsNullOrWhiteSpace(hint) ? schemaLine
                    : schemaLine + Environment.NewLine + hint;
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Sends only the given name; each setter raises the derived properties that depend on it by
    /// itself.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
