using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.Helpers;

/// <summary>
/// Takes the medications and supplements a patient entered in the web anamnesis over into the
/// patient's medication plan as self-medication, after a checklist confirmation.
/// </summary>
public static class AnamneseMedicationHelper
{
    /// <summary>
    /// Parsed with the invariant culture. A month or year alone parses to its first day, so an end
    /// given as only the current year already counts as past.
    /// </summary>
    private static readonly string[] DateFormats = { "yyyy-MM-dd", "dd.MM.yyyy", "MM/yyyy", "MM.yyyy", "yyyy-MM", "yyyy" };

    /// <summary>
    /// The candidates of the form: medications first, then supplements. Entries already in the
    /// patient's record, or that ended in the past, start unticked.
    /// </summary>
    public static List<AnamneseMedicationCandidate> ExtractCandidates(WebAnamneseDto? dto, IEnumerable<PatientMedicationEntity>? existing = null)
    {
        var result = new List<AnamneseMedicationCandidate>();
        var current = dto?.StatusQuo?.Current;
        // A form without current status gives an empty list.
        if (current == null) return result;

        // Record names compare trimmed and ignoring case; blank names are left out.
        var known = new HashSet<string>((existing ?? Enumerable.Empty<PatientMedicationEntity>())
            .Select(m => (m.Praeparat ?? string.Empty).Trim())
            .Where(n => n.Length > 0), StringComparer.OrdinalIgnoreCase);

        void Add(IEnumerable<MedicationDto>? list, string source)
        {
            foreach (var m in list ?? Enumerable.Empty<MedicationDto>())
            {
                var name = (m?.Name ?? string.Empty).Trim();
                // A lone "-" is taken as an empty answer.
                if (name.Length == 0 || name == "-") continue;
                // The first entry of a name wins, so a supplement named like a listed medication
                // is dropped.
                if (result.Any(c => string.Equals(c.Praeparat, name, StringComparison.OrdinalIgnoreCase))) continue;

                var from = (m!.From ?? string.Empty).Trim();
                var to = (m.To ?? string.Empty).Trim();
                // For example, From "X" and To "Y" give "seit X bis Y"; with only From, just "seit
                // X".
                var time = string.Join(" ", new[] { from.Length > 0 ? "seit " + from : "", to.Length > 0 ? "bis " + to : "" }.Where(s => s.Length > 0));
                // An end date that cannot be parsed counts as not ended.
                bool ended = TryParseDate(to, out var end) && end.Date < DateTime.Today;
                bool inRecord = known.Contains(name);
                result.Add(new AnamneseMedicationCandidate
                {
                    Praeparat = name,
                    Dosierung = (m.Dose ?? string.Empty).Trim(),
                    TimeInfo = time,
                    IsEndedInPast = ended,
                    AlreadyInRecord = inRecord,
                    SourceLabel = source,
                    Bemerkung = "Aus Online-Anamnese" + (time.Length > 0 ? " (" + time + ")" : string.Empty),
                    IsSelected = !ended && !inRecord
                });
            }
        }

        // This order decides which list keeps a name found in both.
        Add(current.Meds, "Medikament");
        Add(current.Supps, "Nahrungsergänzung");
        return result;
    }

    /// <summary>Saves the ticked candidates not yet in the record; returns how many were saved.</summary>
    public static async Task<int> ImportSelectedAsync(IDatabaseService db, string patientId, IEnumerable<AnamneseMedicationCandidate> candidates)
    {
        // Invalid arguments save nothing and return 0.
        if (db == null || string.IsNullOrWhiteSpace(patientId) || candidates == null) return 0;
        int count = 0;
        // Duplicates are judged only by AlreadyInRecord; no new query is made against the
        // database.
        foreach (var c in candidates.Where(c => c.IsSelected && !c.AlreadyInRecord && !string.IsNullOrWhiteSpace(c.Praeparat)))
        {
            var med = new PatientMedicationEntity
            {
                PatientId = patientId,
                Praeparat = c.Praeparat.Trim(),
                Dosierung = c.Dosierung ?? string.Empty,
                Bemerkung = c.Bemerkung ?? string.Empty,
                IsEigenmedikation = true,
                VerordnetAm = DateTime.Today
            };
            // Runs before saving, so whatever it sets on the entry is stored with it.
            med.EnsureSchemaParsed();
            await db.SaveMedicationAsync(med);
            count++;
        }
        return count;
    }

    /// <summary>
    /// Shows the checklist of the form's medications for the patient and imports what stays
    /// ticked. Returns the number of imported entries (0 on cancel).
    /// </summary>
    public static async Task<int> ShowImportDialogAsync(PatientEntity patient, WebAnamneseDto dto, IDatabaseService db)
    {
        if (patient == null || dto == null || db == null) return 0;
        // The patient's stored medications decide which candidates are disabled and unticked.
        var existing = await db.GetMedicationsForPatientAsync(patient.Id);
        var candidates = ExtractCandidates(dto, existing);
        if (candidates.Count == 0)
        {
            AppDialog.Show("In dieser Anamnese sind keine Medikamente oder Nahrungsergänzungen angegeben.", "Medikation übernehmen", MessageBoxButton.OK, MessageBoxImage.Information);
            return 0;
        }

        var list = new StackPanel();
        foreach (var c in candidates)
        {
            // Entries already in the record are shown but cannot be ticked.
            var box = new CheckBox
            {
                IsChecked = c.IsSelected,
                IsEnabled = !c.AlreadyInRecord,
                Margin = new Thickness(0, 4, 0, 4),
                Content = new TextBlock
                {
                    Text = $"{c.Praeparat} ({c.SourceLabel})" + (c.HasSubtitle ? "\n" + c.SubtitleDisplay : string.Empty),
                    TextWrapping = TextWrapping.Wrap
                }
            };
            // The ticks are written back to the candidates, which are imported after OK.
            box.Checked += (_, _) => c.IsSelected = true;
            box.Unchecked += (_, _) => c.IsSelected = false;
            list.Children.Add(box);
        }
        // The height limit keeps a long list scrolling inside the dialog.
        var scroll = new ScrollViewer { Content = list, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var answer = AppDialog.ShowWithDetails(
            $"Folgende Angaben aus der Anamnese von {patient.DisplayName} können als Eigenmedikation übernommen werden:",
            scroll,
            "Angehakte Einträge übernehmen?",
            "Medikation übernehmen",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question,
            MessageBoxResult.OK);
        // Anything but OK imports nothing.
        if (answer != MessageBoxResult.OK) return 0;
        return await ImportSelectedAsync(db, patient.Id, candidates);
    }

    private static bool TryParseDate(string text, out DateTime date)
        => DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
}
