/*
 * Stores patients' punch cards as patient notes in the "PassCard" category, gives each card a
 * unique random sale code, and records or reverses redemptions of single sessions. A redemption
 * goes through the tuple-returning RedeemSessionAsync. It checks the card, can write a held-back
 * draft invoice with VAT, appends a redemption entry and then persists the card through
 * SavePassCardAsync. The course variant calls it in a loop with suffixed reference keys. The undo
 * and refund methods run the same path backwards: they remove entries, delete drafts that are
 * still held back, release the linked appointment or course participant, and save the card; the
 * refund methods also renumber the remaining sessions. The reference string stored in each
 * redemption's AppointmentId is the key that links stamps, drafts and bookings. It is either an
 * appointment Id or "COURSEPART:" plus a participant Id, with an optional "#n" suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.Core.Models;

/// <summary>
/// Service für Sammelkarten / PassCards: Persistenz (als PatientNoteEntity mit Kategorie "PassCard"),
/// Einlösung durch Abstempeln mit optionaler Sammelrechnung im Hintergrund.
/// </summary>
public static class PassCardService
{
    /// <summary>
    /// Alphabet für Verkaufscodes: ohne mehrdeutige Zeichen (0,O,1,I,L).
    /// </summary>
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Normalisiert einen Sammelkarten-Code für Vergleich & Suche:
    /// Entfernt alle Trenner (Bindestriche, Leerzeichen); Codes mit "MK"-Präfix oder
    /// 8 Zeichen werden ins Format MK-XXXX-XXXX gebracht.
    /// </summary>
    public static string NormalizeCode(string raw)
    {
        // Null, empty or whitespace input returns an empty string, so callers can compare results
        // without their own null checks.
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var sb = new System.Text.StringBuilder(raw.Length);
        // Trimming and uppercasing first means the letter/digit filter below sees "mk" and "MK"
        // the same way.
        string upper = raw.Trim().ToUpperInvariant();
        foreach (var ch in upper)
        {
            // Only letters and digits survive, so hyphens, spaces and other separators are
            // dropped; for example " mk 7abc-xyz9 " becomes "MK7ABCXYZ9".
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        }
        string s = sb.ToString();
        
        // Ten characters starting with "MK" are the prefix plus an eight-character code:
        // "MK7ABCXYZ9" becomes "MK-7ABC-XYZ9".
        if (s.Length == 10 && s.StartsWith("MK", StringComparison.Ordinal))
        {
            return $"MK-{s.Substring(2, 4)}-{s.Substring(6, 4)}";
        }
        else if (s.Length == 8)
        {
            // A bare eight-character code gets the prefix added, so "7abcxyz9" also becomes
            // "MK-7ABC-XYZ9" and compares equal to the prefixed form.
            return $"MK-{s.Substring(0, 4)}-{s.Substring(4, 4)}";
        }
        // Any other length keeps its separators and is only trimmed and uppercased, so "ab-12"
        // comes back as "AB-12" and not in the MK format.
        return raw.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Erzeugt einen kryptographisch zufälligen, 8-stelligen Verkaufscode im Format MK-XXXX-XXXX.
    /// </summary>
    public static string GenerateRandomCode()
    {
        // The eight code characters are built in a stack buffer before the two four-character
        // halves are turned into strings.
        Span<char> chars = stackalloc char[8];
        for (int i = 0; i < 8; i++)
        {
            // GetInt32 draws uniformly from the 32-character alphabet, so eight draws give 32^8
            // possible codes, about 1.1 trillion.
            chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
        }
        // The result already has the form NormalizeCode produces, so it can be compared directly
        // against a set of normalized known codes.
        return $"MK-{new string(chars[..4])}-{new string(chars[4..])}";
    }

    /// <summary>
    /// Sammelt alle bereits vergebenen Sammelkarten-Codes (normalisiert).
    /// </summary>
    public static async Task<HashSet<string>> LoadAllKnownCodesAsync(IDatabaseService db)
    {
        // The set ignores case, which matches the uppercase codes that NormalizeCode and
        // GenerateRandomCode produce.
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With no database the set stays empty, so uniqueness is then checked only among codes
        // generated in this call.
        if (db == null) return codes;

        try
        {
            // Every PassCard note is read regardless of patient, so uniqueness is checked across
            // the whole database and not per patient.
            var notes = await db.GetNotesByCategoryAsync("PassCard");
            foreach (var note in notes)
            {
                // Cards are parsed without invoices because only the code is needed here; notes
                // that don't parse, or cards without a code, are skipped.
                var card = PassCardModel.FromNote(note, null);
                if (card != null && !string.IsNullOrWhiteSpace(card.Code))
                    codes.Add(NormalizeCode(card.Code));
            }
        }
        catch
        {
            // Bei Fehlern einfach leere Menge zurückgeben – der Aufrufer kann trotzdem generieren.
        }

        return codes;
    }

    /// <summary>
    /// Stellt sicher, dass der Code einzigartig ist. Kollidierende Codes werden bis zu 64 Mal regeneriert.
    /// </summary>
    public static async Task<string> EnsureUniqueCodeAsync(IDatabaseService db, HashSet<string>? knownCodes = null)
    {
        // A caller-supplied set is used as it is and not reloaded, so one set loaded by
        // GetPassCardsForPatientAsync can serve several backfills.
        knownCodes ??= await LoadAllKnownCodesAsync(db);
        for (int attempt = 0; attempt < 64; attempt++)
        {
            string candidate = GenerateRandomCode();
            // HashSet.Add returns false on a collision. On success it records the code in the set,
            // so later calls that share the set cannot hand out the same code again.
            if (knownCodes.Add(candidate))
                return candidate;
        }
        // Fallback (praktisch nie erreicht)
        string fallback = $"MK-{Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant()}-{Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant()}";
        // The fallback takes the first four hex digits of two new GUIDs, uppercased, so it uses
        // 0-9 and A-F instead of CodeAlphabet. It is still added to the set so a shared set stays
        // complete.
        knownCodes.Add(fallback);
        return fallback;
    }

    /// <summary>
    /// Kompatibilität: leitet das PassCardModel aus einer PatientNoteEntity ab (OHNE Rechnungs-Hydration).
    /// </summary>
    public static PassCardModel? ParseFromNote(PatientNoteEntity note)
    {
        // No invoices are passed, so the card is built from the note alone; HydrateRuntimeState
        // can sync its payment status with loaded invoices later.
        return PassCardModel.FromNote(note, null);
    }

    /// <summary>
    /// Synchronisiert den Laufzeit-Zahlungsstatus der Sammelkarte mit den bereits geladenen Rechnungen.
    /// </summary>
    public static void HydrateRuntimeState(PassCardModel card, IEnumerable<InvoiceEntity> invoices)
    {
        // A null card is ignored by the null-conditional call, and the invoices are handed to the
        // card itself.
        card?.RefreshInvoiceStatus(invoices);
    }

    /// <summary>
    /// Stempelt eine Session auf der Karte ab. Falls die Karte im Nachzahlungs-Modus („preis_nach_karte")
    /// konfiguriert ist, wird direkt im Hintergrund eine Sammelrechnung als Entwurf („ENTWURF", enthaelt IsZurueckgehalten = true) erstellt.
    /// </summary>
    public static async Task<(PassCardRedemption? Redemption, InvoiceEntity? Invoice)> RedeemSessionAsync(
        IDatabaseService db,
        PatientEntity patient,
        PassCardModel card,
        DateTime sessionDate,
        AppointmentEntity? appointment = null,
        string? customNote = null,
        PracticeSettingsModel? praxis = null)
    {
        // Delegates to the overload that takes the card before the patient, so the appointment Id,
        // if any, becomes the duplicate-stamp key.
        var result = await RedeemSessionAsync(db, card, patient, sessionDate, appointment, customNote, null);
        // On success the entry just appended is the last one in the list; every failure path of
        // the callee returns a null draft.
        return (result.Success ? card.RedeemedSessions.LastOrDefault() : null, result.CreatedDraft);
    }

    /// <summary>
    /// Lädt alle Sammelkarten eines Patienten aus der Datenbank und synchronisiert deren Zahlungsstatus mit den Rechnungen.
    /// </summary>
    public static async Task<List<PassCardModel>> GetPassCardsForPatientAsync(
        IDatabaseService db,
        string patientId,
        IEnumerable<InvoiceEntity>? preloadedInvoices = null)
    {
        // A missing database or patient id returns an empty list instead of throwing.
        if (db == null || string.IsNullOrWhiteSpace(patientId))
            return new List<PassCardModel>();

        var notes = await db.GetNotesForPatientAsync(patientId);
        // Preloaded invoices are copied into a list once; without them, the patient's invoices are
        // fetched from the database.
        var invoices = preloadedInvoices?.ToList() ?? await db.GetInvoicesForPatientAsync(patientId);

        // The result is sorted with false before true: non-archived cards first, then unfinished
        // ones, and the newest CreatedAt first within each group.
        var cards = new List<PassCardModel>();
        HashSet<string>? knownCodes = null;
        // Only this patient's notes in the PassCard category become cards.
        foreach (var note in notes.Where(x => x.Kategorie == "PassCard"))
        {
            var card = PassCardModel.FromNote(note, invoices);
            if (card != null)
            {
                // Backfill: bestehende Karten ohne Code erhalten bei nächster Ladung einen zufälligen einzigartigen Code.
                if (!card.IsArchived && string.IsNullOrWhiteSpace(card.Code))
                {
                    try
                    {
                        // The known-code set is loaded at most once per call, on the first card
                        // that needs a code. It is then shared, so two cards backfilled in one
                        // load get different codes.
                        knownCodes ??= await LoadAllKnownCodesAsync(db);
                        card.Code = await EnsureUniqueCodeAsync(db, knownCodes);
                        // The new code is saved straight away so the card shows the same code on
                        // the next load.
                        await db.SavePatientNoteAsync(card.ToNoteEntity());
                    }
                    catch
                    {
                        // Wenn das Backfill fehlschlägt, ohne Code weiter anzeigen.
                    }
                }
                // A card is listed whether or not its backfill succeeded.
                cards.Add(card);
            }
        }

        // Archivierte und vollständig eingelöste Karten wandern ans Ende; aktive oben.
        return cards
            .OrderBy(c => c.IsArchived)
            .ThenBy(c => c.IsCompleted)
            .ThenByDescending(c => c.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Speichert die Sammelkarte als PatientNoteEntity in der Datenbank. Generiert bei Bedarf einen neuen, einzigartigen 8-stelligen Code.
    /// </summary>
    public static async Task SavePassCardAsync(IDatabaseService db, PassCardModel card)
    {
        // A card without a patient id is not saved at all, and the method returns without any
        // signal.
        if (db == null || card == null || string.IsNullOrWhiteSpace(card.PatientId))
            return;

        // An empty code gets a new one, checked against every stored code because no preloaded set
        // is passed.
        if (string.IsNullOrWhiteSpace(card.Code))
        {
            // Backfill: Karten ohne Code erhalten beim Speichern einen zufälligen einzigartigen Code.
            card.Code = await EnsureUniqueCodeAsync(db);
        }
        else
        {
            // An existing code is stored normalized, so a hand-typed "mk7abcxyz9" is saved as
            // "MK-7ABC-XYZ9" and matches later lookups.
            card.Code = NormalizeCode(card.Code);
        }

        // The note is built only after the code is settled, so the stored note carries that code.
        var noteEntity = card.ToNoteEntity();
        // The companion refresh that follows is not awaited, so this method returns once the note
        // is saved.
        await db.SavePatientNoteAsync(noteEntity);

        // Wenn die Sitzungen auf einer bestimmten Karte verändert werden, die aktive Companion-Session sofort synchronisieren!
        _ = CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(db, card.PatientId);
    }

    /// <summary>
    /// Löscht die Sammelkarte unwiderruflich aus der Datenbank.
    /// </summary>
    public static async Task DeletePassCardAsync(IDatabaseService db, PassCardModel card)
    {
        // A null database or card does nothing.
        if (db == null || card == null) return;
        // A note kept from loading avoids a second lookup; otherwise the note is fetched by the
        // card Id.
        var note = card.BackingNote ?? await db.GetNoteByIdAsync(card.Id);
        if (note != null)
        {
            // The companion refresh only runs when a note was actually found and deleted.
            await db.DeletePatientNoteAsync(note);

            // Wenn die Sammelkarte gelöscht wird, die aktive Companion-Session sofort synchronisieren!
            _ = CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(db, card.PatientId);
        }
    }

    /// <summary>
    /// Konvertiert die Rechtsbezeichnung des Umsatzsteuer-Status in einen exakten numerischen Steuer-Satz.
    /// Sonderweg: § 19 UStG (Kleinunternehmer) → 0,00 % USt!
    /// </summary>
    private static decimal ResolvePassCardTaxRate(string? mode)
    {
        // Null becomes empty, and an empty mode means a rate of 0.
        string normalized = (mode ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(normalized)) return 0m;

        // Exemptions are checked first. Text mentioning "§ 19", "§ 4" or "befrei" yields 0, except
        // "Keine Befreiung", which falls through to the later checks.
        if (normalized.Contains("§ 19", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("§ 4", StringComparison.OrdinalIgnoreCase) ||
            (normalized.Contains("befrei", StringComparison.OrdinalIgnoreCase) && !normalized.Contains("Keine Befreiung", StringComparison.OrdinalIgnoreCase)))
        {
            return 0m;
        }

        if (normalized.Contains("7%", StringComparison.OrdinalIgnoreCase) || normalized.Contains("7 %", StringComparison.OrdinalIgnoreCase))
        {
            // With scale 2 this value is 0.07, a fraction and not a percent, so net times rate is
            // the VAT directly: 100.00 gives 7.00.
            return new decimal(7, 0, 0, false, 2); // 7.00 %
        }

        // "Keine Befreiung" reaches this check through "Keine" and gets the standard rate.
        if (normalized.Contains("Keine", StringComparison.OrdinalIgnoreCase) || 
            normalized.Contains("Regelbesteuerung", StringComparison.OrdinalIgnoreCase) || 
            normalized.Contains("19%", StringComparison.OrdinalIgnoreCase) || 
            normalized.Contains("19 %", StringComparison.OrdinalIgnoreCase))
        {
            // 0.19 as a fraction: a net of 104.65 times 0.19 is 19.8835, which the caller rounds
            // to 19.88.
            return new decimal(19, 0, 0, false, 2); // 19.00 %
        }

        // Text that matches none of the patterns is taxed at 0.
        return 0m;
    }

    /// <summary>
    /// Zentrale Prüf- und Einlösungs-Schnittstelle: prüft die Karte, sperrt Doppel-Abstempelungen,
    /// erstellt bei Nachzahlungs-Karten einen Sammelrechnungs-Entwurf inkl. USt und stempelt die Sitzung ab.
    /// </summary>
    public static async Task<(bool Success, string Message, InvoiceEntity? CreatedDraft)> RedeemSessionAsync(
        IDatabaseService db,
        PassCardModel card,
        PatientEntity patient,
        DateTime sessionDate,
        AppointmentEntity? appointment = null,
        string? customNote = null,
        string? customAppointmentId = null)
    {
        // Missing inputs fail before anything is written.
        if (db == null || card == null || patient == null)
            return (false, "Ungültige Kartendaten.", null);

        // IsCompleted is checked before any write, so a full card creates no draft and no entry.
        if (card.IsCompleted)
            return (false, $"Die Karte „{card.Title}“ ist bereits vollständig eingelöst ({card.UsedCount}/{card.TotalSessions}).", null);

        // An explicit reference Id overrides the appointment Id; course stamps use it to pass
        // "COURSEPART:" keys with no appointment.
        string effectiveReferenceId = string.IsNullOrWhiteSpace(customAppointmentId)
            ? appointment?.Id ?? string.Empty
            : customAppointmentId;

        // Doppel-Abstempel-Sperre
        if (!string.IsNullOrWhiteSpace(effectiveReferenceId) && card.RedeemedSessions.Any(r => r.AppointmentId == effectiveReferenceId))
        {
            // The check compares the full stored Id exactly and is case-sensitive, so
            // "COURSEPART:p1" and "COURSEPART:p1#2" are different keys; an empty reference is
            // never blocked.
            return (false, "Dieser Termin wurde bereits auf dieser Karte abgestempelt.", null);
        }

        // The number is taken before the new entry is added: with three sessions used, this stamp
        // becomes session 4.
        int nextNumber = card.UsedCount + 1;
        InvoiceEntity? createdDraft = null;

        // Bei "preis_nach_karte" sofort eine Sammelrechnung mit allen gespeicherten Template-Leistungen erzeugen
        if (card.IsPostpaidSeries)
        {
            // The title gets a trailing space only when present, and Trim drops the edge spaces
            // left by empty name parts.
            string fullName = $"{(string.IsNullOrWhiteSpace(patient.Titel) ? "" : patient.Titel + " ")}{patient.Vorname} {patient.Nachname}".Trim();
            // The alternative recipient text is used only when its flag is set and the text is not
            // blank. Otherwise the address is built on three lines: name, street with house
            // number, then postal code with city.
            string recipientAnschrift = patient.HasAlternativeInvoiceRecipient && !string.IsNullOrWhiteSpace(patient.AlternativeInvoiceRecipient)
                ? patient.AlternativeInvoiceRecipient
                : $"{fullName}\n{patient.Strasse} {patient.Hausnummer}\n{patient.PLZ} {patient.Ort}".Trim();

            var itemsToAdd = new List<InvoiceItemEntity>();
            decimal netSum = 0m;

            if (card.TemplateItems != null && card.TemplateItems.Any())
            {
                foreach (var tpl in card.TemplateItems)
                {
                    // A blank Ziffer becomes "EIGEN", and a Faktor or Menge of zero or less
                    // becomes 1, so a zeroed template still bills one unit at its plain price.
                    var item = new InvoiceItemEntity
                    {
                        Ziffer = string.IsNullOrWhiteSpace(tpl.Ziffer) ? "EIGEN" : tpl.Ziffer,
                        LeistungText = tpl.LeistungText,
                        Faktor = tpl.Faktor <= 0 ? 1.0m : tpl.Faktor,
                        Einzelpreis = tpl.Einzelpreis,
                        Menge = tpl.Menge <= 0 ? 1.0m : tpl.Menge
                    };
                    // Each line is rounded to cents, away from zero, before it is added: 45.50 × 1
                    // × 2.3 gives 104.65.
                    netSum += Math.Round(item.Einzelpreis * item.Menge * item.Faktor, 2, MidpointRounding.AwayFromZero);
                    itemsToAdd.Add(item);
                }
            }
            else
            {
                // Without templates, one placeholder line at price 0 names the card and session,
                // for example "Massage (4. Sitzung)", so net, VAT and gross are all 0.
                var item = new InvoiceItemEntity
                {
                    Ziffer = "1",
                    LeistungText = $"{card.Title} ({nextNumber}. Sitzung)",
                    Faktor = 1.0m,
                    Einzelpreis = 0m,
                    Menge = 1m
                };
                itemsToAdd.Add(item);
            }

            // The sum of cent-rounded lines already has two decimals; this rounding keeps the
            // value that way.
            netSum = Math.Round(netSum, 2, MidpointRounding.AwayFromZero);

            // Steuerberechnung gemäß Umsatzsteuer-Status der Karte
            decimal mwstRate = ResolvePassCardTaxRate(card.UmsatzsteuerBefreiung);
            // A zero rate skips the multiplication, and VAT is rounded to cents the same way as
            // the lines.
            decimal vatSum = mwstRate > 0m ? Math.Round(netSum * mwstRate, 2, MidpointRounding.AwayFromZero) : 0m;

            // The draft is held back with the number "ENTWURF". An empty profile becomes "MAIN",
            // and an empty tax mode gets the § 4 label, which matches the 0 rate computed above.
            createdDraft = new InvoiceEntity
            {
                Id = Guid.NewGuid().ToString("N"),
                PatientId = patient.Id,
                RechnungsNummer = "ENTWURF",
                RechnungsDatum = DateTime.Today,
                BehandlungsDatum = sessionDate.Date,
                Diagnose = card.DefaultDiagnose ?? string.Empty,
                EmpfaengerAnschrift = recipientAnschrift,
                LeistungsempfaengerName = fullName,
                ProfilId = string.IsNullOrWhiteSpace(card.ProfilId) ? "MAIN" : card.ProfilId,
                UmsatzsteuerBefreiung = string.IsNullOrWhiteSpace(card.UmsatzsteuerBefreiung) ? "Heilpraktiker (§ 4 Nr. 14 UStG)" : card.UmsatzsteuerBefreiung,
                Zahlart = "Überweisung",
                SummeNetto = netSum,
                SummeMwSt = vatSum,
                SummeBrutto = netSum + vatSum,
                IsZurueckgehalten = true,
                IsCanceled = false,
                CreatedAt = DateTime.Now
            };

            // The draft is saved before the stamp is recorded, so its Id already exists when it is
            // stored in DraftInvoiceId.
            await db.SaveInvoiceAsync(createdDraft, itemsToAdd);
        }

        // Karte abstempeln
        string finalNote = customNote ?? (appointment != null ? appointment.Titel : string.Empty);
        // A custom note wins even when it is empty; only a null note falls back to the appointment
        // title.
        card.RedeemedSessions.Add(new PassCardRedemption
        {
            SessionNumber = nextNumber,
            RedeemedAt = sessionDate,
            AppointmentId = effectiveReferenceId,
            DraftInvoiceId = createdDraft?.Id ?? string.Empty,
            Note = finalNote ?? string.Empty
        });

        // Die gesamte Sammelkarte speichern
        await SavePassCardAsync(db, card);

        // The appointment is flagged as billed only after the card has been saved.
        if (appointment != null)
        {
            appointment.IsAbgerechnet = true;
            await db.SaveAppointmentAsync(appointment);
        }

        // The wording depends on whether a draft was created for this stamp.
        string msg = card.IsPostpaidSeries
            ? $"Sitzung {nextNumber}/{card.TotalSessions} abgestempelt & Rechnungs-Entwurf für Sammelrechnung angelegt!"
            : $"Sitzung {nextNumber}/{card.TotalSessions} auf „{card.Title}“ abgestempelt!";

        return (true, msg, createdDraft);
    }

    /// <summary>
    /// Macht die letzte Einlösung rückgängig (gibt eine Sitzung zurück und storniert ggf. den Sammelrechnungs-Entwurf & Termin).
    /// </summary>
    public static async Task<bool> UndoLastSessionAsync(IDatabaseService db, PassCardModel card)
    {
        // A card with no stamps has nothing to undo.
        if (db == null || card == null || !card.RedeemedSessions.Any())
            return false;

        // The newest stamp is the one with the highest session number; ties go to the later
        // RedeemedAt.
        var last = card.RedeemedSessions.OrderByDescending(r => r.SessionNumber).ThenByDescending(r => r.RedeemedAt).First();
        // Removal happens in memory only and is persisted by the final save. The remaining entries
        // are not renumbered here.
        card.RedeemedSessions.Remove(last);

        // Sammelrechnung löschen
        if (!string.IsNullOrWhiteSpace(last.DraftInvoiceId))
        {
            try
            {
                var invoices = await db.GetInvoicesForPatientAsync(card.PatientId);
                // Only a draft that is still held back is deleted; an invoice already released
                // stays in place.
                var invoice = invoices.FirstOrDefault(i => i.Id == last.DraftInvoiceId && i.IsZurueckgehalten);
                if (invoice != null)
                {
                    await db.DeleteInvoiceAsync(invoice);
                }
            }
            catch { }
        }

        // Termin entsperren
        if (!string.IsNullOrWhiteSpace(last.AppointmentId))
        {
            try
            {
                // Course stamps refer to a participant record, not an appointment.
                if (last.AppointmentId.StartsWith("COURSEPART:", StringComparison.OrdinalIgnoreCase))
                {
                    // "COURSEPART:p1#3" reduces to the base "COURSEPART:p1", and the participant
                    // id is "p1".
                    string baseRef = ExtractBaseReferenceId(last.AppointmentId);
                    string partId = baseRef.Substring("COURSEPART:".Length);
                    // Prüfen, ob für diesen Teilnehmer noch weitere Stempel der Karte verbleiben
                    var remainingForPart = card.RedeemedSessions.Where(r => MatchesReference(r.AppointmentId, baseRef)).ToList();
                    // All participants are loaded and then searched by Id, ignoring case.
                    var allParticipants = await db.GetAllAppointmentParticipantsAsync();
                    var participantEntity = allParticipants.FirstOrDefault(p => string.Equals(p.Id, partId, StringComparison.OrdinalIgnoreCase));
                    if (participantEntity != null)
                    {
                        // The participant is fully released only when none of its stamps remain on
                        // this card.
                        if (remainingForPart.Count == 0)
                        {
                            participantEntity.PassCardRedeemed = false;
                            participantEntity.PassCardId = string.Empty;
                            participantEntity.PassCardRedemptionNumber = 0;
                        }
                        else
                        {
                            // Otherwise it points to the lowest remaining session number: with
                            // stamps 4 and 5 left, it becomes 4.
                            participantEntity.PassCardRedemptionNumber = remainingForPart.Min(r => r.SessionNumber);
                        }
                        participantEntity.ModifiedAt = DateTime.Now;
                        await db.SaveAppointmentParticipantAsync(participantEntity);
                    }
                }
                else
                {
                    // A plain reference is matched exactly against the patient's appointments.
                    var appointments = await db.GetAppointmentsForPatientAsync(card.PatientId);
                    var appt = appointments.FirstOrDefault(a => a.Id == last.AppointmentId);
                    // The appointment is saved only if it was still flagged as billed.
                    if (appt != null && appt.IsAbgerechnet)
                    {
                        appt.IsAbgerechnet = false;
                        await db.SaveAppointmentAsync(appt);
                    }
                }
            }
            catch { }
        }

        // A free session means the card is active again. Errors in the invoice and booking steps
        // above are swallowed, so this save always runs.
        card.IsArchived = false; // Wieder eine Sitzung frei
        await SavePassCardAsync(db, card);
        return true;
    }

    /// <summary>
    /// Pure Helper Methode: Extrahiert den Basis Referenz-Code (z.B. die Kurs-Teilnehmer-ID oder Termin-GUID),
    /// um mehrfach abgestempelte Referenzen einander zuzuordnen.
    /// </summary>
    public static string ExtractBaseReferenceId(string appointmentId)
    {
        // A blank Id yields an empty base.
        if (string.IsNullOrWhiteSpace(appointmentId)) return string.Empty;
        int sep = appointmentId.IndexOf('#');
        // Only a '#' after the first character splits the Id: "COURSEPART:p1#2" gives
        // "COURSEPART:p1", while "#x" stays whole.
        return sep > 0 ? appointmentId.Substring(0, sep) : appointmentId;
    }

    /// <summary>
    /// Prüft, ob eine gestempelte Einlösung in der Sammelkarte zum angefragten Basis-Referenz-Code gehört.
    /// </summary>
    public static bool MatchesReference(string appointmentId, string referenceId)
    {
        // A blank value on either side never matches.
        if (string.IsNullOrWhiteSpace(appointmentId) || string.IsNullOrWhiteSpace(referenceId)) return false;
        // Only the stored Id is reduced to its base, and referenceId is used as passed. So
        // "COURSEPART:p1" matches "COURSEPART:p1#2", but the reference "COURSEPART:p1#2" matches
        // nothing.
        return string.Equals(ExtractBaseReferenceId(appointmentId), referenceId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Zählt die Anzahl ALLER abgestempelten Stempel von einer Kurs-Teilnehmerin auf dieser Sammelkarte.
    /// </summary>
    public static int CountRedeemedForReference(PassCardModel card, string referenceId)
    {
        // A null card or list, or a blank reference, counts 0.
        if (card?.RedeemedSessions == null || string.IsNullOrWhiteSpace(referenceId)) return 0;
        return card.RedeemedSessions.Count(r => MatchesReference(r.AppointmentId, referenceId));
    }

    /// <summary>
    /// Bucht MEHRERE Stempel auf einen Schlag ab (z.B. alle Kursstunden auf einmal).
    /// </summary>
    public static async Task<(bool Success, string Message, int RedeemedCount, int FirstSessionNumber, PassCardModel? Card)> RedeemCourseSessionsAsync(
        IDatabaseService db,
        PassCardModel card,
        PatientEntity patient,
        string participantId,
        int requestedStamps,
        DateTime sessionDate,
        string? baseNote = null)
    {
        // Failures still return the card so the caller can refresh its view.
        if (db == null || card == null || patient == null || string.IsNullOrWhiteSpace(participantId))
            return (false, "Ungültige Kartendaten.", 0, 0, card);

        // The remaining count is read once and caps the loop below.
        int available = card.RemainingCount;
        if (available <= 0 || card.IsCompleted)
            return (false, $"Die Karte „{card.Title}“ ist bereits vollständig eingelöst ({card.UsedCount}/{card.TotalSessions}).", 0, 0, card);

        // All stamps for one participant share this base, so MatchesReference groups them.
        string baseRef = "COURSEPART:" + participantId;

        // Wie viele Stempel realisierbar: angefordert, aber nie mehr als restliche Kontingente der Sammelkarte
        int targetCount = Math.Min(Math.Max(1, requestedStamps), available);
        // targetCount clamps the request: 0 or a negative value becomes 1, and 5 requested with 3
        // remaining becomes 3.
        int redeemed = 0;
        int firstSessionNum = 0;

        for (int i = 0; i < targetCount; i++)
        {
            // The first free key is the bare base, then "#2", "#3" and so on; if the base and "#2"
            // exist, "#3" is used. Distinct keys let every stamp pass the exact duplicate check.
            int suffix = 1;
            string refId = baseRef;
            while (card.RedeemedSessions.Any(r => string.Equals(r.AppointmentId, refId, StringComparison.OrdinalIgnoreCase)))
            {
                suffix++;
                refId = $"{baseRef}#{suffix}";
            }

            // Notes are numbered only when there are several stamps and the base note is not
            // blank, for example "Kurs (Stempel 2/3)".
            string note = targetCount <= 1 || string.IsNullOrWhiteSpace(baseNote)
                ? (baseNote ?? string.Empty)
                : $"{baseNote} (Stempel {i + 1}/{targetCount})";

            // Each stamp is a full redemption: it saves the card and, on postpaid cards, writes
            // its own draft invoice.
            var res = await RedeemSessionAsync(db, card, patient, sessionDate, null, note, refId);
            if (!res.Success)
            {
                // A failure on the first stamp fails the whole call; a later failure stops the
                // loop and keeps the stamps already saved.
                if (redeemed == 0)
                    return (false, res.Message, 0, 0, card);
                break;
            }

            // The first session number is read from the entry just appended by the first
            // successful stamp.
            if (redeemed == 0 && card.RedeemedSessions.Count > 0)
            {
                firstSessionNum = card.RedeemedSessions.Last().SessionNumber;
            }
            redeemed++;
        }

        // Success means at least one stamp was recorded.
        return (redeemed > 0, redeemed > 0 ? $"{redeemed} Stempel eingelöst." : "Kein Stempel eingelöst.", redeemed, firstSessionNum, card);
    }

    /// <summary>
    /// Hebt die Einlösung einer Sammelkarten-Sitzung gezielt per Session-Referenz-Code (Termin oder Kurs) auf.
    /// </summary>
    public static async Task<bool> RefundSessionForReferenceAsync(
        IDatabaseService db,
        string? passCardId,
        string? referenceId,
        int? fallbackSessionNumber = null)
    {
        // A card Id or a reference is required to find the card.
        if (db == null || (string.IsNullOrWhiteSpace(passCardId) && string.IsNullOrWhiteSpace(referenceId)))
            return false;

        PassCardModel? targetCard = null;
        if (!string.IsNullOrWhiteSpace(passCardId))
        {
            // A direct lookup by note Id is tried first.
            var note = await db.GetNoteByIdAsync(passCardId);
            targetCard = note != null ? PassCardModel.FromNote(note, null) : null;
        }

        // Otherwise every PassCard note, across all patients, is scanned, and the first card
        // holding a matching stamp is used.
        if (targetCard == null && !string.IsNullOrWhiteSpace(referenceId))
        {
            var notes = await db.GetNotesByCategoryAsync("PassCard");
            foreach (var n in notes)
            {
                var card = PassCardModel.FromNote(n, null);
                if (card != null && card.RedeemedSessions.Any(r => MatchesReference(r.AppointmentId, referenceId)))
                {
                    targetCard = card;
                    break;
                }
            }
        }

        // A card without stamps has nothing to refund.
        if (targetCard == null || !targetCard.RedeemedSessions.Any())
            return false;

        // Alle Einlösungen dieser Referenz entfernen (z.B. Kurstage)
        var matches = !string.IsNullOrWhiteSpace(referenceId)
            ? targetCard.RedeemedSessions.Where(r => MatchesReference(r.AppointmentId, referenceId)).ToList()
            : new List<PassCardRedemption>();

        // Fallback für leere Referenz-IDs: Falls keine exakten Treffer (oder Referenz leer), greife auf die SessionNumber zurück
        if (matches.Count == 0 && fallbackSessionNumber.HasValue && fallbackSessionNumber.Value > 0 && !string.IsNullOrWhiteSpace(passCardId))
        {
            // The session-number fallback applies only when a card Id was given, and only to
            // entries without a reference, such as stamps made with no appointment.
            var bySession = targetCard.RedeemedSessions.FirstOrDefault(r =>
                string.IsNullOrWhiteSpace(r.AppointmentId) && r.SessionNumber == fallbackSessionNumber.Value);
            if (bySession != null) matches.Add(bySession);
        }

        if (matches.Count == 0)
            return false;

        foreach (var m in matches)
            targetCard.RedeemedSessions.Remove(m);

        // Sitzungsnummern nach der Löschung neu durchnummerieren (1..n) für korrekte Anzeige aller Einlösungen
        int seq = 1;
        // The remaining stamps are renumbered in order: sessions 1, 2, 3, 4 with 2 removed become
        // 1, 2, 3; equal numbers are ordered by RedeemedAt.
        foreach (var r in targetCard.RedeemedSessions.OrderBy(x => x.SessionNumber).ThenBy(x => x.RedeemedAt))
        {
            r.SessionNumber = seq++;
        }

        // Sammelrechnungs-Entwürfe aufräumen, die für diese(n) Stempel erstellt worden waren
        var draftIds = matches
            .Select(m => m.DraftInvoiceId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Draft Ids are deduplicated ignoring case, so a draft linked to several entries is looked
        // up once.
        if (draftIds.Count > 0)
        {
            try
            {
                var invoices = await db.GetInvoicesForPatientAsync(targetCard.PatientId);
                foreach (var dId in draftIds)
                {
                    // Only drafts still held back are deleted.
                    var invoice = invoices.FirstOrDefault(i => i.Id == dId && i.IsZurueckgehalten);
                    if (invoice != null)
                    {
                        await db.DeleteInvoiceAsync(invoice);
                    }
                }
            }
            catch { }
        }

        // Zugehörige Termine / DB-Entities entsperren
        string canonicalRef = matches.Select(m => m.AppointmentId).FirstOrDefault(id => !string.IsNullOrWhiteSpace(id)) ?? referenceId ?? string.Empty;
        // The key to release is the first matched entry's reference, falling back to the requested
        // reference.
        if (!string.IsNullOrWhiteSpace(canonicalRef))
        {
            try
            {
                string baseRef = ExtractBaseReferenceId(canonicalRef);
                // The participant is released completely because every stamp of this reference was
                // removed above.
                if (baseRef.StartsWith("COURSEPART:", StringComparison.OrdinalIgnoreCase))
                {
                    string partId = baseRef.Substring("COURSEPART:".Length);
                    var allParts = await db.GetAllAppointmentParticipantsAsync();
                    var part = allParts.FirstOrDefault(p => string.Equals(p.Id, partId, StringComparison.OrdinalIgnoreCase));
                    if (part != null)
                    {
                        part.PassCardRedeemed = false;
                        part.PassCardId = string.Empty;
                        part.PassCardRedemptionNumber = 0;
                        part.ModifiedAt = DateTime.Now;
                        await db.SaveAppointmentParticipantAsync(part);
                    }
                }
                else
                {
                    var appointments = await db.GetAppointmentsForPatientAsync(targetCard.PatientId);
                    // The appointment is looked up by the base reference with any "#n" suffix
                    // removed.
                    var appt = appointments.FirstOrDefault(a => a.Id == baseRef);
                    if (appt != null && appt.IsAbgerechnet)
                    {
                        appt.IsAbgerechnet = false;
                        await db.SaveAppointmentAsync(appt);
                    }
                }
            }
            catch { }
        }

        // Karte wieder als nicht archiviert markieren & Speichern
        targetCard.IsArchived = false;
        // The card is un-archived and saved even if the cleanup steps above failed silently.
        await SavePassCardAsync(db, targetCard);
        return true;
    }

    /// <summary>
    /// Hebt genau EINEN Stempel einer Einlösungs-Referenz auf (den jüngsten).
    /// </summary>
    public static async Task<(bool Success, string PassCardTitle, string PassCardCode, int NewBalance)> RefundSingleCourseSessionAsync(
        IDatabaseService db,
        string? passCardId,
        string? baseReferenceId)
    {
        // A card Id or a base reference is required.
        if (db == null || (string.IsNullOrWhiteSpace(passCardId) && string.IsNullOrWhiteSpace(baseReferenceId)))
            return (false, string.Empty, string.Empty, 0);

        PassCardModel? targetCard = null;
        if (!string.IsNullOrWhiteSpace(passCardId))
        {
            // A direct lookup by note Id is tried first.
            var note = await db.GetNoteByIdAsync(passCardId);
            targetCard = note != null ? PassCardModel.FromNote(note, null) : null;
        }

        if (targetCard == null && !string.IsNullOrWhiteSpace(baseReferenceId))
        {
            // Otherwise every PassCard note is scanned, and the first card holding a matching
            // stamp is used.
            var notes = await db.GetNotesByCategoryAsync("PassCard");
            foreach (var n in notes)
            {
                var card = PassCardModel.FromNote(n, null);
                if (card != null && card.RedeemedSessions.Any(r => MatchesReference(r.AppointmentId, baseReferenceId)))
                {
                    targetCard = card;
                    break;
                }
            }
        }

        // A card without stamps cannot be refunded.
        if (targetCard == null || !targetCard.RedeemedSessions.Any())
            return (false, string.Empty, string.Empty, 0);

        // Finde exakt den jüngsten / letzten Stempel dieser Referenz-Identität (für exakten Undo-Toggle)
        var match = targetCard.RedeemedSessions
            .Where(r => MatchesReference(r.AppointmentId, baseReferenceId))
            .OrderByDescending(r => r.SessionNumber)
            .ThenByDescending(r => r.RedeemedAt)
            .FirstOrDefault();

        // No match, which includes a blank baseReferenceId because MatchesReference then returns
        // false, still reports the card's title, code and current balance.
        if (match == null)
            return (false, targetCard.Title, targetCard.Code, targetCard.RemainingCount);

        // Exactly one stamp is removed, the newest for this reference.
        targetCard.RedeemedSessions.Remove(match);

        // Renummerieren
        int seq = 1;
        // The remaining stamps are renumbered from 1, in the same way as
        // RefundSessionForReferenceAsync.
        foreach (var r in targetCard.RedeemedSessions.OrderBy(x => x.SessionNumber).ThenBy(x => x.RedeemedAt))
        {
            r.SessionNumber = seq++;
        }

        // Draft Invoice löschen, falls exakt für diesen Stempel erstellt
        if (!string.IsNullOrWhiteSpace(match.DraftInvoiceId))
        {
            try
            {
                var invoices = await db.GetInvoicesForPatientAsync(targetCard.PatientId);
                // Only a draft that is still held back is deleted.
                var invoice = invoices.FirstOrDefault(i => i.Id == match.DraftInvoiceId && i.IsZurueckgehalten);
                if (invoice != null)
                {
                    await db.DeleteInvoiceAsync(invoice);
                }
            }
            catch { }
        }

        // Teilnehmer entsperren, wenn keine weiteren Stempel dieses Teilnehmers existieren
        string baseRef = ExtractBaseReferenceId(!string.IsNullOrWhiteSpace(match.AppointmentId) ? match.AppointmentId : baseReferenceId);
        // The base comes from the removed entry's own reference, or from the requested one if the
        // entry has none; only course participants are updated.
        if (baseRef.StartsWith("COURSEPART:", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                string partId = baseRef.Substring("COURSEPART:".Length);
                var remainingForRef = targetCard.RedeemedSessions.Where(r => MatchesReference(r.AppointmentId, baseRef)).ToList();
                var allParts = await db.GetAllAppointmentParticipantsAsync();
                var part = allParts.FirstOrDefault(p => string.Equals(p.Id, partId, StringComparison.OrdinalIgnoreCase));
                if (part != null)
                {
                    // The participant is fully released only when none of its stamps remain on the
                    // card.
                    if (remainingForRef.Count == 0)
                    {
                        part.PassCardRedeemed = false;
                        part.PassCardId = string.Empty;
                        part.PassCardRedemptionNumber = 0;
                    }
                    else
                    {
                        // Otherwise it points to the lowest remaining, already renumbered, session
                        // number.
                        part.PassCardRedemptionNumber = remainingForRef.Min(r => r.SessionNumber);
                    }
                    part.ModifiedAt = DateTime.Now;
                    await db.SaveAppointmentParticipantAsync(part);
                }
            }
            catch { }
        }

        // Speichern
        targetCard.IsArchived = false;
        // The card is un-archived and saved even if the cleanup steps above failed silently.
        await SavePassCardAsync(db, targetCard);

        // The balance is read after the save, so it already includes the returned stamp.
        return (true, targetCard.Title, targetCard.Code, targetCard.RemainingCount);
    }
}
