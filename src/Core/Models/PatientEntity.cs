/*
 * Maps a patient or company client to the Patients table and derives display strings for lists and
 * letters. Names, address and insurance are stored as plain strings defaulting to empty.
 * DisplayName, DashboardNameOnly, ShowFirmaInDashboard and the insurance properties read those
 * fields on each access and are not persisted. Briefanrede builds a German letter salutation from
 * the name, title, gender and formality flags.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PraxismanagerV2.Core.Models
{
    [Table("Patients")]
    public class PatientEntity
    {
        public int Kundennummer { get; set; }
        public bool IsArchived { get; set; }

        public DateTime? Geburtstag { get; set; }
        public bool AlwaysFormal { get; set; } // Immer Sie
        public bool HasEmailConsent { get; set; } // E-Mail-Zustimmung
        public bool Insurance { get; set; } // Hauptschutz/HP-Zusatz
        /// <summary>
        /// Not persisted; held only in memory on the loaded object.
        /// </summary>
        [NotMapped]
        public WebAnamneseDto? AnamneseData { get; set; }
        public bool HasAlternativeInvoiceRecipient { get; set; } // Switch
        public double EntfernungKm { get; set; }

        /// <summary>
        /// String key defaulting to a new 32-character hex GUID; Kundennummer is a separate integer
        /// without a key attribute.
        /// </summary>
        [Key] public string Id { get; set; } = Guid.NewGuid().ToString("N");

        // --- PERSÖNLICHE ANGABEN ---
        public string Vorname { get; set; } = string.Empty;
        public string Nachname { get; set; } = string.Empty;
        public string Strasse { get; set; } = string.Empty;
        public string Hausnummer { get; set; } = string.Empty;
        public string PLZ { get; set; } = string.Empty;
        public string Ort { get; set; } = string.Empty;
        public string Bundesland { get; set; } = string.Empty;
        public string Land { get; set; } = "Deutschland";
        public string Titel { get; set; } = string.Empty;
        /// <summary>
        /// Briefanrede compares this text exactly with "Männlich" and "Weiblich"; any other value,
        /// including this default, leads to the neutral salutation.
        /// </summary>
        public string Geschlecht { get; set; } = "Keine Angabe";
        public string KontaktInfo { get; set; } = string.Empty;
        public string Mobiltelefon { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;

        // --- BERUFLICHE / ZUSÄTZLICHE DATEN ---
        public string Firma { get; set; } = string.Empty;
        public string Beruf { get; set; } = string.Empty;
        public string VersicherungsStatus { get; set; } = string.Empty; // "Privat", "Beihilfe", "Gesetzlich"
        public string Versicherungsart { get; set; } = string.Empty;
        public string Tags { get; set; } = string.Empty;
        public string WichtigeInfo { get; set; } = string.Empty;
        public string DokumentenPasswort { get; set; } = string.Empty;
        public string Hauptbeschwerde { get; set; } = string.Empty;
        public string Nebenbeschwerde { get; set; } = string.Empty;
        public string Hausarzt { get; set; } = string.Empty;
        public string AlternativeInvoiceRecipient { get; set; } = string.Empty; // Rechnungsempfänger

        /// <summary>
        /// Both timestamps are set to local time at construction; nothing here updates ModifiedAt.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime ModifiedAt { get; set; } = DateTime.Now;

        [NotMapped]
        public string DisplayName
        {
            get
            {
                bool hasName = !string.IsNullOrWhiteSpace(Vorname) || !string.IsNullOrWhiteSpace(Nachname);
                bool hasFirma = !string.IsNullOrWhiteSpace(Firma);

                // Trimming commas and spaces removes the separator when one part is missing:
                // Nachname "Meier" alone gives "Meier", Vorname "Anna" alone gives "Anna", and
                // both give "Meier, Anna".
                if (hasName) return $"{Nachname}, {Vorname}".Trim(new[] { ',', ' ' });
                // Reached only when there is no name at all, so the company name is shown only
                // when no person name exists.
                if (hasFirma && !hasName) return Firma;
                return "Neuer Patient";
            }
        }

        /// <summary>
        /// Nur der reine Name fuer die Dashboard-Listen: nur Firma (ohne Ansprechpartner)
        /// → Firmenname; Name mit Firma → Name; nur Name → Name.
        /// </summary>
        [NotMapped]
        public string DashboardNameOnly
        {
            get
            {
                // Same rules and results as DisplayName.
                if (!string.IsNullOrWhiteSpace(Vorname) || !string.IsNullOrWhiteSpace(Nachname))
                    return $"{Nachname}, {Vorname}".Trim(new[] { ',', ' ' });
                if (!string.IsNullOrWhiteSpace(Firma))
                    return Firma;
                return "Neuer Patient";
            }
        }

        /// <summary>
        /// true, wenn Name + Firma beide vorhanden sind → eigene Zeile/Farbe im Dashboard.
        /// </summary>
        [NotMapped]
        public bool ShowFirmaInDashboard =>
            !string.IsNullOrWhiteSpace(Firma) &&
            (!string.IsNullOrWhiteSpace(Vorname) || !string.IsNullOrWhiteSpace(Nachname));


        /// <summary>
        /// Versicherungsstatus + Zusatzversicherung zum Anzeigen.
        /// Beispiel: "privatversichert + HP Zusatz", "gesetzlich versichert".
        /// </summary>
        [NotMapped]
        public string InsuranceTextDisplay
        {
            get
            {
                // Example: an empty status with Insurance true gives "Ohne Angabe + HP Zusatz",
                // and "Privat" with Insurance false gives "Privat".
                string status = string.IsNullOrWhiteSpace(VersicherungsStatus) ? "Ohne Angabe" : VersicherungsStatus;
                return Insurance ? $"{status} + HP Zusatz" : status;
            }
        }

        /// <summary>
        /// true wenn ein Versicherungsstatus vorhanden ist oder Zusatzversicherung gesetzt.
        /// </summary>
        [NotMapped]
        public bool HasInsuranceInfo =>
            !string.IsNullOrWhiteSpace(VersicherungsStatus) || Insurance;

        // Generiert den passenden Gruß direkt als String zur Laufzeit
        public string Briefanrede(string modus)
        {
            // AlwaysFormal overrides the requested mode, so such patients get the formal form even
            // when modus is not "Sie".
            if (modus == "Sie" || AlwaysFormal)
            {
                // Nutzt die vorhandenen Daten (mit Fallbacks, wenn Felder leer sind)
                string t = string.IsNullOrWhiteSpace(Titel) ? "" : Titel.Trim() + " ";
                string n = string.IsNullOrWhiteSpace(Nachname) ? "" : Nachname.Trim();
                string v = string.IsNullOrWhiteSpace(Vorname) ? "" : Vorname.Trim();

                if (Geschlecht == "Männlich") return $"Sehr geehrter Herr {t}{n},";
                if (Geschlecht == "Weiblich") return $"Sehr geehrte Frau {t}{n},";
                
                // Geschlecht "Keine Angabe" oder undefiniert (Neutrale Anrede)
                string full = (v + " " + n).Trim();
                // Trim and Replace tidy up missing parts: with only Titel "Dr." the text "Guten
                // Tag Dr. ," becomes "Guten Tag Dr.,", and with no name at all "Guten Tag ,"
                // becomes "Guten Tag,".
                return $"Guten Tag {t}{full},".Trim().Replace(" ,", ",");
            }
            
            // The informal form uses only the first name and falls back to "Patient/in" when it is
            // empty.
            string first = string.IsNullOrWhiteSpace(Vorname) ? "Patient/in" : Vorname.Trim();
            return $"Hallo {first},";
        }
    }
}
