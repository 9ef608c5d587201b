/*
 * Models a patient's session card, either prepaid or billed per session as a series, stored as
 * JSON text inside a patient note. PassCardModel.FromNote deserializes the note content, takes the
 * note's Id and PatientId, and resolves the linked invoice's payment state through
 * RefreshInvoiceStatus. ToNoteEntity reverses this by serializing the model back into the same
 * note object or into a new one. Redemptions are kept as a list, and the counts, progress, dots,
 * stamp slots and status texts are computed on read from that list and TotalSessions. JsonIgnore
 * keeps those computed values and the alias properties out of the stored JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PraxismanagerV2.Core.Models
{
    /// <summary>
    /// One billing line used as a template for each session; the sum of Gesamtpreis over all lines
    /// is the per-session price shown in StatusSummaryText.
    /// </summary>
    public class PassCardItemModel
    {
        public string Ziffer { get; set; } = string.Empty;
        public string LeistungText { get; set; } = string.Empty;
        public decimal Faktor { get; set; } = 1.0m;
        // Default to 1 so data that does not include the quantity field does not deserialize to 0.
        public decimal Menge { get; set; } = 1m;
        public decimal Einzelpreis { get; set; }

        /// <summary>
        /// A factor of zero or below is treated as 1, so it cannot zero out the line; e.g.
        /// Einzelpreis 30 and Menge 2 give 60 with Faktor 0 and 90 with Faktor 1.5.
        /// </summary>
        public decimal Gesamtpreis => Einzelpreis * Menge * (Faktor <= 0m ? 1m : Faktor);
    }

    /// <summary>
    /// One redeemed session; entries are kept in RedeemedSessions and serialized together with the
    /// card.
    /// </summary>
    public class PassCardRedemption
    {
        /// <summary>
        /// Defaults to local time at construction; a value present in the stored JSON replaces it
        /// on deserialization.
        /// </summary>
        public DateTime RedeemedAt { get; set; } = DateTime.Now;
        public string AppointmentId { get; set; } = string.Empty;
        public string DraftInvoiceId { get; set; } = string.Empty;
        /// <summary>
        /// StampSlots sorts by this number first and then by date before assigning redemptions to
        /// slots.
        /// </summary>
        public int SessionNumber { get; set; }
        public string Note { get; set; } = string.Empty;

        /// <summary>
        /// Displays the redemption date in dd.MM.yyyy format.
        /// </summary>
        [JsonIgnore]
        public string DisplayDate => RedeemedAt.ToString("dd.MM.yyyy");

        /// <summary>
        /// Displays the number of the redeemed session together with the redemption date and any optional note.
        /// </summary>
        [JsonIgnore]
        public string DisplayLabel => string.IsNullOrWhiteSpace(Note)
            ? $"{SessionNumber}. Termin am {RedeemedAt:dd.MM.yyyy}"
            : $"{SessionNumber}. Termin am {RedeemedAt:dd.MM.yyyy} ({Note})";
    }

    /// <summary>
    /// View item for one stamp box, built fresh on each read of PassCardModel.StampSlots.
    /// </summary>
    public class PassCardStampSlot
    {
        public int Number { get; set; }
        public bool IsUsed { get; set; }
        public DateTime? RedeemedAt { get; set; }
        public string Note { get; set; } = string.Empty;

        /// <summary>
        /// Used slots show a check mark instead of their number.
        /// </summary>
        public string Label => IsUsed ? "✓" : Number.ToString();

        /// <summary>
        /// Shows day and month only; a slot without a date reads "Offen".
        /// </summary>
        public string DateShort => RedeemedAt.HasValue ? RedeemedAt.Value.ToString("dd.MM.") : "Offen";

        /// <summary>
        /// The redeemed text needs both IsUsed and a date, otherwise the slot reads as free; the
        /// note is appended after a dash only when it is not blank.
        /// </summary>
        public string ToolTipText => IsUsed && RedeemedAt != null
            ? $"Sitzung {Number}: Eingelöst am {RedeemedAt:dd.MM.yyyy}{(string.IsNullOrWhiteSpace(Note) ? "" : " – " + Note)}"
            : $"Sitzung {Number}: Noch frei";
    }

    /// <summary>
    /// Represents a 10er-Card or another prepaid session card.
    /// It is stored as JSON in an ordinary patient note using the category PassCard, so no change to the PraxismanagerV2 database schema is required.
    /// </summary>
    public class PassCardModel
    {
        /// <summary>
        /// FromNote accepts a note only when its category equals this string exactly, compared
        /// case-sensitively.
        /// </summary>
        public const string NoteCategory = "PassCard";
        public const string TypePrepaid = "Prepaid";
        public const string TypePostpaidSeries = "PostpaidSeries";

        /// <summary>
        /// A dashless GUID by default; FromNote overwrites it with the note Id, so the card and its
        /// note share one identity.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string PatientId { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Title { get; set; } = "10er-Karte";
        /// <summary>
        /// Compared case-insensitively with the two constants; any other value counts as neither
        /// type, BillingMode then reports Prepaid and StatusSummaryText takes the series branch.
        /// </summary>
        public string CardType { get; set; } = TypePrepaid;
        /// <summary>
        /// Zero or negative values still display: ProgressPercent returns 0, and StampSlots and
        /// DotsOpenString show one slot.
        /// </summary>
        public int TotalSessions { get; set; } = 10;
        public decimal PrepaidTotalAmount { get; set; }
        public string LinkedInvoiceId { get; set; } = string.Empty;
        public string LinkedInvoiceNumber { get; set; } = string.Empty;
        public bool IsArchived { get; set; }

        /// <summary>
        /// Profile used for this card. The default remains the main practice profile.
        /// </summary>
        public string ProfilId { get; set; } = "MAIN";

        public string UmsatzsteuerBefreiung { get; set; } = "Heilpraktiker (§ 4 Nr. 14 UStG)";

        /// <summary>
        /// Default diagnosis for sessions derived from this card.
        /// It is also displayed on the card itself and can be edited directly there.
        /// </summary>
        public string DefaultDiagnose { get; set; } = string.Empty;
        public List<PassCardItemModel> TemplateItems { get; set; } = new();
        public List<PassCardRedemption> RedeemedSessions { get; set; } = new();
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Runtime link to the source note, so ToNoteEntity updates that note instead of creating
        /// another.
        /// </summary>
        [JsonIgnore]
        public PatientNoteEntity? BackingNote { get; set; }
        /// <summary>
        /// True means paid, false open, null unknown or not prepaid; only RefreshInvoiceStatus sets
        /// it.
        /// </summary>
        [JsonIgnore]
        public bool? IsLinkedInvoicePaid { get; set; }

        [JsonIgnore]
        public bool IsPrepaid => string.Equals(CardType, TypePrepaid, StringComparison.OrdinalIgnoreCase);
        [JsonIgnore]
        public bool IsPostpaidSeries => string.Equals(CardType, TypePostpaidSeries, StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public PassCardBillingMode BillingMode
        {
            get => IsPostpaidSeries ? PassCardBillingMode.PostpaidSeries : PassCardBillingMode.Prepaid;
            // Any value other than PostpaidSeries is stored as TypePrepaid.
            set => CardType = value == PassCardBillingMode.PostpaidSeries ? TypePostpaidSeries : TypePrepaid;
        }

        /// <summary>
        /// This and the following aliases read and write the stored properties, so either name
        /// changes the same value and only one copy is serialized.
        /// </summary>
        [JsonIgnore]
        public string PrepaidInvoiceId
        {
            get => LinkedInvoiceId;
            set => LinkedInvoiceId = value;
        }

        [JsonIgnore]
        public string PrepaidInvoiceNumber
        {
            get => LinkedInvoiceNumber;
            set => LinkedInvoiceNumber = value;
        }

        [JsonIgnore]
        public decimal PrepaidTotalPrice
        {
            get => PrepaidTotalAmount;
            set => PrepaidTotalAmount = value;
        }

        [JsonIgnore]
        public string Diagnose
        {
            get => DefaultDiagnose;
            set => DefaultDiagnose = value;
        }

        [JsonIgnore]
        public List<PassCardItemModel> Items
        {
            get => TemplateItems;
            set => TemplateItems = value;
        }

        [JsonIgnore]
        public List<PassCardRedemption> Redemptions
        {
            get => RedeemedSessions;
            set => RedeemedSessions = value;
        }

        /// <summary>
        /// Every entry counts, including two with the same SessionNumber; a null list counts as
        /// zero.
        /// </summary>
        [JsonIgnore]
        public int UsedCount => RedeemedSessions?.Count ?? 0;

        /// <summary>
        /// Indicates whether a card code has been entered.
        /// </summary>
        [JsonIgnore]
        public bool HasCode => !string.IsNullOrWhiteSpace(Code);

        /// <summary>
        /// Displays the card code or an em dash if no code has been entered.
        /// </summary>
        [JsonIgnore]
        public string CodeDisplayText => HasCode ? Code : "—";

        // Kept as a separate property name for older code; both values always mean the same used sessions.
        [JsonIgnore]
        public int UsedSessions => UsedCount;
        /// <summary>
        /// Clamped at zero; e.g. 10 sessions with 12 redemptions give 0 remaining.
        /// </summary>
        [JsonIgnore]
        public int RemainingCount => Math.Max(0, TotalSessions - UsedCount);
        /// <summary>
        /// With TotalSessions 0 a new card is already completed, so CanRedeem is false from the
        /// start.
        /// </summary>
        [JsonIgnore]
        public bool IsCompleted => UsedCount >= TotalSessions;
        [JsonIgnore]
        public bool CanRedeem => !IsCompleted && !IsArchived;
        [JsonIgnore]
        public bool IsActive => CanRedeem;
        [JsonIgnore]
        public bool CanUndo => UsedCount > 0;

        /// <summary>
        /// Indicates whether a default diagnosis has been saved.
        /// </summary>
        [JsonIgnore]
        public bool HasDiagnose => !string.IsNullOrWhiteSpace(DefaultDiagnose);

        /// <summary>
        /// Displays the saved default diagnosis in the card summary.
        /// </summary>
        [JsonIgnore]
        public string DiagnoseSummaryText => HasDiagnose ? "🩺 Diagnose: " + DefaultDiagnose : string.Empty;

        /// <summary>
        /// Changes the button label depending on whether a default diagnosis already exists.
        /// </summary>
        [JsonIgnore]
        public string EditDiagnoseButtonText => HasDiagnose ? "🩺 Diagnose ändern" : "🩺 Diagnose nachtragen";

        /// <summary>
        /// Capped at 100; e.g. 3 of 10 gives 30, and 12 of 10 gives 100.
        /// </summary>
        [JsonIgnore]
        public double ProgressPercent => TotalSessions <= 0 ? 0 : Math.Min(100, UsedCount * 100.0 / TotalSessions);
        [JsonIgnore]
        public string ProgressText => $"{UsedCount} / {TotalSessions} eingelöst";
        [JsonIgnore]
        public string RemainingText => RemainingCount == 0 ? "Vollständig eingelöst 🎉" : $"Noch {RemainingCount} offen";
        [JsonIgnore]
        public string ShortBadgeText => $"{UsedCount}/{TotalSessions}";

        /// <summary>
        /// At most 25 filled dots are drawn, however many sessions are used.
        /// </summary>
        [JsonIgnore]
        public string DotsUsedString => new string('●', Math.Max(0, Math.Min(UsedCount, 25)));
        [JsonIgnore]
        public string DotsOpenString
        {
            get
            {
                // Total is clamped to 1..25 and used to 0..total, so filled and open dots add up
                // to the clamped total; e.g. 30 sessions with 27 used give 25 filled and 0 open.
                var total = Math.Max(1, Math.Min(TotalSessions, 25));
                var used = Math.Max(0, Math.Min(UsedCount, total));
                return new string('○', Math.Max(0, total - used));
            }
        }
        [JsonIgnore]
        public string HeaderSummaryText => RemainingCount == 0
            ? $"({UsedCount} / {TotalSessions} eingelöst – vollständig)"
            : $"({UsedCount} / {TotalSessions} eingelöst – noch {RemainingCount} offen)";
        [JsonIgnore]
        public string TypeBadgeText => IsPrepaid ? "🎟️ Vorkasse-Karte" : "📋 Serie (Sammelrechnung)";

        /// <summary>
        /// A compact, backwards-compatible description of the selected billing mode.
        /// </summary>
        [JsonIgnore]
        public string ModeDisplayText => TypeBadgeText;

        [JsonIgnore]
        public string StatusSummaryText
        {
            get
            {
                // Prepaid cards describe the invoice: with a number the text follows
                // IsLinkedInvoicePaid, without one it depends on whether a prepaid amount is set.
                if (IsPrepaid)
                {
                    if (!string.IsNullOrWhiteSpace(LinkedInvoiceNumber))
                    {
                        return IsLinkedInvoicePaid == true
                            ? $"✅ Bezahlt ({LinkedInvoiceNumber})"
                            : IsLinkedInvoicePaid == false
                                ? $"⚠️ Rechnung {LinkedInvoiceNumber} noch offen!"
                                : $"Rechnung {LinkedInvoiceNumber}";
                    }
                    return PrepaidTotalAmount > 0 ? $"Vorkasse ({PrepaidTotalAmount:N2} €)" : "Vorkasse-Karte";
                }
                // Sums the template line prices as the per-session amount; e.g. lines of 30 and 15
                // give 45.00 per session, formatted with the current culture.
                var price = TemplateItems?.Sum(i => i.Gesamtpreis) ?? 0m;
                return price > 0 ? $"Erstellt je Termin Entwurf ({price:N2} € / Sitzung)" : "Erstellt je Termin Entwurf für Sammelrechnung";
            }
        }
        /// <summary>
        /// Only a found, unpaid invoice warns; an unknown state (null) does not.
        /// </summary>
        [JsonIgnore]
        public bool HasUnpaidPrepaidWarning => IsPrepaid && IsLinkedInvoicePaid == false;

        [JsonIgnore]
        public List<PassCardStampSlot> StampSlots
        {
            get
            {
                var list = new List<PassCardStampSlot>();
                // Sorting fixes the order in which redemptions fill slots; slots are filled by
                // position, so a SessionNumber is not matched to the slot of the same number.
                var redeemed = (RedeemedSessions ?? new()).OrderBy(r => r.SessionNumber).ThenBy(r => r.RedeemedAt).ToList();
                // At least one slot is built, and redemptions beyond TotalSessions get no slot.
                for (int i = 1; i <= Math.Max(1, TotalSessions); i++)
                {
                    // Past the end of the list this yields null, which marks the slot as free.
                    var r = redeemed.ElementAtOrDefault(i - 1);
                    list.Add(new PassCardStampSlot { Number = i, IsUsed = r != null, RedeemedAt = r?.RedeemedAt, Note = r?.Note ?? string.Empty });
                }
                return list;
            }
        }

        /// <summary>
        /// Returns null for a missing note, another category, blank content, JSON that deserializes
        /// to null, or any exception thrown while reading or refreshing.
        /// </summary>
        public static PassCardModel? FromNote(PatientNoteEntity? note, IEnumerable<InvoiceEntity>? patientInvoices = null)
        {
            if (note == null || note.Kategorie != NoteCategory || string.IsNullOrWhiteSpace(note.Inhalt)) return null;
            try
            {
                var model = JsonSerializer.Deserialize<PassCardModel>(note.Inhalt);
                if (model == null) return null;
                // The note's Id and PatientId replace whatever the JSON held, so the note decides
                // the card's identity.
                model.Id = note.Id;
                model.PatientId = note.PatientId;
                model.BackingNote = note;
                model.RefreshInvoiceStatus(patientInvoices);
                return model;
            }
            catch { return null; }
        }

        /// <summary>
        /// Looks up the invoice first by Id, then by number ignoring case, skipping canceled
        /// invoices in both searches; a card linked only by number gains the invoice Id when it is
        /// found.
        /// </summary>
        public void RefreshInvoiceStatus(IEnumerable<InvoiceEntity>? patientInvoices)
        {
            if (!IsPrepaid || patientInvoices == null)
            {
                IsLinkedInvoicePaid = null;
                return;
            }

            InvoiceEntity? invoice = null;
            if (!string.IsNullOrWhiteSpace(LinkedInvoiceId))
                invoice = patientInvoices.FirstOrDefault(i => i.Id == LinkedInvoiceId && !i.IsCanceled);
            if (invoice == null && !string.IsNullOrWhiteSpace(LinkedInvoiceNumber))
                invoice = patientInvoices.FirstOrDefault(i => string.Equals(i.RechnungsNummer, LinkedInvoiceNumber, StringComparison.OrdinalIgnoreCase) && !i.IsCanceled);

            if (invoice != null)
            {
                LinkedInvoiceId = invoice.Id;
                LinkedInvoiceNumber = invoice.RechnungsNummer;
                // Paid when a payment date exists or the paid amount covers the gross sum; e.g.
                // 100 paid on 100 gross counts as paid without a date.
                IsLinkedInvoicePaid = invoice.ZahlungsDatum.HasValue || invoice.BetragBezahlt >= invoice.SummeBrutto;
            }
            else
            {
                // No match, including one that is only canceled, leaves the state unknown rather
                // than unpaid.
                IsLinkedInvoicePaid = null;
            }
        }

        public PatientNoteEntity ToNoteEntity()
        {
            // Reuses BackingNote when present; a new note generates an Id only if the card's own
            // Id is blank.
            var note = BackingNote ?? new PatientNoteEntity
            {
                Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N") : Id,
                PatientId = PatientId,
                Kategorie = NoteCategory,
                CreatedAt = CreatedAt
            };
            // Written back before serializing, so the stored JSON carries the same Id as the note.
            Id = note.Id;
            note.PatientId = PatientId;
            note.Kategorie = NoteCategory;
            // Properties marked JsonIgnore, including BackingNote and the computed values, are
            // left out of the stored content.
            note.Inhalt = JsonSerializer.Serialize(this);
            note.ModifiedAt = DateTime.Now;
            // Keeping the note makes later calls update this same object.
            BackingNote = note;
            return note;
        }
    }
}
