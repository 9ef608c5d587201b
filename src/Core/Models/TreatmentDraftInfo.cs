/*
 * Represents an unfinished treatment stored as a patient note, which ParseFromNote reads back from
 * either JSON or plain note text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PraxismanagerV2.Core.Models;

public class TreatmentDraftInfo
{
    public const string NoteCategory = "OffeneBehandlung";

    public string Text { get; set; } = string.Empty;
    public DateTime TreatmentDate { get; set; } = DateTime.Today;
    public DateTime SavedAt { get; set; } = DateTime.Now;
    public string SavedBy { get; set; } = string.Empty;
    public string? MarkerState { get; set; }
    public List<string>? BodyMapImages { get; set; }

    /// <summary>
    /// A null or blank note gives a fresh draft dated today. JSON is read case-insensitively and
    /// missing dates are filled in from the note. Content that fails to parse, or deserializes to
    /// null, becomes a plain-text draft instead.
    /// </summary>
    public static TreatmentDraftInfo ParseFromNote(PatientNoteEntity? note)
    {
        if (note == null || string.IsNullOrWhiteSpace(note.Inhalt))
        {
            return new TreatmentDraftInfo();
        }

        try
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var draft = JsonSerializer.Deserialize<TreatmentDraftInfo>(note.Inhalt, options);
            if (draft != null)
            {
                // A MinValue date is replaced by the note's period start, or by its creation date
                // if there is none, with the time dropped.
                if (draft.TreatmentDate == DateTime.MinValue)
                {
                    draft.TreatmentDate = (note.ZeitraumVon ?? note.CreatedAt).Date;
                }
                if (draft.SavedAt == DateTime.MinValue)
                {
                    // Uses the later of ModifiedAt and CreatedAt.
                    draft.SavedAt = note.ModifiedAt > note.CreatedAt ? note.ModifiedAt : note.CreatedAt;
                }
                return draft;
            }
        }
        catch
        {
        }

        // Kein gültiges JSON: Notizinhalt als reiner Text übernehmen
        return new TreatmentDraftInfo
        {
            Text = note.Inhalt.Trim(),
            TreatmentDate = (note.ZeitraumVon ?? note.CreatedAt).Date,
            SavedAt = note.ModifiedAt > note.CreatedAt ? note.ModifiedAt : note.CreatedAt
        };
    }
}
