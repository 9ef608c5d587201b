using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PraxismanagerV2.Core.Models
{
    /// <summary>
    /// Holds one invoice with its totals, payment state and a snapshot of practice and layout data.
    /// The setters of RechnungsNummer, both dates, HideBehandlungsdatum, Diagnose,
    /// UmsatzsteuerBefreiung and ProfilId raise PropertyChanged on every assignment, even when the
    /// value is unchanged. The amounts, flags and Teilzahlungen raise nothing, so bound views
    /// refresh only for the former.
    /// </summary>
    [Table("Invoices")]
    public class InvoiceEntity : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _hideBehandlungsdatum = false;
        /// <summary>
        /// A null assignment is stored as an empty string, so readers of RechnungsNummer and
        /// Diagnose never see null.
        /// </summary>
        public string RechnungsNummer { get => _rechnungsNummer; set { _rechnungsNummer = value ?? string.Empty; OnPropertyChanged(nameof(RechnungsNummer)); } }
        public DateTime RechnungsDatum { get => _rechnungsDatum; set { _rechnungsDatum = value; OnPropertyChanged(nameof(RechnungsDatum)); } }
        public DateTime BehandlungsDatum { get => _behandlungsDatum; set { _behandlungsDatum = value; OnPropertyChanged(nameof(BehandlungsDatum)); } }
        public bool HideBehandlungsdatum { get => _hideBehandlungsdatum; set { _hideBehandlungsdatum = value; OnPropertyChanged(nameof(HideBehandlungsdatum)); } }
        /// <summary>
        /// The revenue flow methods branch on this value. When it is set, the remaining balance is
        /// posted on this date. When it is null, only the recorded partial payments are returned.
        /// </summary>
        public DateTime? ZahlungsDatum { get; set; } = null;
        public string Diagnose { get => _diagnose; set { _diagnose = value ?? string.Empty; OnPropertyChanged(nameof(Diagnose)); } }
        
        /// <summary>
        /// The three totals are stored as given and nothing in this class recomputes them from
        /// items. The tax methods below derive their tax ratio as SummeMwSt / SummeBrutto.
        /// </summary>
        public decimal SummeNetto { get; set; } = 0m;
        public decimal SummeMwSt { get; set; } = 0m;
        public decimal SummeBrutto { get; set; } = 0m;
        /// <summary>
        /// Only the storno branches of the flow methods read BetragBezahlt. The other branches work
        /// from SummeBrutto and the Teilzahlungen entries instead.
        /// </summary>
        public decimal BetragBezahlt { get; set; } = 0m;
        
        /// <summary>
        /// Parses Teilzahlungen, a ';'-separated list of 'yyyy-MM-dd|amount' entries written in the
        /// invariant culture, into dated amounts in stored order. Entries that do not split into
        /// exactly two parts, or that fail either parse, are skipped silently. Credit entries start
        /// with GUTSCHRIFT, fail the date parse and are therefore excluded. For example,
        /// '&lt;date&gt;|50.5;GUTSCHRIFT|10' yields only the 50.5 payment.
        /// </summary>
        public List<(DateTime Date, decimal Amount)> GetPartialPayments()
        {
            var list = new List<(DateTime, decimal)>();
            if (string.IsNullOrWhiteSpace(Teilzahlungen)) return list;
            
            // RemoveEmptyEntries drops the empty pieces produced by a leading, trailing or doubled
            // ';'.
            var parts = Teilzahlungen.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var p = part.Split(new[] { '|' });
                // NumberStyles.Any with the invariant culture expects '.' as the decimal point and
                // also accepts signs and thousands separators, so a negative entry comes back as a
                // negative amount.
                if (p.Length == 2 && 
                    DateTime.TryParseExact(p[0], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) && 
                    decimal.TryParse(p[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var amount))
                {
                    list.Add((date, amount));
                }
            }
            return list;
        }

        /// <summary>
        /// Appends a payment entry in the exact format GetPartialPayments reads, and the yyyy-MM-dd
        /// format drops the time of day. The first entry is stored without a leading ';'.
        /// BetragBezahlt and ZahlungsDatum are left untouched.
        /// </summary>
        public void AddPartialPayment(DateTime date, decimal amount)
        {
            string entry = $"{date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}|{amount.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            Teilzahlungen = string.IsNullOrEmpty(Teilzahlungen) ? entry : Teilzahlungen + ";" + entry;
        }

        /// <summary>
        /// Appends a 'GUTSCHRIFT|amount' entry to the same Teilzahlungen string, so credits share
        /// storage with payments and are told apart only by the marker. For example,
        /// AddPartialPayment(d, 30) followed by AddCreditSettlement(10) gives
        /// '&lt;d&gt;|30;GUTSCHRIFT|10'.
        /// </summary>
        public void AddCreditSettlement(decimal amount)
        {
            string entry = $"GUTSCHRIFT|{amount.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            Teilzahlungen = string.IsNullOrEmpty(Teilzahlungen) ? entry : Teilzahlungen + ";" + entry;
        }

        /// <summary>
        /// Sums only the GUTSCHRIFT entries and returns 0 for a blank string or when none parse.
        /// Date entries are ignored because their first part differs from the marker, and the
        /// comparison is exact and case-sensitive.
        /// </summary>
        public decimal GetCreditedAmount()
        {
            if (string.IsNullOrWhiteSpace(Teilzahlungen)) return 0m;
            decimal sum = 0m;
            var parts = Teilzahlungen.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var p = part.Split(new[] { '|' });
                if (p.Length == 2 && p[0] == "GUTSCHRIFT" && decimal.TryParse(p[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var amount))
                {
                    sum += amount;
                }
            }
            return sum;
        }

        /// <summary>
        /// Produces the dated gross cash flows of the invoice, with mahngebuehr added to the amount
        /// owed. A storno invoice yields at most one flow of BetragBezahlt. Otherwise every partial
        /// payment is listed and, if ZahlungsDatum is set, the remaining balance is posted on that
        /// date. Credits reduce that balance but never appear as flows of their own.
        /// </summary>
        public List<(DateTime Date, decimal Amount)> GetRevenueFlows(decimal mahngebuehr)
        {
            var flows = new List<(DateTime, decimal)>();
            // The storno check compares Zahlart with the exact text Storno. IsCanceled and
            // StornoReferenceId are not consulted here.
            if (Zahlart == "Storno")
            {
                if (ZahlungsDatum.HasValue && BetragBezahlt != 0m) flows.Add((ZahlungsDatum.Value, BetragBezahlt));
                return flows;
            }

            var partials = GetPartialPayments();
            decimal credited = GetCreditedAmount();
            
            if (ZahlungsDatum.HasValue)
            {
                decimal payoutSum = 0m;
                foreach (var p in partials)
                {
                    flows.Add(p);
                    payoutSum += p.Amount;
                }
                
                // Example: SummeBrutto 100, mahngebuehr 5, partial payments of 30 and a credit of
                // 10 give 105 - 30 - 10 = 65, posted on ZahlungsDatum. If payments and credits
                // exactly cover the total, nothing is added. If they exceed it, the negative
                // balance is posted as a negative flow.
                decimal balanceToPostOnZahlungsDatum = (SummeBrutto + mahngebuehr) - payoutSum - credited;
                if (balanceToPostOnZahlungsDatum != 0m)
                {
                    flows.Add((ZahlungsDatum.Value, balanceToPostOnZahlungsDatum));
                }
            }
            else
            {
                // Without ZahlungsDatum no balance is posted, so neither mahngebuehr nor credits
                // affect the result.
                foreach (var p in partials)
                {
                    flows.Add(p);
                }
            }
            return flows;
        }

        /// <summary>
        /// Uses the same split as GetRevenueFlows, but each flow also carries net and tax parts.
        /// Tax is apportioned by the ratio SummeMwSt / SummeBrutto and rounded to cents away from
        /// zero. For a paid invoice, the last flow takes whatever tax is left after the partial
        /// payments and the credits' share. The posted tax parts plus the credit share therefore
        /// add up exactly to SummeMwSt instead of accumulating rounding differences.
        /// </summary>
        public List<(DateTime Date, decimal GrossAmount, decimal NetAmount, decimal TaxAmount)> GetRevenueFlowsWithTax(decimal mahngebuehr)
        {
            var flows = new List<(DateTime Date, decimal GrossAmount, decimal NetAmount, decimal TaxAmount)>();

            if (Zahlart == "Storno")
            {
                if (ZahlungsDatum.HasValue && BetragBezahlt != 0m)
                {
                    decimal stornoTax = 0m;
                    // Checking both totals avoids a division by zero and leaves the whole storno
                    // amount as net when there is no tax. Partial storno example: BetragBezahlt
                    // 59.50, SummeBrutto 119 and SummeMwSt 19 give 59.50 × 19/119 = 9.50 tax and
                    // 50.00 net.
                    if (SummeMwSt != 0m && SummeBrutto != 0m)
                    {
                        // If it's a full storno, retains exactly the SummeMwSt. Otherwise mathematically round the ratio.
                        stornoTax = (BetragBezahlt == SummeBrutto) ? SummeMwSt : Math.Round((BetragBezahlt * (SummeMwSt / SummeBrutto)), 2, MidpointRounding.AwayFromZero);
                    }
                    flows.Add((ZahlungsDatum.Value, BetragBezahlt, BetragBezahlt - stornoTax, stornoTax));
                }
                return flows;
            }

            var partials = GetPartialPayments();
            decimal credited = GetCreditedAmount();

            if (ZahlungsDatum.HasValue)
            {
                decimal payoutSum = 0m;
                decimal taxPostedSum = 0m;

                foreach (var p in partials)
                {
                    // Example: SummeBrutto 119, SummeMwSt 19 and a partial payment of 50 give 50 ×
                    // 19/119 = 7.983…, rounded to 7.98 tax and 42.02 net.
                    decimal proportionateTax = (SummeMwSt != 0m && SummeBrutto != 0m) ? Math.Round(p.Amount * (SummeMwSt / SummeBrutto), 2, MidpointRounding.AwayFromZero) : 0m;
                    flows.Add((p.Date, p.Amount, p.Amount - proportionateTax, proportionateTax));
                    payoutSum += p.Amount;
                    taxPostedSum += proportionateTax;
                }

                // mahngebuehr enters the gross of the final flow but not its tax, because
                // remainingTax is derived from SummeMwSt alone, so the fee lands entirely in the
                // net part.
                decimal remainingGross = (SummeBrutto + mahngebuehr) - payoutSum - credited;
                // The final flow is also considered when the gross balance is zero but the invoice
                // carries tax, so leftover rounding tax from the partial payments can still be
                // posted. The inner check drops the flow if both remainders are zero.
                if (remainingGross != 0m || SummeMwSt != 0m)
                {
                    decimal proportionateCreditTax = (credited != 0m && SummeMwSt != 0m && SummeBrutto != 0m)
                        ? Math.Round(credited * (SummeMwSt / SummeBrutto), 2, MidpointRounding.AwayFromZero)
                        : 0m;

                    // Continuing the example with no fee or credit: the remaining gross is 119 -
                    // 50 = 69 and the remaining tax is 19 - 7.98 = 11.02, giving a final flow of
                    // 69 gross, 57.98 net and 11.02 tax.
                    decimal remainingTax = (SummeMwSt != 0m) ? (SummeMwSt - taxPostedSum - proportionateCreditTax) : 0m;
                    if (remainingGross != 0m || remainingTax != 0m) flows.Add((ZahlungsDatum.Value, remainingGross, remainingGross - remainingTax, remainingTax));
                }
            }
            else
            {
                // Without ZahlungsDatum only the partial payments are listed, each rounded on its
                // own, so their tax parts need not add up to SummeMwSt.
                foreach (var p in partials)
                {
                    decimal proportionateTax = (SummeMwSt != 0m && SummeBrutto != 0m) ? Math.Round(p.Amount * (SummeMwSt / SummeBrutto), 2, MidpointRounding.AwayFromZero) : 0m;
                    flows.Add((p.Date, p.Amount, p.Amount - proportionateTax, proportionateTax));
                }
            }

            return flows;
        }

        public decimal RabattWert { get; set; } = 0m;

        public bool IsRabattProzent { get; set; } = false;
        public bool IsB2b { get; set; } = false;
        public bool IsCanceled { get; set; } = false;
        public bool IsZurueckgehalten { get; set; } = false;
        
        public int ReminderLevel { get; set; } = 0;
        public DateTime? ReminderSentDate { get; set; } = null;
        public bool IsMahngebuehrErlassen { get; set; } = false;
        
        private string _umsatzsteuerBefreiung = string.Empty;
        /// <summary>
        /// Null becomes an empty string here, while ProfilId below falls back to MAIN, its initial
        /// value.
        /// </summary>
        public string UmsatzsteuerBefreiung { get => _umsatzsteuerBefreiung; set { _umsatzsteuerBefreiung = value ?? string.Empty; OnPropertyChanged(nameof(UmsatzsteuerBefreiung)); } }
        
        private string _profilId = "MAIN";
        public string ProfilId { get => _profilId; set { _profilId = value ?? "MAIN"; OnPropertyChanged(nameof(ProfilId)); } }
        
        public string LeistungsempfaengerName { get; set; } = string.Empty;

        // Legally binding snapshot values taken at invoice creation time
        public int Snapshot_Kundennummer { get; set; } = 0;
        public bool Snapshot_HideDocumentRole { get; set; } = false;
        public double Snapshot_LogoOffsetX { get; set; } = 0;
        public double Snapshot_LogoOffsetY { get; set; } = 0;
        public bool Snapshot_HasLogoLayout { get; set; } = false;
        public double Snapshot_SizeDocumentTitle { get; set; } = 0;

        /// <summary>
        /// Builds a display name in 'Last, First' order from LeistungsempfaengerName, or from the
        /// first non-empty address line when that name is blank. A name that already contains a
        /// comma, or a single word, is returned unchanged. With nothing usable, the fixed text
        /// Gelöschter Patient is returned. For example, 'Erika Maria Mustermann' becomes
        /// 'Mustermann, Erika Maria'.
        /// </summary>
        public string GetFallbackPatientDisplayName()
        {
            string name = !string.IsNullOrWhiteSpace(LeistungsempfaengerName) ? LeistungsempfaengerName.Trim() : string.Empty;
            if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(EmpfaengerAnschrift))
            {
                // Splitting on both '\r' and '\n' with empty entries removed treats CRLF, LF and
                // blank lines alike, so lines[0] is the first non-empty line.
                var lines = EmpfaengerAnschrift.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length > 0)
                {
                    name = lines[0].Trim();
                }
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Gelöschter Patient";
            }
            // Wenn der Name bereits ein Komma enthält (z.B. bundled Vorname im Nachnamen), gebe ihn unverändert zurück
            if (name.Contains(','))
            {
                return name;
            }
            // Tokens are separated only by spaces, and the last token is taken as the surname
            // while all earlier tokens form the first name.
            var parts = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                var last = parts[parts.Length - 1];
                var first = string.Join(" ", parts, 0, parts.Length - 1);
                return last + ", " + first;
            }
            return name;
        }

        /// <summary>
        /// Reconstructs a PatientEntity from the data frozen on the invoice, with Id from PatientId
        /// and Kundennummer from Snapshot_Kundennummer. The name comes from the same sources as
        /// GetFallbackPatientDisplayName. Unlike there, the comma form is split into Nachname and
        /// Vorname rather than kept whole, and a missing name yields the Nachname Patient. The
        /// second and third address lines supply the street and the postal code with town.
        /// </summary>
        public PatientEntity CreateFallbackPatient()
        {
            var p = new PatientEntity
            {
                Id = PatientId,
                Kundennummer = this.Snapshot_Kundennummer
            };

            string name = !string.IsNullOrWhiteSpace(LeistungsempfaengerName) ? LeistungsempfaengerName.Trim() : string.Empty;
            // The address is split once and reused for the name fallback and for the street and
            // town lines. An empty address gives an empty array, so none of the address branches
            // below run.
            var lines = !string.IsNullOrWhiteSpace(EmpfaengerAnschrift) 
                ? EmpfaengerAnschrift.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries) 
                : Array.Empty<string>();
                
            if (string.IsNullOrWhiteSpace(name) && lines.Length > 0)
            {
                name = lines[0].Trim();
            }

            // 1. Vorname und Nachname parsen
            if (!string.IsNullOrWhiteSpace(name))
            {
                if (name.Contains(','))
                {
                    // Splitting into at most two parts keeps any further commas inside the
                    // Vorname. For example, 'Mustermann, Erika' gives Nachname Mustermann and
                    // Vorname Erika.
                    var parts = name.Split(new[] { ',' }, 2);
                    p.Nachname = parts[0].Trim();
                    p.Vorname = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                }
                else
                {
                    var sParts = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (sParts.Length >= 2)
                    {
                        p.Nachname = sParts[sParts.Length - 1];
                        p.Vorname = string.Join(" ", sParts, 0, sParts.Length - 1);
                    }
                    else
                    {
                        // A single-word name becomes the Nachname, and Vorname keeps whatever
                        // default PatientEntity gives it.
                        p.Nachname = name;
                    }
                }
            }
            else
            {
                p.Nachname = "Patient";
            }

            // 2. Straße auslesen
            if (lines.Length >= 2)
            {
                // The second address line is taken as the street whatever its content, the third
                // as postal code and town, and any further lines are ignored.
                p.Strasse = lines[1].Trim();
            }

            // 3. PLZ und Ort auslesen
            if (lines.Length >= 3)
            {
                var plzOrt = lines[2].Trim();
                var subParts = plzOrt.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                // The first token counts as a postal code only if it has at least four characters
                // and starts with a digit. For example, '12345 Musterstadt' gives PLZ 12345 and
                // Ort Musterstadt, while 'Musterstadt Mitte' fails the digit check and goes into
                // Ort whole.
                if (subParts.Length == 2 && subParts[0].Length >= 4 && char.IsDigit(subParts[0][0]))
                {
                    p.PLZ = subParts[0];
                    p.Ort = subParts[1];
                }
                else
                {
                    p.Ort = plzOrt;
                }
            }

            return p;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name, and the null-conditional call does nothing
        /// when no handler is attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Id gets a new GUID in the 32-hex-digit N format at construction, so every new instance
        /// has a key before it is stored.
        /// </summary>
        [Key]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string PatientId { get; set; } = string.Empty;
        private string _rechnungsNummer = string.Empty;
        /// <summary>
        /// The Today and Now defaults are evaluated when the object is constructed, so a new
        /// invoice starts dated to its local creation day.
        /// </summary>
        private DateTime _rechnungsDatum = DateTime.Today;
        private DateTime _behandlungsDatum = DateTime.Today;
        private string _diagnose = string.Empty;
        public string ZusatzText { get; set; } = string.Empty;
        public string EmpfaengerAnschrift { get; set; } = string.Empty;
        /// <summary>
        /// Teilzahlungen is the only storage for both partial payments and credits. It is publicly
        /// settable, so any direct write must keep the ';' and '|' format that the parsing methods
        /// above expect.
        /// </summary>
        public string Teilzahlungen { get; set; } = string.Empty;
        /// <summary>
        /// Setting Zahlart to Storno switches both flow methods into their storno branch.
        /// </summary>
        public string Zahlart { get; set; } = "Überweisung";
        public string CancellationReason { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime ModifiedAt { get; set; } = DateTime.Now;
        public string StornoReferenceId { get; set; } = string.Empty;
        public string LocationId { get; set; } = string.Empty;
        public string Snapshot_PraxisName { get; set; } = string.Empty;
        public string Snapshot_PraxisZusatz { get; set; } = string.Empty;
        public string Snapshot_Strasse { get; set; } = string.Empty;
        public string Snapshot_PlzOrt { get; set; } = string.Empty;
        public string Snapshot_Iban { get; set; } = string.Empty;
        public string Snapshot_Bic { get; set; } = string.Empty;
        public string Snapshot_Inhaber { get; set; } = string.Empty;
        public string Snapshot_PayPalMeName { get; set; } = string.Empty;
        public string Snapshot_Einleitungstext { get; set; } = string.Empty;
        public string Snapshot_Schlusstext { get; set; } = string.Empty;
        public string Snapshot_Anrede { get; set; } = string.Empty;
        public string Snapshot_DocumentRole { get; set; } = string.Empty;
        public string Snapshot_DocumentName { get; set; } = string.Empty;
        public string Snapshot_Telefon { get; set; } = string.Empty;
        public string Snapshot_Email { get; set; } = string.Empty;
        public string Snapshot_Webseite { get; set; } = string.Empty;
        public string Snapshot_Bank { get; set; } = string.Empty;
        public string Snapshot_Finanzamt { get; set; } = string.Empty;
        public string Snapshot_Steuernummer { get; set; } = string.Empty;
        public string Snapshot_LogoBase64 { get; set; } = string.Empty;
        public double Snapshot_LogoScale { get; set; } = 1.0;
        public string Snapshot_PdfColor { get; set; } = string.Empty;
        public string Snapshot_ColorDocumentTitle { get; set; } = string.Empty;
        public string Snapshot_FontDocumentTitle { get; set; } = string.Empty;
        public string Snapshot_FontCompanyName { get; set; } = string.Empty;
        public string Snapshot_FontAddress { get; set; } = string.Empty;
    }

    /// <summary>
    /// Represents one invoice line, linked to its invoice by InvoiceId. Each setter raises
    /// PropertyChanged unconditionally and stores the value as given, without the null-to-empty
    /// handling of InvoiceEntity.
    /// </summary>
    [Table("InvoiceItems")]
    public class InvoiceItemEntity : System.ComponentModel.INotifyPropertyChanged
    {
        public string Ziffer { get => _ziffer; set { _ziffer = value; OnPropertyChanged(nameof(Ziffer)); } }
        public string LeistungText { get => _leistungText; set { _leistungText = value; OnPropertyChanged(nameof(LeistungText)); } }
        public decimal Menge { get => _menge; set { _menge = value; OnPropertyChanged(nameof(Menge)); } }
        public decimal Einzelpreis { get => _einzelpreis; set { _einzelpreis = value; OnPropertyChanged(nameof(Einzelpreis)); } }
        public decimal Faktor { get => _faktor; set { _faktor = value; OnPropertyChanged(nameof(Faktor)); } }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        [Key]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string InvoiceId { get; set; } = string.Empty;
        private string _ziffer = string.Empty;
        private string _leistungText = string.Empty;
        /// <summary>
        /// Menge and Faktor start at 1 and Einzelpreis at 0, so a fresh item has neutral
        /// multipliers and no price.
        /// </summary>
        private decimal _menge = 1m;
        private decimal _einzelpreis = 0m;
        private decimal _faktor = 1m;
    }

    /// <summary>
    /// Represents a cash book line with incoming and outgoing amounts in separate columns rather
    /// than one signed amount, both defaulting to 0.
    /// </summary>
    [Table("CashbookEntries")]
    public class CashbookEntryEntity
    {
        [Key]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public DateTime Datum { get; set; } = DateTime.Today;
        public string BelegNummer { get; set; } = string.Empty;
        public string Beschreibung { get; set; } = string.Empty;
        public string Kategorie { get; set; } = string.Empty;
        public decimal BetragEingang { get; set; } = 0m;
        public decimal BetragAusgang { get; set; } = 0m;
        public string Zahlart { get; set; } = string.Empty;
        public string TaxTreatment { get; set; } = "Standard";
        /// <summary>
        /// The reverse-charge rate and amount are stored side by side, and nothing here derives one
        /// from the other.
        /// </summary>
        public decimal ReverseChargeTaxRate { get; set; } = 0m;
        public decimal ReverseChargeTaxAmount { get; set; } = 0m;
        public string AttachmentPath { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime ModifiedAt { get; set; } = DateTime.Now;
        public string AttachmentFile { get; set; } = string.Empty;
        public string ProfilId { get; set; } = "MAIN";
    }

    /// <summary>
    /// Represents a repeating expense. NextDueDate, Interval and IsActive are plain stored values
    /// with no scheduling logic in this class.
    /// </summary>
    [Table("RecurringExpenses")]
    public class RecurringExpenseEntity
    {
        [Key]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public DateTime NextDueDate { get; set; } = DateTime.Today;
        public string Beschreibung { get; set; } = string.Empty;
        public string Kategorie { get; set; } = string.Empty;
        public decimal BetragAusgang { get; set; } = 0m;
        public string Zahlart { get; set; } = string.Empty;
        public string ProfilId { get; set; } = "MAIN";
        public string Interval { get; set; } = "Monatlich";
        public string TaxTreatment { get; set; } = "Standard";
        public decimal ReverseChargeTaxRate { get; set; } = 0m;
        public decimal ReverseChargeTaxAmount { get; set; } = 0m;
        public bool IsActive { get; set; } = true;
        public string AttachmentFile { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime ModifiedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Represents a commission ledger entry whose category text is stored freely but read through
    /// KategorieKey and KategorieAnzeige.
    /// </summary>
    [Table("Commissions")]
    public class CommissionEntity
    {
        [Key]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public DateTime Datum { get; set; } = DateTime.Today;
        public string Partner { get; set; } = string.Empty;
        public string Beschreibung { get; set; } = string.Empty;
        public string BelegNummer { get; set; } = string.Empty;

        /// <summary>
        /// Revenue category within the commission ledger.
        ///   "Provision"  – regular provision / network revenue (default)
        ///   "Altsystem"  – imported / settled revenue from the 
        ///                  previous accounting system
        ///   "Sonstige"   – other miscellaneous income
        /// Stored as text for forward-compatibility.
        /// </summary>
        public string Kategorie { get; set; } = "Provision";
        /// <summary>
        /// Net, tax rate, tax amount and gross are four independent stored values, and the entity
        /// does not check that they agree.
        /// </summary>
        public decimal BetragNetto { get; set; } = 0m;
        public decimal MwStProzent { get; set; } = 0m;
        public decimal MwStBetrag { get; set; } = 0m;
        public decimal BetragBrutto { get; set; } = 0m;
        /// <summary>Canonical category key (normalises legacy null/empty to Provision).</summary>
        [NotMapped]
        public string KategorieKey =>
            Kategorie is CommissionEntity.KategorieAltsystem or CommissionEntity.KategorieSonstige
                ? Kategorie
                : CommissionEntity.KategorieProvision;

        // Human-readable label for UI display
        [NotMapped]
        public string KategorieAnzeige => GetKategorieAnzeige(KategorieKey);

        /// <summary>
        /// Maps a category key to its German label. Any key other than the Altsystem and Sonstige
        /// constants, including null, falls to the Provision label.
        /// </summary>
        public static string GetKategorieAnzeige(string key) => key switch
        {
            CommissionEntity.KategorieAltsystem => "Übertrag aus Altsystem",
            CommissionEntity.KategorieSonstige  => "Sonstige Einnahme",
            _                                       => "Provision / Netzwerk"
        };
        public string AttachmentPath { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime ModifiedAt { get; set; } = DateTime.Now;
        public string AttachmentFile { get; set; } = string.Empty;
        public string ProfilId { get; set; } = "MAIN";

        /// <summary>
        /// ProfilName is not mapped, so it lives in memory only and starts as Hauptprofil on every
        /// instance.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string ProfilName { get; set; } = "Hauptprofil";

        // Category constants – use these instead of raw strings
        public const string KategorieProvision = "Provision";
        public const string KategorieAltsystem  = "Altsystem";
        public const string KategorieSonstige    = "Sonstige";

        // UI helpers for attachment display and context-menu logic
        [NotMapped]
        public bool HasAttachment => !string.IsNullOrWhiteSpace(AttachmentFile) || !string.IsNullOrWhiteSpace(AttachmentPath);

        /// <summary>
        /// Exposes the negation of HasAttachment as its own property so it can be bound directly.
        /// </summary>
        [NotMapped]
        public bool HasNoAttachment => !HasAttachment;
    }

    /// <summary>
    /// Keeps the last issued value per sequence, keyed by SequenceKey instead of a generated Id,
    /// and LastValue starts at 0.
    /// </summary>
    [Table("NumberSequences")]
    public class NumberSequenceEntity
    {
        [Key]
        public string SequenceKey { get; set; } = string.Empty;
        public int LastValue { get; set; } = 0;
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Persisted event log for portal offline queue (WAL).
    /// Ensures queued writes survive process crash / power loss.
    /// </summary>
    [Table("PortalEvents")]
    public class PortalEventEntity
    {
        [Key]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string RecordId { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty; // INSERT, UPDATE, DELETE
        public string SerializedData { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    [Table("PatientRecordRevisions")]
    public class PatientRecordRevisionEntity
    {
        [Key]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string PatientId { get; set; } = string.Empty;

        /// <summary>
        /// "CHART", "NOTE", "FILE", "APPOINTMENT"
        /// </summary>
        public string EntityType { get; set; } = string.Empty;

        /// <summary>
        /// ID des ursprünglichen Datensatzes
        /// </summary>
        public string EntityId { get; set; } = string.Empty;

        /// <summary>
        /// Für Chart-Einträge: "QUARTAL-EBM", "FOERDER", etc.
        /// </summary>
        public string Kategorie { get; set; } = string.Empty;

        /// <summary>
        /// "UPDATED", "DELETED"
        /// </summary>
        public string Action { get; set; } = string.Empty;

        /// <summary>
        /// Der alte Inhalt vor der Änderung/Löschung
        /// </summary>
        public string PreviousContent { get; set; } = string.Empty;

        public string ChangedBy { get; set; } = string.Empty;
        public DateTime OriginalCreatedAt { get; set; } = DateTime.Now;
        public DateTime ChangedAt { get; set; } = DateTime.Now;
    }

    [Table("AuditLogs")]
    public class AuditLogEntry
    {
        /// <summary>
        /// SequenceNumber is a plain long and not the key; the key is the generated string Id
        /// below.
        /// </summary>
        public long SequenceNumber { get; set; }

        [Key]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string TableName { get; set; } = string.Empty;
        public string RecordId { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty; // INSERT, UPDATE, DELETE
        public string SerializedData { get; set; } = string.Empty; // The JSON representation of the record at the time of change
        public string Benutzer { get; set; } = string.Empty;
        /// <summary>
        /// Both hash fields are plain strings that start empty, and no hashing happens in this
        /// class.
        /// </summary>
        public string PreviousHash { get; set; } = string.Empty;
        public string CurrentHash { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Represents a task item. TaskName and IsEditing raise PropertyChanged only when the value
    /// actually changes, while DueDate, IsCompleted and the ownership fields raise nothing.
    /// </summary>
    [Table("Todos")]
    public class TodoEntity : System.ComponentModel.INotifyPropertyChanged
    {
        [Key]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        private string _taskName = string.Empty;
        public string TaskName
        {
            get => _taskName;
            set
            {
                // Comparing against the normalised value means that assigning null to an already
                // empty name raises no event.
                if (_taskName != (value ?? string.Empty))
                {
                    _taskName = value ?? string.Empty;
                    OnPropertyChanged(nameof(TaskName));
                }
            }
        }

        /// <summary>
        /// IsOverdue compares DueDate with the current day on every read, so a task turns overdue
        /// at midnight without any PropertyChanged being raised.
        /// </summary>
        public DateTime DueDate { get; set; } = DateTime.Today;
        public bool IsCompleted { get; set; } = false;
        
        // Computed read-only property for XAML triggers (must not touch database)
        [NotMapped]
        public bool IsOverdue => !IsCompleted && DueDate.Date < DateTime.Today.Date;
        
        // Optional patient relationship
        public string? PatientId { get; set; }
        public string? PatientName { get; set; }

        // Optional personal ownership for private tasks
        public string OwnerUserId { get; set; } = string.Empty;
        
        /// <summary>
        /// A task counts as private whenever OwnerUserId is non-blank, so the empty default leaves
        /// tasks shared.
        /// </summary>
        [NotMapped]
        public bool IsPrivate => !string.IsNullOrWhiteSpace(OwnerUserId);
        
        /// <summary>
        /// The header names the opposite action: a private task offers sharing with the team, and a
        /// shared task offers making it private.
        /// </summary>
        [NotMapped]
        public string PrivateMenuHeader => IsPrivate ? "👥 Für das gesamte Team freigeben" : "🔒 Nur für mich sichtbar (Privat)";

        // Inline edit state for the kanban UI
        [NotMapped]
        public bool IsEditing { get => _isEditing; set { if (_isEditing != value) { _isEditing = value; OnPropertyChanged(nameof(IsEditing)); } } }
        private bool _isEditing = false;

        [NotMapped]
        public string OriginalTaskName { get; set; } = string.Empty;

        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime ModifiedAt { get; set; } = DateTime.Now;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Records one change to an appointment. OldStartTime, NewStartTime and OriginalCreatedAt are
    /// nullable, so each can be left empty.
    /// </summary>
    [Table("AppointmentActivities")]
    public class AppointmentActivityEntity
    {
        [Key]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string AppointmentId { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty; // SCHEDULED, RESCHEDULED, CANCELED, COMPLETED
        public DateTime ActionDate { get; set; } = DateTime.Now;
        public string Title { get; set; } = string.Empty;
        
        public DateTime? OldStartTime { get; set; }
        public DateTime? NewStartTime { get; set; }
        public DateTime? OriginalCreatedAt { get; set; }
    }
}
