/*
 * Copies practice, profile and patient data into an invoice's snapshot fields so a rendered
 * invoice keeps the values that were current when it was issued. PopulateFromSettings first
 * resolves the effective values from the live settings, overlaid by a matching additional profile.
 * It then writes each one only into a snapshot field that is still blank, zero or unflagged, so
 * calling it again leaves frozen data alone. CopySnapshot carries every snapshot field from one
 * invoice to another. ApplySnapshotToSettings writes non-blank snapshot values back onto a
 * settings object, so output built from that object shows the frozen data.
 */
using System;
using System.IO;
using System.Linq;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Helpers
{
    /// <summary>
    /// Berechnet und kopiert unveränderliche Praxis-/Kundendaten in den Rechnungs-Snapshot.
    /// </summary>
    public static class InvoiceSnapshotHelper
    {
        // Logo bis zu diesem Limit als Base64 im Snapshot konservieren.
        // Damit bleiben alte Rechnungen mit dem zum Ausstellungszeitpunkt verwendeten Logo
        // vorzeigbar, selbst wenn die Referenzdatei nachträglich gelöscht/ersetzt/verschoben wird.
        private const long MaxSnapshotLogoBytes = 1_572_864; // 1.5 MB

        /// <summary>
        /// Erkennt kartenbasierte Zahlarten (Kartenzahlung, Karte, EC-Karte, Kreditkarte).
        /// </summary>
        public static bool IsCardPayment(string? zahlart)
        {
            // Null, empty or whitespace-only input is never a card payment; otherwise surrounding
            // spaces are ignored and case does not matter, so " ec-karte " matches "EC-Karte".
            if (string.IsNullOrWhiteSpace(zahlart)) return false;
            var z = zahlart.Trim();
            return string.Equals(z, "Kartenzahlung", StringComparison.OrdinalIgnoreCase)
                || string.Equals(z, "Karte", StringComparison.OrdinalIgnoreCase)
                || string.Equals(z, "EC-Karte", StringComparison.OrdinalIgnoreCase)
                || string.Equals(z, "Kreditkarte", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Befüllt Rechnungsdaten aus den live geladenen Praxis-/Kundendaten,
        /// falls im InvoiceEntity noch kein (manueller) Snapshot gesetzt wurde.
        /// Muss nach erfolgter Settings-/Patienten-Ladung aufgerufen werden.
        /// </summary>
        public static void PopulateFromSettings(InvoiceEntity? inv, PracticeSettingsModel? livePraxis, PatientEntity? patient = null)
        {
            // Without an invoice or live settings there is nothing to fill, so the invoice stays
            // unchanged.
            if (inv == null || livePraxis == null) return;

            // The d_ locals hold the effective values, starting from the live settings with null
            // mapped to empty so later snapshot assignments never store null; the profile block
            // below may replace them.
            var d_praxis = livePraxis.PraxisName ?? string.Empty;
            var d_zusatz = livePraxis.PraxisZusatz ?? string.Empty;
            var d_strasse = livePraxis.Strasse ?? string.Empty;
            var d_plzOrt = livePraxis.PlzOrt ?? string.Empty;
            var d_telefon = livePraxis.Telefon ?? string.Empty;
            var d_email = livePraxis.Email ?? string.Empty;
            var d_web = livePraxis.Webseite ?? string.Empty;
            var d_bank = livePraxis.Bank ?? string.Empty;
            var d_iban = livePraxis.Iban ?? string.Empty;
            var d_bic = livePraxis.Bic ?? string.Empty;
            var d_inhaber = livePraxis.Inhaber ?? string.Empty;
            var d_paypalMe = livePraxis.PayPalMeName ?? string.Empty;
            var d_finanzamt = livePraxis.Finanzamt ?? string.Empty;
            var d_steuernr = livePraxis.Steuernummer ?? string.Empty;
            var d_logoPath = livePraxis.LogoPath ?? string.Empty;
            // The layout numbers are taken as they are here; invalid values are only corrected
            // when the layout is frozen further down.
            var d_logoScale = livePraxis.LogoScale;
            var d_logoOffsetX = livePraxis.LogoOffsetX;
            var d_logoOffsetY = livePraxis.LogoOffsetY;

            // Abweichende Rechnungsdaten eines Zusatzprofils verwerten:
            // eine eigene Steuernummer des Profils hat immer Vorrang.
            if (!string.IsNullOrWhiteSpace(inv.ProfilId) && inv.ProfilId != "MAIN")
            {
                // A blank ProfilId or "MAIN" skips this lookup. An id with no matching profile, or
                // a null profile list, gives null and the live values stay. If several profiles
                // share the id, the first one wins.
                var profil = livePraxis.ZusatzProfile?.FirstOrDefault(p => p.Id == inv.ProfilId);
                if (profil != null)
                {
                    // This check sits outside the HasAbweichendeDaten block, so a profile's tax
                    // number applies even when the profile has no other differing data.
                    if (!string.IsNullOrWhiteSpace(profil.Steuernummer))
                        d_steuernr = profil.Steuernummer;

                    // Finanzamt and Inhaber are not among the overridable fields, so they always
                    // come from the live settings.
                    if (profil.HasAbweichendeDaten)
                    {
                        // Nur nicht-leere Profilwerte übernehmen — leere Felder behalten die
                        // geladenen Stammdaten.
                        if (!string.IsNullOrWhiteSpace(profil.PraxisName)) d_praxis = profil.PraxisName;
                        if (!string.IsNullOrWhiteSpace(profil.PraxisZusatz)) d_zusatz = profil.PraxisZusatz;
                        if (!string.IsNullOrWhiteSpace(profil.Strasse)) d_strasse = profil.Strasse;
                        if (!string.IsNullOrWhiteSpace(profil.PlzOrt)) d_plzOrt = profil.PlzOrt;
                        if (!string.IsNullOrWhiteSpace(profil.Telefon)) d_telefon = profil.Telefon;
                        if (!string.IsNullOrWhiteSpace(profil.Email)) d_email = profil.Email;
                        if (!string.IsNullOrWhiteSpace(profil.Webseite)) d_web = profil.Webseite;
                        if (!string.IsNullOrWhiteSpace(profil.Bank)) d_bank = profil.Bank;
                        if (!string.IsNullOrWhiteSpace(profil.Iban)) d_iban = profil.Iban;
                        if (!string.IsNullOrWhiteSpace(profil.Bic)) d_bic = profil.Bic;
                        if (!string.IsNullOrWhiteSpace(profil.PayPalMeName)) d_paypalMe = profil.PayPalMeName;
                        if (!string.IsNullOrWhiteSpace(profil.LogoPath)) d_logoPath = profil.LogoPath;
                        // Logo-Layout ist dem Profil zugeordnet → immer dessen Werte nehmen.
                        d_logoScale = profil.LogoScale;
                        // Scale and offsets are taken even when they are zero; a zero scale later
                        // becomes 1.0 when the layout is frozen.
                        d_logoOffsetX = profil.LogoOffsetX;
                        d_logoOffsetY = profil.LogoOffsetY;
                    }
                }
            }

            // Each snapshot field below is written only while it is null, empty or whitespace. A
            // manually entered or earlier frozen value therefore survives repeated calls, but a
            // whitespace-only entry counts as unset and is replaced.
            if (string.IsNullOrWhiteSpace(inv.Snapshot_PraxisName))
                inv.Snapshot_PraxisName = d_praxis;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_PraxisZusatz))
                inv.Snapshot_PraxisZusatz = d_zusatz;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_Strasse))
                inv.Snapshot_Strasse = d_strasse;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_PlzOrt))
                inv.Snapshot_PlzOrt = d_plzOrt;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_Iban))
                inv.Snapshot_Iban = d_iban;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_Bic))
                inv.Snapshot_Bic = d_bic;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_Inhaber))
                inv.Snapshot_Inhaber = d_inhaber;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_PayPalMeName))
                inv.Snapshot_PayPalMeName = d_paypalMe;

            // Auch Kontaktdaten, Finanzamt und Bank beim ersten Snapshot festhalten.
            if (string.IsNullOrWhiteSpace(inv.Snapshot_Telefon))
                inv.Snapshot_Telefon = d_telefon;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_Email))
                inv.Snapshot_Email = d_email;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_Webseite))
                inv.Snapshot_Webseite = d_web;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_Bank))
                inv.Snapshot_Bank = d_bank;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_Finanzamt))
                inv.Snapshot_Finanzamt = d_finanzamt;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_Steuernummer))
                inv.Snapshot_Steuernummer = d_steuernr;

            // The introduction is copied only when the live text is non-blank; otherwise the
            // snapshot field keeps whatever it had, even if that is blank.
            if (string.IsNullOrWhiteSpace(inv.Snapshot_Einleitungstext) &&
                !string.IsNullOrWhiteSpace(livePraxis.RechnungstextEinleitung))
            {
                inv.Snapshot_Einleitungstext = livePraxis.RechnungstextEinleitung;
            }

            // The closing text is picked by payment method, and a non-blank stored closing text is
            // never recomputed.
            if (string.IsNullOrWhiteSpace(inv.Snapshot_Schlusstext))
            {
                string closingText;
                // "Barzahlung" and "PayPal" are compared exactly, apart from case and without
                // trimming, unlike IsCardPayment. A null Zahlart, or " PayPal" with a leading
                // space, therefore falls through to the transfer text.
                if (string.Equals(inv.Zahlart, "Barzahlung", StringComparison.OrdinalIgnoreCase))
                {
                    closingText = livePraxis.RechnungstextBar ?? string.Empty;
                }
                else if (string.Equals(inv.Zahlart, "PayPal", StringComparison.OrdinalIgnoreCase))
                {
                    closingText = livePraxis.RechnungstextPayPal ?? string.Empty;
                }
                else if (IsCardPayment(inv.Zahlart))
                {
                    // Kreditkarte mit eigenem Text nutzt diesen, alle anderen Kartenarten den EC-Kartentext.
                    if (string.Equals(inv.Zahlart, "Kreditkarte", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(livePraxis.RechnungstextCreditCard))
                    {
                        // The credit-card text applies only when Zahlart is exactly "Kreditkarte"
                        // and that text is non-blank. "Karte", "EC-Karte", "Kartenzahlung", and
                        // "Kreditkarte" without its own text all use the EC-card text.
                        closingText = livePraxis.RechnungstextCreditCard;
                    }
                    else
                    {
                        closingText = livePraxis.RechnungstextEcCard ?? string.Empty;
                    }

                    // Because of this fixed sentence, card payments never reach the generic
                    // Rechnungstext fallback below.
                    if (string.IsNullOrWhiteSpace(closingText))
                    {
                        closingText = "Der Rechnungsbetrag wurde dankend per Karte beglichen.";
                    }
                }
                else
                {
                    // Überweisung = alle Zahlarten außer Bar, PayPal und den erkannten Kartenvarianten
                    closingText = livePraxis.RechnungstextUeberweisung ?? string.Empty;
                }

                // For cash, PayPal and transfer, an empty method-specific text falls back to the
                // generic text. If that is also empty, the snapshot stays empty and a later call
                // will try again.
                if (string.IsNullOrWhiteSpace(closingText))
                {
                    closingText = livePraxis.Rechnungstext ?? string.Empty;
                }
                inv.Snapshot_Schlusstext = closingText;
            }

            // Without a patient, the customer number and salutation are left as they are.
            if (patient != null)
            {
                // A customer number of zero or less counts as unset on both sides, so a patient
                // without a positive number never fills it.
                if (inv.Snapshot_Kundennummer <= 0 && patient.Kundennummer > 0)
                {
                    inv.Snapshot_Kundennummer = patient.Kundennummer;
                }

                if (string.IsNullOrWhiteSpace(inv.Snapshot_Anrede))
                {
                    // Formal address applies when the practice default is exactly "Sie" or the
                    // patient is flagged as always formal. Gender is matched case-sensitively
                    // against "Weiblich" and "Männlich", and any other value gets the neutral
                    // "Sehr geehrte(r)". For example, a female patient with Titel "Dr." gets "Sehr
                    // geehrte Frau Dr. " followed by the surname.
                    bool preferFormal = livePraxis.StandardAnsprache == "Sie" || patient.AlwaysFormal;
                    // The title carries its own leading space, so a missing title does not produce
                    // a double space.
                    string titleStr = !string.IsNullOrWhiteSpace(patient.Titel) ? " " + patient.Titel : string.Empty;
                    
                    if (preferFormal)
                    {
                        if (patient.Geschlecht == "Weiblich")
                        {
                            inv.Snapshot_Anrede = "Sehr geehrte Frau" + titleStr + " " + patient.Nachname;
                        }
                        else if (patient.Geschlecht == "Männlich")
                        {
                            inv.Snapshot_Anrede = "Sehr geehrter Herr" + titleStr + " " + patient.Nachname;
                        }
                        else
                        {
                            inv.Snapshot_Anrede = "Sehr geehrte(r)" + titleStr + " " + patient.Nachname;
                        }
                    }
                    else
                    {
                        // Informal address uses only the first name; a null first name yields just
                        // "Hallo ".
                        inv.Snapshot_Anrede = "Hallo " + patient.Vorname;
                    }
                }
            }

            // PDF-Farbe und Schriften aus den live geladenen Einstellungen konservieren,
            // damit nachträgliche Änderungen in den Stammdaten alte
            // Rechnungen nicht mehr ändern.
            if (string.IsNullOrWhiteSpace(inv.Snapshot_PdfColor))
                inv.Snapshot_PdfColor = livePraxis.PdfColor ?? string.Empty;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_ColorDocumentTitle))
                inv.Snapshot_ColorDocumentTitle = livePraxis.ColorDocumentTitle ?? string.Empty;

            // A title size is copied only when the stored one is zero or less and the live one is
            // positive.
            if (inv.Snapshot_SizeDocumentTitle <= 0 && livePraxis.SizeDocumentTitle > 0)
                inv.Snapshot_SizeDocumentTitle = livePraxis.SizeDocumentTitle;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_FontDocumentTitle))
                inv.Snapshot_FontDocumentTitle = livePraxis.FontDocumentTitle ?? string.Empty;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_FontCompanyName))
                inv.Snapshot_FontCompanyName = livePraxis.FontCompanyName ?? string.Empty;

            if (string.IsNullOrWhiteSpace(inv.Snapshot_FontAddress))
                inv.Snapshot_FontAddress = livePraxis.FontAddress ?? string.Empty;

            // Logo-Layout einmalig einfrieren (eingefrorene Rechnungsdaten bleiben unverändert).
            if (!inv.Snapshot_HasLogoLayout)
            {
                // The layout is frozen once, guarded by Snapshot_HasLogoLayout rather than by the
                // values, because an offset of 0 is a valid frozen value.
                var liveLogoScale = d_logoScale;
                var liveLogoOffsetX = d_logoOffsetX;
                var liveLogoOffsetY = d_logoOffsetY;

                // A scale of zero or less becomes 1.0. NaN also becomes 1.0, because NaN > 0 is
                // false. NaN or infinite offsets become 0.0, so the stored layout is always
                // finite.
                inv.Snapshot_LogoScale = liveLogoScale > 0 ? liveLogoScale : 1.0;
                inv.Snapshot_LogoOffsetX = double.IsNaN(liveLogoOffsetX) || double.IsInfinity(liveLogoOffsetX) ? 0.0 : liveLogoOffsetX;
                inv.Snapshot_LogoOffsetY = double.IsNaN(liveLogoOffsetY) || double.IsInfinity(liveLogoOffsetY) ? 0.0 : liveLogoOffsetY;
                inv.Snapshot_HasLogoLayout = true;
            }

            // Kopie des gerade aktiven Logos in den Snapshot übernehmen
            // (nur, wenn noch keines eingefroren wurde — bestehende Base64 bleibt unangetastet).
            if (string.IsNullOrWhiteSpace(inv.Snapshot_LogoBase64) &&
                !string.IsNullOrWhiteSpace(d_logoPath) &&
                File.Exists(d_logoPath))
            {
                // Any exception while reading the logo is swallowed, leaving Snapshot_LogoBase64
                // blank so a later call can retry; the rest of the snapshot is already written at
                // this point.
                try
                {
                    var fi = new FileInfo(d_logoPath);
                    // Empty files and files over MaxSnapshotLogoBytes are skipped silently; the
                    // invoice then has no embedded logo.
                    if (fi.Length > 0 && fi.Length <= MaxSnapshotLogoBytes)
                    {
                        // FileShare.ReadWrite allows the read even while another handle has the
                        // file open for writing.
                        using var fs = new FileStream(d_logoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        // The length is at most MaxSnapshotLogoBytes here, so the cast to int
                        // cannot overflow, and the buffer starts at the file's size.
                        using var ms = new MemoryStream((int)fi.Length);
                        fs.CopyTo(ms);
                        var bytes = ms.ToArray();
                        // This guards against a file that shrank to nothing between the length
                        // check and the read.
                        if (bytes.Length > 0)
                            inv.Snapshot_LogoBase64 = Convert.ToBase64String(bytes);
                    }
                }
                catch
                {
                    // Logo konnte nicht konserviert werden
                }
            }
        }

        /// <summary>
        /// Kopiert sämtliche Snapshot-Werte von einem Rechnungsdokument in ein anderes.
        /// </summary>
        public static void CopySnapshot(InvoiceEntity? target, InvoiceEntity? source)
        {
            // Unlike PopulateFromSettings, this overwrites every target field unconditionally,
            // including ones the source has blank. Null strings become empty, while numbers and
            // flags are copied as they are.
            if (target == null || source == null) return;

            target.Snapshot_PraxisName = source.Snapshot_PraxisName ?? string.Empty;
            target.Snapshot_PraxisZusatz = source.Snapshot_PraxisZusatz ?? string.Empty;
            target.Snapshot_Strasse = source.Snapshot_Strasse ?? string.Empty;
            target.Snapshot_PlzOrt = source.Snapshot_PlzOrt ?? string.Empty;
            target.Snapshot_Iban = source.Snapshot_Iban ?? string.Empty;
            target.Snapshot_Bic = source.Snapshot_Bic ?? string.Empty;
            target.Snapshot_Inhaber = source.Snapshot_Inhaber ?? string.Empty;
            target.Snapshot_PayPalMeName = source.Snapshot_PayPalMeName ?? string.Empty;
            target.Snapshot_Einleitungstext = source.Snapshot_Einleitungstext ?? string.Empty;
            target.Snapshot_Schlusstext = source.Snapshot_Schlusstext ?? string.Empty;
            target.Snapshot_Kundennummer = source.Snapshot_Kundennummer;
            target.Snapshot_Anrede = source.Snapshot_Anrede ?? string.Empty;
            target.Snapshot_DocumentRole = source.Snapshot_DocumentRole ?? string.Empty;
            target.Snapshot_DocumentName = source.Snapshot_DocumentName ?? string.Empty;
            target.Snapshot_HideDocumentRole = source.Snapshot_HideDocumentRole;
            target.Snapshot_Telefon = source.Snapshot_Telefon ?? string.Empty;
            target.Snapshot_Email = source.Snapshot_Email ?? string.Empty;
            target.Snapshot_Webseite = source.Snapshot_Webseite ?? string.Empty;
            target.Snapshot_Bank = source.Snapshot_Bank ?? string.Empty;
            target.Snapshot_Finanzamt = source.Snapshot_Finanzamt ?? string.Empty;
            target.Snapshot_Steuernummer = source.Snapshot_Steuernummer ?? string.Empty;
            target.Snapshot_LogoBase64 = source.Snapshot_LogoBase64 ?? string.Empty;
            target.Snapshot_LogoScale = source.Snapshot_LogoScale;
            target.Snapshot_LogoOffsetX = source.Snapshot_LogoOffsetX;
            target.Snapshot_LogoOffsetY = source.Snapshot_LogoOffsetY;
            target.Snapshot_HasLogoLayout = source.Snapshot_HasLogoLayout;
            target.Snapshot_PdfColor = source.Snapshot_PdfColor ?? string.Empty;
            target.Snapshot_ColorDocumentTitle = source.Snapshot_ColorDocumentTitle ?? string.Empty;
            target.Snapshot_SizeDocumentTitle = source.Snapshot_SizeDocumentTitle;
            target.Snapshot_FontDocumentTitle = source.Snapshot_FontDocumentTitle ?? string.Empty;
            target.Snapshot_FontCompanyName = source.Snapshot_FontCompanyName ?? string.Empty;
            target.Snapshot_FontAddress = source.Snapshot_FontAddress ?? string.Empty;
        }

        /// <summary>
        /// Übernimmt die eingefrorenen Snapshot-Werte eines Rechnungsdokuments in ein bestehendes
        /// PracticeSettingsModel-Objekt (um bei Druck, Mahnung oder Export identische Ausgaben zu gewährleisten).
        /// </summary>
        public static void ApplySnapshotToSettings(PracticeSettingsModel? praxis, InvoiceEntity? inv)
        {
            // Only practice data, PDF styling and logo layout are transferred. Texts, salutation,
            // customer number, logo image and logo path are not touched. The passed settings
            // object itself is changed, and blank snapshot fields leave its current values in
            // place.
            if (praxis == null || inv == null) return;

            if (!string.IsNullOrWhiteSpace(inv.Snapshot_PraxisName))
                praxis.PraxisName = inv.Snapshot_PraxisName;
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_PraxisZusatz))
                praxis.PraxisZusatz = inv.Snapshot_PraxisZusatz;
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_Strasse))
                praxis.Strasse = inv.Snapshot_Strasse;
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_PlzOrt))
                praxis.PlzOrt = inv.Snapshot_PlzOrt;
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_Inhaber))
                praxis.Inhaber = inv.Snapshot_Inhaber;
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_Iban))
                praxis.Iban = inv.Snapshot_Iban;
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_Bic))
                praxis.Bic = inv.Snapshot_Bic;
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_PayPalMeName))
                praxis.PayPalMeName = inv.Snapshot_PayPalMeName;

            if (!string.IsNullOrWhiteSpace(inv.Snapshot_Telefon))
                praxis.Telefon = inv.Snapshot_Telefon;
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_Email))
                praxis.Email = inv.Snapshot_Email;
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_Webseite))
                praxis.Webseite = inv.Snapshot_Webseite;
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_Bank))
                praxis.Bank = inv.Snapshot_Bank;
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_Finanzamt))
                praxis.Finanzamt = inv.Snapshot_Finanzamt;
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_Steuernummer))
                praxis.Steuernummer = inv.Snapshot_Steuernummer;
            
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_PdfColor))
                praxis.PdfColor = inv.Snapshot_PdfColor;
                
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_ColorDocumentTitle))
                praxis.ColorDocumentTitle = inv.Snapshot_ColorDocumentTitle;
                
            // Only a stored title size above 5 replaces the settings value; 5 or less, including
            // the unset 0, keeps the existing size. The value is narrowed to float.
            if (inv.Snapshot_SizeDocumentTitle > 5)
                praxis.SizeDocumentTitle = (float)inv.Snapshot_SizeDocumentTitle;
                
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_FontDocumentTitle))
                praxis.FontDocumentTitle = inv.Snapshot_FontDocumentTitle;
                
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_FontCompanyName))
                praxis.FontCompanyName = inv.Snapshot_FontCompanyName;
                
            if (!string.IsNullOrWhiteSpace(inv.Snapshot_FontAddress))
                praxis.FontAddress = inv.Snapshot_FontAddress;

            // The layout is applied only when it was frozen. The scale is re-checked because
            // CopySnapshot can bring in any value; offsets pass through as stored.
            if (inv.Snapshot_HasLogoLayout)
            {
                praxis.LogoScale = inv.Snapshot_LogoScale > 0 ? inv.Snapshot_LogoScale : 1.0;
                praxis.LogoOffsetX = inv.Snapshot_LogoOffsetX;
                praxis.LogoOffsetY = inv.Snapshot_LogoOffsetY;
            }
        }
    }
}
