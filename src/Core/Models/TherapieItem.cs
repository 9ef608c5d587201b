/*
 * Defines the editable items of a treatment plan, the rows of a patient's plan history and the
 * aggregate of application settings. TherapieItem and HausaufgabeItem turn null text into empty
 * strings in their setters. Each setter raises PropertyChanged for its own property and for any
 * display property computed from it, so bound views refresh the shortened texts.
 * PatientPlanHistoryItem wraps a stored note and works out its date and label once, in
 * CreateFromNote. AppSettingsModel only groups lists and flags with non-null defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Text.Json.Serialization;

namespace PraxismanagerV2.Core.Models
{
    public class TherapieItem : INotifyPropertyChanged
    {
        private string _id = Guid.NewGuid().ToString("N");
        /// <summary>
        /// A null or whitespace Id is replaced by a fresh 32-character hex GUID, so every item
        /// keeps a non-blank identifier even when loaded data carries none.
        /// </summary>
        public string Id { get => _id; set { _id = string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value; OnPropertyChanged(nameof(Id)); } }

        private string _kategorie = "Therapie";
        public string Kategorie { get => _kategorie; set { _kategorie = value ?? string.Empty; OnPropertyChanged(nameof(Kategorie)); } }

        private string _praeparat = string.Empty;
        /// <summary>
        /// Changing Praeparat also notifies PraeparatKurz because that display text is computed
        /// from it; Dosierung and Dauer likewise notify DosierungDauerDisplay.
        /// </summary>
        public string Praeparat { get => _praeparat; set { _praeparat = value ?? string.Empty; OnPropertyChanged(nameof(Praeparat)); OnPropertyChanged(nameof(PraeparatKurz)); } }

        private string _dosierung = string.Empty;
        public string Dosierung { get => _dosierung; set { _dosierung = value ?? string.Empty; OnPropertyChanged(nameof(Dosierung)); OnPropertyChanged(nameof(DosierungDauerDisplay)); } }

        private string _einnahme = string.Empty;
        public string Einnahme { get => _einnahme; set { _einnahme = value ?? string.Empty; OnPropertyChanged(nameof(Einnahme)); OnPropertyChanged(nameof(EinnahmeKurz)); } }

        private string _dauer = string.Empty;
        public string Dauer { get => _dauer; set { _dauer = value ?? string.Empty; OnPropertyChanged(nameof(Dauer)); OnPropertyChanged(nameof(DosierungDauerDisplay)); } }

        private string _anmerkung = string.Empty;
        public string Anmerkung { get => _anmerkung; set { _anmerkung = value ?? string.Empty; OnPropertyChanged(nameof(Anmerkung)); } }

        private string _link = string.Empty;
        public string Link { get => _link; set { _link = value ?? string.Empty; OnPropertyChanged(nameof(Link)); } }

        /// <summary>
        /// Marked XmlIgnore and JsonIgnore so this computed text is not written when the item is
        /// serialized. Texts up to 100 characters come back whole; longer ones are cut to their
        /// first 100 characters plus "...", so 150 characters become 103. Line breaks become spaces
        /// after cutting, and the length check counts them.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public string PraeparatKurz
        {
            get
            {
                if (!string.IsNullOrEmpty(Praeparat))
                {
                    if (Praeparat.Length <= 100) return Praeparat.Replace("\r\n", " ").Replace("\n", " ");
                    return Praeparat.Substring(0, 100).Replace("\r\n", " ").Replace("\n", " ") + "...";
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Same shortening as PraeparatKurz with a limit of 140 characters.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public string EinnahmeKurz
        {
            get
            {
                if (!string.IsNullOrEmpty(Einnahme))
                {
                    if (Einnahme.Length <= 140) return Einnahme.Replace("\r\n", " ").Replace("\n", " ");
                    return Einnahme.Substring(0, 140).Replace("\r\n", " ").Replace("\n", " ") + "...";
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Joins both values as "Dosierung (Dauer)", for example "3x täglich (2 Wochen)"; a
        /// non-blank Dosierung alone is returned as is, and when Dosierung is blank Dauer is
        /// returned as stored, which may be empty or whitespace.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public string DosierungDauerDisplay
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Dosierung) && !string.IsNullOrWhiteSpace(Dauer))
                {
                    return Dosierung + " (" + Dauer + ")";
                }
                if (!string.IsNullOrWhiteSpace(Dosierung)) return Dosierung;
                return Dauer ?? string.Empty;
            }
        }

        /// <summary>
        /// Copies every stored field including Id, so the copy has the same identity; subscribers
        /// to PropertyChanged are not carried over to the new instance.
        /// </summary>
        public TherapieItem Clone() => new TherapieItem 
        { 
            Id = this.Id, Kategorie = this.Kategorie, Praeparat = this.Praeparat, Dosierung = this.Dosierung, 
            Einnahme = this.Einnahme, Dauer = this.Dauer, Anmerkung = this.Anmerkung, Link = this.Link 
        };

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class HausaufgabeItem : INotifyPropertyChanged
    {
        private string _id = Guid.NewGuid().ToString("N");
        public string Id { get => _id; set { _id = string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value; OnPropertyChanged(nameof(Id)); } }

        private string _kategorie = "Ordnungstherapie";
        /// <summary>
        /// A blank category reads and stores as "Ordnungstherapie", so Kategorie never returns an
        /// empty value.
        /// </summary>
        public string Kategorie { get => string.IsNullOrWhiteSpace(_kategorie) ? "Ordnungstherapie" : _kategorie; set { _kategorie = string.IsNullOrWhiteSpace(value) ? "Ordnungstherapie" : value; OnPropertyChanged(nameof(Kategorie)); } }

        private string _titel = string.Empty;
        public string Titel { get => _titel; set { _titel = value ?? string.Empty; OnPropertyChanged(nameof(Titel)); } }

        private string _inhalt = string.Empty;
        public string Inhalt { get => _inhalt; set { _inhalt = value ?? string.Empty; OnPropertyChanged(nameof(Inhalt)); OnPropertyChanged(nameof(InhaltKurz)); } }

        private string _dauer = string.Empty;
        public string Dauer { get => _dauer; set { _dauer = value ?? string.Empty; OnPropertyChanged(nameof(Dauer)); } }

        private string _link = string.Empty;
        public string Link { get => _link; set { _link = value ?? string.Empty; OnPropertyChanged(nameof(Link)); } }

        /// <summary>
        /// Same shortening as PraeparatKurz with a limit of 90 characters.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public string InhaltKurz
        {
            get
            {
                if (!string.IsNullOrEmpty(Inhalt))
                {
                    if (Inhalt.Length <= 90) return Inhalt.Replace("\r\n", " ").Replace("\n", " ");
                    return Inhalt.Substring(0, 90).Replace("\r\n", " ").Replace("\n", " ") + "...";
                }
                return string.Empty;
            }
        }

        public HausaufgabeItem Clone() => new HausaufgabeItem 
        { 
            Id = this.Id, Kategorie = this.Kategorie, Titel = this.Titel, Inhalt = this.Inhalt, Dauer = this.Dauer, Link = this.Link 
        };

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// One row of a patient's plan history built from a stored note; DatumSort carries the date for
    /// ordering and DatumDisplay shows the same date as text.
    /// </summary>
    public class PatientPlanHistoryItem
    {
        public PatientNoteEntity Note { get; set; } = new();
        public string DatumDisplay { get; set; } = string.Empty;
        public DateTime DatumSort { get; set; }
        public string WasDisplay { get; set; } = string.Empty;
        public bool IsRezept { get; set; }

        public static PatientPlanHistoryItem CreateFromNote(PatientNoteEntity note)
        {
            // Uses the later of the two timestamps, so a note created on the 1st and modified on
            // the 5th sorts and shows under the 5th.
            var actualDate = note.ModifiedAt > note.CreatedAt ? note.ModifiedAt : note.CreatedAt;
            // A note in category "Rezept", compared ignoring case, is labelled "Rezept" without
            // its content being read.
            var isRezept = string.Equals(note.Kategorie, "Rezept", StringComparison.OrdinalIgnoreCase);

            var item = new PatientPlanHistoryItem
            {
                Note = note,
                DatumSort = actualDate,
                DatumDisplay = actualDate.ToString("dd.MM.yyyy HH:mm"),
                IsRezept = isRezept
            };

            if (isRezept)
            {
                item.WasDisplay = "Rezept";
            }
            else
            {
                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                try
                {
                    // The note content is parsed as PlanData with case-insensitive property names;
                    // a trimmed non-blank Title becomes the label, otherwise the note's category,
                    // or "Behandlungsplan" when that is blank.
                    var planData = System.Text.Json.JsonSerializer.Deserialize<PlanData>(note.Inhalt ?? "", options);
                    if (planData != null && !string.IsNullOrWhiteSpace(planData.Title))
                    {
                        item.WasDisplay = planData.Title.Trim();
                    }
                    else
                    {
                        item.WasDisplay = string.IsNullOrWhiteSpace(note.Kategorie) ? "Behandlungsplan" : note.Kategorie;
                    }
                }
                catch
                {
                    // Content that cannot be parsed ends up here, including the empty string used
                    // for a null Inhalt, which System.Text.Json rejects. It gets the same category
                    // fallback, so building a row does not throw on bad note content.
                    item.WasDisplay = string.IsNullOrWhiteSpace(note.Kategorie) ? "Behandlungsplan" : note.Kategorie;
                }
            }
            return item;
        }
    }

    /// <summary>
    /// Aggregates practice data, catalogues, templates, tags and partners together with login and
    /// consent state; every collection starts as an empty list and each date stays null until set.
    /// </summary>
    public class AppSettingsModel
    {
        public PracticeSettingsModel Praxis { get; set; } = new();
        public List<IcdCodeItem> IcdCodes { get; set; } = new();
        public List<LeistungItem> Leistungen { get; set; } = new();
        public List<InvoiceTemplate> InvoiceTemplates { get; set; } = new();
        public List<PassCardTemplate> PassCardTemplates { get; set; } = new();
        public List<TagItem> PatientTags { get; set; } = new();
        public List<DocumentTemplateItem> DocumentTemplates { get; set; } = new();
        public List<string> DeletedDocumentTemplateIds { get; set; } = new();
        public string LastLoggedInUser { get; set; } = string.Empty;
        public string AppPasswordHash { get; set; } = string.Empty;
        public string AppPasswordSalt { get; set; } = string.Empty;
        public bool HasCompletedOnboarding { get; set; } = false;
        public bool HasMigratedDocumentsToAes { get; set; } = false;
        public DateTime? AcceptedEulaAt { get; set; } = null;
        public DateTime? AcceptedAvvAt { get; set; } = null;
        public DateTime? AcceptedPrivacyAt { get; set; } = null;
        public string CustomHtmlSignature { get; set; } = string.Empty;
        public bool HasImportedGebuehV2 { get; set; } = false;
        public bool HasImportedGebuehV3 { get; set; } = false;
        public List<PartnerItem> CommissionPartners { get; set; } = new();
    }
}
